/*
 * An HTTP module that hooks the HttpApplication pipeline to record request errors, timings and
 * tracker figures for Monitoring. The static constructor reads three AppSettings flags and
 * resolves private ASP.NET members by reflection once, and Init subscribes handlers according to
 * those flags and the Monitoring settings. Per-request state lives in HttpContext.Items: a
 * RequestMetrics object created on first access, and a status code stored by OnError. OnEndRequest
 * copies app time, a recent issue code and notable trackers into server variables. Every handler
 * that finishes a request goes through FinishRequestInternal, which may restore error-page
 * information, calls TryFlushIfNeeded and records the version once per request.
 */
using System;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Management;
using BelriFen.ApplicationMonitoring.Diagnostics;
using BelriFen.ApplicationMonitoring.Tracking;

namespace BelriFen.ApplicationMonitoring
{	
	/// <summary>
	/// HTTP module, monitoring the Error event of the HttpApplication and passing the error to the Monitoring.
	/// </summary>
	public class ErrorHandlingModule : IHttpModule
	{

		/// <summary>
		/// set to true to write server variables to the response on send.
		/// This can be enabled as well by using the "BelriFen.ApplicationMonitoring.WriteExtensionsOnSendResponse" = "true" AppSetting.
		/// </summary>
		public static bool WriteExtensionsOnSendResponse { get; set; }

		/// <summary>
		/// Items key holding the status of a failed request (the HttpException code when it is at
		/// least 400, otherwise 500). TryFlushIfNeeded reads it when the response is a 302
		/// redirect.
		/// </summary>
		public const string LogHttpResponseStatusCodeIfRedirectToErrorPage = "_ErrorHandlingModule_ErrorStatusCode";
		/// <summary>
		/// Items key under which the single per-request RequestMetrics instance is cached.
		/// </summary>
		public const string RequestMetricsItemName = "AM_RM";
		/// <summary>
		/// Null when the reflected method is not found, which makes GetExceptionMatchingEventLog
		/// return the raised exception unchanged.
		/// </summary>
		private static MethodInfo _findEventCodeMethod;

		/// <summary>
		/// Runs once before first use; if anything throws, the error goes to Monitoring and any
		/// flag or accessor not yet assigned keeps its default of false or null.
		/// </summary>
		static ErrorHandlingModule()
		{
			try
			{
				_findEventCodeMethod	= typeof(WebBaseEvent).GetMethod("FindEventCode", BindingFlags.Static | BindingFlags.NonPublic);

				// Defaults to true; only the exact value "false" in any casing turns matching off,
				// so a missing or misspelled setting keeps it on.
				MatchExceptionToEventLog = true;
				if (string.Equals(WebConfigurationManager.AppSettings["BelriFen.ApplicationMonitoring.MatchExceptionToEventLog"], "false", StringComparison.OrdinalIgnoreCase))
				{
					MatchExceptionToEventLog = false;
				}

				WriteExtensionsOnSendResponse = false;
				// Only "true" in any casing enables the flag; a missing or other value leaves it
				// false.
				if (string.Equals(WebConfigurationManager.AppSettings["BelriFen.ApplicationMonitoring.WriteExtensionsOnSendResponse"], "true", StringComparison.OrdinalIgnoreCase))
				{
					WriteExtensionsOnSendResponse = true;
				}


				DetectErrorHeaders = false;
				if (string.Equals(WebConfigurationManager.AppSettings["BelriFen.ApplicationMonitoring.DetectErrorHeaders"], "true", StringComparison.OrdinalIgnoreCase))
				{
					DetectErrorHeaders = true;
				}

				//Get some HttpContext and worker request accessors
				// Internal HttpContext.WorkerRequest and HttpWorkerRequest.GetStartTime supply the
				// time the request arrived. GetRequestStartTime returns DateTime.MinValue when either
				// is missing.
				_httpContext_WorkerRequestProperty = typeof(HttpContext).GetProperty("WorkerRequest", BindingFlags.Instance | BindingFlags.NonPublic);

				_workerRequest_GetStartTimeMethod = typeof(HttpWorkerRequest).GetMethod("GetStartTime", BindingFlags.Instance | BindingFlags.NonPublic);
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.Initialization", err);
			}
		}

		
		/// <summary>
		/// Settable, so the reflected method can be replaced or set to null to skip the reflection
		/// call.
		/// </summary>
		public static MethodInfo FindEventCodeMethod
		{
			get { return _findEventCodeMethod; }
			set { _findEventCodeMethod = value; }
		}

