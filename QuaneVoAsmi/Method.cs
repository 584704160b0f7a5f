using System;
using System.Reflection;

namespace QuaneVo.AssemblyInterface
{
	/// <summary>
	/// Name, return type and parameters of a user assembly's method, copied out of the separate
	/// AppDomain by value.
	/// </summary>
	[Serializable]
	public class Method
	{
		private string name;
		private Type returnType;
		private MethodParam[] parameters;

		/// <summary>
		/// Copies the name, return type and parameters of a reflected method.
		/// </summary>
		/// <param name="methodInfo">reflected method</param>
		public Method(MethodInfo methodInfo)
		{
			name = methodInfo.Name;
			returnType = methodInfo.ReturnType;
			ParameterInfo[] parameterInfos = methodInfo.GetParameters();
			parameters = new MethodParam[parameterInfos.Length];
			for (int i = 0; i < parameterInfos.Length; i++)
			{
				parameters[i] = new MethodParam(parameterInfos[i]);
			}
		}

		/// <summary>
		/// Name of the method
		/// </summary>
		public string Name { get { return name; } }

		/// <summary>
		/// Return type of the method
		/// </summary>
		public Type ReturnType { get { return returnType; } }

		/// <summary>
		/// Parameters of the method, in order
		/// </summary>
		public MethodParam[] Parameters { get { return parameters; } }
	}
}
