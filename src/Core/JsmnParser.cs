/*
 * Tokenizes JSON text into a flat list of tokens, each with a type, start and end offsets, a child
 * count, a parent index and an object depth, and then answers dotted paths such as items[1].name
 * by walking that list. Parse runs jsmn_parse, which switches on each character and either hands
 * off to jsmn_parse_string or jsmn_parse_primitive or opens or closes a container, while
 * ParserState holds the read position, the next token index and the innermost open container. A
 * string becomes a key when a colon follows it. Query rebuilds the key name and the array item
 * index at each depth as it goes and compares them with the path segments, and the public getters
 * wrap it. Static helpers append name and value pairs to JSON text built by hand.
 */
using System;
using System.Collections.Generic;

namespace Core {   // json lite version - do not be confused
    /// <summary>
    /// Each Parse replaces the text and the token list that Query and the getters read, so an
    /// instance only ever answers for the last text it parsed.
    /// </summary>
    public class JsmnParser { // json lite version - do not be confused
        /// <summary>
        /// Error values are negative, and jsmn_parse stops as soon as a helper returns a value
        /// below zero.
        /// </summary>
        public enum ParseStatus {
            JSMN_SUCCESS = 0,  // en la vida real el code= 0 antes que JSMN_ERROR_NOMEM =-1
            JSMN_ERROR_NOMEM = -1,
            JSMN_ERROR_INVAL = -2,
            /// <summary>
            /// Returned when a primitive runs to the end of the text with no delimiter after it, so
            /// a bare top-level number such as 42 fails.
            /// </summary>
            JSMN_ERROR_PART_PRIMITIVE = -3,
            /// <summary>
            /// More '}' than '{' seen so far.
            /// </summary>
            JSMN_ERROR_PART_PARSE1 = -4,
            /// <summary>
            /// More ']' than '[' seen so far.
            /// </summary>
            JSMN_ERROR_PART_PARSE2 = -5,
            /// <summary>
            /// A container is still open when the text ends; this is checked only in full parse
            /// mode.
            /// </summary>
            JSMN_ERROR_PART_PARSE3 = -6,
            JSMN_ERROR_IOOBOUNDS = -7, // index  of bounds  t = tokens[tokenindex-1];
            JSMN_ERROR_INSUFFICIENT_BUF = -8, // not used here
            JSMN_ERROR_null_PTR = -9,
            /// <summary>
            /// A string with no closing quote, or a backslash as its last character.
            /// </summary>
            JSMN_ERROR_PART_STRING = -10,
        }
        /// <summary>
        /// The values match the cases in TypeName, which PrintTokens uses for its labels.
        /// </summary>
        public enum TokenType {
            JSMN_PRIMITIVE = 0,
            JSMN_OBJECT = 1,
            JSMN_ARRAY = 2,
            JSMN_STRING = 3,
            JSMN_KEY = 4 // a key held as string + ":"
      }
        public class ParserState { // jsmn_parser
            /// <summary>
            /// Index of the character being read; after a string or primitive it is left on that
            /// token's last character, so the pos++ in jsmn_parse lands on whatever follows.
            /// </summary>
            public int pos;
            /// <summary>
            /// Number of tokens allocated so far, which is also the index the next token gets; it
            /// grows in scan mode too, even though no token is stored there.
            /// </summary>
            public int toknext;
            /// <summary>
            /// Index of the innermost open object or array, or -1 at top level; new tokens take it
            /// as their parent.
            /// </summary>
            public int toksuper;
        }

        /// <summary>
        /// start and end are offsets into the parsed text, with end exclusive and -1 while unset;
        /// for strings and keys they exclude the quotes, and for objects and arrays they include
        /// the brackets.
        /// </summary>
        public class Token { // jsmntok_t
            public TokenType type;
            public int start;
            public int end;
            /// <summary>
            /// Direct children counted by jsmn_parse: in an object both keys and values count, so
            /// {"a":1,"b":[2]} gives the root a size of 4.
            /// </summary>
            public int size;

            /// <summary>
            /// Index of the enclosing object or array in the token list, or -1 for top-level
            /// tokens.
            /// </summary>
            public int parent;

            /// <summary>
            /// Number of objects open when the token was allocated. An object's own token gets its
            /// container's depth and its members one more, and arrays add no level: in
            /// {"a":{"b":1}} the root is 0, "a" and its object are 1, and "b" and 1 are 2.
            /// </summary>
            public int depth;
            public int arr_index;
        }

