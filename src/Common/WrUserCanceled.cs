using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when the user cancels an operation.
    /// </summary>
    public class WrUserCanceled : ApplicationException
    {
    }
}
