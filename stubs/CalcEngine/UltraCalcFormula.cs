// Replacement for the formula evaluator of Infragistics' CalcEngine, which no package registry serves.
// A small recursive-descent parser turns Excel-style formula text (numbers, "strings", 'quoted tokens',
// TRUE/FALSE, #dates#, {names}, [references], + - * / ^ % & = <> != < > <= >=, parentheses and function
// calls) into a TreeNode tree; UltraCalcFormula evaluates it, calling registered
// UltraCalcUserDefinedFunction objects by name and the built-in functions below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Infragistics.WebUI.UltraWebCalcManager;

namespace Infragistics.WebUI.CalcEngine
{
	/// <summary>
	/// A token of a formula: a value, function name or operator, as written.
	/// </summary>
	public class UltraCalcToken
	{
		/// <summary>Creates a token.</summary>
		public UltraCalcToken(string text, int position)
		{
			Text = text;
			Position = position;
		}

		/// <summary>Text of the token as written in the formula.</summary>
		public string Text { get; private set; }

		/// <summary>Offset of the token in the formula text.</summary>
		public int Position { get; private set; }

		/// <summary>The token text.</summary>
		public override string ToString() { return Text; }
	}

	/// <summary>
	/// A token carrying a value: a literal, a quoted token, a {name} or a [reference].
	/// </summary>
	public class UltraCalcValueToken : UltraCalcToken, IUltraCalcValueToken
	{
		/// <summary>Creates a value token.</summary>
		public UltraCalcValueToken(string text, int position, UltraCalcValue value, bool isQuoted)
			: base(text, position)
		{
			Value = value;
			IsQuoted = isQuoted;
		}

		/// <summary>The literal value of the token.</summary>
		public UltraCalcValue Value { get; private set; }

		/// <summary>True for a single-quoted token, whose value SetTokenValue may replace.</summary>
		public bool IsQuoted { get; private set; }
	}

	/// <summary>
	/// Thrown by the parser on a syntax error.
	/// </summary>
	public class UltraCalcSyntaxException : Exception
	{
		/// <summary>Creates the exception.</summary>
		public UltraCalcSyntaxException(string message) : base(message) { }
	}

	/// <summary>
	/// Parses formula text into a tree of TreeNode&lt;string&gt; and a token list.
	/// </summary>
	internal class UltraCalcParser
	{
		private class Lexeme
		{
			public string Kind;   // num, str, qstr, date, brace, ref, ident, func, op, (, ), ,
			public string Text;
			public int Pos;
			public object Value;
			public int TokenIndex = -1;
		}

		private readonly string text;
		private readonly List<Lexeme> lexemes = new List<Lexeme>();
		private int current;

		public readonly List<UltraCalcToken> Tokens = new List<UltraCalcToken>();

		public UltraCalcParser(string text)
		{
			this.text = text ?? "";
		}

		/// <summary>Parses the whole text; throws UltraCalcSyntaxException on an error.</summary>
		public TreeNode<string> Parse()
		{
			Lex();
			if (lexemes.Count == 0)
			{
				throw new UltraCalcSyntaxException("The formula is empty");
			}
			TreeNode<string> root = ParseComparison();
			if (current < lexemes.Count)
			{
				throw Unexpected(lexemes[current]);
			}
			return root;
		}

		private UltraCalcSyntaxException Unexpected(Lexeme lexeme)
		{
			return new UltraCalcSyntaxException(string.Format("Syntax error: unexpected '{0}' at position {1}", lexeme.Text, lexeme.Pos + 1));
		}

