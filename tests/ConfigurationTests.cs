/*
 * Tests that ExceptionHandler's Rethrow policy throws back the very same exception instance and
 * that Swallow returns. Also tests that TraceHandler.LogHandle's message reaches the Trace
 * listeners, prefixed by its category.
 */
using System;
using System.Diagnostics;
using System.IO;
using LORVENIA.Configuration;
using Xunit;

public class ConfigurationTests
{
    [Fact]
    public void HandleExceptionRethrowsUnderNotifyRethrowAndReturnsUnderNone()
    {
        var failure = new InvalidOperationException("failure");
        Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => ExceptionHandler.HandleException(failure, "Rethrow")));
        ExceptionHandler.HandleException(failure, "Swallow");
    }

    [Fact]
    public void LogHandleReachesTheListenersWithItsCategory()
    {
        var written = new StringWriter();
        var listener = new TextWriterTraceListener(written);
        Trace.Listeners.Add(listener);
        try
        {
            TraceHandler.LogHandle("instance added", "Audit");
            // Flushed before the listener is removed, since TextWriterTraceListener can hold text
            // until then.
            listener.Flush();
        }
        finally
        {
            // Removed in finally so that the process-wide listener list is left as found, even if
            // LogHandle throws.
            Trace.Listeners.Remove(listener);
        }
        Assert.Contains("Audit: instance added", written.ToString());
    }
}
