// Stand-in for the Windows script control (Torleren.TorlerenSCADA.Reports.Interop.ScriptControl).
// JScript runs for real on the Jint engine. VBScript code needs the real Windows engine: this
// stand-in only evaluates the VBScript expressions that the tasks use (see VBScriptExpression), and
// raises an error for VBScript code given to AddCode or Run.
using System;
using Jint;
using Jint.Native;

namespace Torleren.TorlerenSCADA.Reports.Interop
{
	/// <summary>
	/// The script control's members that the task manager calls.
	/// </summary>
	public interface IScriptControl
	{
		string Language { get; set; }

		bool AllowUI { get; set; }

		void Reset();

		void AddCode(string code);

		object Eval(string expression);

		object Run(string procedureName, ref object[] parameters);
	}

	/// <summary>
	/// The script control.
	/// </summary>
	public interface ScriptControl : IScriptControl
	{
	}

	/// <summary>
	/// A script control that runs JScript on Jint and evaluates VBScript expressions.
	/// </summary>
	public class ScriptControlClass : ScriptControl
	{
		private string language = "VBScript";
		private Engine engine;

		public string Language
		{
			get { return language; }
			set { language = value; }
		}

		public bool AllowUI { get; set; }

		/// <summary>
		/// Forgets every name that earlier code defined.
		/// </summary>
		public void Reset()
		{
			engine = null;
		}

		public void AddCode(string code)
		{
			javaScript("AddCode").Execute(code);
		}

		public object Eval(string expression)
		{
			if (!isJavaScript())
			{
				return VBScriptExpression.Evaluate(expression);
			}
			return toObject(javaScript("Eval").Evaluate(expression));
		}

		public object Run(string procedureName, ref object[] parameters)
		{
			return toObject(javaScript("Run").Invoke(procedureName, parameters));
		}

		private bool isJavaScript()
		{
			return String.Compare(language, "JScript", true) == 0 || String.Compare(language, "JavaScript", true) == 0;
		}

		private Engine javaScript(string member)
		{
			if (!isJavaScript())
			{
				throw new NotSupportedException(member + " of " + language + " code needs the Windows script engine.");
			}
			if (engine == null)
			{
				engine = new Engine();
			}
			return engine;
		}

		/// <summary>
		/// A script value as .NET gives it; JavaScript dates come back as DateTime.
		/// </summary>
		private static object toObject(JsValue value)
		{
			object result = value.ToObject();
			if (result is DateTimeOffset)
			{
				return ((DateTimeOffset)result).LocalDateTime;
			}
			return result;
		}
	}
}
