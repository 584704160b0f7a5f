using System;
using System.Reflection;

namespace QuaneVo.AssemblyInterface
{
	/// <summary>
	/// Lives in a separate AppDomain, loads one user assembly there and calls its methods, so the
	/// assembly can be unloaded with the domain.
	/// </summary>
	public class AssemblyInterfaceWorker : MarshalByRefObject, IAssemblyInterfaceWorker
	{
		private Assembly assembly;

		/// <summary>
		/// Keeps the worker alive as long as its domain, so a cached domain stays callable.
		/// </summary>
		/// <returns>null, for an unlimited lease</returns>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Loads the user assembly into this domain.
		/// </summary>
		/// <param name="assemblyName">path of the assembly file</param>
		/// <param name="isDebugging">whether debugging is on; the caller builds a new domain when it
		/// changes, and the assembly loads the same way either way</param>
		public void Initialize(string assemblyName, bool isDebugging)
		{
			assembly = Assembly.LoadFrom(assemblyName);
		}

		/// <summary>
		/// Gets a public method of a class, or null when the class has none of that name.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <param name="methodName">name of the method</param>
		/// <returns>the method, or null</returns>
		public Method GetMethod(string className, string methodName)
		{
			MethodInfo methodInfo = GetClass(className).GetMethod(methodName);
			return methodInfo == null ? null : new Method(methodInfo);
		}

		/// <summary>
		/// Gets the public static and instance methods a class declares itself.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <returns>the methods</returns>
		public Method[] GetMethods(string className)
		{
			MethodInfo[] methodInfos = GetClass(className).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			Method[] methods = new Method[methodInfos.Length];
			for (int i = 0; i < methodInfos.Length; i++)
			{
				methods[i] = new Method(methodInfos[i]);
			}
			return methods;
		}

		/// <summary>
		/// Calls a method of a class: a static method directly, an instance method on a new
		/// instance of the class.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <param name="methodName">name of the method</param>
		/// <param name="param">arguments of the call</param>
		/// <returns>the method's result</returns>
		public object Invoke(string className, string methodName, object[] param)
		{
			Type type = GetClass(className);
			MethodInfo methodInfo = type.GetMethod(methodName);
			if (methodInfo == null)
			{
				throw new Exception(string.Format("Assembly method does not exist: {0}.{1}", className, methodName));
			}
			object instance = methodInfo.IsStatic ? null : Activator.CreateInstance(type);
			return methodInfo.Invoke(instance, param);
		}

		private Type GetClass(string className)
		{
			if (assembly == null)
			{
				throw new InvalidOperationException("The worker has no assembly loaded: call Initialize first.");
			}
			Type type = assembly.GetType(className);
			if (type == null)
			{
				throw new Exception(string.Format("Assembly class does not exist: {0}", className));
			}
			return type;
		}
	}
}
