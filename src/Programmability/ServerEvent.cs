/*
 * Keeps configured server events, loads and saves them through DataSet rows, and runs the events
 * of a given type. It also compiles custom C#, VB or JavaScript code into in-memory evaluators.
 * ServerEventCollection turns rows of a 'serverevent' table into ServerEvent objects, and each
 * event hands execution to its ServerCode. JavascriptAction gathers script text and declared keys
 * for a client response, which it packages as JavascriptActionData. CompilerBase.GetCompiler picks
 * a language subclass whose templates wrap the code; the constructor compiles, caches and
 * instantiates it, so Evaluate or Aggregate can call it by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using System.Security.Cryptography;

using QuaneVo.Api;
using System.CodeDom.Compiler;
using QuaneVo.Api.Common;
using Newtonsoft.Json;
using System.Web;
using Newtonsoft.Json.Linq;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using SessionInfo = QuaneVo.Api.Common.SessionInfo;

namespace QuaneVo.Api.Programmability {
    /// <summary>
    /// LoadData expects Add to raise WrNonUniqueIdException when an event's id is already present.
    /// </summary>
    public class ServerEventCollection : ConfigCollection<ServerEvent> {

        public ServerEventCollection()
            : base(true) {
        }
        public ServerEventCollection(PageInfo pageInfo)
            : this() {
        }
        /// <summary>
        /// Builds the collection and loads it from the given table at once.
        /// </summary>
        public ServerEventCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false)
            : this() {
            LoadData(pageInfo, dt, isStatic);
        }
        /// <summary>
        /// Reads the table named 'serverevent'; a null DataSet leaves the collection untouched
        /// rather than cleared.
        /// </summary>
        public void LoadData(PageInfo pageInfo, DataSet ds, bool isStatic = false) {
            if (ds != null) {
                LoadData(pageInfo, ds.Tables["serverevent"], isStatic);
            }
        }
        /// <summary>
        /// Replaces all contents. It clears the collection, gives the collection and each loaded
        /// event the same static flag, and links the parent configuration's server events, or null
        /// when there is no parent config.
        /// </summary>
        public void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic = false) {
            Clear();
            IsStatic = isStatic;
            SetParentCollection(pageInfo.SetupData.ParentConfig?.ServerEvents);
            if (dt != null) {
                foreach (DataRow dr in dt.Rows) {
                    var ao = new ServerEvent(pageInfo, dr) { IsStatic = isStatic };
                    try {
                        Add(ao);
                    }
                    catch (WrNonUniqueIdException) {
                        // On a repeated id, an admin session gets the event re-added under a fresh
                        // id from GetUniqueId. For anyone else the exception is rethrown, which
                        // stops the load and keeps the events read so far.
                        if (pageInfo.SetupData.IsAdmin) {
                            ao.Id = GetUniqueId();
                            Add(ao);
                        }
                        else
                            throw;
                    }
                }
            }
        }
        public void Validate(bool removeStaleData) {
        }

        /// <summary>
        /// Appends one new row per local event and keeps rows already in the table, so saving twice
        /// into the same table writes each event twice.
        /// </summary>
        public void SaveData(DataSet ds) {
            DataTable dtao = ds.Tables["serverevent"];
            foreach (ServerEvent ao in IterateLocal()) {
                DataRow dr = dtao.NewRow();
                dtao.Rows.Add(dr);
                ao.SaveData(dr);
            }
        }

        /// <summary>
        /// Searches linearly for the first id above the start that no local event uses; non-static
        /// collections start at 0, static ones at 1000. Example: a non-static collection with ids
        /// 0, 1 and 3 tries 0 and 1, finds both taken, and returns 2.
        /// </summary>
        public int GetUniqueId() {
            var i = IsStatic ? 999 : -1;
            var found = false;
            do {
                found = false;
                i++;
                foreach (var ao in IterateLocal()) {
                    if (i == ao.Id) {
                        found = true;
                        break;
                    }
                }
            } while (found);
            return i;
        }
        /// <summary>
        /// Gives the same answer Execute acts on: false whenever the IsAdmin setting is true,
        /// otherwise whether any event of the type exists.
        /// </summary>
        public bool IsEventDefined(ServerEventType eventType) {
            var isAdmin = (bool?)Settings.GetValue("IsAdmin");
            if (isAdmin == true)
                return false; // Never Execute Server Events in Admin
            return GetItems(eventType).Count > 0;
        }
        /// <summary>
        /// Matches the name exactly and returns the first hit, or null when none matches.
        /// </summary>
        public ServerEvent GetByName(string name) {
            foreach (var ao in this) {
                if (ao.Name == name)
                    return ao;
            }
            return null;
        }
        public ServerEvent GetItem(int id) {
            foreach (var ao in this) {
                if (ao.Id == id)
                    return ao;
            }
            return null;
        }
        /// <summary>
        /// Keeps collection order, which is the order in which Execute runs the events.
        /// </summary>
        public List<ServerEvent> GetItems(ServerEventType eventType) {
            var aos = new List<ServerEvent>();
            foreach (var ao in this) {
                if (ao.EventType == eventType)
                    aos.Add(ao);
            }
            return aos;
        }
        /// <summary>
        /// Every matching event runs before any result is looked at, so all of them take effect.
        /// The first non-null result in collection order wins, else defaultReturnVal is returned;
        /// for example, results null, 5, 7 give 5. Admin sessions and types with no events return
        /// defaultReturnVal without running anything.
        /// </summary>
        public object Execute(ServerEventType eventType, object defaultReturnVal, params object[] param) {
            var isAdmin = (bool?)Settings.GetValue("IsAdmin");
            if (isAdmin == true)
                return defaultReturnVal; // Never Execute Server Events in Admin
            var aos = GetItems(eventType);
            if (aos.Count == 0)
                return defaultReturnVal;
            var retvals = new List<object>();
            foreach (var ao in aos) {
                retvals.Add(ao.Execute(param));
            }
            foreach (var retval in retvals) {
                if (retval != null)
                    return retval;
            }
            return defaultReturnVal;
        }
        /// <summary>
        /// Matches are gathered first and removed afterwards, so the collection is not changed
        /// while IterateLocal is being enumerated. The ids of the removed events are returned.
        /// </summary>
        public List<int> RemoveAllForDataSourceId(int dataSourceId) {
            var removeServerCodes = new List<ServerEvent>();
            var removedIds = new List<int>();
            foreach (var ao in IterateLocal()) {
                if (ao.ServerCode.DataSourceId == dataSourceId) {
                    removeServerCodes.Add(ao);
                    removedIds.Add(ao.Id);
                }
            }

            foreach (var ao in removeServerCodes) {
                Remove(ao);
            }
            return removedIds;
        }
        /// <summary>
        /// Sorts a copy by name; the collection's own order is unchanged.
        /// </summary>
        public List<ServerEvent> GetListSortedByName() {
            var saos = this.ToList();
            saos.Sort((x, y) => { return x.Name.CompareTo(y.Name); });
            return saos;
        }
        /// <summary>
        /// Returns the named event ready for editing. A non-static event comes back as is. A static
        /// one is copied into a non-static event with the same id and name, that copy is added, and
        /// Add's result is returned.
        /// </summary>
        public ServerEvent AllowUpdate(string name) {
            var rao = GetByName(name);
            if (!rao.IsStatic)
                return rao;
            return this.Add(new ServerEvent(rao) {  IsStatic = false });
        }
    }

    /// <summary>
    /// Contains server code that is executed in c#, vb, or javascript
    /// </summary>
    public class ServerEvent : ConfigObj {
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private ServerEventType eventType;

        public ServerCode ServerCode { get; set; }
        public string Name { get; set; }
        public int Id { get; internal set; }
        /// <summary>
        /// The setter logs and calls ParentUpdateCheck only when the value actually changes, so
        /// assigning the same type again does nothing.
        /// </summary>
        public ServerEventType EventType {
            get { return eventType; }
            set {
                if (value != eventType) {
                    logger.Info(string.Format("ServerEvent '{0}' EventType Set To '{1}' (IsStatic:{2})", Name, value, IsStatic));
                    ParentUpdateCheck("EventType");
                    eventType = value;
                }
            }
        }
        /// <summary>
        /// A new event takes its id from the page's server event collection, or a GUID-derived
        /// integer when no page info is given.
        /// </summary>
        public ServerEvent(PageInfo pageInfo) {
            Intitialize(pageInfo);
            this.Id = pageInfo == null ? Utilities.GetGuidInt() : pageInfo.SetupData.ServerEvents.GetUniqueId();
            this.ServerCode = new ServerCode(pageInfo);
        }
        /// <summary>
        /// Reads the id, name and event_type columns; event_type is parsed by name ignoring case,
        /// and an unknown name or a non-numeric id throws.
        /// </summary>
        public ServerEvent(PageInfo pageInfo, DataRow dr) {
            Intitialize(pageInfo);
            this.Id = int.Parse(dr["id"].ToString());
            this.Name = dr["name"].ToString();
            this.EventType = (ServerEventType)Enum.Parse(typeof(ServerEventType), dr["event_type"].ToString(), true);
            this.ServerCode = new ServerCode(pageInfo, dr);
        }
        /// <summary>
        /// ServerCode is shared by reference with the source. The event type is copied straight
        /// into the field, so the setter's logging and ParentUpdateCheck are skipped.
        /// </summary>
        public ServerEvent(ServerEvent other)
            : base(other) {
            this.Name = other.Name;
            this.Id = other.Id;
            this.ServerCode = other.ServerCode;
            this.eventType = other.eventType;
        }
        private void Intitialize(PageInfo pageInfo) {
            EventType = ServerEventType.None;
        }

        public override string ObjectIdentity {
            get { return this.Id.ToString(); }
        }

        /// <summary>
        /// Writes the same columns the DataRow constructor reads, then lets ServerCode add its own
        /// columns to the row.
        /// </summary>
        public void SaveData(DataRow dr) {
            dr["id"] = this.Id;
            dr["name"] = this.Name;
            dr["event_type"] = this.EventType;
            this.ServerCode.SaveData(dr);
        }
        public bool HasGlobalEvent {
            get { return EventType != ServerEventType.None; }
        }
        /// <summary>
        /// Passes the arguments unchanged to ServerCode.
        /// </summary>
        public object Execute(params object[] param) {
            return ServerCode.Execute(param);
        }

        /// <summary>
        /// Builds a new list on each call, so callers can change it without affecting others.
        /// </summary>
        public static List<ServerEventType> GetReportEventTypes() {
            return new List<ServerEventType>() {
                ServerEventType.OnDataCombined,
                ServerEventType.OnReportFailValidation,
                ServerEventType.OnReportExecuteInit,
                ServerEventType.OnReportExecuteStart,
                ServerEventType.OnReportExecuteEnd,
                ServerEventType.OnWebServiceExecuteEnd,
                ServerEventType.OnExecuteSqlStatementConstructed,
                ServerEventType.OnFilterSqlStatementConstructed,
                ServerEventType.OnParameterSqlStatementConstructed,
                ServerEventType.OnOkFiltersDialog,
                ServerEventType.OnLoadReportParameters,
                ServerEventType.OnOkParametersDialog,
                ServerEventType.OnScheduledReportExecuteStart,
                ServerEventType.OnScheduledReportComplete,
                ServerEventType.OnScheduledReportExecuteSuccess,
                ServerEventType.OnDataFieldsRetrieved,
                ServerEventType.OnReportSaveStart,
                ServerEventType.OnAfterLoadReportsList,
                ServerEventType.OnExportCsvCell,
                ServerEventType.OnAfterReportExportSuccess
            };
        }

    }

    /// <summary>
    /// Pairs the generated script with an optional user action name.
    /// </summary>
    public class JavascriptActionData {
        public string jsCode;
        public string userAction;

        public JavascriptActionData()
        { }

        public JavascriptActionData(string jsCode, string userAction) {
            this.jsCode = jsCode;
            this.userAction = userAction;
        }
    }

    /// <summary>
    /// Holds one block of JavaScript; each Set or Load call replaces the text instead of adding to
    /// it.
    /// </summary>
    public class JavascriptAction {
        public StringBuilder JsCode = new StringBuilder("");

        // helps determine whether a particular key has been duplicated or not for unique js variables
        // and prevents them from being declared twice
        HashSet<string> lookup = new HashSet<string>();

        PageInfo pageInfo;

        public JavascriptAction(PageInfo pageInfo) {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Works as check-and-claim. The first call for a key returns false and, by default,
        /// records the key, so the caller emits the declaration once and later calls return true.
        /// Pass false to test without recording.
        /// </summary>
        public bool IsKeyDefined(string key, bool setIfNotDefined = true) {
            if (lookup.Contains(key))
                return true;
            if (setIfNotDefined)
                DefineKey(key);
            return false;
        }
        public void DefineKey(string key) {
            lookup.Add(key);
        }

        /// <summary>
        /// JsCode is cleared before the file is read, so a failed read leaves it empty.
        /// </summary>
        public void LoadJsCodeFromFile (string path) {
            JsCode.Clear();
            JsCode.Append(System.IO.File.ReadAllText(path));
        }

        public void SetJsCode (string value) {
            JsCode.Clear();
            JsCode.Append(value);
        }

        /// <summary>
        /// Uses string.Format placeholders, so literal braces in the script must be doubled.
        /// </summary>
        public void SetJsCodeFormat (string value, params object[] format) {
            JsCode.Clear();
            JsCode.AppendFormat(value, format);
        }

        /// <summary>
        /// Escapes the text for use inside a JavaScript string literal; no surrounding quotes are
        /// added.
        /// </summary>
        public string EncodeString(string str) {
            return HttpUtility.JavaScriptStringEncode(str);
        }

        /// <summary>
        /// The user action is sent as its enum name, or null when none is given.
        /// </summary>
        public JavascriptActionData GetReturnData(UserActionType? userAction = null) {
            return new JavascriptActionData(JsCode.ToString(),
                userAction == null ? null : Enum.GetName(typeof(UserActionType), userAction));
        }
    }

    #region CustomScriptCompiler
    /// <summary>
    /// Used to compile code dynamically (using C#, VB, or JavaScript) at run time
    /// </summary>
    public abstract class CompilerBase {

        /// <summary>
        /// Shared by every compiler in the process and keyed by the string built in the
        /// constructor, so identical code compiles once.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, CompilerResults> compilerResultsCache
                                         = new System.Collections.Concurrent.ConcurrentDictionary<string, CompilerResults>();
        /// <summary>
        /// Number of generated lines before the code, set by GetNamespaces during compilation and
        /// subtracted from the line numbers of errors.
        /// </summary>
        protected int lineNumberOffset = 0;
        protected bool isClassDefinition;

        /// <summary>
        /// Created once per compiler and reused by every Evaluate and Aggregate call, so an
        /// aggregator keeps its state between calls.
        /// </summary>
        object evaluatorInstance;
        Type evaluatorType;

        protected abstract string Language { get; }
        protected abstract string GetMethodSource(bool isClassDefinition);
        protected abstract string GetNamespaces(string[] namespaces, bool isClassDefinition);
        protected abstract string CompilerOptions (string libPath);

        /// <summary>
        /// Session info for each call is built from PageInfoCache at call time, not from the page
        /// info passed to the constructor.
        /// </summary>
        PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }
        SessionInfo GetSessionInfo() { return new SessionInfo(pageInfo); }

        /// <summary>
        /// Compiles the code and creates the evaluator instance, caching successful results unless
        /// isTest is set. The abstract members it calls are overridden by the language subclasses
        /// and rely on no subclass fields.
        /// </summary>
        public CompilerBase(PageInfo pageInfo, string programCode, string[] references, string[] namespaces, bool isClassDefinition, bool isTest) {
            try {
                this.isClassDefinition = isClassDefinition;
                var provider = CodeDomProvider.CreateProvider(Language);
                var compilerParms = new CompilerParameters();
                compilerParms.GenerateExecutable = false;
                compilerParms.GenerateInMemory = true;
                compilerParms.TreatWarningsAsErrors = false;
                // The library path is the relative search path when set, otherwise the base
                // directory without its trailing separator.
                compilerParms.CompilerOptions = CompilerOptions(AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                // Debug builds add symbols and a DEBUG define, write the assembly to disk, and
                // keep the temp files in the TEMP folder.
                if (pageInfo.SetupData.General.IsDebugging) {
                    compilerParms.IncludeDebugInformation = true;
                    compilerParms.GenerateInMemory = false;
                    compilerParms.TempFiles = new TempFileCollection(Environment.GetEnvironmentVariable("TEMP"), true);
                    compilerParms.CompilerOptions += " /d:DEBUG";
                }

                // Caller references go first; System.dll and QuaneVoApi.dll are always added so
                // that the SessionInfo type used by the templates resolves.
                if (references != null) compilerParms.ReferencedAssemblies.AddRange(references);
                compilerParms.ReferencedAssemblies.AddRange(new string[] {
                        "System.dll",
                        "QuaneVoApi.dll"
                    });

                CompilerResults results;
                // The cache key combines the language, class mode, references, namespaces and the
                // program code text. Results that had errors are not cached, so they are
                // recompiled on the next call.
                var cacheKey = string.Join("\n", Language, isClassDefinition.ToString(),
                    references == null ? "" : string.Join(";", references),
                    namespaces == null ? "" : string.Join(";", namespaces),
                    programCode);
                if (isTest || !compilerResultsCache.TryGetValue(cacheKey, out results)) {
                    // The template's {0} receives the using or Imports lines and {1} the code,
                    // which is why the templates double their literal braces.
                    results = provider.CompileAssemblyFromSource(compilerParms,
                        string.Format(GetMethodSource(isClassDefinition),
                            GetNamespaces(namespaces, isClassDefinition),
                            programCode));
                    if (!isTest && results.Errors.Count == 0)
                        compilerResultsCache.TryAdd(cacheKey, results);
                }

                if (results.Errors.Count > 0) {
                    var err = "";
                    for (int i = 0; i < results.Errors.Count; i++) {
                        if (results.Errors[i].Line <= lineNumberOffset)
                            err += string.Format("{0}. <br/>", results.Errors[i].ErrorText.Replace("'wrUdf.Evaluator.Eval(object[], QuaneVo.Api.Common.SessionInfo)': ", ""));
                        else
                            err += string.Format("{0}; Line number:{1} <br/>", results.Errors[i].ErrorText.Replace("'wrUdf.Evaluator.Eval(object[], QuaneVo.Api.Common.SessionInfo)': ", ""), (results.Errors[i].Line - lineNumberOffset));
                    }
                    // Test compiles raise a WrUserMessage for display. Other compiles raise a
                    // plain exception, which the catch below wraps with the language.
                    if (isTest) throw new WrUserMessage(err, WrUserMessageType.Text);
                    else throw new System.Exception(err);
                }

                // For aggregators, VB looks for a class deriving from the template's
                // ICustomAggregator class and C# for one implementing the API's ICustomAggregator
                // interface. Function code always lives in wrUdf.Evaluator.
                if (isClassDefinition) {
                    if (this.GetType() == typeof(VbCompiler)) {
                        evaluatorType = results.CompiledAssembly.DefinedTypes.ToList().Find(dt => dt.BaseType.Name == "ICustomAggregator");
                    } else if (this.GetType() == typeof(CSharpCompiler)) {
                        evaluatorType = results.CompiledAssembly.DefinedTypes.ToList().Find(dt => dt.ImplementedInterfaces.ToList().Exists(ii => ii == typeof(QuaneVo.Api.Custom.ICustomAggregator)));
                    } else {
                        throw new System.Exception("Compiler type not recognized: " + this.GetType()?.ToString());
                    }
                } else {
                    evaluatorType = results.CompiledAssembly.GetType("wrUdf.Evaluator");
                }
                // When no matching type was found, CreateInstance throws and the error is reported
                // as a compiler error.
                evaluatorInstance = Activator.CreateInstance(evaluatorType);
            } catch (WrUserMessage) { throw;
            } catch (System.Exception ex) {
                //Make sure the language is included with the error message
                throw new System.Exception(string.Format("Compiler error: {0}{1} Language={2}",
                    ex.Message, ex.InnerException != null ? "; " + ex.InnerException.Message : "", Language));
            }
        }

        /// <summary>
        /// Aggregators return Result(sessionInfo) and functions return Eval(args, sessionInfo).
        /// Exceptions are unwrapped to the innermost one. With returnExceptionAsString, a
        /// WrUserMessage comes back as its text and any other error as 'Function eval error: ...';
        /// otherwise the exception is rethrown.
        /// </summary>
        public object Evaluate(object[] args, bool returnExceptionAsString = false) {
            try {
                if (isClassDefinition) {
                    return evaluatorType.InvokeMember("Result", BindingFlags.InvokeMethod, null, evaluatorInstance,
                        new object[] { GetSessionInfo() });
                } else {
                    return evaluatorType.InvokeMember("Eval", BindingFlags.InvokeMethod, null, evaluatorInstance,
                        new object[] { args , GetSessionInfo () });
                }
            } catch (Exception ex) {
                while (ex.InnerException != null) ex = ex.InnerException;
                if (returnExceptionAsString) return ex.GetType() == typeof(WrUserMessage) ? ex.Message : string.Format("Function eval error: {0}", ex.Message);
                else throw ex;
            }
        }
        /// <summary>
        /// Feeds one set of values to AddValue with session info put first, so args {v, x} become
        /// AddValue(sessionInfo, v, x). Function code throws here, and errors are handled as in
        /// Evaluate.
        /// </summary>
        public object Aggregate(object[] args, bool returnExceptionAsString = false) {

            try {
                if (!isClassDefinition) throw new System.Exception("Non-aggregate functions cannot aggregate");
                else {
                    var argsList = args.ToList();
                    argsList.Insert(0, GetSessionInfo());
                    return evaluatorType.InvokeMember("AddValue", BindingFlags.InvokeMethod, null, evaluatorInstance, argsList.ToArray());
                }
            } catch (Exception ex) {
                while (ex.InnerException != null) ex = ex.InnerException;
                if (returnExceptionAsString) return ex.GetType() == typeof(WrUserMessage) ? ex.Message : string.Format("Function eval error: {0}", ex.Message);
                else throw ex;
            }
        }

        /// <summary>
        /// Checks the language with CodeDom first, then maps aliases, ignoring case, to a compiler;
        /// a language CodeDom knows but this switch lacks is rejected as unsupported.
        /// </summary>
        public static CompilerBase GetCompiler (PageInfo pageInfo, string language, string programCode,
            bool isClassDefinition = false, string[] references = null, string[] namespaces = null, bool isTest = false) {

            if (!CodeDomProvider.IsDefinedLanguage(language))
                throw new System.Exception(string.Format("Language is not defined: {0}", language));

            // Null namespaces become an empty array because GetNamespaces iterates them. Entries
            // of both arrays are trimmed in place, so the caller's arrays change too.
            namespaces = namespaces ?? new string[] { };
            for (int i = 0; namespaces != null && i < namespaces.Length; i ++)
                namespaces[i] = namespaces[i].Trim();
            for (int i = 0; references != null && i < references.Length; i ++)
                references[i] = references[i].Trim();

            switch (language.ToLower()) {
                case "c#":
                case "cs":
                case "csharp":
                return new CSharpCompiler(pageInfo, programCode, references, namespaces, isClassDefinition, isTest);
                case "vb":
                case "visualbasic":
                return new VbCompiler(pageInfo, programCode, references, namespaces, isClassDefinition, isTest);
                case "js":
                case "javascript":
                return new JScriptCompiler(pageInfo, programCode, references, namespaces, isClassDefinition, isTest);
                default:
                throw new System.Exception(string.Format("Language is not supported: {0}", language));
            }
        }
    }
    public class CSharpCompiler : CompilerBase {
        public CSharpCompiler (PageInfo pageInfo, string langaugeCode, string[] references, string[] namespaces, bool isClassDefinition, bool isTest) :
                    base(pageInfo, langaugeCode, references, namespaces, isClassDefinition, isTest) {
        }
        protected override string Language {
            get { return "c#"; }
        }
        /// <summary>
        /// Gives /optimize, plus /lib:"path" when a path is given.
        /// </summary>
        protected override string CompilerOptions(string libPath) {
            return "/optimize" + (libPath == null ? "" : string.Format(" /lib:\"{0}\"", libPath));
        }
        /// <summary>
        /// Function code becomes the body of Eval and must return a value; class code is placed as
        /// is inside namespace wrUdf.
        /// </summary>
        protected override string GetMethodSource(bool isClassDefinition) {
            if (!isClassDefinition)
                return @"{0}namespace wrUdf {{
					public class Evaluator {{
                        public object Eval(object[] args, QuaneVo.Api.Common.SessionInfo sessionInfo) {{
                            {1}
                        }}
                    }}
                }}";
            else
                // we pass a sessionInfo object into every function now
                return @"{0}namespace wrUdf {{
                            {1}
                }}";
        }

        /// <summary>
        /// The offset counts the using System line, one line per namespace, and the wrapper lines
        /// before the code. That is the namespace line for classes, plus the class and method lines
        /// for functions.
        /// </summary>
        protected override string GetNamespaces(string[] namespaces, bool isClassDefinition) {
            var strns = new StringBuilder("");
            strns.AppendLine("using System;");
            foreach (var ns in namespaces) {
                strns.AppendLine(string.Format("using {0};", ns));
            }
            lineNumberOffset = namespaces.Length + (isClassDefinition ? 2 : 4);
            return strns.ToString();
        }
    }
    public class VbCompiler : CompilerBase {
        public VbCompiler(PageInfo pageInfo, string langaugeCode, string[] references, string[] namespaces, bool isClassDefinition, bool isTest) :
                    base(pageInfo, langaugeCode, references, namespaces, isClassDefinition, isTest) {
        }
        protected override string Language {
            get { return "vb"; }
        }
        /// <summary>
        /// The VB compiler takes /libpath where C# takes /lib.
        /// </summary>
        protected override string CompilerOptions(string libPath) {
            return "/optimize" + (libPath == null ? "" : string.Format(" /libpath:\"{0}\"", libPath));
        }
        /// <summary>
        /// For aggregators, the template supplies an ICustomAggregator base class with overridable
        /// AddValue and Result, which the code's class can inherit from. It also declares a
        /// WrAggregationException class outside the namespace.
        /// </summary>
        protected override string GetMethodSource(bool isClassDefinition) {
            if (!isClassDefinition)
                return @"{0}Namespace wrUdf
					Public Class Evaluator
                        public Function Eval(ByVal args() As Object, ByRef sessionInfo As QuaneVo.Api.Common.SessionInfo) As Object
                            {1}
                        End Function
                    End Class
                End Namespace";
            else
                return @"{0}Namespace wrUdf
                    {1}
					Public Class ICustomAggregator
						Public Overridable Sub AddValue(ByVal sessionInfo As SessionInfo, ByVal value As Object, ParamArray args As Object())
						End Sub
						Public Overridable Function Result(ByVal sessionInfo As SessionInfo) As Object
						End Function
					End Class
                End Namespace
				Public Class WrAggregationException
					Inherits System.ApplicationException
					Public Sub New(ByVal message As String)
						MyBase.New(message)
					End Sub
				End Class";
        }
        protected override string GetNamespaces(string[] namespaces, bool isClassDefinition) {
            var strns = new StringBuilder("");
            strns.AppendLine("Imports System");
            foreach (var ns in namespaces) {
                strns.AppendLine(string.Format("Imports {0}", ns));
            }
            lineNumberOffset = namespaces.Length + (isClassDefinition ? 2 : 4);
            return strns.ToString();
        }
    }
    public class JScriptCompiler : CompilerBase {
        public JScriptCompiler(PageInfo pageInfo, string langaugeCode, string[] references, string[] namespaces, bool isClassDefinition, bool isTest) :
                    base(pageInfo, langaugeCode, references, namespaces, isClassDefinition, isTest) {
        }
        protected override string Language {
            get { return "js"; }
        }
        /// <summary>
        /// No /optimize here, and the options are null when no path is given.
        /// </summary>
        protected override string CompilerOptions(string libPath) {
            return libPath == null ? null : string.Format("/lib:\"{0}\"", libPath);
        }
        /// <summary>
        /// Uses JScript package syntax; class definitions throw, which the base constructor reports
        /// as a compiler error.
        /// </summary>
        protected override string GetMethodSource(bool isClassDefinition) {
            if (isClassDefinition)
                throw new System.Exception("Class definitions are not supported in custom JavaScript code");
            return @"{0}package wrUdf {{
                    public class Evaluator {{
                        function Eval(args, sessionInfo) {{ 
                            {1}
                        }}
                    }}
                }}";
        }
        /// <summary>
        /// Namespaces are ignored, so the offset is just the three wrapper lines.
        /// </summary>
        protected override string GetNamespaces(string[] namespaces, bool isClassDefinition) {
            lineNumberOffset = 3;
            return string.Empty; // namespaces not yet supported for javascript
        }
    }
    #endregion
}