        /// <summary>
        /// One dot-separated part of a query path; arr_index is -1 when the part has no [n] suffix.
        /// </summary>
        public struct PathSegment {
            public string name;
            public int arr_index;
        }

        /// <summary>
        /// Sizes _tmpToken and _depthtrack; _depthCurrent is never compared with it.
        /// </summary>
        public const int JSMN_CFG_MAX_OBJECT_DEPTH = 20;
        private string js;
        private ParserState parser = new ParserState();
        private List<Token> tokens = new List<Token>();
        /// <summary>
        /// 0 stores every token; any other value makes jsmn_alloc_token return the shared
        /// _tmpToken[0], so ScanTokens can count tokens without storing them.
        /// </summary>
        private int scan_only_mode;
        private Token[] _tmpToken = new Token[JSMN_CFG_MAX_OBJECT_DEPTH];
        /// <summary>
        /// Running balance of '{' minus '}', and on the next line '[' minus ']'; dropping below
        /// zero ends the parse with PART_PARSE1 or PART_PARSE2.
        /// </summary>
        private int _refCountCurlyOpen;
        private int _refCountBracketOpen;
        private int[] _depthtrack = new int[JSMN_CFG_MAX_OBJECT_DEPTH];
        /// <summary>
        /// Objects currently open; copied into each new token's depth.
        /// </summary>
        private int _depthCurrent = 0;
        /// <summary>
        /// Flips on every string or primitive and resets to true on each '{' and '}'; it changes
        /// token types only when _useKeyIdent201511 is false.
        /// </summary>
        private bool _nextIsKey = true; // json example { "primos_hermanos"
        /// <summary>
        /// While true, keys are found instead by the ':' case in jsmn_parse, which retypes the
        /// string just before the colon.
        /// </summary>
        private bool _useKeyIdent201511 = true;


        /// <summary>
        /// Reset must run before the first Parse so that toksuper starts at -1 and _tmpToken holds
        /// tokens.
        /// </summary>
        public JsmnParser() {
            Reset();

        }

        ~JsmnParser() {

        }

        /// <summary>
        /// Maps a TokenType value to its label for PrintTokens; any value outside 0 to 4 gives
        /// (ERROR).
        /// </summary>
        public string TypeName(int typi) {
            switch (typi) {
                case 0:
                return "PRIMITIVE";
                case 1:
                return "OBJECT";
                case 2:
                return "ARRAY";
                case 3:
                return "STRING";
                case 4:
                return "KEY";
            }
            return "(ERROR)";
        }

        /// <summary>
        /// Clears the read position, counters and depth but keeps the token list and the text;
        /// GetToken bounds indexes by toknext, so every index reads as null until the next parse.
        /// </summary>
        public void Reset() {
            parser.pos = 0; 
            parser.toknext = 0;
            parser.toksuper = -1;
            _refCountCurlyOpen = 0;
            _refCountBracketOpen = 0;
            scan_only_mode = 0;
            _depthCurrent = 0;
            // Fresh scratch tokens, so values left by a scan do not carry over.
            for (int i = 0; i < _tmpToken.Length; i++) _tmpToken[i] = new Token();
            _nextIsKey = true;
        }

        /// <summary>
        /// In full mode each new token is appended with the current depth at index toknext; in scan
        /// mode the same scratch token is returned every time. Either way toknext grows by one, so
        /// after a Parse that follows Reset it equals the list length.
        /// </summary>
        private Token jsmn_alloc_token() {
            Token tok = null;
            if (scan_only_mode == 0) {
                tok = new Token();
                tok.depth = _depthCurrent;
                tokens.Add(tok);
            } else {
                tok = _tmpToken[0];
            }

            parser.toknext++;
            tok.end = -1;
            tok.start = -1;
            tok.size = 0;
            tok.parent = -1;
            return tok;
        }

        /// <summary>
        /// Sets the span and type of a string or primitive token and flips _nextIsKey so that keys
        /// and values alternate; containers never pass through here.
        /// </summary>
        private void jsmn_fill_token(ref Token token,
                                     TokenType type, int start, int end) {
            token.type = type;
            token.start = start;
            token.end = end;
            token.size = 0;
            // Reached only when _useKeyIdent201511 is false; otherwise the colon check in
            // jsmn_parse does the retyping.
            if ((token.type == TokenType.JSMN_STRING) && (_nextIsKey) && (!_useKeyIdent201511)) {
                token.type = TokenType.JSMN_KEY; // one level change
            }
            if (_nextIsKey) {
                _nextIsKey = false;
            } else {
                _nextIsKey = true;
            }
        }


