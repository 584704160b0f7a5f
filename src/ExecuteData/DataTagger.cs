/*
 * Keeps a store per file name that maps an Int64 tag to a string of id/value pairs, and lets
 * callers share one instance for each name. Retrieve creates or reuses the instance and counts its
 * users. Each Retrieve should be paired with a Return, and the last Return removes the entry and
 * shuts the store down. SetValue rewrites the whole pair string for a tag, and GetValue scans that
 * string for one id.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVo.Api.ExecuteData
{
	using Common;
	using RaptorDB;

	public class DataTagger
	{
		private string fn;
		private RaptorDB<Int64> filterDataStore;

		private static readonly Logger logger = Common.Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// Registry shared by every caller and keyed by file name; each read or change of it
		/// happens under a lock on the dictionary itself.
		/// </summary>
		private static Dictionary<string, DataTaggerInfo> taggers = new Dictionary<string, DataTaggerInfo>();

		public static DataTagger Retrieve(string fn)
		{
			DataTaggerInfo info;

			lock (taggers)
			{
				if (!taggers.TryGetValue(fn, out info))
				{
					info = new DataTaggerInfo() { Tagger = new DataTagger(fn) };
					taggers.Add(fn, info);
				}
				info.UseCount++;
			}

			return info.Tagger;
		}

		public static void Return(DataTagger tagger)
		{
			lock (taggers)
			{
				DataTaggerInfo info;
				if (!taggers.TryGetValue(tagger.fn, out info))
				{
					return;
				}

				info.UseCount--;
				// When the count reaches zero the store is shut down, so a later Retrieve for the
				// same name opens a new one.
				if (info.UseCount <= 0)
				{
					taggers.Remove(tagger.fn);
					info.Tagger.filterDataStore.Shutdown();
				}
			}
		}

		private class DataTaggerInfo
		{
			public int UseCount;
			public DataTagger Tagger;
		}

		private DataTagger(string fn)
		{
			this.fn = fn;
			this.filterDataStore = new RaptorDB<Int64>(fn, true);
		}

		public void SetValue(Int64 tag, string id, string value)
		{
			StringBuilder sb = new StringBuilder();

			string values;
			if (!filterDataStore.Get(tag, out values))
			{
				values = "";
			}

			// Pairs end with |~| and an id is split from its value by |*{*}*|. Example:
			// "a|*{*}*|x|~|" with SetValue(tag, "b", "y") becomes "a|*{*}*|x|~|b|*{*}*|y|~|";
			// calling it again with id "a" replaces x in place and keeps the order.
			var pairs = Utilities.SplitString(values, "|~|");
			bool foundId = false;
			foreach (var pair in pairs)
			{
				if (String.IsNullOrWhiteSpace(pair))
					continue;

				var kvp = Utilities.SplitString(pair, "|*{*}*|");
				sb.Append(kvp[0]);
				sb.Append("|*{*}*|");
				if (kvp[0] == id.ToString())
				{
					foundId = true;
					sb.Append(value);
				}
				else
				{
					sb.Append(kvp[1]);
				}
				sb.Append("|~|");
			}

			if (!foundId)
			{
				// A new id is appended at the end, so ids keep the order in which they were first
				// set.
				sb.Append(id + "|*{*}*|" + value + "|~|");
			}

			filterDataStore.Set(tag, sb.ToString());
		}

		public string GetValue(Int64 tag, string id)
		{
			string values;
			if (filterDataStore.Get(tag, out values))
			{
				var pairs = Utilities.SplitString(values, "|~|");
				foreach (var pair in pairs)
				{
					var kvp = Utilities.SplitString(pair, "|*{*}*|");
					if (kvp[0] == id.ToString())
					{
						return kvp[1];
					}
				}
			}
			return null;
		}

	}
}
