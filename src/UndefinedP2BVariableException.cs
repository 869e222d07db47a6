/*
 * Exception reporting a variable name that has no definition, with that name quoted in its
 * message.
 */
using System;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Summary description for UndefinedP2BVariableException.
	/// </summary>
	public class UndefinedP2BVariableException : ApplicationException
	{
		public UndefinedP2BVariableException(string p2bVariable) : base(String.Format("Variable '{0}' undefined.", p2bVariable))
		{
		}
	}
}