		/// <summary>
		/// Initializes the module
		/// </summary>
		/// <param name="context">Application context</param>
		public void Init(HttpApplication context)
		{
			{
				// The flags are read when Init runs, so changing them afterwards does not alter
				// which handlers an application already has.
				context.Error							+= OnError;
				
				if(Monitoring.MeasureAppTime)
				{
					// PostResolveRequestCache stamps the start of state acquisition, which
					// OnPostAcquireRequestState turns into AcquireStateTimeMs.
					context.PostResolveRequestCache		+= OnPostResolveRequestCache;
					context.PreSendRequestContent		+= OnPreSendRequestContent;
				}

				if (Monitoring.LogSessionId || Monitoring.MeasureAppTime)
				{
					context.PostAcquireRequestState += OnPostAcquireRequestState;
				}

				if(WriteExtensionsOnSendResponse || DetectErrorHeaders)
				{
					context.PreSendRequestHeaders		+= OnPreSendRequestHeaders;
				}
				if(WriteExtensionsOnSendResponse)
				{
					context.PreSendRequestContent		+= OnPreSendRequestContent;
				}
				// LogRequest and EndRequest are always hooked, so FinishRequestInternal runs for
				// every request.
				context.LogRequest						+= OnLogRequest;
				context.EndRequest						+= OnEndRequest;
			}
		}

		public void OnError(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				Exception error = application.Server.GetLastError();
				// Requests that Monitoring flags as ignored record no error and no status code.
				if (error == null || Monitoring.GetIgnoreError(context)) return;

				// SetRequestException records the possibly event-log-matched exception; if that
				// result is not an HttpException, the raw error is checked instead.
				var httpException = (SetRequestException(new HttpContextWrapper(context), error) as HttpException) ?? (error as HttpException);

				if (httpException != null)
				{
					var httpcode = httpException.GetHttpCode();
					// An HttpException below 400 stores nothing, so no status override happens
					// later.
					if(httpcode>=400) context.Items[LogHttpResponseStatusCodeIfRedirectToErrorPage] = httpcode;
				}
				else
				{
					// Any exception that is not an HttpException is recorded as status 500.
					context.Items[LogHttpResponseStatusCodeIfRedirectToErrorPage] = 500;
				}
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnError", err);
			}
		}

