/*
 * Supplies an ANTLR parser base whose error messages go to an optional reporter instead of ANTLR's
 * default output, plus string constants for debug trace lines.
 */
using log4net;
using Antlr.Runtime;


namespace MireZo.Background.SqlParser
{
    class LitConst
    {
        public const string DBG_MSG_NEW_RUN = "******************** new run ********************";
        public const string DBG_MSG_FUNC_IN = ">> ";
        public const string DBG_MSG_FUNC_OUT = "<< ";
        public const string DBG_MSG_FORMATTWOARGUMENTS = "{0}{1}";
    }

    public class InternalParser : Parser {

        /// <summary>
        /// Null after construction; when a derived parser assigns it, EmitErrorMessage sends each
        /// message here instead of to the base handler.
        /// </summary>
        protected ErrorReporterI m_errorReporter;

        public InternalParser(ITokenStream input): this(input, new RecognizerSharedState()){}
        public InternalParser(ITokenStream input, RecognizerSharedState state): base(input, state){
            m_errorReporter = null;
        }

        public override void EmitErrorMessage(string msg)
        {
            if(m_errorReporter != null)
            {
                m_errorReporter.ReportError(msg);
                return;
            }
            base.EmitErrorMessage(msg);
        }
    }
}
