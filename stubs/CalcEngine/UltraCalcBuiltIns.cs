// Replacement for the built-in function library of Infragistics' CalcEngine: the logical, text, math and
// date functions report formulas use, evaluated on UltraCalcValue arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Infragistics.WebUI.CalcEngine
{
	/// <summary>
	/// The functions the formula engine offers without registration.
	/// </summary>
	public static class UltraCalcBuiltIns
	{
		private class Function
		{
			public int MinArgs;
			public int MaxArgs;
			public bool TakesErrors;
			public Func<UltraCalcValue[], UltraCalcValue> Body;
		}

		private const int Many = int.MaxValue;
		private static readonly Dictionary<string, Function> functions = new Dictionary<string, Function>(StringComparer.OrdinalIgnoreCase);

		private static void Add(string name, int min, int max, Func<UltraCalcValue[], UltraCalcValue> body, bool takesErrors = false)
		{
			functions[name] = new Function { MinArgs = min, MaxArgs = max, Body = body, TakesErrors = takesErrors };
		}

		private static UltraCalcValue V(object value) { return new UltraCalcValue(value); }
		private static UltraCalcValue N(double value) { return new UltraCalcValue(value); }
		private static UltraCalcValue B(bool value) { return new UltraCalcValue(value); }
		private static UltraCalcValue S(string value) { return new UltraCalcValue(value); }

		/// <summary>An error value of the given kind.</summary>
		public static UltraCalcValue Error(UltraCalcErrorCode code, string message)
		{
			return new UltraCalcValue(new UltraCalcErrorValue(code, message));
		}

		/// <summary>Names of all built-in functions, in lower case.</summary>
		public static IEnumerable<string> Names { get { return functions.Keys.Select(k => k.ToLowerInvariant()); } }

		static UltraCalcBuiltIns()
		{
			// Logical (if and iferror are evaluated lazily by UltraCalcFormula)
			Add("if", 1, 3, a => a[0]);
			Add("iferror", 2, 2, a => a[0], true);
			Add("and", 1, Many, a => B(a.All(x => x.ToBoolean())));
			Add("or", 1, Many, a => B(a.Any(x => x.ToBoolean())));
			Add("not", 1, 1, a => B(!a[0].ToBoolean()));
			Add("true", 0, 0, a => B(true));
			Add("false", 0, 0, a => B(false));
			Add("iserror", 1, 1, a => B(a[0].IsError), true);
			Add("isblank", 1, 1, a => B(a[0].IsNull || a[0].IsDBNull || (a[0].IsString && a[0].ToString().Length == 0)), true);
			Add("isnumber", 1, 1, a => { double d; return B(!a[0].IsError && !a[0].IsNull && !a[0].IsBoolean && !(a[0].IsString && a[0].ToString().Trim().Length == 0) && a[0].TryToDouble(out d)); }, true);
			Add("istext", 1, 1, a => B(a[0].IsString), true);
			Add("isdate", 1, 1, a => { DateTime t; return B(!a[0].IsError && !a[0].IsNumber && a[0].TryToDateTime(out t)); }, true);

			// Text
			Add("len", 1, 1, a => N(a[0].ToString().Length));
			Add("left", 1, 2, a => { string s = a[0].ToString(); int n = a.Length > 1 ? a[1].ToInt() : 1; return S(s.Substring(0, Math.Max(0, Math.Min(n, s.Length)))); });
			Add("right", 1, 2, a => { string s = a[0].ToString(); int n = a.Length > 1 ? a[1].ToInt() : 1; n = Math.Max(0, Math.Min(n, s.Length)); return S(s.Substring(s.Length - n)); });
			Add("mid", 3, 3, a => { string s = a[0].ToString(); int start = Math.Max(1, a[1].ToInt()) - 1; int n = Math.Max(0, a[2].ToInt()); return S(start >= s.Length ? "" : s.Substring(start, Math.Min(n, s.Length - start))); });
			Add("upper", 1, 1, a => S(a[0].ToString().ToUpper()));
			Add("lower", 1, 1, a => S(a[0].ToString().ToLower()));
			Add("proper", 1, 1, a => S(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(a[0].ToString().ToLower())));
			Add("trim", 1, 1, a => S(string.Join(" ", a[0].ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))));
			Add("concatenate", 1, Many, a => S(string.Concat(a.Select(x => x.ToString()))));
			Add("concat", 1, Many, a => S(string.Concat(a.Select(x => x.ToString()))));
			Add("replace", 4, 4, a => { string s = a[0].ToString(); int start = Math.Min(Math.Max(1, a[1].ToInt()) - 1, s.Length); int n = Math.Min(Math.Max(0, a[2].ToInt()), s.Length - start); return S(s.Substring(0, start) + a[3].ToString() + s.Substring(start + n)); });
			Add("substitute", 3, 4, Substitute);
			Add("find", 2, 3, a => Find(a, StringComparison.Ordinal));
			Add("search", 2, 3, a => Find(a, StringComparison.OrdinalIgnoreCase));
			Add("rept", 2, 2, a => S(string.Concat(Enumerable.Repeat(a[0].ToString(), Math.Max(0, a[1].ToInt())))));
			Add("exact", 2, 2, a => B(a[0].ToString() == a[1].ToString()));
			Add("char", 1, 1, a => S(((char)a[0].ToInt()).ToString()));
			Add("code", 1, 1, a => { string s = a[0].ToString(); return s.Length == 0 ? Error(UltraCalcErrorCode.Value, "CODE of empty text") : N(s[0]); });
			Add("value", 1, 1, a => N(a[0].ToDouble()));
			Add("text", 2, 2, Text);

			// Math
			Add("abs", 1, 1, a => N(Math.Abs(a[0].ToDouble())));
			Add("round", 1, 2, a => N(RoundTo(a[0].ToDouble(), a.Length > 1 ? a[1].ToInt() : 0, null)));
			Add("roundup", 1, 2, a => N(RoundTo(a[0].ToDouble(), a.Length > 1 ? a[1].ToInt() : 0, x => x < 0 ? Math.Floor(x) : Math.Ceiling(x))));
			Add("rounddown", 1, 2, a => N(RoundTo(a[0].ToDouble(), a.Length > 1 ? a[1].ToInt() : 0, Math.Truncate)));
			Add("trunc", 1, 2, a => N(RoundTo(a[0].ToDouble(), a.Length > 1 ? a[1].ToInt() : 0, Math.Truncate)));
			Add("int", 1, 1, a => N(Math.Floor(a[0].ToDouble())));
			Add("mod", 2, 2, a => { double d = a[1].ToDouble(); if (d == 0) return Error(UltraCalcErrorCode.Div, "MOD by zero"); double n = a[0].ToDouble(); return N(n - d * Math.Floor(n / d)); });
			Add("power", 2, 2, a => N(Math.Pow(a[0].ToDouble(), a[1].ToDouble())));
			Add("sqrt", 1, 1, a => a[0].ToDouble() < 0 ? Error(UltraCalcErrorCode.Num, "SQRT of a negative number") : N(Math.Sqrt(a[0].ToDouble())));
			Add("exp", 1, 1, a => N(Math.Exp(a[0].ToDouble())));
			Add("ln", 1, 1, a => a[0].ToDouble() <= 0 ? Error(UltraCalcErrorCode.Num, "LN of a number not above 0") : N(Math.Log(a[0].ToDouble())));
			Add("log", 1, 2, a => a[0].ToDouble() <= 0 ? Error(UltraCalcErrorCode.Num, "LOG of a number not above 0") : N(Math.Log(a[0].ToDouble(), a.Length > 1 ? a[1].ToDouble() : 10)));
			Add("ceiling", 1, 2, a => { double s = a.Length > 1 ? a[1].ToDouble() : 1; return N(s == 0 ? 0 : Math.Ceiling(a[0].ToDouble() / s) * s); });
			Add("floor", 1, 2, a => { double s = a.Length > 1 ? a[1].ToDouble() : 1; return s == 0 ? Error(UltraCalcErrorCode.Div, "FLOOR with significance 0") : N(Math.Floor(a[0].ToDouble() / s) * s); });
			Add("sign", 1, 1, a => N(Math.Sign(a[0].ToDouble())));
			Add("pi", 0, 0, a => N(Math.PI));
			Add("sum", 1, Many, a => N(Numbers(a).Sum()));
			Add("average", 1, Many, a => { var n = Numbers(a).ToList(); return n.Count == 0 ? Error(UltraCalcErrorCode.Div, "AVERAGE of no numbers") : N(n.Average()); });
			Add("min", 1, Many, a => { var n = Numbers(a).ToList(); return N(n.Count == 0 ? 0 : n.Min()); });
			Add("max", 1, Many, a => { var n = Numbers(a).ToList(); return N(n.Count == 0 ? 0 : n.Max()); });

			// Date and time
			Add("now", 0, 0, a => V(DateTime.Now));
			Add("today", 0, 0, a => V(DateTime.Today));
			Add("date", 3, 3, a => V(new DateTime(a[0].ToInt(), 1, 1).AddMonths(a[1].ToInt() - 1).AddDays(a[2].ToInt() - 1)));
			Add("time", 3, 3, a => V(DateTime.FromOADate(0).Date.AddHours(a[0].ToInt()).AddMinutes(a[1].ToInt()).AddSeconds(a[2].ToInt())));
			Add("datevalue", 1, 1, a => V(a[0].ToDateTime().Date));
			Add("timevalue", 1, 1, a => V(DateTime.FromOADate(0).Date.Add(a[0].ToDateTime().TimeOfDay)));
			Add("year", 1, 1, a => N(a[0].ToDateTime().Year));
			Add("month", 1, 1, a => N(a[0].ToDateTime().Month));
			Add("day", 1, 1, a => N(a[0].ToDateTime().Day));
			Add("hour", 1, 1, a => N(a[0].ToDateTime().Hour));
			Add("minute", 1, 1, a => N(a[0].ToDateTime().Minute));
			Add("second", 1, 1, a => N(a[0].ToDateTime().Second));
			Add("weekday", 1, 1, a => N((int)a[0].ToDateTime().DayOfWeek + 1));
			Add("days", 2, 2, a => N((a[0].ToDateTime().Date - a[1].ToDateTime().Date).TotalDays));
			Add("adddays", 2, 2, a => V(a[0].ToDateTime().AddDays(a[1].ToDouble())));
			Add("addmonths", 2, 2, a => V(a[0].ToDateTime().AddMonths(a[1].ToInt())));
			Add("addyears", 2, 2, a => V(a[0].ToDateTime().AddYears(a[1].ToInt())));
			Add("edate", 2, 2, a => V(a[0].ToDateTime().Date.AddMonths(a[1].ToInt())));
		}

		private static IEnumerable<double> Numbers(UltraCalcValue[] args)
		{
			foreach (UltraCalcValue arg in args)
			{
				double d;
				if (!arg.IsNull && !(arg.IsString && arg.ToString().Trim().Length == 0) && arg.TryToDouble(out d))
				{
					yield return d;
				}
			}
		}

		// Rounds to the given number of digits (negative: left of the point); a null round rounds half
		// away from zero, as Excel does.
		private static double RoundTo(double value, int digits, Func<double, double> round)
		{
			if (round == null && digits >= 0 && digits <= 15)
			{
				return Math.Round(value, digits, MidpointRounding.AwayFromZero);
			}
			double factor = Math.Pow(10, digits);
			double scaled = value * factor;
			return (round == null ? Math.Round(scaled, MidpointRounding.AwayFromZero) : round(scaled)) / factor;
		}

		private static UltraCalcValue Substitute(UltraCalcValue[] a)
		{
			string s = a[0].ToString(), oldText = a[1].ToString(), newText = a[2].ToString();
			if (oldText.Length == 0)
			{
				return S(s);
			}
			if (a.Length < 4)
			{
				return S(s.Replace(oldText, newText));
			}
			int instance = a[3].ToInt(), index = -1;
			for (int i = 0; i < instance; i++)
			{
				index = s.IndexOf(oldText, index + 1, StringComparison.Ordinal);
				if (index < 0)
				{
					return S(s);
				}
			}
			return S(s.Substring(0, index) + newText + s.Substring(index + oldText.Length));
		}

		private static UltraCalcValue Find(UltraCalcValue[] a, StringComparison comparison)
		{
			string find = a[0].ToString(), within = a[1].ToString();
			int start = a.Length > 2 ? a[2].ToInt() - 1 : 0;
			int index = start < 0 || start > within.Length ? -1 : within.IndexOf(find, start, comparison);
			return index < 0 ? Error(UltraCalcErrorCode.Value, "'" + find + "' not found") : N(index + 1);
		}

		private static UltraCalcValue Text(UltraCalcValue[] a)
		{
			string format = a[1].ToString();
			DateTime t;
			double d;
			if (a[0].IsDateTime || (a[0].IsString && !a[0].TryToDouble(out d) && a[0].TryToDateTime(out t)))
			{
				return S(a[0].ToDateTime().ToString(format, CultureInfo.CurrentCulture));
			}
			if (a[0].ToString().Length > 0 && a[0].TryToDouble(out d))
			{
				return S(d.ToString(format, CultureInfo.CurrentCulture));
			}
			return S(a[0].ToString());
		}

		/// <summary>Gives the argument counts a built-in function accepts; false when there is none of
		/// that name.</summary>
		public static bool TryGetArgCounts(string name, out int minArgs, out int maxArgs)
		{
			Function function;
			if (functions.TryGetValue(name, out function))
			{
				minArgs = function.MinArgs;
				maxArgs = function.MaxArgs;
				return true;
			}
			minArgs = maxArgs = 0;
			return false;
		}

		/// <summary>Calls a built-in function. An error argument is the result, except for functions
		/// that test for errors; a failure inside the function gives a #VALUE! error.</summary>
		public static UltraCalcValue Call(string name, UltraCalcValue[] args)
		{
			Function function;
			if (!functions.TryGetValue(name, out function))
			{
				return Error(UltraCalcErrorCode.Name, "Unknown function: " + name);
			}
			if (!function.TakesErrors)
			{
				foreach (UltraCalcValue arg in args)
				{
					if (arg.IsError)
					{
						return arg;
					}
				}
			}
			try
			{
				return function.Body(args);
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
			{
				return Error(UltraCalcErrorCode.Value, name.ToUpperInvariant() + ": " + e.Message);
			}
		}
	}
}
