/*
 * Reads named values from a delimited string such as a=1;b=2, matching names without regard to
 * case and allowing quoted values.
 */
using System;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Common {
	
    public class ParameterString
	{
		private string paramStr = "";
		public ParameterString() {}
        public ParameterString(string paramStr)
        {
            this.paramStr = (paramStr == null) ? "" : paramStr;
        }
        public string ParamStr
        {
            get { return paramStr; }
            set { paramStr = value; }
        }
		
        public string GetParam(string paramName, char delimChar = ';')
        {
            return GetParam(paramStr, paramName, delimChar);
        }


        public string GetParam(string sourceStr, string paramName, char delimChar = ';')
        {
			// The value runs lazily up to the first delimiter or the end of the string. When it
			// starts with a quote, the match is redone up to the matching closing quote so
			// delimiters inside it survive: for a=1;b="x;y", the first pass gives "x and the
			// second gives x;y.
			Match m = System.Text.RegularExpressions.Regex.Match(sourceStr,
                string.Format("{0}=(?<value>.*?)(?:{1}|$)",
                paramName, delimChar),
		      RegexOptions.IgnoreCase);

			if (m.Success) {
				string value = m.Groups["value"].Value;
				if (value.StartsWith("\"")) {
					m = System.Text.RegularExpressions.Regex.Match(sourceStr,
			            string.Format("{0}=\"(?<value>.*?)\"",
			            paramName), RegexOptions.IgnoreCase);

				} else if (value.StartsWith("\'")) {
					m = System.Text.RegularExpressions.Regex.Match(sourceStr,
			            string.Format("{0}='(?<value>.*?)'",
			            paramName), RegexOptions.IgnoreCase);
				}
			}
			
			// A missing name yields an empty string, never null.
			if (!m.Success) return "";
			return m.Groups["value"].Value;
		}
        public int? GetIntParam(string paramName, int? defaultValue = null, char delimChar = ';')
        {
            int intParam;
            // A missing name and a non-integer value both give defaultValue.
            if (Int32.TryParse(GetParam(paramName, delimChar), out intParam))
            {
                return intParam;
            }
            return defaultValue;
        }


        public bool IsParam(string paramName)
        {
            paramName = paramName + "=";
            return paramStr.IndexOf(paramName, StringComparison.OrdinalIgnoreCase) == -1 ? false : true;
        }
    }
}