		private void Lex()
		{
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				int start = i;
				if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
				{
					while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
					if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
					{
						int j = i + 1;
						if (j < text.Length && (text[j] == '+' || text[j] == '-')) j++;
						if (j < text.Length && char.IsDigit(text[j]))
						{
							i = j;
							while (i < text.Length && char.IsDigit(text[i])) i++;
						}
					}
					string num = text.Substring(start, i - start);
					double d;
					if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
					{
						throw new UltraCalcSyntaxException(string.Format("Syntax error: invalid number '{0}' at position {1}", num, start + 1));
					}
					Add("num", num, start, d);
				}
				else if (c == '"' || c == '\'')
				{
					StringBuilder sb = new StringBuilder();
					i++;
					bool closed = false;
					while (i < text.Length)
					{
						if (text[i] == c)
						{
							if (i + 1 < text.Length && text[i + 1] == c) { sb.Append(c); i += 2; continue; }
							i++;
							closed = true;
							break;
						}
						sb.Append(text[i++]);
					}
					if (!closed)
					{
						throw new UltraCalcSyntaxException(string.Format("Syntax error: unterminated string starting at position {0}", start + 1));
					}
					Add(c == '"' ? "str" : "qstr", text.Substring(start, i - start), start, sb.ToString());
				}
				else if (c == '#' || c == '{' || c == '[')
				{
					char close = c == '#' ? '#' : c == '{' ? '}' : ']';
					int end = text.IndexOf(close, i + 1);
					if (end < 0)
					{
						throw new UltraCalcSyntaxException(string.Format("Syntax error: missing '{0}' for '{1}' at position {2}", close, c, start + 1));
					}
					string whole = text.Substring(start, end - start + 1);
					i = end + 1;
					if (c == '#')
					{
						DateTime date;
						if (!DateTime.TryParse(whole.Substring(1, whole.Length - 2), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
						{
							throw new UltraCalcSyntaxException(string.Format("Syntax error: invalid date {0} at position {1}", whole, start + 1));
						}
						Add("date", whole, start, date);
					}
					else
					{
						Add(c == '{' ? "brace" : "ref", whole, start, whole);
					}
				}
				else if (char.IsLetter(c) || c == '_')
				{
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.')) i++;
					string name = text.Substring(start, i - start);
					int j = i;
					while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
					if (j < text.Length && text[j] == '(')
					{
						Add("func", name, start, null);
					}
					else if (string.Equals(name, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "false", StringComparison.OrdinalIgnoreCase))
					{
						Add("bool", name, start, string.Equals(name, "true", StringComparison.OrdinalIgnoreCase));
					}
					else
					{
						Add("ident", name, start, name);
					}
				}
				else
				{
					string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
					if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "==")
					{
						Add("op", two == "==" ? "=" : two, start, null);
						i += 2;
					}
					else if ("+-*/^&%=<>".IndexOf(c) >= 0)
					{
						Add("op", c.ToString(), start, null);
						i++;
					}
					else if (c == '(' || c == ')' || c == ',')
					{
						lexemes.Add(new Lexeme { Kind = c.ToString(), Text = c.ToString(), Pos = start });
						i++;
					}
					else
					{
						throw new UltraCalcSyntaxException(string.Format("Syntax error: unexpected character '{0}' at position {1}", c, start + 1));
					}
				}
			}
		}

		private void Add(string kind, string lexText, int pos, object value)
		{
			Lexeme lexeme = new Lexeme { Kind = kind, Text = lexText, Pos = pos, Value = value };
			if (kind == "op" || kind == "func")
			{
				Tokens.Add(new UltraCalcToken(lexText, pos));
			}
			else
			{
				object literal = value;
				if (kind == "ident")
				{
					literal = new UltraCalcErrorValue(UltraCalcErrorCode.Name, "Unknown name: " + lexText);
				}
				else if (kind == "ref")
				{
					literal = new UltraCalcErrorValue(UltraCalcErrorCode.Reference, "Unknown reference: " + lexText);
				}
				Tokens.Add(new UltraCalcValueToken(lexText, pos, new UltraCalcValue(literal), kind == "qstr"));
			}
			lexeme.TokenIndex = Tokens.Count - 1;
			lexemes.Add(lexeme);
		}

		private Lexeme Peek()
		{
			return current < lexemes.Count ? lexemes[current] : null;
		}

