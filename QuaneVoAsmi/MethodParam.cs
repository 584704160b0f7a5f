using System;
using System.Reflection;

namespace QuaneVo.AssemblyInterface
{
	/// <summary>
	/// One parameter of a user assembly's method, copied out of the separate AppDomain by value.
	/// </summary>
	[Serializable]
	public class MethodParam
	{
		private string name;
		private Type type;

		/// <summary>
		/// Copies the name and type of a reflected parameter.
		/// </summary>
		/// <param name="parameterInfo">parameter of the reflected method</param>
		public MethodParam(ParameterInfo parameterInfo)
		{
			name = parameterInfo.Name;
			type = parameterInfo.ParameterType;
		}

		/// <summary>
		/// Name of the parameter
		/// </summary>
		public string Name { get { return name; } }

		/// <summary>
		/// Type of the parameter
		/// </summary>
		public Type Type { get { return type; } }
	}
}