        /// <summary>
        /// Reads a number, true, false or null from parser.pos up to the next whitespace, ',', ']'
        /// or '}'. For example, with [12] the start is 1, the loop stops past the ']' at 4, end
        /// becomes 3 so the text is 12, and pos finishes on 2.
        /// </summary>
        private ParseStatus jsmn_parse_primitive() {
            Token token = null;
            int start = 0;
            int i = 0;
            char c = '\0';
            bool found = false;
            start = parser.pos;
            while ((parser.pos < js.Length) && (found == false)) {
                c = js[parser.pos];
                switch (c) {
                    case '\t':
                    case '\r':
                    case '\n':
                    case ' ':
                    case ',':
                    case ']':
                    case '}':
                    found = true;
                    break;

                }
                // Tab, CR and LF are below 32 but have already set found, so only other control
                // characters and characters from 127 upward are rejected.
                if ((c < ' ') || (c >= 127)) {
                    if (found == false) {
                        parser.pos = start;
                        return ParseStatus.JSMN_ERROR_INVAL; // non-printable char in set, 32 to 126 accepted in our case
                    }
                }
                // This also runs for the delimiter itself, leaving pos one past it.
                parser.pos++;
            }
            if (found == false) {
                parser.pos = start;
                return ParseStatus.JSMN_ERROR_PART_PRIMITIVE;
            }

            token = jsmn_alloc_token();
            if (token == null) {
                parser.pos = start;
                return ParseStatus.JSMN_ERROR_NOMEM;
            }
            // Step back onto the delimiter, which becomes the exclusive end.
            parser.pos--;
            jsmn_fill_token(ref token, TokenType.JSMN_PRIMITIVE, start, parser.pos);
            token.parent = parser.toksuper;

            // Step back again onto the last character, so the pos++ in jsmn_parse brings the
            // delimiter, such as a closing ']', back into the main switch.
            parser.pos--;

            return ParseStatus.JSMN_SUCCESS;
        }

        /// <summary>
        /// Reads a quoted string starting at its opening quote; the token covers the characters
        /// between the quotes, and pos is left on the closing quote. An embedded '\0', or reaching
        /// the end of the text without a closing quote, gives PART_STRING with pos put back to the
        /// start.
        /// </summary>
        private ParseStatus jsmn_parse_string() {
            Token token = null;
            int start = parser.pos;
            char c = '\0';
            parser.pos++;
            // Skip starting quote
            while (parser.pos < js.Length && js[parser.pos] != '\0') {
                c = js[parser.pos];
                if (c == '"') {
                    token = jsmn_alloc_token();
                    if (token == null) {
                        parser.pos = start;
                        return ParseStatus.JSMN_ERROR_NOMEM;
                    }
                    jsmn_fill_token(ref token, TokenType.JSMN_STRING, start + 1, parser.pos);
                    token.parent = parser.toksuper;
                    return ParseStatus.JSMN_SUCCESS;
                }
                // Moves pos onto the escaped character so that the pos++ at the loop's end skips
                // it, which keeps an escaped quote from ending the string. Any other escaped
                // character gives INVAL, and after 'u' the characters that follow are read as
                // ordinary content.
                if (c == '\\') {
                    parser.pos++;
                    if (parser.pos >= js.Length) break;
                    char ch1 = js[parser.pos];
                    switch (ch1) {
                        case '\\':
                        case '/':
                        case '"':
                        case 'b':
                        case 'f':
                        case 'r':
                        case 'n':
                        case 't':
                        case 'u':
                        break;
                        default: {
                                parser.pos = start;
                                return ParseStatus.JSMN_ERROR_INVAL; // '\\' or allowed escaped char missing
                            }
                    }


                }
                parser.pos++;
            }
            parser.pos = start;
            return ParseStatus.JSMN_ERROR_PART_STRING;
        }

        /// <summary>
        /// Number of stored tokens; zero after ScanTokens, which parses into an empty list.
        /// </summary>
        public int TokenCount() {
            return tokens.Count;
        }

