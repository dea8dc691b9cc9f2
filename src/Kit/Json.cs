using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace LanmeLio.Kit
{
    /// <summary>A JSON object being written: keys in the order added, values string, number or JsonObject.</summary>
    public sealed class JsonObject : Dictionary<string, object>
    {
    }

    /// <summary>Reads and writes JSON through the framework's serializer.</summary>
    public static class Json
    {
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>The object tree of the text: dictionaries, arrays, strings and numbers. Throws on damaged text.</summary>
        public static object Parse(string text)
        {
            return Serializer().DeserializeObject(text);
        }

        public static string Write(object value) { return Serializer().Serialize(value); }

        static object Field(object o, string key)
        {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>The number under key, or null when o is no object, the key is missing or the value is no number.</summary>
        public static double? Num(object o, string key)
        {
            object v = Field(o, key);
            if (v is int || v is long || v is decimal || v is double) return Convert.ToDouble(v);
            return null;
        }

        /// <summary>The text under key, or null when o is no object, the key is missing or the value is no text.</summary>
        public static string Str(object o, string key) { return Field(o, key) as string; }
    }
}
