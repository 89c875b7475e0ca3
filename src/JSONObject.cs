using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalviRel.Security.JSON
{
    public class JSONObject
    {
        public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

        public Type type = Type.OBJECT;
        public string str;
        public float n;
        public bool b;
        public List<JSONObject> list = new List<JSONObject>();
        public List<string> keys = new List<string>();

        public JSONObject()
        {
        }

        public JSONObject(string json)
        {
            int pos = 0;
            Parse(json ?? "", ref pos);
            SkipSpace(json, ref pos);
            if (pos != json.Length)
                throw new FormatException("Unexpected text after JSON at " + pos);
        }

        public JSONObject(Dictionary<string, string> dictionary)
        {
            foreach (KeyValuePair<string, string> pair in dictionary)
                AddField(pair.Key, pair.Value);
        }

        public JSONObject this[string name]
        {
            get { return GetField(name); }
        }

        public void AddField(string name, string value)
        {
            AddField(name, value == null ? new JSONObject { type = Type.NULL } : new JSONObject { type = Type.STRING, str = value });
        }

        public void AddField(string name, int value)
        {
            AddField(name, new JSONObject { type = Type.NUMBER, n = value });
        }

        public void AddField(string name, JSONObject value)
        {
            keys.Add(name);
            list.Add(value);
        }

        public JSONObject GetField(string name)
        {
            int index = type == Type.OBJECT ? keys.IndexOf(name) : -1;
            return index >= 0 ? list[index] : null;
        }

        /// <summary>
        /// An object's fields as strings: strings as they are, everything else as its JSON text.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            for (int i = 0; i < keys.Count; i++)
                result[keys[i]] = list[i].type == Type.STRING ? list[i].str : list[i].ToString();
            return result;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        private void Write(StringBuilder sb)
        {
            switch (type)
            {
                case Type.STRING: WriteString(sb, str); break;
                case Type.NUMBER: sb.Append(n.ToString("R", CultureInfo.InvariantCulture)); break;
                case Type.BOOL: sb.Append(b ? "true" : "false"); break;
                case Type.NULL: sb.Append("null"); break;
                case Type.ARRAY:
                case Type.OBJECT:
                    sb.Append(type == Type.ARRAY ? '[' : '{');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(',');
                        if (type == Type.OBJECT)
                        {
                            WriteString(sb, keys[i]);
                            sb.Append(':');
                        }
                        list[i].Write(sb);
                    }
                    sb.Append(type == Type.ARRAY ? ']' : '}');
                    break;
            }
        }

        private static void WriteString(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            sb.Append('"');
        }

        private void Parse(string json, ref int pos)
        {
            SkipSpace(json, ref pos);
            if (pos >= json.Length)
                throw new FormatException("Unexpected end of JSON");
            char c = json[pos];
            if (c == '{' || c == '[')
            {
                type = c == '{' ? Type.OBJECT : Type.ARRAY;
                char close = c == '{' ? '}' : ']';
                pos++;
                SkipSpace(json, ref pos);
                if (pos < json.Length && json[pos] == close)
                {
                    pos++;
                    return;
                }
                while (true)
                {
                    if (type == Type.OBJECT)
                    {
                        SkipSpace(json, ref pos);
                        keys.Add(ReadString(json, ref pos));
                        SkipSpace(json, ref pos);
                        Expect(json, ref pos, ':');
                    }
                    JSONObject item = new JSONObject();
                    item.Parse(json, ref pos);
                    list.Add(item);
                    SkipSpace(json, ref pos);
                    if (pos < json.Length && json[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    Expect(json, ref pos, close);
                    return;
                }
            }
            if (c == '"')
            {
                type = Type.STRING;
                str = ReadString(json, ref pos);
            }
            else if (ReadWord(json, ref pos, "true"))
            {
                type = Type.BOOL;
                b = true;
            }
            else if (ReadWord(json, ref pos, "false"))
            {
                type = Type.BOOL;
            }
            else if (ReadWord(json, ref pos, "null"))
            {
                type = Type.NULL;
            }
            else
            {
                int start = pos;
                while (pos < json.Length && "+-.0123456789eE".IndexOf(json[pos]) >= 0)
                    pos++;
                if (!float.TryParse(json.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                    throw new FormatException("Unexpected character in JSON at " + start);
                type = Type.NUMBER;
            }
        }

        private static bool ReadWord(string json, ref int pos, string word)
        {
            if (string.CompareOrdinal(json, pos, word, 0, word.Length) != 0)
                return false;
            pos += word.Length;
            return true;
        }

        private static void Expect(string json, ref int pos, char c)
        {
            if (pos >= json.Length || json[pos] != c)
                throw new FormatException("Expected '" + c + "' in JSON at " + pos);
            pos++;
        }

        private static void SkipSpace(string json, ref int pos)
        {
            while (pos < json.Length && char.IsWhiteSpace(json[pos]))
                pos++;
        }

        private static string ReadString(string json, ref int pos)
        {
            Expect(json, ref pos, '"');
            StringBuilder sb = new StringBuilder();
            while (pos < json.Length && json[pos] != '"')
            {
                char c = json[pos++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (pos >= json.Length)
                    break;
                char e = json[pos++];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(json.Substring(pos, 4), 16));
                        pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            Expect(json, ref pos, '"');
            return sb.ToString();
        }
    }
}
