/*
 * Tests where InternalParser sends a syntax error. A small parser subclass knows only a rule that
 * expects the SELECT token. It is fed a single ID token and then end of input. The error message
 * must go to the attached reporter when there is one, and otherwise to TraceDestination.
 */
using System.Collections.Generic;
using System.IO;
using Antlr.Runtime;
using MireZo.Background.SqlParser;
using Xunit;

public class ParserTests
{
    /// <summary>
    /// Collects every message it receives, so the test can compare them afterwards.
    /// </summary>
    class Reporter : ErrorReporterI
    {
        public List<string> Messages = new List<string>();
        public void ReportError(string msg) { Messages.Add(msg); }
    }

    // A generated-style parser for the rule: statement : SELECT ;
    class SelectParser : InternalParser
    {
        public SelectParser(ITokenStream input, ErrorReporterI reporter) : base(input) { m_errorReporter = reporter; }
        /// <summary>
        /// Indexes 0 to 3 hold the reserved ANTLR names, so SELECT is token type 4 and ID is type
        /// 5.
        /// </summary>
        public override string[] TokenNames { get { return new[] { "<invalid>", "<EOR>", "<DOWN>", "<UP>", "SELECT", "ID" }; } }

        public void statement()
        {
            // The mismatch raises a RecognitionException, which ReportError then hands on to the
            // chosen destination.
            try { Match(input, 4, null); }
            catch (RecognitionException re) { ReportError(re); }
        }
    }

    class OneToken : ITokenSource
    {
        bool given;
        /// <summary>
        /// Returns the ID token "orders" first and end of file on every later call.
        /// </summary>
        public IToken NextToken() { var token = given ? new CommonToken(CharStreamConstants.EndOfFile) : new CommonToken(5, "orders"); given = true; return token; }
        public string SourceName { get { return "test"; } }
        public string[] TokenNames { get { return null; } }
    }

    static string Parse(ErrorReporterI reporter)
    {
        var parser = new SelectParser(new CommonTokenStream(new OneToken()), reporter);
        // A StringWriter captures everything the parser writes to its trace destination.
        parser.TraceDestination = new StringWriter();
        parser.statement();
        return parser.TraceDestination.ToString();
    }

    [Fact]
    public void SyntaxErrorGoesToTheAttachedReporterOnly()
    {
        var reporter = new Reporter();
        Assert.Equal("", Parse(reporter));
        Assert.Equal(new[] { "test line 0:0 mismatched input 'orders' expecting SELECT" }, reporter.Messages);
    }

    [Fact]
    public void SyntaxErrorWithoutReporterGoesToTraceDestination()
    {
        Assert.Contains("mismatched input 'orders' expecting SELECT", Parse(null));
    }
}
