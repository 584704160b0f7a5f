/*
 * Holds a string id set once at construction, and treats two instances as equal when their ids
 * match.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class EntityParameter : WrProtectedObject
    {
        private string id;

        public EntityParameter(string id)
        {
            this.id = id;
        }
        public string Id
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, so two null ids count as equal, and a null
        /// argument throws NullReferenceException.
        /// </summary>
        public bool IsEqual(EntityParameter entityParameter)
        {
            return Id == entityParameter.Id;
        }
    }
}