        /// <summary>
        /// The bound that GetToken uses; it is 0 after Reset even when tokens are still stored.
        /// </summary>
        public int NextTokenIndex() {
            return parser.toknext;
        }

        /// <summary>
        /// Copies the list into a new array, but the Token objects themselves are shared with the
        /// parser.
        /// </summary>
        public Token[] GetTokens() {
            return tokens.ToArray();
        }

        /// <summary>
        /// Counts tokens without storing them by running a scan-mode parse, taking the count from
        /// toknext and resetting. The token list is left empty, so earlier Parse results are lost.
        /// In scan mode containers are not matched to their closers, and unclosed ones are not
        /// reported.
        /// </summary>
        public ParseStatus ScanTokens(string js, out int count) {
            count = 0;
            Reset();
            scan_only_mode = 1;
            ParseStatus res = jsmn_parse(1, js);
            scan_only_mode = 0;
            // The post-increment still gives count the value from before the increase, and Reset
            // clears it afterwards.
            count = parser.toknext++;
            Reset();
            return res;
        }

        /// <summary>
        /// The read position, toknext and toksuper are not reset here; they continue from the
        /// values left by the constructor, Reset or the previous call.
        /// </summary>
        public ParseStatus Parse(string js) {
            return jsmn_parse(0, js);
        }

        /// <summary>
        /// The main loop runs one switch per character, advanced by the pos++ at the bottom.
        /// Opening brackets allocate a container and make it toksuper, strings and primitives go to
        /// the helpers, closers find the matching open container, and any character outside these
        /// sets fails with INVAL.
        /// </summary>
        private ParseStatus jsmn_parse(int scan_mode, string js)  // json
        {
            ParseStatus r;
            int i;
            Token token = null;
            _depthCurrent = 0;
            _nextIsKey = true;
            this.js = js;
            // Each call starts a new list, so tokens from an earlier parse are dropped.
            tokens = new List<Token>();
            while (parser.pos < js.Length) {
                char c;
                TokenType type;
                c = js[parser.pos];
                switch (c) {
                    case '{':
                    case '[':

                    if (c== '{') {
                            _refCountCurlyOpen++;
                        }
                    token = jsmn_alloc_token(); 
                        if (token == null) {
                            return ParseStatus.JSMN_ERROR_NOMEM;
                        }
                        if (c == '[') {
                            _refCountBracketOpen++;
                        }
                        // Counts the new container as a child of the enclosing one.
                        if (parser.toksuper != -1) {
                            if (scan_mode == 0) tokens[parser.toksuper].size++;
                            token.parent = parser.toksuper;
                        }
                        token.type = (c == '{' ? TokenType.JSMN_OBJECT : TokenType.JSMN_ARRAY);
                        // new level item
                        if (c == '{') {
                            // The '{' token already received the old depth in jsmn_alloc_token, so
                            // only its members get the new one.
                            _depthCurrent++;
                            _nextIsKey = true;
                        }
                        token.start = parser.pos;
                        // The new container is the last token allocated, so it becomes the parent
                        // of what follows.
                        parser.toksuper = parser.toknext - 1;
 
                        break;
                    case '}':
                    case ']':
                        if (c == '}') { _refCountCurlyOpen--; if (_refCountCurlyOpen == -1) return ParseStatus.JSMN_ERROR_PART_PARSE1; }
                        TokenType type_t = c == '}' ? TokenType.JSMN_OBJECT : TokenType.JSMN_ARRAY;
                        if ((parser.toknext) < 1) {
                            return ParseStatus.JSMN_ERROR_INVAL;
                        }
                        if (c == ']') { _refCountBracketOpen--; if (_refCountBracketOpen == -1) return ParseStatus.JSMN_ERROR_PART_PARSE2; }
                        if (scan_mode == 0) {
                            // Walks up from the last token through its parents to the nearest
                            // container that has a start but no end; strings and primitives always
                            // have an end set, so they are passed over. Closing with the wrong
                            // kind of bracket gives INVAL.
                            token = tokens[parser.toknext - 1];
                            while (true)
                            {
                                if (token.start != -1 && token.end == -1) {
                                    if (token.type != type_t) {
                                        return ParseStatus.JSMN_ERROR_INVAL; // open/close missmatch
                                    }
                                    token.end = parser.pos + 1;
                                    // Later tokens attach to the container that held the one just
                                    // closed.
                                    parser.toksuper = token.parent;
                                    break;
                                }
                                if (token.parent == -1) {
                                    break;
                                }
                                if (scan_mode == 0) token = tokens[token.parent];
                            }
                        } else {
                            token = null;
                        }
                        // new lower level chkitem
                        if (c == '}') {
                            if (_depthCurrent > 0) {
                                _depthCurrent--;
                                _nextIsKey = true;
                            }
                        }

                    break;
                    case '"':

                    r = jsmn_parse_string();


                    // Every string, whether key or value, counts toward its parent's size.
                    if ((int)r < 0) return r;
                        if ((parser.toksuper != -1) && (scan_mode == 0))
                            tokens[parser.toksuper].size++;
                        break;
                    case ' ':
                    case '\t':
                    case '\r':
                    case '\n':
                    case ',':
                    case ':':
                        // A ':' retypes the string just before it as a key. tokens.Count > 1 means
                        // a string at index 0 is never retyped, and in scan mode the list is
                        // empty, so nothing happens there.
                        if ((c == ':') && (_useKeyIdent201511) && (tokens.Count > 1))
                        {
                            if (tokens[tokens.Count - 1].type == TokenType.JSMN_STRING) {
                                tokens[tokens.Count - 1].type = TokenType.JSMN_KEY;
                                _nextIsKey = false;
                            }
                        }
                        break;
                    // Only these leading characters reach jsmn_parse_primitive; any other letter
                    // outside a string falls through to the default INVAL.
                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case 't':
                    case 'f': // true
                    case 'n': // null

                    r = jsmn_parse_primitive();

                    if ((int)r < 0) return r;
                        if ((parser.toksuper != -1) && (scan_mode == 0))
                            tokens[parser.toksuper].size++;
                        break;
                    default:
                    return ParseStatus.JSMN_ERROR_INVAL;
                }
                parser.pos++;
            }

            if (scan_mode == 0) {
                // check closing tokens
                for (i = parser.toknext - 1; i >= 0; i--) {
                    if (tokens[i].start != -1 && tokens[i].end == -1) {
                        return ParseStatus.JSMN_ERROR_PART_PARSE3;
                    }
                }
            }

            return ParseStatus.JSMN_SUCCESS;
        }

