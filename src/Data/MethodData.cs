/*
 * Holds a method's name, return type and parameter list, filled from a MethodInfo, from a
 * QuaneVo.AssemblyInterface.Method, or from a name and return type alone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data {

    public class MethodDataParam {
        string name;
        Type type;

        public MethodDataParam(string name, Type type) {
            this.name = name;
            this.type = type;
        }
        public MethodDataParam (QuaneVo.AssemblyInterface.MethodParam methodParam) : this(methodParam.Name, methodParam.Type) {
        }
        public string Name { get { return name; } }
        public Type Type { get { return type; } }
    }

    public class MethodData {
        /// <summary>
        /// A null MethodInfo is passed on as a null Method, which leaves name and returnType null
        /// and the parameter list empty, so IsValid is false.
        /// </summary>
        public MethodData (MethodInfo methodInfo) : this(methodInfo == null ? null: new QuaneVo.AssemblyInterface.Method(methodInfo)) {
        }

        List<MethodDataParam> parameters = new List<MethodDataParam>();
        public MethodData(QuaneVo.AssemblyInterface.Method method) {
            if (method != null) {
                name = method.Name;
                returnType = method.ReturnType;
                foreach (QuaneVo.AssemblyInterface.MethodParam param in method.Parameters) {
                    parameters.Add(new MethodDataParam(param));
                }
            }

        }
        public MethodData(string name, Type returnType) {
            this.name = name;
            this.returnType = returnType;
        }

        string name;
        public string Name { get { return name; } }

        /// <summary>
        /// True only when the name contains a non-whitespace character.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrWhiteSpace(name); } }
        Type returnType;
        public Type ReturnType { get { return returnType; } }

        /// <summary>
        /// Returns the list itself, so callers that add or remove parameters change this object.
        /// </summary>
        public List<MethodDataParam> Parameters { get { return parameters; } }
    }
}
