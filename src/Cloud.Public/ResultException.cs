/*
 * Exception for a failed business check, whose message is shown to the caller.
 */
using System;

namespace Cloud.Public
{
    /// <summary>
    /// 业务校验不通过时抛给调用方显示的异常
    /// </summary>
    public class ResultException : Exception
    {
        public ResultException(string message) : base(message)
        { }
    }
}
