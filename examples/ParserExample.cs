/*
 * Feeds a single ID token, "orders", to a small parser derived from InternalParser whose statement
 * rule wants SELECT then ID, so the first Match fails. Run parses twice: once with a
 * ConsoleReporter, which receives the error message, and once with no reporter, with the parser's
 * TraceDestination pointed at the console.
 */
using System;
using Antlr.Runtime;
using MireZo.Background.SqlParser;

namespace Examples
{
    /// <summary>
    /// A parser as ANTLR would generate it from InternalParser, for the rule: statement : SELECT ID ;
    /// </summary>
    class SelectParser : InternalParser
    {
        public const int SELECT = 4, ID = 5;
        /// <summary>
        /// Indexed by token type: entries 0 to 3 are ANTLR's reserved names, so SELECT is 4 and ID
        /// is 5, matching the constants above.
        /// </summary>
        private static readonly string[] tokenNames = { "<invalid>", "<EOR>", "<DOWN>", "<UP>", "SELECT", "ID" };

        public SelectParser(ITokenStream input, ErrorReporterI errorReporter) : base(input)
        {
            m_errorReporter = errorReporter;
        }

        public override string[] TokenNames { get { return tokenNames; } }

        public void statement()
        {
            try
            {
                Match(input, SELECT, null);
                Match(input, ID, null);
            }
            catch (RecognitionException re)
            {
                // The error is reported through the names in TokenNames, then Recover
                // resynchronizes the stream, so no RecognitionException leaves statement.
                ReportError(re);
                Recover(input, re);
            }
        }
    }

    /// <summary>
    /// Hands out the given tokens, then EOF.
    /// </summary>
    class TokenList : ITokenSource
    {
        private readonly IToken[] tokens;
        private int next;

        public TokenList(params IToken[] tokens) { this.tokens = tokens; }
        /// <summary>
        /// Once the list runs out, each call makes a fresh EOF token, so the stream may read past
        /// the end as often as it needs.
        /// </summary>
        public IToken NextToken() { return next < tokens.Length ? tokens[next++] : new CommonToken(CharStreamConstants.EndOfFile, "<EOF>"); }
        public string SourceName { get { return "example"; } }
        public string[] TokenNames { get { return null; } }
    }

    class ConsoleReporter : ErrorReporterI
    {
        public void ReportError(string msg) { Console.WriteLine("reporter: " + msg); }
    }

    static class ParserExample
    {
        public static void Run()
        {
            // "orders" where the rule wants "SELECT orders".
            Console.WriteLine("with a reporter attached:");
            Parse(new ConsoleReporter());
            Console.WriteLine("without one (ANTLR's default path, to TraceDestination):");
            Parse(null);
        }

        private static void Parse(ErrorReporterI reporter)
        {
            // Only an ID and no SELECT, so Match(input, SELECT, null) fails on the first token.
            var tokens = new CommonTokenStream(new TokenList(new CommonToken(SelectParser.ID, "orders")));
            var parser = new SelectParser(tokens, reporter);
            parser.TraceDestination = Console.Out;
            parser.statement();
        }
    }
}
