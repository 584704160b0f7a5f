using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Services.Description;
using System.Xml.Linq;

namespace QuaneVo.Example.Host
{
    /// <summary>
    /// Serves DataService without IIS: its WSDL and its SOAP 1.1 calls, over HttpListener.
    /// </summary>
    public static class DataServiceHost
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Serves the service at the prefix (e.g. "http://127.0.0.1:8091/") until the returned listener
        /// is closed: a GET answers the WSDL, a POST runs the SOAP call of its body.
        /// </summary>
        public static HttpListener Serve(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            var body = new MemoryStream();
            if (context.Request.HttpMethod == "GET")
            {
                var reflector = new ServiceDescriptionReflector();
                reflector.Reflect(typeof(DataService), context.Request.Url.GetLeftPart(UriPartial.Path));
                reflector.ServiceDescriptions[0].Write(body);
            }
            else
            {
                XNamespace ns = DataService.Namespace;
                XElement call = XDocument.Load(context.Request.InputStream).Descendants(Soap + "Body").Elements().First();
                MethodInfo method = typeof(DataService).GetMethod(call.Name.LocalName);
                object[] args = method.GetParameters().Select(p => Argument((string)call.Element(ns + p.Name), p.ParameterType)).ToArray();
                object result = method.Invoke(new DataService(), args);
                // A void method or a null result answers an empty response element; bytes go as base64.
                new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                    new XElement(ns + (method.Name + "Response"), result == null ? null : new XElement(ns + (method.Name + "Result"), result is byte[] bytes ? Convert.ToBase64String(bytes) : result))))).Save(body);
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            body.WriteTo(context.Response.OutputStream);
            context.Response.Close();
        }

        private static object Argument(string text, Type type)
        {
            if (text == null)
            {
                return null;
            }
            return type == typeof(byte[]) ? Convert.FromBase64String(text) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