        /// <summary>
        /// Returns null for negative indexes and for indexes at or beyond toknext.
        /// </summary>
        public Token GetToken(int atIndex) {
            if (atIndex < 0) return null;
            if (atIndex < NextTokenIndex()) return tokens[atIndex];
            return null;
        }

        /// <summary>
        /// Gives the token's raw text, which is string content without quotes or a whole object
        /// with its braces; an out-of-range index leaves strContent empty and returns IOOBOUNDS.
        /// </summary>
        public ParseStatus GetTokenText(int atIndex, out string strContent) {
            strContent = "";
            Token t = GetToken(atIndex);
            if (t == null) return ParseStatus.JSMN_ERROR_IOOBOUNDS;
            strContent = js.Substring(t.start, t.end - t.start);
            return ParseStatus.JSMN_SUCCESS;
        }

        /// <summary>
        /// Splits a path such as items[2].name into {items, 2} and {name, -1}. A '[' at position 0
        /// does not count, the index needs a ']' after it, and an index that is not a number
        /// becomes 0 through int.TryParse.
        /// </summary>
        private List<PathSegment> path_SepSource(string path) {
            string[] separator = path.Split(new char[] { '.' });
            int t1 = 0;
            int t2 = 0;
            List<PathSegment> ret = new List<PathSegment>();
            List<string> ipex = new List<string>();
            foreach (string fc in separator) {
                PathSegment t = new PathSegment();
                t.arr_index = -1;
                t1 = fc.IndexOf("[");
                if (t1 > 0) {
                    t2 = fc.IndexOf("]");
                    int.TryParse(fc.Substring(t1 + 1, t2 - t1 - 1), out t.arr_index);
                    t.name = fc.Substring(0, t1);
                } else {
                    t.name = fc;
                }
                ret.Add(t);
            }
            return ret;
        }
        #region public API
        /// <summary>
        /// Runs Query in count mode, which reports a match only through found.
        /// </summary>
        public bool Exists(string path) {
            Token t;
            bool found = false;
            Query(path, out t, false, true, out found);
            return found;
        }
        /// <summary>
        /// Returns the key names, not the values, of the object that directly follows the first key
        /// matching path; deeper keys are left out, and a path to an array or a primitive gives an
        /// empty list.
        /// </summary>
        public List<string> GetValues(string path) {
            Token t;
            bool found = false;
            List<string> ret = new List<string>();

            return Query(path, out t, true, false, out found); ;
        }
        /// <summary>
        /// Counts the keys that GetValues returns.
        /// </summary>
        public int CountValues(string path) {

            return GetValues(path).Count;

        }
        // returns string[0]
        public string GetValue(string path) {
            Token t;
            bool found = false;
            return Query(path, out t, false, false, out found)[0];
        }
        /// <summary>
        /// ret changes only on a match, and it receives the value's raw text, so a string value
        /// comes back without its quotes.
        /// </summary>
        public bool TryGetValue(string path, ref string ret) { //   
            Token tk = null;
            bool found = false;
            string ret_strg = Query(path, out tk, false, false, out found)[0];
            if (!found) return found;
            ret = ret_strg;
            return found;
        }

