// Replacement for the formula tree access of Infragistics' UltraWebCalcManager
// (Infragistics.WebUI.UltraWebCalcManager): FormulaParser with its tree (FormulaParserAst, TreeNode<T>,
// TreeNodeType), used to infer formula types and to turn formulas into SQL through a per-database
// function dictionary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Infragistics.WebUI.CalcEngine;

namespace Infragistics.WebUI.UltraWebCalcManager
{
	/// <summary>
	/// Kind of a node in a parsed formula.
	/// </summary>
	public enum TreeNodeType
	{
		/// <summary>A function call; Name is the function name in lower case.</summary>
		Function,
		/// <summary>An operator; Name is the operator ("+", "&amp;", "&lt;=", "-()" for negation, "%" for percent).</summary>
		Operator,
		/// <summary>A leaf holding a value token; Name is the token as written.</summary>
		Value,
		/// <summary>Same as Value: a leaf, whose Name is the token as written.</summary>
		Token = Value
	}

	/// <summary>
	/// A node of a parsed formula.
	/// </summary>
	public class TreeNode<T>
	{
		/// <summary>Creates a node.</summary>
		public TreeNode(T name, TreeNodeType type, int tokenIndex)
		{
			Name = name;
			Type = type;
			TokenIndex = tokenIndex;
			Children = new List<TreeNode<T>>();
		}

		/// <summary>Function name, operator or token text.</summary>
		public T Name { get; set; }

		/// <summary>Kind of node.</summary>
		public TreeNodeType Type { get; set; }

		/// <summary>Arguments or operands, in order.</summary>
		public List<TreeNode<T>> Children { get; private set; }

		/// <summary>Index of the node's token in FormulaParser.TokenList.</summary>
		public int TokenIndex { get; set; }
	}

	/// <summary>
	/// The parse tree of a formula.
	/// </summary>
	public class FormulaParserAst
	{
		/// <summary>Creates the tree.</summary>
		public FormulaParserAst(TreeNode<string> root)
		{
			Root = root;
		}

		/// <summary>Root node; null when the formula has a syntax error.</summary>
		public TreeNode<string> Root { get; private set; }
	}

	/// <summary>
	/// Parses a formula and translates it to SQL with a function dictionary: the key is a function
	/// name or operator in lower case, the value a list of SQL templates with {0}, {1} ... for the
	/// arguments (the one whose highest placeholder matches the argument count is used; "{*}" stands
	/// for all arguments separated by commas). An empty list keeps the call as written. Functions that
	/// are not in the dictionary are invalid; operators not in it use standard SQL.
	/// </summary>
	public class FormulaParser
	{
		/// <summary>
		/// Matches the quoted month-name keys ('CalendarMonth1' ... 'CalendarMonth12',
		/// 'CalendarShortMonth1' ...) that SQL templates emit in place of localized month names.
		/// </summary>
		public static readonly Regex MonthNameArgRegex = new Regex(@"'Calendar(Short)?Month(1[0-2]|[1-9])'", RegexOptions.Compiled);

		private static readonly Regex PlaceholderRegex = new Regex(@"\{(\d+)\}", RegexOptions.Compiled);

		private readonly Dictionary<string, string[]> functionDictionary;
		private readonly string sql;

		/// <summary>Parses the formula text (without '='); a null dictionary skips the SQL checks.</summary>
		public FormulaParser(string formulaText, Dictionary<string, string[]> functionDictionary)
		{
			UltraCalcFormula formula = new UltraCalcFormula(formulaText);
			this.functionDictionary = functionDictionary == null ? null
				: new Dictionary<string, string[]>(functionDictionary, StringComparer.OrdinalIgnoreCase);
			TokenList = formula.Tokens;
			Ast = new FormulaParserAst(formula.Root);
			InvalidFunctionList = new List<string>();
			InvalidFunctionArgList = new List<string>();
			if (formula.Root != null)
			{
				sql = ToSql(formula.Root);
			}
		}

		/// <summary>The parse tree.</summary>
		public FormulaParserAst Ast { get; private set; }

		/// <summary>Tokens of the formula in text order; leaves index it by TokenIndex.</summary>
		public List<UltraCalcToken> TokenList { get; private set; }

		/// <summary>True when a function has no entry in the dictionary.</summary>
		public bool ContainsInvalidFunction { get { return InvalidFunctionList.Count > 0; } }

		/// <summary>Functions that have no entry in the dictionary.</summary>
		public List<string> InvalidFunctionList { get; private set; }

		/// <summary>True when a function's templates do not fit its argument count.</summary>
		public bool InvalidArgCount { get { return InvalidFunctionArgList.Count > 0; } }

		/// <summary>Functions whose templates do not fit their argument count.</summary>
		public List<string> InvalidFunctionArgList { get; private set; }

		/// <summary>The formula as SQL; quoted tokens stay as 'token' for the caller to replace.</summary>
		public string GetFormulaSql()
		{
			return sql;
		}

		private string ToSql(TreeNode<string> node)
		{
			if (node.Type == TreeNodeType.Value)
			{
				UltraCalcValueToken token = (UltraCalcValueToken)TokenList[node.TokenIndex];
				object value = token.Value.Value;
				if (token.Text.StartsWith("'") || token.Text.StartsWith("\""))
				{
					return "'" + value.ToString().Replace("'", "''") + "'";
				}
				if (value is double)
				{
					return ((double)value).ToString("R", CultureInfo.InvariantCulture);
				}
				if (value is bool)
				{
					return (bool)value ? "1" : "0";
				}
				if (value is DateTime)
				{
					return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
				}
				return token.Text;
			}
			string[] args = node.Children.Select(ToSql).ToArray();
			string[] templates;
			if (functionDictionary != null && functionDictionary.TryGetValue(node.Name, out templates) && templates != null && templates.Length > 0)
			{
				string template = templates.FirstOrDefault(t => PlaceholderCount(t) == args.Length)
					?? templates.FirstOrDefault(t => t.Contains("{*}"));
				if (template == null)
				{
					if (!InvalidFunctionArgList.Contains(node.Name))
					{
						InvalidFunctionArgList.Add(node.Name);
					}
					return node.Name + "(" + string.Join(", ", args) + ")";
				}
				return PlaceholderRegex.Replace(template.Replace("{*}", string.Join(", ", args)), m => args[int.Parse(m.Groups[1].Value)]);
			}
			if (node.Type == TreeNodeType.Operator)
			{
				switch (node.Name)
				{
					case "-()": return "(-" + args[0] + ")";
					case "%": return "(" + args[0] + " / 100.0)";
					case "^": return "POWER(" + args[0] + ", " + args[1] + ")";
					case "&": return "(" + args[0] + " || " + args[1] + ")";
					case "!=": return "(" + args[0] + " <> " + args[1] + ")";
					default: return "(" + args[0] + " " + node.Name + " " + args[1] + ")";
				}
			}
			if (functionDictionary != null && !functionDictionary.ContainsKey(node.Name) && !InvalidFunctionList.Contains(node.Name))
			{
				InvalidFunctionList.Add(node.Name);
			}
			return node.Name + "(" + string.Join(", ", args) + ")";
		}

		private static int PlaceholderCount(string template)
		{
			MatchCollection matches = PlaceholderRegex.Matches(template);
			return matches.Count == 0 ? 0 : matches.Cast<Match>().Max(m => int.Parse(m.Groups[1].Value)) + 1;
		}
	}
}
