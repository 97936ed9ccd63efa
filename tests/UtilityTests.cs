/*
 * Checks the stack-text parser, the preview helper, the hashed GUID helper and the website error
 * settings. Stack.Parse is given both exception text with an "at " prefix and module!method
 * frames, and its lowest, highest and application-frame lookups are checked. The settings test
 * serializes, clones and compares objects to show which fields count toward equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Util;
using VelvoTro.Sentinel.Agent.WinDbgSvc;
using Xunit;

namespace MonitoringTests
{
    public class UtilityTests
    {
        /// <summary>
        /// Frames run innermost first and mix system and application calls, so the lowest, highest
        /// and application-frame lookups each land on a different line.
        /// </summary>
        private const string ExceptionStack =
            "boom\r\n" +
            "   at System.Data.SqlClient.SqlCommand.ExecuteNonQuery()\r\n" +
            "   at Shop.Data.Orders.Save() in c:\\src\\Orders.cs:line 7\r\n" +
            "   at Shop.Controllers.CartController.Checkout(Int32 id) in c:\\src\\Cart.cs:line 42\r\n" +
            "   at System.Web.Mvc.ControllerActionInvoker.InvokeAction(ControllerContext c)\r\n";

        [Fact]
        public void ParseFindsTheFramesOfAnExceptionStack()
        {
            // The "boom" message line has no "at " prefix and is not counted, which leaves 4
            // frames.
            var stack = Stack.Parse(ExceptionStack, true, "at ");
            Assert.Equal(4, stack.Frames.Count());
            Assert.Equal("System.Data.SqlClient.SqlCommand.ExecuteNonQuery", stack.LowestFrame.Method);
            Assert.Equal("System.Web.Mvc.ControllerActionInvoker.InvokeAction", stack.HighestFrame.Method);
            Assert.Equal("Shop.Data.Orders.Save", stack.LowestApplicationFrame.Method);
            Assert.Equal("Shop.Controllers.CartController.Checkout", stack.HighestApplicationFrame.Method);
            // The frame after the lowest application frame is the system call it made. The frame
            // before the highest one is the framework caller above it.
            Assert.Equal("System.Data.SqlClient.SqlCommand.ExecuteNonQuery", stack.FrameAfterLowestApplicationFrame.Method);
            Assert.Equal("System.Web.Mvc.ControllerActionInvoker.InvokeAction", stack.FrameBeforeHighestApplicationFrame.Method);
            var checkout = stack.HighestApplicationFrame;
            Assert.Equal("Int32 id", checkout.Arguments);
            Assert.Equal("c:\\src\\Cart.cs", checkout.SourceFile);
            Assert.Equal("line 42", checkout.SourceLine);
            // A parsed stack rejects any further frames.
            Assert.Throws<InvalidOperationException>(() => stack.Add(checkout));
        }

        [Fact]
        public void ParseReadsModuleFramesAndThreadStartFrames()
        {
            // With false, the array is read outermost first, so its last entry,
            // App!App.Worker.Run(), becomes LowestFrame.
            var stack = Stack.Parse(new[] { "ntdll!RtlUserThreadStart", "clr!Thread::intermediateThreadProc", "System.Web!System.Web.X.Y()", "App!App.Worker.Run()" }, false);
            Assert.Equal("App", stack.LowestFrame.Module);
            Assert.Equal("App.Worker.Run", stack.HighestApplicationFrame.Method);
            // HighestNonThreadFrame passes over the two thread-start entries and lands on the
            // System.Web frame.
            Assert.Equal("System.Web.X.Y", stack.HighestNonThreadFrame.Method);
            // The thread procedure entry counts as a system frame under the default rule.
            Assert.True(Stack.IsSystemFrameDefault(stack.Frames.ElementAt(1)));
            // An anonymous method (no type) is never an application frame.
            Assert.Null(Stack.Parse(new[] { "Run()" }, true).LowestApplicationFrame);
            // The outermost frame is an application frame, so nothing lies beyond the highest one.
            Assert.Null(Stack.Parse(new[] { "App!App.Inner()", "System.Web!System.Web.X.Y()", "App!App.Outer()" }, true).FrameBeforeHighestApplicationFrame);
            // A custom rule replaces the default one.
            stack.IsSystemFrame = f => f.Module == "App";
            // Once App frames count as system frames, the lowest remaining frame is
            // System.Web.X.Y.
            Assert.Equal("System.Web.X.Y", stack.LowestApplicationFrame.Method);
        }

        [Fact]
        public void GetPreviewCutsAtAWordWithinTheLimit()
        {
            // The limit of 10 includes the "..." suffix. "hello world..." is too long, so the cut
            // falls back to a word boundary. With no space in reach, the text is cut to 7 letters
            // plus "...".
            Assert.Equal("hello...", Helper.GetPreview("hello world foo", 10));
            Assert.Equal("abcdefg...", Helper.GetPreview("abcdefghijklmno", 10));
            // Passing false drops the suffix, so "hello" fits within 6.
            Assert.Equal("hello", Helper.GetPreview("hello world", 6, false));
            Assert.Equal("short", Helper.GetPreview("short", 10));
            // A limit of 3, no longer than the suffix, is rejected.
            Assert.Throws<ArgumentException>(() => Helper.GetPreview("text", 3));
        }

        [Fact]
        public void GetHashedGuidIsTheMd5OfTheJoinedStrings()
        {
            // The expected value is the MD5 of the UTF-8 bytes of the strings joined by "|". With
            // true, the upper-case input matches too; with false, case is kept and the hash
            // differs.
            var md5 = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("a|b")));
            Assert.Equal(md5, Monitoring.GetHashedGuid(false, "a", "b"));
            Assert.Equal(md5, Monitoring.GetHashedGuid(true, "A", "B"));
            Assert.NotEqual(md5, Monitoring.GetHashedGuid(false, "A", "B"));
            // An empty string argument is rejected.
            Assert.Throws<ArgumentException>(() => Monitoring.GetHashedGuid(false, ""));
        }

        [Fact]
        public void WebsiteSettingsRoundTripCloneAndEquality()
        {
            var site = new WebsiteSettings("Default Web Site");
            site.Errors.Add(new ErrorSettings(Guid.NewGuid(), "System.InvalidOperationException", "boom", "Shop.") { MinAttemptPeriodMs = 1000, LastAttemptedTime = DateTime.UtcNow });

            // A one-element list survives serialization and comes back equal, with its message
            // fragment kept.
            var copy = WebsiteSettings.Deserialize(WebsiteSettings.Serialize(new List<WebsiteSettings> { site })).Single();
            Assert.Equal(site, copy);
            Assert.Equal("boom", copy.Errors[0].ExceptionMessageFragment);

            var clone = site.Clone();
            // Clone copies Errors deeply: clearing the clone's LastAttemptedTime leaves the
            // original's value set. Equality ignores that field but does compare
            // MinAttemptPeriodMs.
            clone.Errors[0].LastAttemptedTime = null;
            Assert.Equal(site, clone);
            Assert.NotNull(site.Errors[0].LastAttemptedTime);
            clone.Errors[0].MinAttemptPeriodMs = 5;
            Assert.NotEqual(site, clone);

            // An empty list serializes to null, and empty text deserializes to null.
            Assert.Null(WebsiteSettings.Serialize(new List<WebsiteSettings>()));
            Assert.Null(WebsiteSettings.Deserialize(""));
        }
    }
}
