/*
 * A string-keyed dictionary whose GetValue returns the stored value. When the key is absent and an
 * initial value is given, it stores and returns that value; otherwise it returns null.
 */
using System.Collections.Generic;

namespace QuaneVo.Api.Common {
	using StoredCollection = Dictionary<string, object>;
	public class StoredValue: StoredCollection {
		public object GetValue(string key, object initialValue = null) {
			if (this.ContainsKey(key)) {
				return this[key];
			}
			if (initialValue != null) {
				SetValue(key, initialValue);
				return initialValue;
			}
			return null;
		}
		public void SetValue(string key, object value) {
			this[key] = value;
		}
    }
}
