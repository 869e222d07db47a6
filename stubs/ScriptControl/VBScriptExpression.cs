// Stand-in for the VBScript engine of the Windows script control: evaluates the subset of VBScript
// expressions that the tasks use: numbers, "strings", #date# literals, Empty, Now, Date, Time,
// DateAdd(interval, n, date), DateSerial, TimeSerial, CDate, + - * / (a date plus or minus a number
// moves it by days), & joining text, and parentheses. Anything else raises an error; other
// VBScript needs the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Torleren.TorlerenSCADA.Reports.Interop
{
	/// <summary>
	/// A VBScript expression evaluator, by recursive descent.
	/// </summary>
	internal class VBScriptExpression
	{
		/// <summary>
		/// The day that VBScript's time-only values lie on.
		/// </summary>
		private static readonly DateTime timeOnlyDay = new DateTime(1899, 12, 30);

		private readonly string text;
		private int position;

		private VBScriptExpression(string text)
		{
			this.text = text;
		}

		/// <summary>
		/// The value of the expression: an int, a double, a string, a DateTime, or null for Empty.
		/// </summary>
		internal static object Evaluate(string expression)
		{
			VBScriptExpression parser = new VBScriptExpression(expression);
			object value = parser.concatenation();
			parser.skipSpaces();
			if (parser.position < parser.text.Length)
			{
				throw parser.error("end of expression");
			}
			return value;
		}

		#region Operators
		private object concatenation()
		{
			object value = additive();
			while (accept("&"))
			{
				value = Convert.ToString(value, CultureInfo.CurrentCulture) + Convert.ToString(additive(), CultureInfo.CurrentCulture);
			}
			return value;
		}

		private object additive()
		{
			object value = multiplicative();
			while (true)
			{
				if (accept("+"))
				{
					value = add(value, multiplicative(), 1);
				}
				else if (accept("-"))
				{
					value = add(value, multiplicative(), -1);
				}
				else
				{
					return value;
				}
			}
		}

		private object multiplicative()
		{
			object value = unary();
			while (true)
			{
				if (accept("*"))
				{
					value = number(Convert.ToDouble(numeric(value)) * Convert.ToDouble(numeric(unary())));
				}
				else if (accept("/"))
				{
					value = Convert.ToDouble(numeric(value)) / Convert.ToDouble(numeric(unary()));
				}
				else
				{
					return value;
				}
			}
		}

		private object unary()
		{
			if (accept("-"))
			{
				return number(-Convert.ToDouble(numeric(unary())));
			}
			return primary();
		}

		private object add(object left, object right, int sign)
		{
			if (left is DateTime && !(right is DateTime))
			{
				return ((DateTime)left).AddDays(sign * Convert.ToDouble(numeric(right)));
			}
			if (right is DateTime && !(left is DateTime) && sign > 0)
			{
				return ((DateTime)right).AddDays(Convert.ToDouble(numeric(left)));
			}
			if (left is string && right is string && sign > 0)
			{
				return (string)left + (string)right;
			}
			// A date minus a date ends here in a type mismatch in this stub, whereas VBScript
			// returns the difference between them as a number of days.
			return number(Convert.ToDouble(numeric(left)) + sign * Convert.ToDouble(numeric(right)));
		}
		#endregion

		#region Values
		private object primary()
		{
			skipSpaces();
			if (position >= text.Length)
			{
				throw error("a value");
			}

			char c = text[position];
			if (accept("("))
			{
				object value = concatenation();
				expect(")");
				return value;
			}
			if (Char.IsDigit(c) || c == '.')
			{
				return numberLiteral();
			}
			if (c == '"')
			{
				return stringLiteral();
			}
			if (c == '#')
			{
				int end = text.IndexOf('#', position + 1);
				if (end < 0)
				{
					throw error("#");
				}
				string date = text.Substring(position + 1, end - position - 1);
				position = end + 1;
				return DateTime.Parse(date, CultureInfo.InvariantCulture);
			}
			if (Char.IsLetter(c))
			{
				return function(identifier());
			}
			throw error("a value");
		}

		private object function(string name)
		{
			switch (name.ToUpperInvariant())
			{
				case "EMPTY":
					return null;
				// Now, Date and Time take no parentheses in this stub: in "Now()" the "(" is left
				// unread and the expression fails, whereas VBScript accepts both forms.
				case "NOW":
					return DateTime.Now;
				case "DATE":
					return DateTime.Today;
				case "TIME":
					return timeOnlyDay + DateTime.Now.TimeOfDay;
				case "DATEADD":
					{
						List<object> args = arguments(3);
						return dateAdd(Convert.ToString(args[0], CultureInfo.InvariantCulture), whole(args[1]), toDate(args[2]));
					}
				case "DATESERIAL":
					{
						List<object> args = arguments(3);
						return new DateTime((int)whole(args[0]), 1, 1).AddMonths((int)whole(args[1]) - 1).AddDays(whole(args[2]) - 1);
					}
				case "TIMESERIAL":
					{
						List<object> args = arguments(3);
						return timeOnlyDay.AddHours(whole(args[0])).AddMinutes(whole(args[1])).AddSeconds(whole(args[2]));
					}
				case "CDATE":
					return toDate(arguments(1)[0]);
				default:
					throw new FormatException("VBScript: '" + name + "' is not a name this evaluator knows.");
			}
		}

		private static DateTime dateAdd(string interval, long n, DateTime date)
		{
			switch (interval.ToLowerInvariant())
			{
				case "yyyy":
					return date.AddYears((int)n);
				case "q":
					return date.AddMonths(3 * (int)n);
				case "m":
					return date.AddMonths((int)n);
				case "y":
				case "d":
				case "w":
					return date.AddDays(n);
				case "ww":
					return date.AddDays(7 * n);
				case "h":
					return date.AddHours(n);
				case "n":
					return date.AddMinutes(n);
				case "s":
					return date.AddSeconds(n);
				default:
					throw new FormatException("VBScript: '" + interval + "' is not a DateAdd interval.");
			}
		}

		private List<object> arguments(int count)
		{
			List<object> args = new List<object>();
			expect("(");
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					expect(",");
				}
				args.Add(concatenation());
			}
			expect(")");
			return args;
		}

		private static DateTime toDate(object value)
		{
			if (value is DateTime)
			{
				return (DateTime)value;
			}
			if (value is string)
			{
				return DateTime.Parse((string)value, CultureInfo.CurrentCulture);
			}
			return DateTime.FromOADate(Convert.ToDouble(value));
		}

		/// <summary>
		/// Empty (null) and numeric text such as "5" raise a type mismatch in this stub, whereas
		/// VBScript treats Empty as 0 in arithmetic and converts numeric text to a number.
		/// </summary>
		private static object numeric(object value)
		{
			if (value is int || value is double)
			{
				return value;
			}
			throw new FormatException("VBScript: type mismatch: '" + value + "' is not a number.");
		}

		/// <summary>
		/// VBScript rounds a count to the nearest whole number.
		/// </summary>
		private static long whole(object value)
		{
			return (long)Math.Round(Convert.ToDouble(numeric(value)));
		}

		/// <summary>
		/// A whole number within range stays an int, as in VBScript.
		/// </summary>
		private static object number(double value)
		{
			if (value == Math.Floor(value) && value >= Int32.MinValue && value <= Int32.MaxValue)
			{
				return (int)value;
			}
			return value;
		}
		#endregion

		#region Tokens
		private object numberLiteral()
		{
			int start = position;
			while (position < text.Length && (Char.IsDigit(text[position]) || text[position] == '.'))
			{
				position++;
			}
			string literal = text.Substring(start, position - start);
			if (literal.IndexOf('.') < 0)
			{
				return number(Double.Parse(literal, CultureInfo.InvariantCulture));
			}
			return Double.Parse(literal, CultureInfo.InvariantCulture);
		}

		private string stringLiteral()
		{
			StringBuilder value = new StringBuilder();
			position++;
			while (true)
			{
				if (position >= text.Length)
				{
					throw error("\"");
				}
				char c = text[position++];
				if (c == '"')
				{
					if (position < text.Length && text[position] == '"')
					{
						position++;
					}
					else
					{
						return value.ToString();
					}
				}
				value.Append(c);
			}
		}

		private string identifier()
		{
			int start = position;
			while (position < text.Length && (Char.IsLetterOrDigit(text[position]) || text[position] == '_'))
			{
				position++;
			}
			return text.Substring(start, position - start);
		}

		private bool accept(string token)
		{
			skipSpaces();
			if (String.CompareOrdinal(text, position, token, 0, token.Length) == 0)
			{
				position += token.Length;
				return true;
			}
			return false;
		}

		private void expect(string token)
		{
			if (!accept(token))
			{
				throw error(token);
			}
		}

		private void skipSpaces()
		{
			while (position < text.Length && Char.IsWhiteSpace(text[position]))
			{
				position++;
			}
		}

		private FormatException error(string expected)
		{
			return new FormatException("VBScript: expected " + expected + " at position " + position + " of '" + text + "'.");
		}
		#endregion
	}
}
