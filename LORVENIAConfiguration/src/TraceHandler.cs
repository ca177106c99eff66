/*
 * Writes a message to the Enterprise Library logger under the given category name.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LORVENIA.Configuration
{
    public class TraceHandler
    {
        public static void LogHandle(string message, string categoryName)
        {
            Logger.Write(message, categoryName);
        }
    }
}
