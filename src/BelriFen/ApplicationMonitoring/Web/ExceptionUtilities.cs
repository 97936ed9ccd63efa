using System;
using System.Reflection;

namespace BelriFen.ApplicationMonitoring.Web
{
    public static class ExceptionUtilities
    {
        private static readonly FieldInfo s_stackTraceString = typeof(Exception).GetField("_stackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_remoteStackTraceString = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Replaces the stack trace of the exception: afterwards its StackTrace returns stackTrace.
        /// </summary>
        public static void SetStackTrace(Exception exception, string stackTrace)
        {
            s_stackTraceString.SetValue(exception, stackTrace);
            s_remoteStackTraceString.SetValue(exception, null);
        }
    }
}
