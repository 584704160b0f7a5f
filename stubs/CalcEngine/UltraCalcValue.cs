// Replacement for the value types of Infragistics' CalcEngine (Infragistics.WebUI.CalcEngine), which no
// package registry serves: UltraCalcValue, UltraCalcErrorValue, IUltraCalcValueToken, UltraCalcNumberStack
// and UltraCalcUserDefinedFunction, with only the members QuaneVo.Api calls. The evaluator that uses them
// is in UltraCalcFormula.cs.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Infragistics.WebUI.CalcEngine
{
	/// <summary>
	/// Kinds of formula errors, shown as Excel-style texts (#VALUE!, #DIV/0! ...).
	/// </summary>
	public enum UltraCalcErrorCode
	{
		Reference,
		Value,
		Div,
		NA,
		Num,
		Name,
		Null
	}

	/// <summary>
	/// An error produced while evaluating a formula.
	/// </summary>
	public class UltraCalcErrorValue
	{
		/// <summary>Creates an error of the given kind with a message.</summary>
		public UltraCalcErrorValue(UltraCalcErrorCode code, string message)
		{
			Code = code;
			Message = message;
		}

		/// <summary>Kind of the error.</summary>
		public UltraCalcErrorCode Code { get; private set; }

		/// <summary>Text telling what went wrong.</summary>
		public string Message { get; private set; }

		/// <summary>The Excel-style error text, e.g. "#VALUE!".</summary>
		public override string ToString()
		{
			switch (Code)
			{
				case UltraCalcErrorCode.Reference: return "#REF!";
				case UltraCalcErrorCode.Div: return "#DIV/0!";
				case UltraCalcErrorCode.NA: return "#N/A";
				case UltraCalcErrorCode.Num: return "#NUM!";
				case UltraCalcErrorCode.Name: return "#NAME?";
				case UltraCalcErrorCode.Null: return "#NULL!";
				default: return "#VALUE!";
			}
		}
	}

	/// <summary>
	/// A formula token that carries a value (a number, string, boolean or date literal, or a quoted
	/// variable token).
	/// </summary>
	public interface IUltraCalcValueToken
	{
		/// <summary>The token's value.</summary>
		UltraCalcValue Value { get; }
	}

	/// <summary>
	/// A value handled by the formula engine: null, string, boolean, number, date, error, or any object
	/// a user function returns.
	/// </summary>
	public class UltraCalcValue
	{
		private readonly object value;

		/// <summary>Wraps any value; null and DBNull stay as they are.</summary>
		public UltraCalcValue(object value) { this.value = value; }
		/// <summary>Wraps a string.</summary>
		public UltraCalcValue(string value) { this.value = value; }
		/// <summary>Wraps a boolean.</summary>
		public UltraCalcValue(bool value) { this.value = value; }
		/// <summary>Wraps an integer as a number.</summary>
		public UltraCalcValue(int value) { this.value = (double)value; }
		/// <summary>Wraps a long as a number.</summary>
		public UltraCalcValue(long value) { this.value = (double)value; }
		/// <summary>Wraps a number.</summary>
		public UltraCalcValue(double value) { this.value = value; }
		/// <summary>Wraps a decimal as a number.</summary>
		public UltraCalcValue(decimal value) { this.value = (double)value; }
		/// <summary>Wraps a date.</summary>
		public UltraCalcValue(DateTime value) { this.value = value; }

		/// <summary>The wrapped value.</summary>
		public object Value { get { return value; } }

		/// <summary>True when the value is null.</summary>
		public bool IsNull { get { return value == null; } }

		/// <summary>True when the value is DBNull.</summary>
		public bool IsDBNull { get { return value is DBNull; } }

		/// <summary>True when the value is an error.</summary>
		public bool IsError { get { return value is UltraCalcErrorValue; } }

		/// <summary>True when the value is a string.</summary>
		public bool IsString { get { return value is string; } }

		/// <summary>True when the value is a boolean.</summary>
		public bool IsBoolean { get { return value is bool; } }

		/// <summary>True when the value is a date.</summary>
		public bool IsDateTime { get { return value is DateTime; } }

		/// <summary>True when the value is a number (not a string holding one).</summary>
		public bool IsNumber
		{
			get { return value is double || value is int || value is long || value is decimal || value is float || value is short; }
		}

		/// <summary>The error, or null when the value is not one.</summary>
		public UltraCalcErrorValue ToErrorValue() { return value as UltraCalcErrorValue; }

		/// <summary>The type code of the wrapped value (Empty for null, DBNull for DBNull).</summary>
		public TypeCode GetTypeCode()
		{
			return value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
		}

		/// <summary>Text of the value: "" for null, numbers in invariant form.</summary>
		public override string ToString()
		{
			if (value == null || value is DBNull) return "";
			if (value is double) return ((double)value).ToString(CultureInfo.InvariantCulture);
			if (value is IFormattable && !(value is DateTime)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
			return value.ToString();
		}

		/// <summary>Tries to read the value as a number: numbers, booleans (1/0), dates (OLE date),
		/// blank (0) and numeric text.</summary>
		public bool TryToDouble(out double result)
		{
			result = 0;
			if (value == null || value is DBNull) return true;
			if (value is bool) { result = (bool)value ? 1 : 0; return true; }
			if (value is DateTime) { result = ((DateTime)value).ToOADate(); return true; }
			if (IsNumber) { result = Convert.ToDouble(value, CultureInfo.InvariantCulture); return true; }
			if (value is UltraCalcErrorValue) return false;
			string text = value.ToString().Trim();
			if (text.Length == 0) return true;
			return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result)
				|| double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
		}

		/// <summary>The value as a number; throws FormatException when it is not numeric.</summary>
		public double ToDouble()
		{
			double result;
			if (!TryToDouble(out result))
			{
				throw new FormatException("'" + ToString() + "' is not a number");
			}
			return result;
		}

		/// <summary>The value as a decimal.</summary>
		public decimal ToDecimal() { return (decimal)ToDouble(); }

		/// <summary>The value as an integer (truncated).</summary>
		public int ToInt() { return (int)Math.Truncate(ToDouble()); }

		/// <summary>The value as an integer (truncated).</summary>
		public int ToInt32() { return ToInt(); }

		/// <summary>The value as a boolean: booleans, numbers (non-zero is true), "true"/"false" text.</summary>
		public bool ToBoolean()
		{
			if (value is bool) return (bool)value;
			if (value == null || value is DBNull) return false;
			string text = value.ToString().Trim();
			bool b;
			if (bool.TryParse(text, out b)) return b;
			if (string.Equals(text, "true()", StringComparison.OrdinalIgnoreCase)) return true;
			if (string.Equals(text, "false()", StringComparison.OrdinalIgnoreCase)) return false;
			return ToDouble() != 0;
		}

		/// <summary>Tries to read the value as a date: dates, OLE date numbers and date text.</summary>
		public bool TryToDateTime(out DateTime result)
		{
			result = DateTime.MinValue;
			if (value is DateTime) { result = (DateTime)value; return true; }
			if (value == null || value is DBNull || value is bool || value is UltraCalcErrorValue) return false;
			if (IsNumber)
			{
				double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				if (d < -657435 || d > 2958465) return false;
				result = DateTime.FromOADate(d);
				return true;
			}
			string text = value.ToString().Trim();
			return text.Length > 0 && (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
				|| DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result));
		}

		/// <summary>The value as a date; throws FormatException when it is not one.</summary>
		public DateTime ToDateTime()
		{
			DateTime result;
			if (!TryToDateTime(out result))
			{
				throw new FormatException("'" + ToString() + "' is not a date");
			}
			return result;
		}

		/// <summary>Compares two values the way the = operator does: numerically when both read as
		/// numbers, as dates when both read as dates, otherwise as text ignoring case.</summary>
		public bool IsSameValue(UltraCalcValue other)
		{
			return Compare(this, other) == 0;
		}

		/// <summary>Orders two values: booleans and numbers numerically, dates by time, text ignoring
		/// case; a null or blank side equals blank text or 0.</summary>
		public static int Compare(UltraCalcValue a, UltraCalcValue b)
		{
			if (a.value is bool && b.value is bool) return ((bool)a.value).CompareTo((bool)b.value);
			bool aBlank = a.value == null || a.value is DBNull || (a.value is string && ((string)a.value).Length == 0);
			bool bBlank = b.value == null || b.value is DBNull || (b.value is string && ((string)b.value).Length == 0);
			if (aBlank && bBlank) return 0;
			double da, db;
			if (!(a.value is DateTime) && !(b.value is DateTime) && !(a.value is bool) && !(b.value is bool)
				&& !aBlank && !bBlank && a.TryToDouble(out da) && b.TryToDouble(out db))
			{
				return da.CompareTo(db);
			}
			if ((a.IsNumber && bBlank) || (aBlank && b.IsNumber))
			{
				return a.ToDouble().CompareTo(b.ToDouble());
			}
			DateTime ta, tb;
			if ((a.value is DateTime || b.value is DateTime || (a.IsString && b.IsString))
				&& a.TryToDateTime(out ta) && b.TryToDateTime(out tb))
			{
				return ta.CompareTo(tb);
			}
			return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// The arguments of one function call, pushed left to right; Pop returns the last argument first.
	/// </summary>
	public class UltraCalcNumberStack
	{
		private readonly List<UltraCalcValue> items = new List<UltraCalcValue>();

		/// <summary>Pushes a value.</summary>
		public void Push(UltraCalcValue value) { items.Add(value); }

		/// <summary>Removes and returns the top value.</summary>
		public UltraCalcValue Pop()
		{
			if (items.Count == 0) throw new InvalidOperationException("The number stack is empty");
			UltraCalcValue top = items[items.Count - 1];
			items.RemoveAt(items.Count - 1);
			return top;
		}

		/// <summary>Returns the top value without removing it.</summary>
		public UltraCalcValue Peek()
		{
			if (items.Count == 0) throw new InvalidOperationException("The number stack is empty");
			return items[items.Count - 1];
		}

		/// <summary>Number of values on the stack.</summary>
		public int Count() { return items.Count; }

		/// <summary>Empties the stack.</summary>
		public void Clear() { items.Clear(); }
	}

	/// <summary>
	/// Base of functions a program adds to the formula engine. The engine pushes the evaluated arguments
	/// onto a fresh stack and calls Evaluate with their count.
	/// </summary>
	public abstract class UltraCalcUserDefinedFunction
	{
		/// <summary>Function name as written in formulas (compared ignoring case).</summary>
		public abstract string Name { get; }
		/// <summary>Fewest arguments allowed.</summary>
		public abstract int MinArgs { get; }
		/// <summary>Most arguments allowed.</summary>
		public abstract int MaxArgs { get; }
		/// <summary>Argument names.</summary>
		public abstract string[] ArgList { get; }
		/// <summary>Argument descriptions.</summary>
		public abstract string[] ArgDescriptors { get; }
		/// <summary>Category shown to users.</summary>
		public abstract string Category { get; }
		/// <summary>Description shown to users.</summary>
		public abstract string Description { get; }

		/// <summary>Computes the result from the argumentCount values on the stack.</summary>
		protected abstract UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount);

		/// <summary>Called by the engine: runs Evaluate on the given arguments.</summary>
		public UltraCalcValue PerformEvaluation(UltraCalcNumberStack numberStack, int argumentCount)
		{
			return Evaluate(numberStack, argumentCount) ?? new UltraCalcValue((object)null);
		}
	}
}