		public void OnPostResolveRequestCache(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				// The first call to GetRequestMetrics in a request also captures the request start
				// time.
				GetRequestMetrics(context).AcquireStateStartTime = DateTime.Now;
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnPostResolveRequestCache", err);
			}
		}

		public void OnPostAcquireRequestState(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				// Session is null for handlers without session state; then neither the session id
				// nor the acquisition time is recorded.
				if (context.Session != null)
				{
					Monitoring.SetSessionId(context, context.Session.SessionID);

					UpdateRequestMetrics(context, rm => 
					{
						// AcquireStateStartTime is still the default MinValue when the
						// PostResolveRequestCache handler was not hooked, so no duration is
						// computed.
						if (rm.AcquireStateStartTime != DateTime.MinValue)
						{
							rm.AcquireStateTimeMs = (long)DateTime.Now.Subtract(rm.AcquireStateStartTime).TotalMilliseconds;
						}
					});
				}
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnPostAcquireRequestState", err);
			}
		}

		public void OnPreSendRequestContent(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				// Writes the extensions while the response is being sent, as a final flush.
				if(WriteExtensionsOnSendResponse)
				{
					FinishRequestInternal(context, true);
				}
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnPreSendRequestContent", err);
			}
		}

		public void OnPreSendRequestHeaders(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				if(DetectErrorHeaders)
				{
					// Each listed header with a non-empty value is moved from the response into
					// request server variables, so it does not reach the client.
					foreach (var name in new[] { Monitoring.ErrorCategoryIdServerVariableName, Monitoring.ErrorCategoryId2ServerVariableName, Monitoring.ErrorCategoryServerVariableName, Monitoring.ErrorCategoryNameServerVariableName,
						Monitoring.ErrorTypeServerVariableName, Monitoring.ErrorMethodServerVariableName, Monitoring.ErrorMessageServerVariableName, Monitoring.ErrorSourceLineServerVariableName })
					{
						ReplaceResponseHeaderWithServerVariables(context, name);
					}
				}

				if(WriteExtensionsOnSendResponse)
				{
					FinishRequestInternal(context, true);
				}
			}
			catch (Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnPreSendRequestHeaders", err);
			}
		}

		public void OnLogRequest(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				// A non-final flush, which skips the error-page restore in FinishRequestInternal.
				FinishRequestInternal(context, false);
			}
			catch(Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnLogRequest", err);
			}
		}

		public void OnEndRequest(object source, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)source;
				HttpContext context = application.Context;

				var requestMetrics = GetRequestMetrics(context);

				long applicationTimeMs = 0L;

				// Both sides are local time (DateTime.Now here, ToLocalTime in
				// GetRequestStartTime). For example, a start at 10:00:00.000 and an end at
				// 10:00:01.250 give 1250.
				if (Monitoring.MeasureAppTime && requestMetrics.RequestStartTime != DateTime.MinValue)
				{
					applicationTimeMs = (long)DateTime.Now.Subtract(requestMetrics.RequestStartTime).TotalMilliseconds;
					context.Request.ServerVariables.Set(Monitoring.AppTimeServerVariableName, applicationTimeMs.ToString());
				}

				var issue = Monitoring.Issue;
				if (issue != null)
				{
					// The issue code is attached only while the issue is at most 30 seconds old,
					// measured against UtcNow.
					if (issue.CreateTime >= DateTime.UtcNow.AddSeconds(-30))
					{
						context.Request.ServerVariables.Set(Monitoring.IssueCodeServerVariableName, issue.Name);
					}
				}

				var longestOperation = context.Items[Monitoring.LongestTrackerItemName] as Tracker;
				// applicationTimeMs stays 0 unless MeasureAppTime computed it, so without app
				// timing the longest tracker is never logged.
				if (longestOperation != null && applicationTimeMs > 0L)
				{
					// Only allow values that consume more than 25% of the request time
					if (longestOperation.Duration >= 0.25 * applicationTimeMs)
					{
						var operationName = GetFullyQualifiedTrackerName(longestOperation, Monitoring.MaxTrackerNameLogLength);
						context.Request.ServerVariables.Set(Monitoring.LongestTrackerServerVariableName, operationName);
						context.Request.ServerVariables.Set(Monitoring.LongestTrackerDurationServerVariableName, longestOperation.Duration.ToString());
					}
				}

				var highestCpu = context.Items[Monitoring.HighestCpuTrackerItemName] as Tracker;
				if (highestCpu != null)
				{
					//Get the operation with the highest CPU time
					if (highestCpu.CpuDuration >= 10)
					{
						var operationName = GetFullyQualifiedTrackerName(highestCpu, Monitoring.MaxTrackerNameLogLength);
						context.Request.ServerVariables.Set(Monitoring.HighestCpuTrackerServerVariableName, operationName);
						context.Request.ServerVariables.Set(Monitoring.HighestCpuTrackerCpuTimeServerVariableName, highestCpu.CpuDuration.ToString());
					}
				}

				// When extensions were already written during sending, this flush is not final;
				// otherwise end of request is the final flush.
				FinishRequestInternal(context, !WriteExtensionsOnSendResponse);
			}
			catch (Exception err)
			{
				Monitoring.OnError("ErrorHandlingModule.OnEndRequest", err);
			}
		}

		private void FinishRequestInternal(HttpContext context, bool finalFlush)
		{
			// On a final flush, check whether the request is an error page
			// whose query string carries the original status code, and
			// restore the error information in that case
			var wrappedContext = new HttpContextWrapper(context);
			// Restoration happens only on a final flush, when Monitoring enables it and no error
			// is recorded yet.
			if(finalFlush && Monitoring.RestoreErrorsInErrorPages && !Monitoring.IsErrorSet(wrappedContext))
			{
				// Reads the raw QUERY_STRING server variable from the worker request; if no worker
				// request is available, nothing is restored.
				HttpWorkerRequest request = wrappedContext.GetService(typeof(HttpWorkerRequest)) as HttpWorkerRequest;
				if(request != null)
				{
					string queryString = request.GetServerVariable("QUERY_STRING");
					if(!String.IsNullOrEmpty(queryString))
					{
						// For example, a query string starting "404;http" gives index 3, and
						// positions 0 to 2 are digits, so the error information is restored;
						// "ab;http" fails the digit check.
						int statusDelimiter = queryString.IndexOf(";http");

						//Check if three digits come before ;http, like 404;http
						if(statusDelimiter >=3 && Char.IsDigit(queryString[statusDelimiter-1]) &&  Char.IsDigit(queryString[statusDelimiter-2]) && Char.IsDigit(queryString[statusDelimiter-3]))
						{
							// Attempt to restore the error information into the context

							Monitoring.RestoreErrorInformation(wrappedContext);
						}
					}
				}
			}

			TryFlushIfNeeded(wrappedContext, finalFlush);
			// The Items marker makes the version tracker run once per request, although
			// FinishRequestInternal is reached from several events.
			if (context.Items["__BelriFen.ApplicationMonitoring.Version"] == null)
			{
				var monitorVersion = Monitoring.Version.ToString();
		        using (var tr = new Tracker("BelriFen.ApplicationMonitoring.Version", TrackingDetail.Default))
                {
                    tr["Version"] = monitorVersion;
					context.Items["__BelriFen.ApplicationMonitoring.Version"] = monitorVersion;
                }
			}
		}
		
		/// <summary>
		/// Sets the client address and response status code if needed and flushes the monitoring extensions
		/// </summary>
		public static void TryFlushIfNeeded(HttpContextBase context, bool finalFlush = false)
		{
			// X-Forwarded-For is used as the client address only when it is non-empty and at most
			// 255 characters; longer values are ignored.
			string forwardedFor = context.Request.Headers["X-Forwarded-For"];
			if(!String.IsNullOrEmpty(forwardedFor) && forwardedFor.Length <= 255)
			{
				Monitoring.SetClientAddress(context, forwardedFor);
			}

			int? statusCode = context.Items[LogHttpResponseStatusCodeIfRedirectToErrorPage] as int?;

			if(context.Error != null && statusCode != null)
			{
				// For a 302 redirect to an error page, the original error status is logged instead
				// of 302.
				if(statusCode >= 400 && context.Response.StatusCode == 302)
				{
					Monitoring.SetResponseStatusCode(context, statusCode.Value);
				}
			}

			// A query containing aspxerrorpath marks the request as the error page itself.
			if (context.Request.QueryString["aspxerrorpath"] != null)
			{
				if(context.Response.StatusCode >= 400 && !Monitoring.IsErrorSet(context)) //double-failure - not set on error yet, set to 200 code
				{
					Monitoring.SetResponseStatusCode(context, 200);
				}
			}
			
			
			Monitoring.FlushExtensions(context, finalFlush);
		}
			
		public void Dispose()
		{ 
		}

		/// <summary>
		/// Sets request error
		/// </summary>
		/// <param name="context">HTTP context</param>
		/// <param name="error">Error</param>
		public static Exception SetRequestException(HttpContextBase context, Exception error)
		{
			Exception matchedException = error;
			// With matching on, the exception recorded may be a different one than the exception
			// raised.
			if(MatchExceptionToEventLog)
			{
				matchedException = GetExceptionMatchingEventLog(error);
			}
			Monitoring.SetError(context, matchedException, null);
			return matchedException;
		}

		private static Exception GetExceptionMatchingEventLog(Exception error)
		{
			// Only an exception with an inner exception is matched; any other is returned as
			// raised.
			if (error.InnerException != null && _findEventCodeMethod != null)
			{
				try
				{
					// The fourth element receives the method's output, copied back into args by
					// Invoke. Null, or any exception thrown by the call, falls back to the
					// original error.
					object[] args = new object[] { error, 0, 0, null };
					_findEventCodeMethod.Invoke(null, args);
					return (Exception)args[3] ?? error;
				}
				catch
				{
				}
			}

			return error;
		}

		/// <summary>
		/// Creates the metrics on first call and caches them in Items, so every handler in a
		/// request shares one instance.
		/// </summary>
		private RequestMetrics GetRequestMetrics(HttpContext context)
		{
			RequestMetrics rm = context.Items[RequestMetricsItemName] as RequestMetrics;
			if(rm == null)
			{
				rm = new RequestMetrics();
				rm.RequestStartTime = GetRequestStartTime(context);
				context.Items[RequestMetricsItemName] = rm;
			}
			return rm;
		}

		/// <summary>
		/// Applies the action to the shared per-request instance and returns it.
		/// </summary>
		private RequestMetrics UpdateRequestMetrics(HttpContext context, Action<RequestMetrics> updateAction)
		{
			RequestMetrics rm = GetRequestMetrics(context);
			updateAction(rm);
			return rm;
		}

		/// <summary>
		/// DateTime members default to DateTime.MinValue, which the handlers treat as "not
		/// recorded".
		/// </summary>
		internal class RequestMetrics
		{
			internal DateTime RequestStartTime { get; set; }

			internal DateTime AcquireStateStartTime { get; set; }

			internal DateTime ResponseSendTimeStartTime { get; set; }

			public long ResponseSendTimeMs { get; set; }

			public long AcquireStateTimeMs { get; set; }

			public long ApplicationTimeMs { get; set; }
		}

		private static PropertyInfo _httpContext_WorkerRequestProperty;		
		
		private static MethodInfo _workerRequest_GetStartTimeMethod;

		/// <summary>
		/// The start time is converted to local time so that it can be subtracted from DateTime.Now
		/// in OnEndRequest.
		/// </summary>
		private DateTime GetRequestStartTime(HttpContext context)
		{
			var wr = _httpContext_WorkerRequestProperty?.GetValue(context, null) as HttpWorkerRequest;
			if (wr != null && _workerRequest_GetStartTimeMethod != null)
			{
				return ((DateTime)(_workerRequest_GetStartTimeMethod.Invoke(wr, null))).ToLocalTime();
			}
			
			return DateTime.MinValue;
		}

		/// <summary>
		/// Prepends ancestors to the tracker's own name, for example leaf C under B under A gives
		/// "A-&gt;B-&gt;C". At most maxLevels - 1 ancestors are added, and the length check runs
		/// before each insert, so the result can exceed maxLength by one segment.
		/// </summary>
		private string GetFullyQualifiedTrackerName(Tracker tracker, int maxLength, int maxLevels = 5)
		{
			StringBuilder name = new StringBuilder();
			int level = 0;

			Tracker parentTracker = tracker;

			name.Append(tracker.Name);
			while (parentTracker.Parent != null)
			{
				parentTracker = parentTracker.Parent;

				level++;

				if (level >= maxLevels || name.Length >= maxLength)  //Avoid creating too large strings
					break;

				name.Insert(0, parentTracker.Name + "->");
			}

			return name.ToString();
		}

		private void ReplaceResponseHeaderWithServerVariables(HttpContext context, string headerName)
		{
			// Nothing changes when the header is missing or empty.
			string value = context.Response.Headers.Get(headerName);
			if (!string.IsNullOrEmpty(value))
			{
				context.Response.Headers.Remove(headerName);
				context.Request.ServerVariables.Set(headerName, value);
			}
		}

		/// <summary>
		/// Should BelriFen.ApplicationMonitoring match the exception to the event log? Default is True.
		/// Set this property to False (or the AppSetting BelriFen.ApplicationMonitoring.MatchExceptionToEventLog=false) to log the exception as raised.
		/// </summary>
		public static bool MatchExceptionToEventLog { get; set; }

		/// <summary>
		/// Moves the error response headers (LS_ERROR_*) into server variables of the request.
		/// </summary>
		public static bool DetectErrorHeaders { get; set; }
	}
}
