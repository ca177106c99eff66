/*
 * Passes an exception to the Enterprise Library policy named by source, and rethrows it when the
 * policy says so.
 */
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace LORVENIA.Configuration
{
    public class ExceptionHandler
    {
        public static void HandleException(System.Exception ex, string source)
        {
            var returnToCaller = ExceptionPolicy.HandleException(ex, source);
            if (returnToCaller == true)
            {
                throw ex;
            }
        }
    }
}
