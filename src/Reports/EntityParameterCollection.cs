using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// An object that contains a LookupId that designates that the column to use as a parameter
    /// </summary>
	public class EntityParameterCollection : WrProtectedList<EntityParameter>
	{
	    private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);

        /// <summary> Creates a new instance of the EntityParameterCollection
        /// class.
        /// </summary>
        /// <remarks>
        /// This class has no constructor with a pageInfo arg, so this
        /// constructor is an overload that forces a compiler error if
        /// pageInfo is not omitted, effectively deprecating this constructor.
        /// </remarks>
        [Obsolete("No parameter is currently required")]
        public EntityParameterCollection(PageInfo pageInfo)
		{

		}

        public EntityParameterCollection()
        {

        }

	    public EntityParameterCollection(EntityParameterCollection other)
	    {
	        // The same parameter instances are added, not copies, so both collections share each
	        // element.
	        foreach (var EntityParameter in other)
	        {
	            this.Add(EntityParameter);
	        }
	    }

	    /// <summary>
        /// Determines whether the <see cref="EntityParameterCollection"/> contains the specified <see cref="EntityParameter"/>.
		/// </summary>
		public bool Contains(EntityParameter entityParameter)
		{
            // IsEqual decides membership here, so this is not a reference check.
            foreach (EntityParameter TempEntityParameter in this)
			{
                if (TempEntityParameter.IsEqual(entityParameter))
				{
					return true;
				}
			}
			return false;
		}

		public void Add(string id)
		{
			Add(new EntityParameter(id));
		}

		public string DelimitedString
		{
			get
			{
				return GetDelimitedString("|~|");
			}
			// Each setter call clears first, so the result holds only what the string lists; null
			// or empty leaves the collection empty.
			set
			{
				Clear();
				if (!string.IsNullOrEmpty(value))
				{
					// Values are joined with "|~|", so an id that itself contains "|~|" will not
					// survive the round trip.
					string[] parameters = Utilities.SplitString(value, "|~|");
					foreach (string parameter in parameters)
					{
                        Add(new EntityParameter(parameter));
                    }
				}
			}
		}

		public string DisplayString
		{
			get
			{
				return GetDelimitedString(", ");
			}
		}

		public string TooltipString
		{
			get
			{
				return GetDelimitedString("\r\n");
			}
		}

		private string GetDelimitedString(string delimiter)
		{
			string returnString = "";
			foreach (EntityParameter parameterCol in this)
			{
				if (returnString != "")
				{
					returnString += delimiter;
				}
				returnString += parameterCol.Id;
			}
			return returnString;
		}

	}
}
