// Stand-in for Enterprise Library's exception handling and logging blocks, which NuGet does not
// serve here: ExceptionPolicy.HandleException and Logger.Write only. A policy is an appSettings
// entry "ExceptionPolicy:<name>" whose value is its post-handling action, None or NotifyRethrow.
using System;
using System.Configuration;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Writes the message under its category to the application's trace listeners.
        /// </summary>
        public static void Write(object message, string category)
        {
            Trace.WriteLine(message, category);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    public static class ExceptionPolicy
    {
        /// <summary>
        /// Logs the exception under the policy's name; true when the policy wants it rethrown.
        /// A policy that is not configured throws.
        /// </summary>
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            string action = ConfigurationManager.AppSettings["ExceptionPolicy:" + policyName];
            if (action != "None" && action != "NotifyRethrow")
                throw new ConfigurationErrorsException(string.Format("Exception policy '{0}' is not configured.", policyName));
            Logger.Write(exceptionToHandle, policyName);
            return action == "NotifyRethrow";
        }
    }
}