		private bool IsOp(Lexeme lexeme, params string[] ops)
		{
			return lexeme != null && lexeme.Kind == "op" && ops.Contains(lexeme.Text);
		}

		private TreeNode<string> OperatorNode(Lexeme op, string name, params TreeNode<string>[] children)
		{
			TreeNode<string> node = new TreeNode<string>(name, TreeNodeType.Operator, op.TokenIndex);
			node.Children.AddRange(children);
			return node;
		}

		private TreeNode<string> ParseComparison()
		{
			TreeNode<string> left = ParseConcat();
			while (IsOp(Peek(), "=", "<>", "!=", "<", ">", "<=", ">="))
			{
				Lexeme op = lexemes[current++];
				left = OperatorNode(op, op.Text, left, ParseConcat());
			}
			return left;
		}

		private TreeNode<string> ParseConcat()
		{
			TreeNode<string> left = ParseAdditive();
			while (IsOp(Peek(), "&"))
			{
				Lexeme op = lexemes[current++];
				left = OperatorNode(op, op.Text, left, ParseAdditive());
			}
			return left;
		}

		private TreeNode<string> ParseAdditive()
		{
			TreeNode<string> left = ParseMultiplicative();
			while (IsOp(Peek(), "+", "-"))
			{
				Lexeme op = lexemes[current++];
				left = OperatorNode(op, op.Text, left, ParseMultiplicative());
			}
			return left;
		}

		private TreeNode<string> ParseMultiplicative()
		{
			TreeNode<string> left = ParsePower();
			while (IsOp(Peek(), "*", "/"))
			{
				Lexeme op = lexemes[current++];
				left = OperatorNode(op, op.Text, left, ParsePower());
			}
			return left;
		}

		private TreeNode<string> ParsePower()
		{
			TreeNode<string> left = ParseUnary();
			while (IsOp(Peek(), "^"))
			{
				Lexeme op = lexemes[current++];
				left = OperatorNode(op, op.Text, left, ParseUnary());
			}
			return left;
		}

		private TreeNode<string> ParseUnary()
		{
			if (IsOp(Peek(), "-"))
			{
				Lexeme op = lexemes[current++];
				return OperatorNode(op, "-()", ParseUnary());
			}
			if (IsOp(Peek(), "+"))
			{
				current++;
				return ParseUnary();
			}
			TreeNode<string> operand = ParsePrimary();
			while (IsOp(Peek(), "%"))
			{
				Lexeme op = lexemes[current++];
				operand = OperatorNode(op, "%", operand);
			}
			return operand;
		}

		private TreeNode<string> ParsePrimary()
		{
			Lexeme lexeme = Peek();
			if (lexeme == null)
			{
				throw new UltraCalcSyntaxException("Syntax error: the formula ends unexpectedly");
			}
			current++;
			switch (lexeme.Kind)
			{
				case "(":
					{
						TreeNode<string> inner = ParseComparison();
						Expect(")");
						return inner;
					}
				case "func":
					{
						TreeNode<string> node = new TreeNode<string>(lexeme.Text.ToLowerInvariant(), TreeNodeType.Function, lexeme.TokenIndex);
						Expect("(");
						if (Peek() != null && Peek().Kind == ")")
						{
							current++;
							return node;
						}
						while (true)
						{
							node.Children.Add(ParseComparison());
							Lexeme next = Peek();
							if (next != null && next.Kind == ",") { current++; continue; }
							Expect(")");
							return node;
						}
					}
				case "num":
				case "str":
				case "qstr":
				case "bool":
				case "date":
				case "brace":
				case "ref":
				case "ident":
					return new TreeNode<string>(lexeme.Text, TreeNodeType.Value, lexeme.TokenIndex);
				default:
					throw Unexpected(lexeme);
			}
		}

		private void Expect(string kind)
		{
			Lexeme lexeme = Peek();
			if (lexeme == null)
			{
				throw new UltraCalcSyntaxException(string.Format("Syntax error: missing '{0}' at the end of the formula", kind));
			}
			if (lexeme.Kind != kind)
			{
				throw Unexpected(lexeme);
			}
			current++;
		}
	}