        /// <summary>
        /// ret keeps its value unless the path matches and the text trims to an integer; both 42
        /// and the string value "42" give 42, while 4.5 returns false.
        /// </summary>
        public bool TryGetInt(string path, ref int ret) { //   
            string ret_strg = ret.ToString();
            int ret_i = ret;
            bool r = TryGetValue(path, ref ret_strg);
            if (!r) return r;
            if (string.IsNullOrEmpty(ret_strg)) return false;
            if (!int.TryParse(ret_strg.Trim(), out ret_i)) return false;
            ret = ret_i;
            return r;
        }

        /// <summary>
        /// Any exception from Query, such as one caused by a path with a '[' and no ']', is
        /// swallowed and "" is returned.
        /// </summary>
        public string GetValueOrEmpty(string path) {
            string ret = "";

            try {
                ret = GetValue(path);
                if (ret == null) ret = "";
            }
            catch (Exception) {

            }
            return ret;
        }

        /// <summary>
        /// Falls back to defaultValue when the query throws, finds nothing, or finds text that is
        /// not an integer.
        /// </summary>
        public int GetInt(string path, int defaultValue) {
            Token tk = null;
            bool found = false;
            string ret_strg = "";
            int ret = 0;
            try {
                ret_strg = Query(path, out tk, false, false, out found)[0];
            }
            catch (Exception) {

            }
            if (string.IsNullOrEmpty(ret_strg)) return defaultValue;
            if (!int.TryParse(ret_strg.Trim(), out ret)) return defaultValue;
            return ret;
        }


        #endregion


