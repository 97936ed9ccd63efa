using System;
using System.Linq;
using System.Reflection;
using System.Web;
using BelriFen.ApplicationMonitoring;
using Xunit;

namespace MonitoringTests
{
    public class ErrorHandlingModuleTests
    {
        private static void FindEventCode(Exception error, int eventCode, int eventDetailCode, out Exception matched)
        {
            matched = error.InnerException;
        }

        [Fact]
        public void SetRequestExceptionSetsTheExceptionMatchedToTheEventLog()
        {
            var wrapped = new HttpUnhandledException("wrapper", new ArgumentException("inner"));
            var original = ErrorHandlingModule.FindEventCodeMethod;
            ErrorHandlingModule.FindEventCodeMethod = typeof(ErrorHandlingModuleTests).GetMethod(nameof(FindEventCode), BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                var matchedContext = new FakeContext();
                Assert.IsType<ArgumentException>(ErrorHandlingModule.SetRequestException(matchedContext, wrapped));
                Assert.Equal("ArgumentException", matchedContext.Variables["LS_ERROR_TYPE"]);

                var unwrapped = new InvalidOperationException("alone");
                Assert.Same(unwrapped, ErrorHandlingModule.SetRequestException(new FakeContext(), unwrapped));

                ErrorHandlingModule.MatchExceptionToEventLog = false;
                var asRaised = new FakeContext();
                Assert.Same(wrapped, ErrorHandlingModule.SetRequestException(asRaised, wrapped));
                Assert.Equal("HttpUnhandledException", asRaised.Variables["LS_ERROR_TYPE"]);
            }
            finally
            {
                ErrorHandlingModule.FindEventCodeMethod = original;
                ErrorHandlingModule.MatchExceptionToEventLog = true;
            }
        }

        [Fact]
        public void TryFlushIfNeededLogsTheClientAddressAndTheStatusBehindARedirect()
        {
            var context = new FakeContext();
            context.Request.Headers["X-Forwarded-For"] = "203.0.113.7";
            context.AddError(new Exception("failed"));
            context.Items[ErrorHandlingModule.LogHttpResponseStatusCodeIfRedirectToErrorPage] = 404;
            context.Response.StatusCode = 302;

            ErrorHandlingModule.TryFlushIfNeeded(context);

            Assert.Equal("203.0.113.7", context.Extensions["_cip"]);
            Assert.Equal("404", context.Extensions["_sc"]);
            Assert.Contains("_cip=203.0.113.7", context.Log.Single());

            var longHeader = new FakeContext();
            longHeader.Request.Headers["X-Forwarded-For"] = new string('1', 256);
            longHeader.Items[ErrorHandlingModule.LogHttpResponseStatusCodeIfRedirectToErrorPage] = 404;
            longHeader.Response.StatusCode = 302;
            ErrorHandlingModule.TryFlushIfNeeded(longHeader);
            Assert.Empty(longHeader.Extensions);
        }

        [Fact]
        public void TryFlushIfNeededLogsAnErrorPageWithoutRecordedErrorAsSuccess()
        {
            var errorPage = new FakeContext();
            errorPage.Request.QueryString["aspxerrorpath"] = "/cart";
            errorPage.Response.StatusCode = 500;
            ErrorHandlingModule.TryFlushIfNeeded(errorPage);
            Assert.Equal("200", errorPage.Extensions["_sc"]);

            var recorded = new FakeContext();
            recorded.Request.QueryString["aspxerrorpath"] = "/cart";
            recorded.Response.StatusCode = 500;
            recorded.SetError(new Exception("failed"));
            ErrorHandlingModule.TryFlushIfNeeded(recorded);
            Assert.False(recorded.Extensions.ContainsKey("_sc"));
        }
    }
}
