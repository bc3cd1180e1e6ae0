// Stand-in for SimpleJSON (the old API: Childs, JSONClass, lazy nodes that == null when a key is missing).
// Parsing is handed on to Newtonsoft.Json; the JToken tree is converted to JSONNode once.
using System;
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
            set { }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(); }
            set { }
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

        public virtual void Add(JSONNode aItem)
        {
            Add("", aItem);
        }

        public virtual void Add(string aKey, JSONNode aItem)
        {
        }

        public virtual JSONArray AsArray
        {
            get { return this as JSONArray; }
        }

        public virtual JSONClass AsObject
        {
            get { return this as JSONClass; }
        }

        public virtual double AsDouble
        {
            get
            {
                double v;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
            }
        }

        public virtual float AsFloat
        {
            get { return (float)AsDouble; }
        }

        public virtual int AsInt
        {
            get
            {
                int v;
                return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int)AsDouble;
            }
        }

        public virtual long AsLong
        {
            get
            {
                long v;
                return long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (long)AsDouble;
            }
        }

        public virtual bool AsBool
        {
            get
            {
                bool v;
                return bool.TryParse(Value, out v) ? v : !string.IsNullOrEmpty(Value);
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
            set
            {
                if (aIndex < 0 || aIndex >= m_List.Count)
                    m_List.Add(value);
                else
                    m_List[aIndex] = value;
            }
        }

        public override int Count
        {
            get { return m_List.Count; }
        }

        public override IEnumerable<JSONNode> Childs
        {
            get { return m_List.ToArray(); }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            m_List.Add(aItem);
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < m_List.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Write(sb, m_List[i]);
            }
            sb.Append(']');
        }

        internal static void Write(StringBuilder sb, JSONNode node)
        {
            if (ReferenceEquals(node, null))
                sb.Append("null");
            else
                node.WriteTo(sb);
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly List<KeyValuePair<string, JSONNode>> m_Dict = new List<KeyValuePair<string, JSONNode>>();

        private int IndexOf(string aKey)
        {
            for (int i = 0; i < m_Dict.Count; i++)
                if (m_Dict[i].Key == aKey) return i;
            return -1;
        }

        public override JSONNode this[string aKey]
        {
            get
            {
                int i = IndexOf(aKey);
                return i < 0 ? new JSONLazyCreator() : m_Dict[i].Value;
            }
            set { Add(aKey, value); }
        }

        public override JSONNode this[int aIndex]
        {
            get { return (aIndex < 0 || aIndex >= m_Dict.Count) ? new JSONLazyCreator() : m_Dict[aIndex].Value; }
            set
            {
                if (aIndex >= 0 && aIndex < m_Dict.Count)
                    m_Dict[aIndex] = new KeyValuePair<string, JSONNode>(m_Dict[aIndex].Key, value);
            }
        }

        public override int Count
        {
            get { return m_Dict.Count; }
        }

        public override IEnumerable<JSONNode> Childs
        {
            get { return m_Dict.ConvertAll(p => p.Value).ToArray(); }
        }

        public override void Add(JSONNode aItem)
        {
            Add(Guid.NewGuid().ToString(), aItem);
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aKey == null)
                aKey = Guid.NewGuid().ToString();
            int i = IndexOf(aKey);
            if (i < 0)
                m_Dict.Add(new KeyValuePair<string, JSONNode>(aKey, aItem));
            else
                m_Dict[i] = new KeyValuePair<string, JSONNode>(aKey, aItem);
        }

        internal override void WriteTo(StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < m_Dict.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonConvert.ToString(m_Dict[i].Key)).Append(':');
                JSONArray.Write(sb, m_Dict[i].Value);
            }
            sb.Append('}');
        }
    }

    /// <summary>A string, number or boolean. The value is kept as text, as the old API does.</summary>
    public class JSONData : JSONNode
    {
        private readonly string m_Data;
        private readonly bool m_Raw; // number or boolean: written without quotes

        public JSONData(string aData)
        {
            m_Data = aData;
        }

        internal JSONData(string aData, bool raw)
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
                        obj.Add(p.Key, Convert(p.Value));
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