	/// <summary>
	/// A parsed formula that can be evaluated: quoted tokens take the values given by SetTokenValue,
	/// functions are looked up among the registered ones first, then among the built-in ones.
	/// </summary>
	public class UltraCalcFormula
	{
		private readonly string formulaText;
		private readonly TreeNode<string> root;
		private readonly List<UltraCalcToken> tokens;
		private readonly string parseError;
		private readonly Dictionary<string, UltraCalcUserDefinedFunction> functions = new Dictionary<string, UltraCalcUserDefinedFunction>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> tokenValues = new Dictionary<string, object>();
		// The function check depends on the registered functions, so it is redone after a registration.
		private string functionError;
		private bool functionsChecked;

		/// <summary>Parses the formula text (without a leading '=').</summary>
		public UltraCalcFormula(string formulaText)
		{
			this.formulaText = formulaText ?? "";
			UltraCalcParser parser = new UltraCalcParser(this.formulaText);
			try
			{
				root = parser.Parse();
			}
			catch (UltraCalcSyntaxException e)
			{
				parseError = e.Message;
			}
			tokens = parser.Tokens;
		}

		/// <summary>The formula text.</summary>
		public string FormulaText { get { return formulaText; } }

		/// <summary>Root of the parse tree; null after a syntax error.</summary>
		public TreeNode<string> Root { get { return root; } }

		/// <summary>Tokens of the formula in text order.</summary>
		public List<UltraCalcToken> Tokens { get { return tokens; } }

		/// <summary>Adds a function; a later one with the same name replaces the earlier.</summary>
		public void RegisterFunction(UltraCalcUserDefinedFunction function)
		{
			functions[function.Name] = function;
			functionsChecked = false;
		}

		/// <summary>True when the text does not parse, or calls an unknown function or a function with
		/// a wrong number of arguments.</summary>
		public bool HasSyntaxError { get { return SyntaxError != null; } }

		/// <summary>Text of the syntax error, or null.</summary>
		public string SyntaxError
		{
			get
			{
				if (!functionsChecked)
				{
					functionError = CheckFunctions(root);
					functionsChecked = true;
				}
				return parseError ?? functionError;
			}
		}

		private string CheckFunctions(TreeNode<string> node)
		{
			if (node == null)
			{
				return null;
			}
			if (node.Type == TreeNodeType.Function)
			{
				UltraCalcUserDefinedFunction udf;
				int min, max;
				if (functions.TryGetValue(node.Name, out udf))
				{
					min = udf.MinArgs;
					max = udf.MaxArgs;
				}
				else if (!UltraCalcBuiltIns.TryGetArgCounts(node.Name, out min, out max))
				{
					return string.Format("Syntax error: unknown function '{0}' at position {1}", tokens[node.TokenIndex].Text, tokens[node.TokenIndex].Position + 1);
				}
				if (node.Children.Count < min || node.Children.Count > max)
				{
					return string.Format("Syntax error: function '{0}' takes {1} argument(s), {2} given", tokens[node.TokenIndex].Text,
						min == max ? min.ToString() : max == int.MaxValue ? "at least " + min : min + " to " + max, node.Children.Count);
				}
			}
			foreach (TreeNode<string> child in node.Children)
			{
				string error = CheckFunctions(child);
				if (error != null)
				{
					return error;
				}
			}
			return null;
		}

		/// <summary>Gives the quoted token 'token' the value used by later evaluations.</summary>
		public void SetTokenValue(string token, object value)
		{
			tokenValues[token] = value;
		}

		/// <summary>Evaluates the formula; a syntax or evaluation problem gives an error value.</summary>
		public UltraCalcValue Evaluate()
		{
			string syntaxError = SyntaxError;
			if (syntaxError != null)
			{
				return new UltraCalcValue(new UltraCalcErrorValue(UltraCalcErrorCode.Value, syntaxError));
			}
			return Eval(root);
		}

