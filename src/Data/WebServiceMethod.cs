/*
 * Calls SOAP web services described by a data source, in one of two modes. In asmx mode the WSDL
 * is turned into C# proxy code that is compiled in memory; methods are then found by reflection
 * and invoked on a new proxy instance. In the other mode the parsed WSDL is kept, method
 * signatures are read from the XSD it imports, and each call posts a hand-built SOAP envelope
 * whose "return" element is converted to the method's return type. GetService is the shared entry
 * point: it caches the proxy type or description per URL in CompiledServices under a static lock.
 * String results of data-object calls then pass through the OnWebServiceExecuteEnd server event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web.Services.Description;
using System.Xml;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Data
{
	/// <summary>
	/// WebServiceMethod
	/// </summary>
	public class WebServiceMethod : MethodObject
	{
		/// <summary>
		/// Static, so every instance shares it; it serializes the cache check, the WSDL download
		/// and the compile in GetService.
		/// </summary>
		private static object lockObject = new object();

		public class Authenication
		{
			/// <summary>
			/// Both invocation paths and GetService compare DataSource.Authentication to this value
			/// before attaching a NetworkCredential.
			/// </summary>
			public const string Basic = "windows";
			public const string Parameter = "parameter";
			public const string SoapHeader = "soapheader";
		}

		/// <summary>
		/// WebServiceMethod
		/// </summary>
		/// <param name="pageInfo">PageInfo</param>
		/// <param name="dataSourceId">int</param>
		public WebServiceMethod(PageInfo pageInfo, int dataSourceId)
			: base(pageInfo, dataSourceId)
		{
		}

		/// <summary>
		/// WebServiceMethod
		/// </summary>
		/// <param name="pageInfo">PageInfo</param>
		/// <param name="dataConnStr">string</param>
		public WebServiceMethod(PageInfo pageInfo, string dataConnStr)
			: base(pageInfo, dataConnStr)
		{
		}

		/// <summary>
		/// ObjectType
		/// </summary>
		public override string ObjectType
		{
			get { return "websvc"; }
		}

		/// <summary>
		/// MethodReturnType
		/// </summary>
		protected override Type MethodReturnType
		{
			// Because this is always string, the server event in Invoke depends only on
			// isDataObjectMethod and pageInfo.
			get { return typeof(string); }
		}

		/// <summary>
		/// IsAsmxWebService
		/// </summary>
		private bool IsAsmxWebService
		{
			// An empty service type counts as asmx.
			get { return DataSource.ServiceType == string.Empty || DataSource.ServiceType == "asmx"; }
		}

		/// <summary>
		/// Gets the MethodData
		/// </summary>
		/// <param name="methodName">string</param>
		/// <returns>MethodData</returns>
		public override MethodData GetMethodData(string methodName)
		{
			// In asmx mode the reflected MethodInfo is wrapped and may be null when no method has
			// that name. Otherwise the list from GetMethods is searched, and an unknown name gives
			// MethodData(null, null).
			if (IsAsmxWebService)
			{
				return new MethodData(GetAsmxInvokeMethod(methodName));
			}

			foreach (MethodData methodData in GetMethods())
			{
				if (methodData.Name == methodName)
					return methodData;
			}

			return new MethodData(null, null);
		}

		/// <summary>
		/// Gets the Methods
		/// </summary>
		/// <returns>MethodData[]</returns>
		protected override MethodData[] GetMethods()
		{
			List<MethodData> methodList = new List<MethodData>();
			if (IsAsmxWebService)
			{
				// DeclaredOnly leaves out members inherited from the proxy's base class, so only
				// the service's own methods are listed.
				Type webServiceInstance = (Type)GetService();
				foreach (MethodInfo methodInfo in webServiceInstance.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
				{
					methodList.Add(new MethodData(methodInfo));
				}
				return methodList.ToArray();
			}

			ServiceDescription webServiceDescription = (ServiceDescription)GetService();

			// Reads the first include of the first schema as an XmlSchemaImport and downloads its
			// schema location. This happens on every call.
			WebRequest webRequestSchemaImports = WebRequest.Create(((System.Xml.Schema.XmlSchemaImport)webServiceDescription.Types.Schemas[0].Includes[0]).SchemaLocation);
			string schemaImports;
			using (WebResponse response = webRequestSchemaImports.GetResponse())
			using (StreamReader sr = new StreamReader(response.GetResponseStream()))
			{
				schemaImports = sr.ReadToEnd();
			}
			XmlDocument schemaImportsXmlDoc = new XmlDocument();
			// With no resolver, external resources referenced by the downloaded XSD are not
			// fetched.
			schemaImportsXmlDoc.XmlResolver = null;
			schemaImportsXmlDoc.LoadXml(schemaImports);
			foreach (Operation operation in webServiceDescription.PortTypes[0].Operations)
			{
				// Only operations with exactly two messages are listed.
				if (operation.Messages.Count != 2)
					continue;

				// The complexType named after the second message supplies, from its first child
				// element, the type passed to MethodData.
				string nodeName = operation.Messages[1].Message.Name;
				XmlNode inputNode = schemaImportsXmlDoc.SelectSingleNode(string.Format("//*[local-name(.)='complexType'][@name='{0}']", nodeName));
				if (inputNode == null)
				{
					throw new Exception(string.Format("Unable to find operation in XSD schema: {0}", nodeName));
				}

				Type methodParamType = null;
				if (inputNode.HasChildNodes && inputNode.FirstChild.HasChildNodes)
				{
					XmlNode firstChild = inputNode.FirstChild.FirstChild;
					methodParamType = GetParamType(firstChild);
				}
				MethodData methodData = new MethodData(operation.Name, methodParamType);

				// The complexType named after the operation lists the parameters in element order.
				// Invoke pairs argument values with these parameters by index.
				XmlNode parameterNode = schemaImportsXmlDoc.SelectSingleNode(string.Format("//*[local-name(.)='complexType'][@name='{0}']", operation.Name));
				if (parameterNode == null)
				{
					throw new Exception(string.Format("Unable to find operation in XSD schema: {0}", operation.Name));
				}

				if (parameterNode.HasChildNodes && parameterNode.FirstChild.HasChildNodes)
				{
					foreach (XmlNode xmlNode in parameterNode.FirstChild.ChildNodes)
					{
						// Each child element needs a name attribute; a missing one throws.
						string paramName = xmlNode.Attributes["name"].Value;
						Type type = GetParamType(xmlNode);
						methodData.Parameters.Add(new MethodDataParam(paramName, type));
					}
				}

				methodList.Add(methodData);
			}


			return methodList.ToArray();
		}

		/// <summary>
		/// Gets the param type
		/// </summary>
		/// <param name="node">XmlNode</param>
		/// <returns>Type</returns>
		private Type GetParamType(XmlNode node)
		{
			// The prefix is removed only when it matches the node's own prefix, and the comparison
			// ignores case. Example: prefix "xs" with type "xs:dateTime" becomes "datetime" and
			// maps to DateTime; "tns:Foo" keeps its prefix and throws.
			string text = node.Attributes["type"].Value;
			if (!string.IsNullOrWhiteSpace(node.Prefix) && text.StartsWith(string.Format("{0}:", node.Prefix)))
			{
				text = text.Substring(node.Prefix.Length + 1);
			}
			switch (text.ToLower())
			{
				case "string":
					return typeof(string);
				case "int":
					return typeof(int);
				case "boolean":
					return typeof(bool);
				case "datetime":
					return typeof(DateTime);
			}
			// The error reports the type text as written in the schema.
			throw new Exception(string.Format("Invalid parameter type: {0}", node.Attributes["type"].Value));
		}

		/// <summary>
		/// Invokes the method
		/// </summary>
		/// <param name="methodName">string</param>
		/// <param name="param">object[]</param>
		/// <param name="isDataObjectMethod">bool</param>
		/// <returns>object</returns>
		public override object Invoke(string methodName, object[] param, bool isDataObjectMethod = true)
		{
			object retVal = null;

			if (IsAsmxWebService)
			{
				Type webServiceInstance = (Type)GetService();
				MethodInfo methodInfo = GetAsmxInvokeMethod(methodName);
				if (methodInfo == null)
					throw new Exception("WebServiceMethod.Invoke: Method: " + methodName + " does not exist");
				// Each call builds a new proxy instance and points it at the data source URL.
				object webServiceClass = Activator.CreateInstance(webServiceInstance);
				((System.Web.Services.Protocols.SoapHttpClientProtocol)(webServiceClass)).Url = DataSource.Url;

				if (webServiceClass is System.Web.Services.Protocols.WebClientProtocol)
				{
					// DbTimeout is in seconds and converted to milliseconds, e.g. 30 becomes
					// 30000. A value of 0 becomes -1, which removes the time limit.
					if (pageInfo != null)
					{
						((System.Web.Services.Protocols.WebClientProtocol)(webServiceClass)).Timeout = pageInfo.SetupData.General.DbTimeout == 0 ? -1 : pageInfo.SetupData.General.DbTimeout * 1000;
					}
					if (DataSource.Authentication == Authenication.Basic)
					{
						((System.Web.Services.Protocols.WebClientProtocol)(webServiceClass)).Credentials = new NetworkCredential(DataSource.UserId, DataSource.Password);
					}
				}

				// Arguments are passed positionally to the reflected method.
				retVal = methodInfo.Invoke(webServiceClass, param);
			}
			else
			{
				// GetMethodData downloads the schema imports again to find the parameter names and
				// return type.
				ServiceDescription webServiceDescription = (ServiceDescription)GetService();
				MethodData methodData = GetMethodData(methodName);

				WebRequest request = System.Net.WebRequest.Create(DataSource.Url);
				request.ContentType = "text/xml;charset=UTF-8;action=\"SOAP:Action\"";
				request.Method = "POST";
				if (DataSource.Authentication == Authenication.Basic)
				{
					request.Credentials = new NetworkCredential(DataSource.UserId, DataSource.Password);
				}

				// The service's target namespace is bound to the loc prefix used for the operation
				// element.
				StringBuilder xmlBuilder = new StringBuilder(
				@"
					<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:loc=""" + webServiceDescription.TargetNamespace + @""">
						<soapenv:Header/>
						<soapenv:Body>"
					);

				xmlBuilder.AppendFormat("<loc:{0}>", methodName);
				// Values pair with parameters by index up to the shorter list. Extra values are
				// dropped, and parameters without a value are left out. A null value is sent as
				// xsi:nil. Other values are converted to text and escaped, e.g. "a<b" becomes
				// "a&lt;b".
				for (int i = 0; i < methodData.Parameters.Count && i < param.Length; i++)
				{
					if (param[i] == null)
						xmlBuilder.AppendFormat("<{0} xsi:nil=\"true\"/>", methodData.Parameters[i].Name);
					else
						xmlBuilder.AppendFormat("<{0}>{1}</{0}>", methodData.Parameters[i].Name, System.Security.SecurityElement.Escape(Convert.ToString(param[i])));
				}
				xmlBuilder.AppendFormat("</loc:{0}>", methodName);
				xmlBuilder.Append(
					@"
						</soapenv:Body>
					</soapenv:Envelope>"
					);

				// Loading the text into an XmlDocument checks that it is well-formed before
				// anything is written to the request.
				var xml = new XmlDocument();
				xml.LoadXml(xmlBuilder.ToString());

				using (var stream = request.GetRequestStream())
				{
					xml.Save(stream);
				}

				using (var response = request.GetResponse())
				{
					using (var responseStream = new StreamReader(response.GetResponseStream()))
					{
						var responseXml = new XmlDocument();
						responseXml.XmlResolver = null;
						responseXml.LoadXml(responseStream.ReadToEnd());

						// Takes the first element named "return" in any namespace and reads its
						// text; an empty element gives "".
						XmlNode returnNode = responseXml.SelectSingleNode("//*[local-name(.)='return']");
						if (returnNode == null)
						{
							throw new Exception(string.Format("Unable to find return node in web request: {0}", methodName));
						}
						string responseValue = returnNode.InnerText;
						// A blank result becomes 0, false or DateTime.MinValue for the matching
						// type. Return types other than string, Int32, Boolean and DateTime leave
						// retVal null.
						switch (methodData.ReturnType.Name.ToLower())
						{
							case "string":
								retVal = responseValue;
								break;
							case "int32":
								retVal = string.IsNullOrWhiteSpace(responseValue) ? 0 : int.Parse(responseValue);
								break;
							case "boolean":
								retVal = string.IsNullOrWhiteSpace(responseValue) ? false : bool.Parse(responseValue);
								break;
							case "datetime":
								retVal = string.IsNullOrWhiteSpace(responseValue) ? DateTime.MinValue : DateTime.Parse(responseValue);
								break;
							default:
								break;
						}
					}
				}
			}

			// Invoke2 passes false, so only data-object calls reach this server event.
			if (isDataObjectMethod && MethodReturnType == typeof(string) && pageInfo != null)
			{
				retVal = pageInfo.Report.ServerEvents.Execute(ServerEventType.OnWebServiceExecuteEnd, retVal, new object[] { retVal });
			}
			return retVal;
		}

		/// <summary>
		/// Invoke
		/// </summary>
		/// <param name="methodName">string</param>
		/// <param name="param">params object[]</param>
		/// <returns>object</returns>
		public override object Invoke2(string methodName, params object[] param)
		{
			return Invoke(methodName, param, false);
		}

		/// <summary>
		/// Gets the web service from the cache, if not cached then compile it
		/// </summary>
		/// <returns>object</returns>
		private object GetService()
		{
			// The lock covers the download and compilation, so callers for other URLs also wait.
			lock (lockObject)
			{
				if (CompiledServices.ContainsKey(DataSource.Url))
				{
					return CompiledServices[DataSource.Url];
				}

				// The WSDL is requested by appending "?wsdl" to the service URL.
				WebRequest webRequest = System.Net.WebRequest.Create(DataSource.Url + "?wsdl");
				if (DataSource.Authentication == Authenication.Basic)
				{
					webRequest.Credentials = new NetworkCredential(DataSource.UserId, DataSource.Password);
				}

				try
				{
					ServiceDescription webServiceDescription;
					using (WebResponse response = webRequest.GetResponse())
					{
						webServiceDescription = ServiceDescription.Read(response.GetResponseStream());
					}
					object retVal;
					if (IsAsmxWebService)
					{
						// Generates proxy code for the SOAP protocol with properties; any import
						// warning stops the load with an exception.
						ServiceDescriptionImporter schemaImporter = new ServiceDescriptionImporter();
						schemaImporter.AddServiceDescription(webServiceDescription, string.Empty, string.Empty);
						schemaImporter.ProtocolName = "Soap";
						schemaImporter.CodeGenerationOptions = System.Xml.Serialization.CodeGenerationOptions.GenerateProperties;

						//generate web service code
						System.CodeDom.CodeNamespace codeNameSpace = new System.CodeDom.CodeNamespace();
						System.CodeDom.CodeCompileUnit codeCompileUnit = new System.CodeDom.CodeCompileUnit();
						codeCompileUnit.Namespaces.Add(codeNameSpace);
						ServiceDescriptionImportWarnings importWarnings = schemaImporter.Import(codeNameSpace, codeCompileUnit);
						if (importWarnings != 0)
						{
							throw new Exception("WebService: " + DataSource.Url + ": " + importWarnings.ToString());
						}

						StringWriter stringWriter = new StringWriter(System.Globalization.CultureInfo.CurrentCulture);
						Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
						provider.GenerateCodeFromNamespace(codeNameSpace, stringWriter, new System.CodeDom.Compiler.CodeGeneratorOptions());

						// The proxy is compiled in memory against the web services and XML
						// assemblies.
						System.CodeDom.Compiler.CompilerParameters compilerParameters = new System.CodeDom.Compiler.CompilerParameters(new string[] { "System.Web.Services.dll", "System.Xml.dll" });
						compilerParameters.GenerateExecutable = false;
						compilerParameters.GenerateInMemory = true;
						compilerParameters.TreatWarningsAsErrors = false;
						compilerParameters.WarningLevel = 4;

						// The proxy type is looked up by the first service's name. If it is not
						// found, the null check below throws.
						retVal = provider.CompileAssemblyFromDom(compilerParameters, codeCompileUnit).CompiledAssembly.GetType(webServiceDescription.Services[0].Name);
					}
					else
						retVal = webServiceDescription;
					if (retVal == null)
						throw new Exception("WebService: " + DataSource.Url + ": is null");
					if (!CompiledServices.ContainsKey(DataSource.Url))
					{
						CompiledServices.Add(DataSource.Url, retVal);
					}
					return retVal;
				}
				catch (System.Net.WebException webException)
				{
					// Web errors are passed through DbConnect.RegisterException and rethrown, and
					// nothing is cached for that URL.
					Exception newException = DbConnect.RegisterException(webException);
					throw newException;
				}
			}
		}

		/// <summary>
		/// Gets the Asmx web method
		/// </summary>
		/// <param name="methodName">string</param>
		/// <returns>MethodInfo</returns>
		private MethodInfo GetAsmxInvokeMethod(string methodName)
		{
			Type webServiceInstance = (Type)GetService();
			// Looks up a public method by name; it returns null when none matches.
			return webServiceInstance.GetMethod(methodName);
		}
	}
}
