using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when a report names a data object (entity) that the setup does not hold.
    /// </summary>
    public class WrEntityNotFoundException : ApplicationException
    {
        /// <summary>
        /// Creates the exception for the entity id or name that was not found.
        /// </summary>
        public WrEntityNotFoundException(string entityId)
            : base(string.Format("Data object '{0}' was not found", entityId))
        {
        }
    }
}
