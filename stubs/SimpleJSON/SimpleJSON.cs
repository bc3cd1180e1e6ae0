// Stand-in for SimpleJSON (the old API: Childs, JSONClass, lazy nodes that == null when a key is missing).
// Parsing is handed on to Newtonsoft.Json; the JToken tree is converted to JSONNode once.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(); }
            // The node a missing key gives drops any key set on it, so node["a"]["b"] = x stores
            // nothing when "a" is missing. In SimpleJSON, that node instead builds an object and
            // attaches it to its parent under the missing key.
            set { }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(); }
        }

        public virtual string Value
        {
            get { return ""; }
        }

        public virtual int Count
        {
            get { return 0; }
        }

        public virtual IEnumerable<JSONNode> Childs
        {
            get { yield break; }
        }

        public JSONArray AsArray
        {
            get { return this as JSONArray; }
        }

        public int AsInt
        {
            get
            {
                int i;
                // Text that is not a whole integer falls back to a double and is truncated toward
                // zero, so "12.7" gives 12 and "-3.9" gives -3. The old SimpleJSON AsInt returns 0
                // for any text that int.TryParse rejects.
                if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
                double d;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)d : 0;
            }
        }

        /// <summary>The node as JSON text.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            WriteTo(sb);
            return sb.ToString();
        }

        internal abstract void WriteTo(StringBuilder sb);

        public static implicit operator JSONNode(string s)
        {
            return new JSONData(s);
        }

        public static implicit operator string(JSONNode d)
        {
            return (d == null) ? null : d.Value;
        }

        // A missing key (or a JSON null) gives a node that compares equal to null.
        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b))
                return true;
            bool aNull = ReferenceEquals(a, null) || a is JSONLazyCreator;
            bool bNull = ReferenceEquals(b, null) || b is JSONLazyCreator;
            return aNull && bNull;
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> m_List = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            get { return (aIndex < 0 || aIndex >= m_List.Count) ? new JSONLazyCreator() : m_List[aIndex]; }
        }

        public override int Count
        {
            get { return m_List.Count; }
        }

        public override IEnumerable<JSONNode> Childs
        {
            get { return m_List.ToArray(); }
        }

        internal void Add(JSONNode aItem)
        {
            m_List.Add(aItem);
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < m_List.Count; i++)
            {
                if (i > 0) sb.Append(',');
                m_List[i].WriteTo(sb);
            }
            sb.Append(']');
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly List<KeyValuePair<string, JSONNode>> m_Dict = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNode this[string aKey]
        {
            get
            {
                int i = m_Dict.FindIndex(p => p.Key == aKey);
                return i < 0 ? new JSONLazyCreator() : m_Dict[i].Value;
            }
            set
            {
                int i = m_Dict.FindIndex(p => p.Key == aKey);
                if (i < 0)
                    m_Dict.Add(new KeyValuePair<string, JSONNode>(aKey, value));
                else
                    m_Dict[i] = new KeyValuePair<string, JSONNode>(aKey, value);
            }
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < m_Dict.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonConvert.ToString(m_Dict[i].Key)).Append(':');
                if (ReferenceEquals(m_Dict[i].Value, null))
                    sb.Append("null");
                else
                    m_Dict[i].Value.WriteTo(sb);
            }
            sb.Append('}');
        }
    }

    /// <summary>A string, number or boolean. The value is kept as text, as the old API does.</summary>
    internal class JSONData : JSONNode
    {
        private readonly string m_Data;
        private readonly bool m_Raw; // number or boolean: written without quotes

        internal JSONData(string aData, bool raw = false)
        {
            m_Data = aData;
            m_Raw = raw;
        }

        public override string Value
        {
            get { return m_Data; }
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append(m_Raw ? m_Data : JsonConvert.ToString(m_Data));
        }
    }

    /// <summary>What a missing key, an index out of range or a JSON null gives: == null, Value "".</summary>
    internal class JSONLazyCreator : JSONNode
    {
        public override string ToString()
        {
            return "";
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append("null");
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            if (string.IsNullOrWhiteSpace(aJSON))
                return null;
            using (var reader = new JsonTextReader(new StringReader(aJSON)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return Convert(JToken.ReadFrom(reader));
            }
        }

        private static JSONNode Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = new JSONClass();
                    foreach (var p in (JObject)token)
                        obj[p.Key] = Convert(p.Value);
                    return obj;
                case JTokenType.Array:
                    var arr = new JSONArray();
                    foreach (var item in (JArray)token)
                        arr.Add(Convert(item));
                    return arr;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return new JSONLazyCreator();
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new JSONData(System.Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture), true);
                case JTokenType.Boolean:
                    return new JSONData((bool)token ? "true" : "false", true);
                default:
                    return new JSONData((string)token);
            }
        }
    }
}
