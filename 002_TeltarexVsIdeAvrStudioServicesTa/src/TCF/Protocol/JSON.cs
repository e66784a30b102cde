/*
 * Converts between JSON text and .NET objects for the TCF protocol. WriteObject walks an object
 * graph and appends characters to a growable char buffer, which ToJSON turns into a string and
 * ToBytes into UTF-8 bytes. The parse methods wrap the input in a StreamReader, pull it one
 * character at a time through Read into cur_ch, and build values by recursive descent in
 * ReadNestedObject. Writing and string parsing share tmp_buf and tmp_buf_pos, and the reader
 * cursors live in fields, so an instance serves one conversion at a time; the static helpers
 * create a fresh instance per call.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol {
    /**
     * JSON (JavaScript Object Notation) utilities.
     */
    public sealed class JSON {

        /**
         * Convert object to JSON string.
         * The supported object types are:
         *    JSON_Number, JSON_Boolean, JSON_String,
         *    JSON_Array, JSON_Object
         * For numbers any sub-class of Number is
         * supported as well.
         * @param Object o - an object to convert
         * @return JSON string
         */
        public static string ToJSON(object o) {
            // A fresh instance is used, so object writers registered with AddObjectWriter on other
            // instances are not consulted here.
            JSON c = new JSON();
            c.tmp_buf_pos = 0;
            c.WriteObject(o);
            // Only the first tmp_buf_pos characters are copied; the buffer itself may be longer
            // because it grows by doubling.
            return new string(c.tmp_buf, 0, c.tmp_buf_pos);
        }

        /**
         * Convert an object to a JSON encoded byte array.
         * @param Object o - an object to convert
         * @return byte array
         */
        public byte[] ToJASONBytes(object o) {
          // Resetting the position discards output left from an earlier call on this instance;
          // unlike ToJSON, this uses the instance's own registered object writers.
          tmp_buf_pos = 0;
          WriteObject(o);
          return ToBytes();
        }

        /**
         * Convert an array of objects to a JSON encoded byte array containing a
         * sequence of JSON encoded objects separated by \0 characters.
         * @param Object[] o - an object to convert
         * @return byte array
         */
        public static byte[] ToJSONSequence(object[] o) {
            JSON c = new JSON();
            // A null or empty array yields null rather than an empty byte array.
            if (o == null || o.Length == 0) return null;
            c.tmp_buf_pos = 0;
            for (int i = 0; i < o.Length; i++) {
                c.WriteObject(o[i]);
                // Every value, the last one included, is followed by \0, so two values produce
                // value\0value\0; ReadSequence expects this terminator after each item.
                c.Write('\0');
            }
            return c.ToBytes();
        }

        /// <summary>
        /// Looked up by exact runtime type in WriteObject's last branch, so a subclass of a
        /// registered type is not matched.
        /// </summary>
        private Dictionary<Type, ObjectWriter> object_writers = new Dictionary<Type, ObjectWriter>();

        public interface ObjectWriter {
            void Write(object o);
        }

        /**
         * Adds a custom JSON object writer.
         *
         * @param cls - supported class
         * @param writer - an object that can convert an object of the class to JSON
         */
        public void AddObjectWriter(Type cls, ObjectWriter writer) {
            // Dictionary.Add throws ArgumentException if a writer for the same type is already
            // registered.
            object_writers.Add(cls, writer);
        }

        /// <summary>
        /// Output buffer while writing and scratch buffer for a string literal while parsing;
        /// starts at 4096 chars and doubles when full.
        /// </summary>
        private char[] tmp_buf = new char[0x1000];
        /// <summary>
        /// Holds the UTF-8 bytes produced by ToBytes; reused between calls and grown by doubling.
        /// </summary>
        private byte[] tmp_bbf = new byte[0x1000];
        /// <summary>
        /// Chunk of decoded input characters filled from the reader by Read.
        /// </summary>
        private char[] cur_buf = new char[0x1000];
        /// <summary>
        /// Ring of the last 100 characters read, kept only to show context in error messages.
        /// </summary>
        private char[] err_buf = new char[100];
        private NumberFormatInfo format = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

        private StreamReader reader;
        private int tmp_buf_pos;
        /// <summary>
        /// cur_buf_pos and cur_buf_len delimit the not yet consumed part of cur_buf.
        /// </summary>
        private int cur_buf_pos;
        private int cur_buf_len;
        /// <summary>
        /// Current lookahead character; -1 means end of input, and \0 separates items of a
        /// sequence.
        /// </summary>
        private int cur_ch;

        // Error buffer, to be included in error messages
        private int err_buf_pos;
        /// <summary>
        /// Counts how many times err_buf has wrapped; zero means err_buf still holds all input read
        /// so far, starting at index 0.
        /// </summary>
        private int err_buf_cnt;

        public void Write(char ch) {
            // Doubling keeps appends cheap on average: a full 4096-char buffer becomes 8192 chars,
            // with the existing tmp_buf_pos characters copied over.
            if (tmp_buf_pos >= tmp_buf.Length) {
                char[] new_buf = new char[tmp_buf.Length * 2];
                Array.Copy(tmp_buf, 0, new_buf, 0, tmp_buf_pos);
                tmp_buf = new_buf;
            }
            tmp_buf[tmp_buf_pos++] = ch;
        }

        public void Write(string s)
        {
        	for (int i = 0; i < s.Length; i++) {
        		char ch = s[i];
                // Stores directly while there is room; only when the buffer is full does it go
                // through Write(char), which grows it.
                if (tmp_buf_pos >= tmp_buf.Length) Write(ch); else tmp_buf[tmp_buf_pos++] = ch;
            }
        }

        public void Write(double d) {
            // XmlConvert formats with invariant rules, so the decimal separator is a dot whatever
            // the thread's culture.
            Write(System.Xml.XmlConvert.ToString(d));
        }

        public void WriteUInt(int n) {
            // Recursion emits the most significant digit first: 255 calls WriteUInt(25), which
            // calls WriteUInt(2), so '2', '5', '5' are written. Its caller passes byte values
            // 0..255.
            if (n >= 10) WriteUInt(n / 10);
            Write((char)('0' + n % 10));
        }

        private void Read() {
            // Refills cur_buf once it is used up; StreamReader.Read returns 0 only at end of
            // stream, which is mapped to cur_ch = -1.
            if (cur_buf_pos >= cur_buf_len) {
                cur_buf_len = reader.Read(cur_buf, 0, cur_buf.Length);
                cur_buf_pos = 0;
                if (cur_buf_len == 0){
                	cur_buf_len = 0;
                	cur_ch = -1;
                	return;
                }
            }
            cur_ch = cur_buf[cur_buf_pos++];
            // Every consumed character is also recorded in the err_buf ring; on wrap err_buf_cnt
            // grows so Error knows that older text was overwritten.
            err_buf[err_buf_pos++] = (char)cur_ch;
            if (err_buf_pos >= err_buf.Length) {
                err_buf_pos = 0;
                err_buf_cnt++;
            }
        }

        private void Error() {
            Error("syntax error");
        }

        private void Error(string msg) {
            StringBuilder buf = new StringBuilder("JSON Error \"" + msg + "\" :");
            int line = 0;
            bool new_line = true;
            for (int i = 0; ; i++) {
                int ch;
                // Without a wrap the ring holds the input from its start in order; after a wrap
                // the oldest character sits at err_buf_pos, so indexes are rotated to print the
                // last 100 characters oldest first.
                if (err_buf_cnt == 0 && i < err_buf_pos) {
                    ch = err_buf[i];
                }
                else if (err_buf_cnt > 0 && i < err_buf.Length) {
                    ch = err_buf[(err_buf_pos + i) % err_buf.Length];
                }
                else {
                    // Once the recorded text is printed, further characters are taken straight
                    // from the reader until it ends, showing what follows the error point.
                    ch = reader.Read();
                    if (ch < 0)break;
                }
                if (new_line) {
                    buf.Append("\n ");
                    // Lines are numbered only while the whole input is known; after a wrap the
                    // real line number is lost, so '*' is printed and the first line is prefixed
                    // with '...'.
                    if (err_buf_cnt == 0) {
                        buf.Append(line);
                    }
                    else {
                        buf.Append('*');
                    }
                    buf.Append(": ");
                    if (line == 0 && err_buf_cnt > 0) {
                        buf.Append("...");
                    }
                    new_line = false;
                }
                // \0 is treated as a line break, so each item of a sequence appears on its own
                // numbered line.
                if (ch == 0) {
                    line++;
                    new_line = true;
                }
                else buf.Append((char)ch);
            }
            // Every parse failure ends here as an IOException carrying the message and the context
            // text.
            throw new IOException(buf.ToString());
        }

        /// <summary>
        /// Turns cur_ch into its value 0..15, for example 'b' gives 11, then advances; any other
        /// character is a syntax error.
        /// </summary>
        private int readHexDigit() {
            int n = 0;
            if (cur_ch >= '0' && cur_ch <= '9') n = cur_ch - '0';
            else if (cur_ch >= 'A' && cur_ch <= 'F') n = cur_ch - 'A' + 10;
            else if (cur_ch >= 'a' && cur_ch <= 'f') n = cur_ch - 'a' + 10;
            else Error();
            Read();
            return n;
        }

        private object ReadNestedObject() {
            switch (cur_ch) {
            case '"':
                Read();
                // Each string literal restarts at the start of the scratch buffer; the text is
                // copied out before any other value is parsed, so strings nested in containers do
                // not overwrite each other.
                tmp_buf_pos = 0;
                while (cur_ch != '"') {
                    // End of input (-1) or a raw \0 inside a string is a syntax error.
                    if (cur_ch <= 0) Error();
                    if (cur_ch == '\\') {
                        Read();
                        if (cur_ch <= 0) Error();
                        // For quote, backslash and slash, cur_ch already holds the literal
                        // character; the letter escapes are replaced by the control characters
                        // they name, and the result is stored below.
                        switch ((char)cur_ch) {
                        case '"':  break;
                        case '\\': break;
                        case '/':  break;
                        case 'b':  cur_ch = '\b'; break;
                        case 'f':  cur_ch = '\f'; break;
                        case 'n':  cur_ch = '\n'; break;
                        case 'r':  cur_ch = '\r'; break;
                        case 't':  cur_ch = '\t'; break;
                        case 'u':
                        {
                            Read();
                            int n = 0;
                            n |= (readHexDigit() << 12);
                            n |= (readHexDigit() << 8);
                            n |= (readHexDigit() << 4);
                            n |= readHexDigit();
                            Write((char)n);
                            continue;
                        }
                        default: Error(); break;
                        }
                    }
                    if (tmp_buf_pos >= tmp_buf.Length) {
                        Write((char)cur_ch);
                    }
                    else {
                        tmp_buf[tmp_buf_pos++] = (char)cur_ch;
                    }

                    // Inline next character read for performance:
                    if (cur_buf_pos >= cur_buf_len) {
                        Read();
                    }
                    else {
                        cur_ch = cur_buf[cur_buf_pos++];
                        err_buf[err_buf_pos++] = (char)cur_ch;
                        if (err_buf_pos >= err_buf.Length) {
                            err_buf_pos = 0;
                            err_buf_cnt++;
                        }
                    }
                }
                // Steps past the closing quote so cur_ch is the character after the string.
                Read();
                return new string(tmp_buf, 0, tmp_buf_pos);
            case '[':
            {
                // No whitespace is skipped anywhere in the parser, so elements must be separated
                // by a bare comma; [] gives an empty list.
                List<object> lst = new List<object>();
                Read();
                if (cur_ch <= 0) Error();
                if (cur_ch != ']') {
                    while (true) {
                        lst.Add(ReadNestedObject());
                        if (cur_ch == ']') break;
                        if (cur_ch != ',') Error();
                        Read();
                    }
                }
                Read();
                return lst;
            }
            case '{':
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                Read();
                if (cur_ch <= 0) Error();
                if (cur_ch != '}') {
                    while (true) {
                        // The key is parsed as any value and then cast to string, so a key that is
                        // not a string fails the cast; a repeated key keeps the later value.
                        string key = (string)ReadNestedObject();
                        if (cur_ch != ':') Error();
                        Read();
                        object val = ReadNestedObject();
                        map[key] = val;
                        if (cur_ch == '}') break;
                        if (cur_ch != ',') Error();
                        Read();
                    }
                }
                Read();
                return map;
            }
            case 'n':
                Read();
                if (cur_ch != 'u') Error();
                Read();
                if (cur_ch != 'l') Error();
                Read();
                if (cur_ch != 'l') Error();
                Read();
                return null;
            case 'f':
                Read();
                if (cur_ch != 'a') Error();
                Read();
                if (cur_ch != 'l') Error();
                Read();
                if (cur_ch != 's') Error();
                Read();
                if (cur_ch != 'e') Error();
                Read();
                // The literals true and false come back as the strings bool.ToString produces,
                // "True" and "False", not as bool values.
                return false.ToString();
            case 't':
                Read();
                if (cur_ch != 'r') Error();
                Read();
                if (cur_ch != 'u') Error();
                Read();
                if (cur_ch != 'e') Error();
                Read();
                return true.ToString();
            default:
	            // Digits are collected until a non-digit; '.', 'E' or 'e' hands over to
	            // ReadDouble, otherwise the text becomes an integer.
	            if ((cur_ch >= '0' && cur_ch <= '9') || cur_ch == '-') {
	                StringBuilder sb = new StringBuilder();
	                while (true) {
	                    sb.Append((char)cur_ch);
	                    Read();
	                    if (cur_ch >= '0' && cur_ch <= '9') continue;
	                    if (cur_ch == '.' || cur_ch == 'E' || cur_ch == 'e') {
	                        // The '.' is appended here because ReadDouble skips it without
	                        // appending, while ReadDouble appends an exponent letter itself. For
	                        // -12.5e3 the builder holds -12., then 5 is added, then e3, giving
	                        // -12500.
	                        if (cur_ch == '.') sb.Append((char)cur_ch);
	                        return ReadDouble(sb);
	                    }
	                    // To prevent loss of precision for 64-bit numbers we convert it to such if possible
	                    try {
	                    	// Values that fit in long come back as long; larger positive ones such
	                    	// as 18446744073709551615 fall back to ulong, and anything beyond
	                    	// ulong throws from Convert.
	                    	return XmlConvert.ToInt64(sb.ToString());
	                    } catch {
	                    	return Convert.ToUInt64(sb.ToString());
	                    }
	                }
	            }
	            // Any other leading character, whitespace included, is a syntax error; Error
	            // always throws, so nothing after it runs.
	            Error();
	        	break;
            }
            return null;
        }

        private object ReadObject() {
            object obj = ReadNestedObject();
            // After the single top-level value the input must be exhausted; any trailing
            // character, even whitespace, is an error.
            if (cur_ch >= 0) Error();
            return obj;
        }

        private object[] ReadSequence() {
            List<object> lst = new List<object>();
            while (cur_ch >= 0) {
                // An item made of just its terminator, with nothing before it, is recorded as
                // null.
                if (cur_ch == 0) lst.Add(null);
                else lst.Add(ReadNestedObject());
                // Each value must be followed directly by \0; Read then moves to the next item,
                // and the loop ends when cur_ch becomes -1.
                if (cur_ch != 0) Error("missing \\0 terminator");
                Read();
            }
            return lst.ToArray();
        }

        private double ReadDouble(StringBuilder sb) {
            if (cur_ch == '.') {
                Read();
                while (cur_ch >= '0' && cur_ch <= '9') {
                    sb.Append((char)cur_ch);
                    Read();
                }
            }
            if (cur_ch == 'E' || cur_ch == 'e') {
                sb.Append((char)cur_ch);
                Read();
                if (cur_ch == '-' || cur_ch == '+') {
                    sb.Append((char)cur_ch);
                    Read();
                }
                while (cur_ch >= '0' && cur_ch <= '9') {
                    sb.Append((char)cur_ch);
                    Read();
                }
            }
            // XmlConvert parses with invariant rules, so the dot is always the decimal separator.
            return XmlConvert.ToDouble(sb.ToString());
        }

        /// <summary>
        /// Branches are tested in order and the first matching type wins; containers call
        /// WriteObject again for each element, and anything unmatched goes to the registered object
        /// writers or throws.
        /// </summary>
        public void WriteObject(object o) {
            if (o == null) {
                Write("null");
            }
            else if (o is bool) {
                // bool.ToString gives True or False, which lowering turns into JSON's true and
                // false.
                Write(o.ToString().ToLower());
            }
            else if (o is double) {
                Write((double)o);
            }
            else if (o is int) {
                Write(((int)o).ToString(format));
            }
            else if (o is uint) {
                Write(((uint)o).ToString(format));
            }
            else if (o is long) {
                Write(((long)o).ToString(format));
            }
            else if (o is ulong) {
                Write(((ulong)o).ToString(format));
            }
            else if (o is string) {
                string n = (string)o;
                // The string is written through the char[] branch so both share one escaping
                // routine.
                char[] buffer = new char[n.Length];
                buffer = n.ToCharArray(0, buffer.Length);
                WriteObject(buffer);
            }
            else if (o is char[]) {
                char[] s = (char[])o;
                Write('"');
                int l = s.Length;
                for (int i = 0; i < l; i++) {
                    char ch = s[i];
                    switch (ch) {
                    // \0 must be escaped because a raw \0 separates sequence items and is rejected
                    // inside parsed strings.
                    case '\0': Write("\\u0000"); break;
                    case '\r': Write("\\r");  break;
                    case '\n': Write("\\n");  break;
                    case '\t': Write("\\t");  break;
                    case '\b': Write("\\b");  break;
                    case '\f': Write("\\f");  break;
                    case '"':  Write("\\\""); break;
                    case '\\': Write("\\\\"); break;
                    default:
                        if (tmp_buf_pos >= tmp_buf.Length) Write(ch); else tmp_buf[tmp_buf_pos++] = ch;
                        break;
                    }
                }
                Write('"');
            }
            else if (o is byte[]) {
                Write('[');
                byte[] s = (byte[])o;
                bool comma = false;
                for (int i = 0; i < s.Length; i++) {
                    if (comma) Write(',');
                    // Each byte becomes a decimal number, so the bytes 0x01 and 0xFF are written
                    // as [1,255].
                    WriteUInt(s[i] & 0xff);
                    comma = true;
                }
                Write(']');
            }
            else if (o is object[]) {
                Write('[');
                object[] s = (object[])o;
                bool comma = false;
                for (int i = 0; i < s.Length; i++) {
                    if (comma) Write(',');
                    WriteObject(s[i]);
                    comma = true;
                }
                Write(']');
            }
            else if (o is Dictionary<string, IService>.KeyCollection) {
                Write('[');
                bool comma = false;
                foreach(var key in o as Dictionary<string, IService>.KeyCollection) {
                    if (comma) Write(',');
                    WriteObject(key);
                    comma = true;
                }
                Write(']');
            }
            else if (o is Dictionary<string, string>) {
                Write('{');
                bool comma = false;
                foreach (KeyValuePair<string, string> e in o as Dictionary<string, string>) {
                    if (comma) Write(',');
                    WriteObject(e.Key);
                    Write(':');
                    WriteObject(e.Value);
                    comma = true;
                }
                Write('}');
            }
            else if (o is Dictionary<string, int>) {
                Write('{');
                bool comma = false;
                foreach (KeyValuePair<string, int> e in o as Dictionary<string, int>) {
                    if (comma) Write(',');
                    WriteObject(e.Key);
                    Write(':');
                    WriteObject(e.Value);
                    comma = true;
                }
                Write('}');
            }
            else if (o is Dictionary<string, object>) {
                Write('{');
                bool comma = false;
                foreach (KeyValuePair<string, object> e in o as Dictionary<string, object>) {
                    if (comma) Write(',');
                    WriteObject(e.Key);
                    Write(':');
                    WriteObject(e.Value);
                    comma = true;
                }
                Write('}');
            }
            else if (o is List<object>) {
                Write('[');
                bool comma = false;
                foreach (object e in o as List<object>) {
                    if (comma) Write(',');
                    WriteObject(e);
                    comma = true;
                }
                Write(']');
            }
            else if (o is List<string>) {
                Write('[');
                bool comma = false;
                foreach (string e in o as List<string>) {
                    if (comma) Write(',');
                    WriteObject(e);
                    comma = true;
                }
                Write(']');
            }
            else if (o is IronPython.Runtime.PythonList) {
                Write('[');
                bool comma = false;
                foreach (object e in o as IronPython.Runtime.PythonList) {
                    if (comma) Write(',');
                    WriteObject(e);
                    comma = true;
                }
                Write(']');
            }
            else if (o is IronPython.Runtime.PythonDictionary) {
                Write('{');
                bool comma = false;
                foreach (KeyValuePair<object, object> e in o as IronPython.Runtime.PythonDictionary) {
                    if (comma) Write(',');
                    WriteObject(e.Key);
                    Write(':');
                    WriteObject(e.Value);
                    comma = true;
                }
                Write('}');
            }
            else {
                // Fallback for types without a built-in branch, looked up by exact runtime type.
                if (object_writers.ContainsKey(o.GetType())) {
                    ObjectWriter w = object_writers[o.GetType()];
                    w.Write(o);
                }
                else {
                    throw new Exception("JSON: unsupported object type " + o.GetType().ToString());
                }
            }
        }

        private byte[] ToBytes() {
            int i = 0;
            int bpos = 0;
            while (i < tmp_buf_pos) {
                // Growth is checked with 4 bytes of headroom because one character can produce up
                // to 4 bytes.
                if (bpos >= tmp_bbf.Length - 4) {
                    byte[] bbf2 = new byte[tmp_bbf.Length * 2];
                    Array.Copy(tmp_bbf, 0, bbf2, 0, bpos);
                    tmp_bbf = bbf2;
                }
                int ch = tmp_buf[i++];
                // UTF-8 ranges: below 0x80 one byte, below 0x800 two, otherwise three. For example
                // U+00E9 becomes 0xC3 0xA9, from (0xE9>>6)|0xC0 and (0xE9&0x3F)|0x80.
                if (ch < 0x80) {
                    tmp_bbf[bpos++] = (byte)ch;
                }
                else if (ch < 0x800) {
                    tmp_bbf[bpos++] = (byte)((ch >> 6) | 0xc0);
                    tmp_bbf[bpos++] = (byte)((ch & 0x3f) | 0x80);
                }
                else if (ch < 0x10000) {
                    tmp_bbf[bpos++] = (byte)(((ch >> 12) & 0x0f) | 0xe0);
                    tmp_bbf[bpos++] = (byte)(((ch >> 6) & 0x3f) | 0x80);
                    tmp_bbf[bpos++] = (byte)((ch & 0x3f) | 0x80);
                }
                else {
                    tmp_bbf[bpos++] = (byte)(((ch >> 18) & 0x07) | 0xf0);
                    tmp_bbf[bpos++] = (byte)(((ch >> 12) & 0x3f) | 0x80);
                    tmp_bbf[bpos++] = (byte)(((ch >> 6) & 0x3f) | 0x80);
                    tmp_bbf[bpos++] = (byte)((ch & 0x3f) | 0x80);
                }
            }
            // Copied to an exact-length array because tmp_bbf is reused and is usually longer than
            // the output.
            byte[] b = new byte[bpos];
            Array.Copy(tmp_bbf, 0, b, 0, bpos);
            return b;
        }

        /**
         * Parse a JSON string and returns created object.
         * @param s - string to parse
         * @return JSON object
         */
        public object ParseOne(string s) {
            // An empty string returns null instead of raising a syntax error.
            if (s.Length == 0) return null;
            // The text is encoded to UTF-8 and read back through a StreamReader, so both ParseOne
            // overloads use the same Read path.
            reader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s.ToCharArray())));
            // Cursor and error state are reset because the instance may have parsed before; the
            // first Read loads cur_ch with the first character.
            err_buf_pos = 0;
            err_buf_cnt = 0;
            cur_buf_pos = 0;
            cur_buf_len = 0;
            Read();
            return ReadObject();
        }

        /**
         * Parse JSON encoded byte array and returns created object.
         * @param b - byte array
         * @return JSON object
         */
        public object ParseOne(byte[] b) {
            if (b.Length == 0) return null;
            reader = new StreamReader(new MemoryStream(b), System.Text.Encoding.UTF8);
            err_buf_pos = 0;
            err_buf_cnt = 0;
            cur_buf_pos = 0;
            cur_buf_len = 0;
            Read();
            return ReadObject();
        }

        /**
         * Parse JSON encoded byte array containing any number of encoded JSON objects
         * separated by \0 characters and returns array of JSON objects created.
         * @param b - byte array
         * @return array of JSON objects
         */
        public static object[] ParseSequence(byte[] b) {
            JSON c = new JSON();
            c.reader = new StreamReader(new MemoryStream(b), System.Text.Encoding.UTF8);
            c.err_buf_pos = 0;
            c.err_buf_cnt = 0;
            c.cur_buf_pos = 0;
            c.cur_buf_len = 0;
            // Unlike ParseOne, an empty array is not special-cased: Read sets cur_ch to -1 and
            // ReadSequence returns an empty array.
            c.Read();
            return c.ReadSequence();
        }
    }
}
