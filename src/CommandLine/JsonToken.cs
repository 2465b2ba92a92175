/*
 * Integer codes for JSON lexical tokens: braces, square brackets, colon, comma, string, number,
 * the literals true, false and null, and 0 for no token. These are compile-time constants, so they
 * are copied into any code that uses them.
 */
namespace CommandLine
{
    /// <summary>
    /// Token values specific to the JSON specification.
    /// </summary>
    public class JsonToken
    {
        public const int TOKEN_NONE = 0,
                         TOKEN_CURLY_OPEN = 1,
                         TOKEN_CURLY_CLOSE = 2,
                         TOKEN_SQUARED_OPEN = 3,
                         TOKEN_SQUARED_CLOSE = 4,
                        TOKEN_COLON = 5,
                        TOKEN_COMMA = 6,
                        TOKEN_STRING = 7,
                        TOKEN_NUMBER = 8,
                        TOKEN_TRUE = 9,
                        TOKEN_FALSE = 10,
                        TOKEN_NULL = 11;
    }

}