        //   primary element passed by reference            useful for parent and for depth  - no reclamos
        // allow return list if values
        public List<string> Query(string path, out Token primary_ele,
                                                bool return_list_values, bool count_list_vals,
                                                out bool found) {
            // Walks the tokens in order, keeping in tpath the latest key name at each level and in
            // depthtrack the index of the current object inside an array at that level, or -1
            // outside arrays. A token whose depth equals the number of path segments is compared
            // with them level by level. On a match the next token, which is the value, becomes
            // primary_ele and the loop stops, while list mode records the match and keeps scanning
            // to collect keys.
            int i = 0;
            int count = tokens.Count;
            int index_path = 0;
            int index_tach = 0;
            bool eureka = false;
            string val = "";
            Token ele = null;
            List<string> ret = new List<string>();
            List<string> tpath = new List<string>();
            bool path_found = false;
            bool found_primary_ele = false;
            List<PathSegment> p = null;
            // At least 30 slots, and always two more than the deepest token, so that d + 1 stays
            // in range.
            int depth_slots = 30;
            foreach (Token tk in tokens) {
                if (tk.depth + 2 > depth_slots) depth_slots = tk.depth + 2;
            }
            int[] depthtrack = new int[depth_slots];
            int depthtrack_last_px = -2;
            found = false;
            int limit_node = -1;
            int limit_node_index = -1;
            int limit_array_at_index = -1;

            p = path_SepSource(path);
            index_tach = p.Count;
            for (int l = 0; l < depth_slots; l++) {
                tpath.Add("");
                depthtrack[l] = -1; // ini
            }


            primary_ele = null;
            // index_path and eureka keep their starting values, so the loop ends at the last token
            // or once primary_ele is set.
            while ((i < count) && (index_path < index_tach) && (eureka == false) && (found_primary_ele == false) && (primary_ele == null)) {
                ele = GetToken(i);
                this.GetTokenText(i, out val);
                int rele_depth = ele.depth;
                // path_found was set by the previous token, so this token is its value; i is not
                // advanced, which leaves it on the value for the text lookup after the loop.
                if (path_found == true) {
                    primary_ele = ele;
                    found_primary_ele = true;
                }
                if (path_found == false) {
                    // d is this token's path level; the top-level keys of a root object have depth
                    // 1 and level 0.
                    int d = ele.depth - 1;
                    if (depthtrack_last_px == -2) { depthtrack_last_px = d; } // FIRST STATE
                    // An array restarts the item counters at its own level and the level below.
                    if (ele.type == TokenType.JSMN_ARRAY)
                    {
                        if (ele.depth > 0) {
                            depthtrack[d - 0] = -1;
                            depthtrack[d + 1] = -1;
                        }
                    }
                    bool added_val_tmp = false;
                    // A key at a shallower level than the previous token has left a deeper branch,
                    // so the array indexes recorded there are cleared.
                    if ((ele.type == TokenType.JSMN_KEY) && ((d) < depthtrack_last_px) && ((d) >= 0)) // child branch reset
                    {
                        depthtrack[d - 0] = -1; depthtrack[d + 1] = -1;
                    }
                    // In list mode, keys whose parent is the matched value token are collected.
                    if ((ele.type == TokenType.JSMN_KEY) && (limit_node_index >= 0))
                    {
                        if (ele.parent == limit_node_index) {
                            ret.Add(val);
                        }
                    }

                    // An array element takes the array's key, which is the token just before the
                    // array, as its name at this level, and an object element also advances the
                    // item counter. For example, in {"items":[{"n":1},{"n":2}]} the second object
                    // sets depthtrack[0] to 1 and tpath[0] to items.
                    if (ele.parent >= 0 && tokens[ele.parent].type == TokenType.JSMN_ARRAY) //  KEY ARRAY parent
                    {
                        // new array item
                        if ((ele.type == TokenType.JSMN_OBJECT) && (d >= 0)) { depthtrack[d]++; depthtrack[d + 1] = -1; }
                        this.GetTokenText(ele.parent - 1, out val);
                        if (d >= 0) tpath[d] = val;
                        added_val_tmp = true;
                    } else if (ele.type == TokenType.JSMN_KEY) // PARENT based key
                    {

                        if (d >= 0) tpath[d] = val;
                        added_val_tmp = true;
                    }
                    // Only tokens at the path's own depth are compared, so a two-segment path such
                    // as items[1].n is checked against keys of depth 2.
                    if (ele.depth == index_tach) {
                        if ((added_val_tmp)) {
                            string path_out = "";
                            string path_out_marker = "";
                            foreach (PathSegment item in p) {
                                if (path_out.Length > 0) path_out += ".";
                                path_out += item.name;
                                if (item.arr_index >= 0) path_out += "[" + item.arr_index.ToString() + "]";
                            }
                            for (int px = 0; px < ele.depth; px++) {
                                if (path_out_marker.Length > 0) path_out_marker += ".";
                                path_out_marker += tpath[px];
                                if (depthtrack[px] >= 0) path_out_marker += "[" + depthtrack[px] + "]";
                            }
                            bool found_in_depth = true;
                            // Every level must have the same name, and a level whose segment has
                            // [n] must also be at item n; in the example above the first n fails
                            // because depthtrack[0] is 0, and the second one matches.
                            for (int j_px = 0; (j_px < ele.depth) && (found_in_depth != false); j_px++) {
                                if (tpath[j_px] != p[j_px].name) found_in_depth = false;
                                if (p[j_px].arr_index >= 0) {
                                    if (depthtrack[j_px] != p[j_px].arr_index) {
                                        found_in_depth = false;
                                    }
                                }
                            }
                            if (found_in_depth) {
                                // In list mode only the first match counts: its value token, at i
                                // + 1, becomes the parent whose keys are collected, and path_found
                                // stays false so the scan continues.
                                if ((return_list_values) && (limit_node < 0)) {
                                    limit_node = ele.depth + 1;
                                    limit_node_index = i + 1;
                                    found_in_depth = false;
                                }
                                found = true;
                            }
                            path_found = found_in_depth;
                            // A path ending in [n] matches the n-th object of the array itself and
                            // returns its whole text; only objects advance the counter, so
                            // primitive array items never match here.
                            if (p[p.Count - 1].arr_index >= 0) //  latter is [X]
                            {
                                if ((found_in_depth) && (ele.type == TokenType.JSMN_OBJECT)) {
                                    primary_ele = ele;
                                    limit_array_at_index = i;
                                    found_primary_ele = true;
                                }
                            }
                        }
                    }
                    if ((ele.type == TokenType.JSMN_OBJECT) && (ele.depth > 0)) {
                        TokenType uptype = tokens[ele.parent].type;
                    }
                    depthtrack_last_px = d;
                    i++;
                }
            }

            // List and count modes return the collected keys, which stay empty unless list mode is
            // on.
            if ((return_list_values) || (count_list_vals)) return ret;

            string val_formdepth = "";
            if (limit_array_at_index >= 0) {
                this.GetTokenText(limit_array_at_index, out val_formdepth);
                ret.Add(val_formdepth);
            } else if (path_found) {
                primary_ele = ele;
                this.GetTokenText(i, out val_formdepth);
                ret.Add(val_formdepth);
            }
            if (ret.Count == 0) ret.Add(""); // null string in case no path
            return ret;
        }

