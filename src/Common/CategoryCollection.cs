/*
 * Holds Category items loaded from a category table or a delimited string, and translates between
 * category ids and names. Lookups scan the list in order, so the first match wins and an unmatched
 * key comes back unchanged. ParseCategoryString applies these lookups to each item of a
 * comma-separated list, and SaveData writes the local items back as table rows.
 */
using System;
using System.Data;
using System.Text;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// Summary description for CategoryCollection.
	/// </summary>
	public class CategoryCollection : ConfigCollection<Category>
	{
		/// <summary>
		/// Fetched from PageInfoCache on every access; the constructor's pageInfo argument is not
		/// stored.
		/// </summary>
		private PageInfo pageInfo
		{
			get { return PageInfoCache.GetPageInfo(true); }
		}

		public CategoryCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : base(true)
		{
			Clear();

			if(dt != null)
			{
				foreach(DataRow row in dt.Rows)
				{
					Category cat = new Category(row["category_name"].ToString(), row["category_id"].ToString());
                    cat.IsStatic = isStatic;
					// Backslashes in names are swapped for a token; this goes through the Name
					// setter, so its change checks run only for names that held one.
					cat.Name = cat.Name.Replace(@"\", @"|*{*}*|");
					base.Add(cat);
				}
			}
		}

		/// <summary>
		/// Get the value of an item based off the key.
		/// </summary>
		public string GetName(string id)
		{
			foreach(Category cat in this)
			{
				if(cat.Id == id)
				{
					return cat.Name;
				}
			}
			return id;
		}

		/// <summary>
		/// Get the value of an item based off the key.
		/// </summary>
		public string GetId(string name)
		{
			foreach(Category cat in this)
			{
				if(cat.Name == name)
				{
					return cat.Id;
				}
			}
			return name;
		}


		public string DelimitedString
		{
			get
			{
				StringBuilder sb = new StringBuilder("");
                foreach (Category cat in this)
                {
                    if (sb.Length > 0)
                    {
                        // Entries are joined by |~| and each name and id by |^|, so (A,1) and
                        // (B,2) give A|^|1|~|B|^|2.
                        sb.Append("|~|");
                    }
                    sb.Append(cat.Name);
                    sb.Append("|^|");
                    sb.Append(cat.Id);
                }
				return sb.ToString();
			}
			set
			{
				Clear();

				if(string.IsNullOrEmpty(value))
				{
					return;
				}

				foreach(string catStr in Utilities.SplitString(value, "|~|"))
				{
					string[] s = Utilities.SplitString(catStr, "|^|");
					Category cat = new Category(s[0], s[1]);
					Add(cat);
				}
			}
		}

		/// <summary>
		/// Populate a stored data set
		/// </summary>
	    public void SaveData(DataSet ds)
		{
            DataTable dt = ds.Tables["category"];

			foreach(Category cat in IterateLocal())
			{
				DataRow row = dt.NewRow();
				row["category_name"] = cat.Name;
				row["category_id"] = cat.Id;
				dt.Rows.Add(row);
			}
		}

        public string ParseCategoryString(string categoryStr, bool parseIds)
        {
            // Admin setups, empty input and setups with no categories get the string back
            // untouched.
            if(pageInfo.SetupData.RawData.setupType == SetupData.SetupType.Admin || string.IsNullOrEmpty(categoryStr) || pageInfo.SetupData.Categories.Count == 0)
            {
                return categoryStr;
            }

            StringBuilder sb = new StringBuilder("");
            foreach(string cat in categoryStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if(sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(parseIds ? GetName(cat) : GetId(cat));
            }
            return sb.ToString();
        }
	}
}
