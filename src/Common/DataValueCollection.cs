using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// The values of a filter, in order.
    /// </summary>
    public class DataValueCollection : List<DataValue>
    {
    }
}
