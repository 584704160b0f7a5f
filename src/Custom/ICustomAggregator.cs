using System;

namespace QuaneVo.Api.Custom
{
    /// <summary>
    /// Addon aggregate class interface
    /// </summary>
    public interface ICustomAggregator
    {
        /// <summary>
        /// Cycle the instance with a value
        /// </summary>
        /// <param name="sessionInfo"></param>
        /// <param name="value"></param>
        /// <param name="args"></param>
        void AddValue(Common.SessionInfo sessionInfo,
                      Object value,
                      params object[] args);

        /// <summary>
        /// Output the value
        /// </summary>
        /// <returns></returns>
        Object Result(Common.SessionInfo sessionInfo);
    }
}
