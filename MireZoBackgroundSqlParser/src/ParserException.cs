/*
 * Defines a parser failure exception that carries only a message string.
 */
using System;

namespace MireZo.Background.SqlParser
{
    public class ParserException : Exception {
        public ParserException(string exception): base(exception)
        {
        }
    }
}
