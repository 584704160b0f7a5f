/*
 * Keeps per-request settings in a string-keyed dictionary stored in HttpContext.Current.Items
 * under "settings". LoadSettings fills it from JSON, while GetSettings and StoreSettings serialize
 * it back, the latter into a hidden wrSettings field. GetValue and SetValue read and write single
 * keys, optionally through SymmetricCryptography.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace QuaneVo.Api.Common {
	using ConfigCollection = Dictionary<string, object>;
	
	public class Settings  {
		public static object GetValue(string key) {
            return GetValue(key, false);
        }
        public static object GetValue(string key, bool isEncrypted) {

            if (!Utilities.IsWebApp) {
                return null; // we can get into this condition when reporting on report errors (SQLite engine)
            }

			ConfigCollection dict = GetDictionary();
			// A missing key gives null, and decryption runs only on the string form of a present
			// value.
			object value = dict.ContainsKey(key) ? dict[key] : null;
            if (isEncrypted && value != null) {
                value = SymmetricCryptography.DecryptData(value.ToString());
            }
			return value;
		}
		public static void SetValue(string key, object value) {
            SetValue(key, value, false);
		}
        public static void SetValue(string key, object value, bool encrypt) {
            ConfigCollection dict = GetDictionary();
            dict[key] = (encrypt) ? SymmetricCryptography.EncryptData(value.ToString()) : value;
            // GetDictionary returns a new empty dictionary when none is stored, so writing it back
            // here is what keeps the first value set in a request.
            HttpContext.Current.Items["settings"] = dict;
        }

		// Settings are either from cookie or from querystring, either way, we need to call this from the
		// .ASPX file, because HttpContext.Current object (e.g. Request, Response, etc.) are not available elsewhere
		public static void StoreSettings(UserControl parentCtrl) {
			// The hidden field is created and added only when the control has none yet; an
			// existing one is reused.
			Control ctrl = parentCtrl.FindControl("wrSettings");
			if (ctrl == null) {
				ctrl = new HtmlInputHidden();
				ctrl.ID = "wrSettings";
				parentCtrl.Controls.Add(ctrl);
			}
			((HtmlInputHidden)ctrl).Value = GetSettings();
		}
		public static void LoadSettings(string settingsStr) {
			// An empty string leaves the current settings as they are.
			if (!string.IsNullOrEmpty(settingsStr)) {
				ConfigCollection dict = (ConfigCollection)Json.Deserialize(settingsStr, typeof(ConfigCollection));
                HttpContext.Current.Items["settings"] = dict;
			}
		}
		public static string GetSettings() {
			return Json.Serialize(GetDictionary());
		}
		
        public static void SetDefaultLanguage() {
            SetDefaultLanguage(null);
        }
        public static void SetDefaultLanguage(string languageFile) {
            // The default is a comma list, which LanguageDictionary splits into three language
            // files loaded in order.
            Settings.SetValue("Language", string.IsNullOrEmpty(languageFile) ? "en-us,en-us-getting-started,en-us-tooltips" : languageFile);
        }
		
        private static ConfigCollection GetDictionary() {
			object value = HttpContext.Current.Items["settings"];
            if (value != null) {
                return (ConfigCollection)value;
            }
            return new ConfigCollection();
		}
	}
}
