using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A user defined function of the configuration: a formula, filter or custom aggregate
    /// function written in program code, or an invoked method when Language is "invoke" (the
    /// program code then holds the method's connection string, e.g. "assembly=a.dll;class=C;method=M").
    /// </summary>
    public class UdfFunction : ConfigObj
    {
        private const string InvokeLanguage = "invoke";

        private string name;

        /// <summary>
        /// Creates an empty function.
        /// </summary>
        public UdfFunction()
        {
        }

        /// <summary>
        /// Copies another function; the copy is not static.
        /// </summary>
        public UdfFunction(UdfFunction other)
            : base(other)
        {
            this.name = other.name;
            this.Type = other.Type;
            this.Description = other.Description;
            this.Example = other.Example;
            this.ExampleExplanation = other.ExampleExplanation;
            this.Category = other.Category;
            this.Language = other.Language;
            this.EventType = other.EventType;
            this.ProgramCode = other.ProgramCode;
            this.AvailableIn = other.AvailableIn;
            this.FilterReturnType = other.FilterReturnType;
            this.Weight = other.Weight;
            this.VariableArguments = other.VariableArguments;
            this.DisableDatabaseGrouping = other.DisableDatabaseGrouping;
            this.References = new List<string>(other.References);
            this.Namespaces = new List<string>(other.Namespaces);
            this.ArgumentsList = other.ArgumentsList.Select(a => new FormulaFunctionArgumentInfo() { Name = a.Name, Description = a.Description, Required = a.Required }).ToList();
        }

        /// <summary>
        /// The function name is its identity in the collection.
        /// </summary>
        public override string ObjectIdentity
        {
            get { return name; }
        }

        /// <summary>
        /// Name of the function as written in formulas.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    string oldName = name;
                    name = value;

                    if (oldName != null)
                    {
                        IdentityChangeDelegate?.Invoke(this, oldName);
                    }
                }
            }
        }

        /// <summary>Formula or event function.</summary>
        public UdfFunctionType Type { get; set; } = UdfFunctionType.Formula;

        /// <summary>Description shown in the formula editor.</summary>
        public string Description { get; set; } = "";

        /// <summary>Example call shown in the formula editor.</summary>
        public string Example { get; set; }

        /// <summary>Explanation of the example.</summary>
        public string ExampleExplanation { get; set; }

        /// <summary>Category (or comma separated categories) of the function.</summary>
        public string Category { get; set; } = "";

        /// <summary>Language of the program code (cs, vb, js) or "invoke".</summary>
        public string Language { get; set; } = "cs";

        /// <summary>Server event the function handles, for event functions.</summary>
        public ServerEventType? EventType { get; set; }

        /// <summary>Program code of the function, or the method connection string when invoked.</summary>
        public string ProgramCode { get; set; } = "";

        /// <summary>Where the function can be used.</summary>
        public UdfFunctionAvailableType AvailableIn { get; set; } = UdfFunctionAvailableType.Formula;

        /// <summary>Return type name: String, Integer, Decimal or Date.</summary>
        public string FilterReturnType { get; set; } = "String";

        /// <summary>Sort weight of the function in lists.</summary>
        public int Weight { get; set; }

        /// <summary>True when the last argument may repeat.</summary>
        public bool VariableArguments { get; set; }

        /// <summary>True when a detail cell using the function must not be grouped in the database.</summary>
        public bool DisableDatabaseGrouping { get; set; }

        /// <summary>Assemblies referenced by the program code.</summary>
        public List<string> References { get; set; } = new List<string>();

        /// <summary>Namespaces imported by the program code.</summary>
        public List<string> Namespaces { get; set; } = new List<string>();

        /// <summary>The arguments of the function.</summary>
        public List<FormulaFunctionArgumentInfo> ArgumentsList { get; set; } = new List<FormulaFunctionArgumentInfo>();

        /// <summary>
        /// The arguments as a JSON array of {Name, Description, Required}.
        /// </summary>
        public string ArgumentsJson
        {
            get { return JsonConvert.SerializeObject(ArgumentsList); }
            set
            {
                ArgumentsList = string.IsNullOrWhiteSpace(value)
                    ? new List<FormulaFunctionArgumentInfo>()
                    : JsonConvert.DeserializeObject<List<FormulaFunctionArgumentInfo>>(value) ?? new List<FormulaFunctionArgumentInfo>();
            }
        }

        /// <summary>Number of required arguments.</summary>
        public int MinArguments
        {
            get { return ArgumentsList.Count(a => a.Required); }
        }

        /// <summary>Number of arguments; unbounded with variable arguments.</summary>
        public int MaxArguments
        {
            get { return VariableArguments ? int.MaxValue : ArgumentsList.Count; }
        }

        /// <summary>True for a custom aggregate function.</summary>
        public bool IsCustomAggregate
        {
            get { return AvailableIn == UdfFunctionAvailableType.CustomAggregate; }
        }

        /// <summary>True when the function invokes a method instead of compiling program code.</summary>
        public bool IsInvoke
        {
            get { return string.Equals(Language, InvokeLanguage, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Connection string of the invoked method.</summary>
        public string ConnStr
        {
            get { return ProgramCode; }
        }

        /// <summary>Name of the invoked method (the "method" entry of the connection string).</summary>
        public string MethodName
        {
            get { return new ParameterString(ProgramCode).GetParam("method"); }
        }

        /// <summary>
        /// Evaluates the function without arguments (as filters do with date functions) and
        /// converts the result to the given return type. The value is kept in the PageInfo's
        /// CachedFunctionValues, so a function runs once per PageInfo.
        /// </summary>
        public object EvaluateFunction(string returnType)
        {
            string key = "UdfFunction:" + Name + ":" + returnType;
            object value = pageInfo.CachedFunctionValues.GetValue(key);
            if (value != null)
            {
                return value;
            }

            object result;
            if (IsInvoke)
            {
                result = MethodObject.GetMethod(pageInfo, ConnStr).Invoke(MethodName, new object[0], true);
            }
            else
            {
                var compiler = CompilerBase.GetCompiler(pageInfo, Language, pageInfo.SetupData.Parameters.SetValues(ProgramCode, true),
                                                        IsCustomAggregate, References.ToArray(), Namespaces.ToArray(), false);
                result = compiler.Evaluate(new object[0], false);
            }

            switch (returnType)
            {
                case "Date":
                    value = Convert.ToDateTime(result, PageInfo.InternalCulture);
                    break;
                case "Integer":
                    value = Convert.ToInt32(result, PageInfo.InternalCulture);
                    break;
                case "Decimal":
                    value = Convert.ToDecimal(result, PageInfo.InternalCulture);
                    break;
                default:
                    value = Convert.ToString(result, PageInfo.InternalCulture);
                    break;
            }

            pageInfo.CachedFunctionValues.SetValue(key, value);
            return value;
        }

        /// <summary>
        /// Returns a copy of the function.
        /// </summary>
        public UdfFunction Clone()
        {
            return new UdfFunction(this);
        }

        public override string ToString()
        {
            return "UdfFunction " + Name;
        }
    }
}
