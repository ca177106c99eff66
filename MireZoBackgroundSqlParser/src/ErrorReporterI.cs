namespace MireZo.Background.SqlParser
{
    /// <summary>
    /// Receives the parser's syntax error messages; the caller that derives from InternalParser
    /// attaches its own implementation through m_errorReporter.
    /// </summary>
    public interface ErrorReporterI
    {
        void ReportError(string msg);
    }
}