        /// <summary>
        /// Maps the format code "n" or "rn" to that line break; anything else, including null,
        /// gives no break.
        /// </summary>
        public static string NewlineFor(string p1_formatProj) {
            if (p1_formatProj != null) {
                if (p1_formatProj == "n") {
                    return "\n";
                }
                if (p1_formatProj == "rn") {
                    return "\r\n";
                }
            }
            return "";
        }

        /// <summary>
        /// Appends one "path": value pair to JSON text built by hand, adding a leading ", " when
        /// bComaFlag is set and a break from NewlineFor. A null strParam is written as null, text
        /// starting with '{' is inserted raw as a nested object unless bWithoutObjMark is false,
        /// and any other value is quoted. For example, true, "id", "7" and "n" append a comma, a
        /// newline, then "id": "7".
        /// </summary>
        public static void AppendField(bool bComaFlag, ref string strJsonRep, string strPath
                                                            , string strParam, string p1_formatProj, bool bWithoutObjMark = true) {


            // Format code "0" drops a field whose value is null or empty, comma included.
            if (p1_formatProj != null && p1_formatProj == "0" && string.IsNullOrEmpty(strParam)) return;

            if (bComaFlag) {
                strJsonRep += ", ";
            }
            strJsonRep += NewlineFor(p1_formatProj);

            strJsonRep += " \"" + strPath + "\": ";
            if (strParam == null) {
                strJsonRep += "null";
                return;
            }
            if ((strParam.IndexOf("{") != 0) || (bWithoutObjMark == false)) {
                strJsonRep += "\"" + strParam + "\"";
            } else {
                strJsonRep += (strParam);
            }
        }
        /// <summary>
        /// Writes the number unquoted; unlike AppendField, it adds a line break only after a comma,
        /// so the first field gets none.
        /// </summary>
        public static void AppendIntField(bool bComaFlag, ref string strJsonRep, string strPath
                                                             , int iParam, string p1_formatProj) {
            if (bComaFlag) {
                strJsonRep += ", ";
                if (p1_formatProj != null) {
                    if (p1_formatProj == "n") {
                        strJsonRep += "\n";
                    }
                    if (p1_formatProj == "rn") {
                        strJsonRep += "\r\n";
                    }
                }
            }
            strJsonRep += " \"" + strPath + "\": " + iParam.ToString();
        }
        /// <summary>
        /// Prints each token's index, type, span, parent, depth and text to the console; a parent
        /// of -1 prints as -001, and after Reset or ScanTokens nothing is printed because toknext
        /// is 0.
        /// </summary>
        public void PrintTokens() {
            int i = 0;
            Token tok = null;
            string content = "";
            Console.WriteLine("  IDX   TYPE       START END   PAR  DEP  CONTENT");
            for (; i < NextTokenIndex(); i++) {
                tok = GetToken(i);
                GetTokenText(i, out content);
                Console.WriteLine(
                    "[ " + i.ToString("000") + " ] " +
                     string.Format("{0,-11}", TypeName((int)tok.type)) + " " +
                    tok.start.ToString("000") + "  " + tok.end.ToString("000") + "   " +
                    tok.parent.ToString("000") + "  " + tok.depth.ToString("000") + "  " +
                    content);
            }

        }
    }



}