		private UltraCalcValue Eval(TreeNode<string> node)
		{
			switch (node.Type)
			{
				case TreeNodeType.Value:
					{
						UltraCalcValueToken token = (UltraCalcValueToken)tokens[node.TokenIndex];
						object value;
						if (token.IsQuoted && tokenValues.TryGetValue((string)token.Value.Value, out value))
						{
							return value as UltraCalcValue ?? new UltraCalcValue(value);
						}
						return token.Value;
					}
				case TreeNodeType.Operator:
					return EvalOperator(node);
				default:
					return EvalFunction(node);
			}
		}

		private UltraCalcValue EvalOperator(TreeNode<string> node)
		{
			UltraCalcValue[] args = node.Children.Select(Eval).ToArray();
			foreach (UltraCalcValue arg in args)
			{
				if (arg.IsError)
				{
					return arg;
				}
			}
			switch (node.Name)
			{
				case "&":
					return new UltraCalcValue(args[0].ToString() + args[1].ToString());
				case "=": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) == 0);
				case "<>":
				case "!=": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) != 0);
				case "<": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) < 0);
				case ">": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) > 0);
				case "<=": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) <= 0);
				case ">=": return new UltraCalcValue(UltraCalcValue.Compare(args[0], args[1]) >= 0);
			}
			double[] numbers = new double[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].TryToDouble(out numbers[i]))
				{
					return UltraCalcBuiltIns.Error(UltraCalcErrorCode.Value, string.Format("'{0}' is not a number", args[i]));
				}
			}
			double result;
			switch (node.Name)
			{
				case "+": result = numbers[0] + numbers[1]; break;
				case "-": result = numbers[0] - numbers[1]; break;
				case "*": result = numbers[0] * numbers[1]; break;
				case "/":
					if (numbers[1] == 0)
					{
						return UltraCalcBuiltIns.Error(UltraCalcErrorCode.Div, "Division by zero");
					}
					result = numbers[0] / numbers[1];
					break;
				case "^": result = Math.Pow(numbers[0], numbers[1]); break;
				case "-()": result = -numbers[0]; break;
				case "%": result = numbers[0] / 100; break;
				default:
					return UltraCalcBuiltIns.Error(UltraCalcErrorCode.Value, "Unknown operator " + node.Name);
			}
			if (double.IsNaN(result) || double.IsInfinity(result))
			{
				return UltraCalcBuiltIns.Error(UltraCalcErrorCode.Num, "The result is not a finite number");
			}
			return new UltraCalcValue(result);
		}

		private UltraCalcValue EvalFunction(TreeNode<string> node)
		{
			string name = node.Name;
			UltraCalcUserDefinedFunction udf;
			if (functions.TryGetValue(name, out udf))
			{
				UltraCalcNumberStack stack = new UltraCalcNumberStack();
				foreach (TreeNode<string> child in node.Children)
				{
					stack.Push(Eval(child));
				}
				return udf.PerformEvaluation(stack, node.Children.Count);
			}
			// if and iferror evaluate only the branch they return.
			if (name == "if")
			{
				UltraCalcValue condition = Eval(node.Children[0]);
				if (condition.IsError)
				{
					return condition;
				}
				bool isTrue;
				try
				{
					isTrue = condition.ToBoolean();
				}
				catch (FormatException e)
				{
					return UltraCalcBuiltIns.Error(UltraCalcErrorCode.Value, e.Message);
				}
				if (isTrue)
				{
					return node.Children.Count > 1 ? Eval(node.Children[1]) : new UltraCalcValue(true);
				}
				return node.Children.Count > 2 ? Eval(node.Children[2]) : new UltraCalcValue(false);
			}
			if (name == "iferror")
			{
				UltraCalcValue value = Eval(node.Children[0]);
				return value.IsError ? Eval(node.Children[1]) : value;
			}
			return UltraCalcBuiltIns.Call(name, node.Children.Select(Eval).ToArray());
		}
	}
}
