using System;
using System.Web.Management;

namespace BelriFen.ApplicationMonitoring.Util
{
    /// <summary>
    /// A request error web event raised with a custom event code, carrying the exception information.
    /// </summary>
    public class RequestErrorWebEvent : WebRequestErrorEvent
    {
        /// <summary>
        /// The event code ASP.NET health monitoring rules can match on to select these events.
        /// </summary>
        public const int CustomEventCode = 100801;

        public RequestErrorWebEvent(string msg, Exception e)
            : base(msg, null, CustomEventCode, e)
        {}
    }
}
