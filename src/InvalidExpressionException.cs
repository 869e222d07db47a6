/*
 * Exception whose message quotes an expression string that was rejected as invalid.
 */
using System;

namespace Torleren.Historian.TaskManager
{
    public class InvalidExpressionException : ApplicationException
    {
        public InvalidExpressionException(string expression) : base(String.Format("Expression invalid: '{0}'.", expression))
		{
		}
	}
}
