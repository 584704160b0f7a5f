using System;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// A named category; the name is its identity within the owning collection.
	/// </summary>
	public class Category : ConfigObj
	{
        private string name;
        private string id;

        /// <summary>
        /// Initializes an instance of the Category class.
        /// </summary>
        /// <param name="name">The category's name</param>
        /// <param name="id">The category's Id</param>
        public Category(string name, string id)
        {
            this.name = name;
            this.id = id;
        }

        [Obsolete("PageInfo is no longer required")]
        public Category(PageInfo pageInfo, string name, string id)
            : this(name, id)
        {
        }



        /// <summary>
        /// The Name value of an article as DB table impl
        /// </summary>
        public override string ObjectIdentity
        {
            get { return name; }
        }

        /// <summary>
        /// Update category name.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    // Runs the parent's change check before the name changes.
                    ParentUpdateCheck();

                    string oldName = ObjectIdentity;
                    name = value;

                    // Reports the previous identity so the owner can rekey this item under its new
                    // name.
                    IdentityChangeDelegate?.Invoke(this, oldName);
                }
            }
        }

        /// <summary>
        /// Update category id.
        /// </summary>
        public string Id
        {
            get { return id; }
            set 
            {
                if (id != value)
                {
                    ParentUpdateCheck();

                    id = value;
                }        
            }
        }
	}
}
