/*
 * Exposes the public methods of a class loaded from an assembly file as callable data methods.
 * GetService finds the type named by DataSource.Class in the file at DataSource.Assembly and
 * caches it in CompiledServices, so lookup, listing and invocation all share one loaded type.
 */
namespace QuaneVo.Api.Data {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using QuaneVo.Api.Common;

    public class AssemblyMethod : MethodObject {
        private static readonly Logger logger = Log.GetLogger ("Lanvalin Logger");
        /// <summary>
        /// Shared by every instance, so two threads cannot both miss the cache and then both Add
        /// the same key, which would throw.
        /// </summary>
        private static object lockObject = new object();

        public AssemblyMethod (PageInfo pageInfo, int dataSourceId) : base (pageInfo, dataSourceId) { }

        public AssemblyMethod (PageInfo pageInfo, string dataConnStr) : base (pageInfo, dataConnStr) { }

        public override string ObjectType { get { return "assembly"; } }

        protected override Type MethodReturnType { get { return typeof (DataSet); } }

        public override MethodData GetMethodData (string methodName) {
            Type methodType = this.GetService ();
            // Looking up by name alone throws AmbiguousMatchException if the class overloads that
            // name.
            MethodInfo methodInfo = methodType.GetMethod (methodName);

            return new MethodData (methodInfo);
        }

        protected override MethodData[] GetMethods () {
            Type methodType = this.GetService ();
            List<MethodData> methodList = new List<MethodData> ();

            // DeclaredOnly leaves out inherited members such as ToString, so only methods the
            // class itself declares are listed, static and instance alike.
            foreach (MethodInfo methodInfo in methodType.GetMethods (BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                methodList.Add (new MethodData (methodInfo));
            }

            return methodList.ToArray ();
        }

        // params is an array of objects
        public override object Invoke (string methodName, object[] param, bool isDataObjectMethod = true) {
            Type methodType = this.GetService ();
            MethodInfo methodInfo = methodType.GetMethod (methodName);

            if (methodInfo == null) {
                throw new Exception (string.Format ("Assembly method does not exist: {0}.{1}", this.DataSource.Class, methodName));
            }

            // Needs a public parameterless constructor; a new instance is made on every call, so
            // no state carries over between invocations.
            object methodInstance = Activator.CreateInstance (methodType);

            if (methodInstance == null) {
                throw new Exception (string.Format ("Unable to create assembly method instance: {0}.{1}", this.DataSource.Class, methodName));
            }

            return methodInfo.Invoke (methodInstance, param);
        }

        public override object Invoke2 (string methodName, params object[] param) {
            // The false flag is passed, but Invoke does not read it, so both entry points behave
            // the same.
            return this.Invoke (methodName, param, false);
        }

        private Type GetService () {
            // For example, "Reports.dll" and "Sales.Orders" give the key
            // "Reports.dll.Sales.Orders".
            string key = DataSource.Assembly + "." + DataSource.Class;

            lock(lockObject) {
                if (CompiledServices.ContainsKey (key)) {
                    return (Type)CompiledServices[key];
                }
                if (logger.IsDebugEnabled) {
                    logger.Debug ("GetService Getting New Assembly " + key);
                }
                if (File.Exists(DataSource.Assembly) == false) {
                    throw new Exception ("Error in AssemblyMethod.GetService: Assembly: " + DataSource.Assembly + " does not exist");
                }

                // An instance is built only to read its type and is then discarded; CreateInstance
                // returns null when the class name is not found.
                object instance = Assembly.LoadFrom (DataSource.Assembly).CreateInstance (DataSource.Class);

                if (instance == null) {
                    throw new Exception (string.Format ("Assembly class does not exist: {0}", DataSource.Class));
                }

                Type t = instance.GetType ();
                CompiledServices.Add (key, t);

                return t;
            }
        }
    }
}
