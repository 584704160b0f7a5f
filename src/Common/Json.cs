using System;
using System.IO;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// JSON serialization over Newtonsoft.Json, with the output optionally encoded for the place
    /// it is written to.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// How the JSON text is encoded after serialization.
        /// </summary>
        public enum Encoding
        {
            /// <summary>Plain JSON.</summary>
            None,
            /// <summary>HTML-attribute encoded, to be put inside an attribute value.</summary>
            HtmlAttribute,
            /// <summary>JavaScript-string encoded, to be put inside a quoted JavaScript string.</summary>
            Javascript
        }

        /// <summary>
        /// Serializes an object to JSON.
        /// </summary>
        /// <param name="obj">Object to serialize</param>
        /// <param name="indent">True for indented output</param>
        /// <param name="encoding">Encoding applied to the JSON text</param>
        public static string Serialize(object obj, bool indent = false, Encoding encoding = Encoding.None)
        {
            string json = JsonConvert.SerializeObject(obj, indent ? Formatting.Indented : Formatting.None);
            switch (encoding)
            {
                case Encoding.HtmlAttribute:
                    return HttpUtility.HtmlAttributeEncode(json);
                case Encoding.Javascript:
                    return HttpUtility.JavaScriptStringEncode(json);
                default:
                    return json;
            }
        }

        /// <summary>
        /// Deserializes JSON to an object of the given type.
        /// </summary>
        /// <param name="json">JSON text</param>
        /// <param name="type">Type to create</param>
        /// <param name="removeScriptAttacks">True (the default, for text coming from the browser)
        /// to remove script attacks from every string value before the object is built; false for
        /// text the library wrote itself</param>
        public static object Deserialize(string json, Type type, bool removeScriptAttacks = true)
        {
            if (!removeScriptAttacks || string.IsNullOrWhiteSpace(json))
            {
                return JsonConvert.DeserializeObject(json, type);
            }
            // Dates stay strings while the text is walked, so string values keep their form.
            JToken token;
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                token = JToken.ReadFrom(reader);
            }
            SanitizeStrings(token);
            return token.ToObject(type);
        }

        private static void SanitizeStrings(JToken token)
        {
            if (token.Type == JTokenType.String)
            {
                JValue value = (JValue)token;
                value.Value = Utilities.RemoveScriptAttacks((string)value.Value);
                return;
            }
            foreach (JToken child in token.Children())
            {
                SanitizeStrings(child);
            }
        }
    }
}
