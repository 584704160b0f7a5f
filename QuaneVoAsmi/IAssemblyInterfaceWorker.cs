namespace QuaneVo.AssemblyInterface
{
	/// <summary>
	/// Calls into a user assembly loaded in a separate AppDomain.
	/// </summary>
	public interface IAssemblyInterfaceWorker
	{
		/// <summary>
		/// Loads the user assembly into the worker's domain.
		/// </summary>
		/// <param name="assemblyName">path of the assembly file</param>
		/// <param name="isDebugging">whether debugging is on</param>
		void Initialize(string assemblyName, bool isDebugging);

		/// <summary>
		/// Gets a public method of a class, or null when the class has none of that name.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <param name="methodName">name of the method</param>
		/// <returns>the method, or null</returns>
		Method GetMethod(string className, string methodName);

		/// <summary>
		/// Gets the public methods a class declares itself.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <returns>the methods</returns>
		Method[] GetMethods(string className);

		/// <summary>
		/// Calls a method of a class and returns its result.
		/// </summary>
		/// <param name="className">full name of the class</param>
		/// <param name="methodName">name of the method</param>
		/// <param name="param">arguments of the call</param>
		/// <returns>the method's result</returns>
		object Invoke(string className, string methodName, object[] param);
	}
}
