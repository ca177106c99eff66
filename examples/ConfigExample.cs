/*
 * Runs ExceptionHandler under two configured policies: Rethrow throws the passed exception back,
 * which the catch here takes, while Swallow returns normally. The console trace listener is added
 * first so that the logged lines appear on screen.
 */
using System;
using System.Diagnostics;
using LORVENIA.Configuration;

namespace Examples
{
    static class ConfigExample
    {
        // App.config sets the policies Rethrow (NotifyRethrow) and Swallow (None).
        public static void Run()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            TraceHandler.LogHandle("configuration example started", "General");
            try
            {
                ExceptionHandler.HandleException(new InvalidOperationException("first failure"), "Rethrow");
                // Printed only if the Rethrow policy did not throw.
                Console.WriteLine("Rethrow: returned");
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine("Rethrow: caught the rethrown exception: " + e.Message);
            }
            ExceptionHandler.HandleException(new InvalidOperationException("second failure"), "Swallow");
            Console.WriteLine("Swallow: returned, nothing rethrown");
        }
    }
}
