/*
 * Wraps a Json.NET JToken so parsed JSON can be read by column name or position without null
 * checks, because a missing key or index yields a wrapper around JSON null. Indexers return new
 * wrappers over the same child tokens, so writes through a returned wrapper change the shared
 * tree. Implicit conversions let JsonData and JToken stand in for each other.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace LitJson
{

    /// <summary>
    /// This Class is a wrapper class of Newtonsoft.Json.Linq.JToken. 
    /// This Class was invented for the meaning of 'Variable Name of JsonObject' is same as 'Variable Name of JsonData.'
    /// </summary>
    public class JsonData
    {
        private JToken _token;

        public JsonData()
        {
            // Starts as an empty object, ready for the string-key setter.
            _token = new JObject();
        }

        public JsonData(JToken token)
        {
            // A null token is stored as JSON null.
            _token = token ?? JValue.CreateNull();
        }

        public static implicit operator JsonData(JToken token)
        {
            return new JsonData(token);
        }
        public static implicit operator JToken(JsonData jd)
        {
            // A null wrapper converts to a null JToken.
            return jd == null ? null : jd._token;
        }

        /// <summary>
        /// An object property wins first; otherwise the type tags N, S, BOOL, L and M return this
        /// same wrapper when the token already has that type. So data["col"]["N"] reads a number
        /// from both {"col":{"N":5}} and {"col":5}. Any other miss gives JSON null.
        /// </summary>
        public JsonData this[string key] //key is columnName
        {
            get
            {
                var tmpToken = _token as JObject;
                if (tmpToken != null && tmpToken.ContainsKey(key))
                    return new JsonData(tmpToken[key]);

                // 다음 조건은 {N : 1234} 형식의 값에 대한 처리 입니다.
                if (key == "N" && (_token.Type == JTokenType.Integer || _token.Type == JTokenType.Float))
                    return this;
                if (key == "S" && _token.Type == JTokenType.String)
                    return this;
                if (key == "BOOL" && _token.Type == JTokenType.Boolean)
                    return this;
                if (key == "L" && _token.Type == JTokenType.Array)
                    return this;
                if (key == "M" && _token.Type == JTokenType.Object)
                    return this;

                return new JsonData(JValue.CreateNull());
            }
            // Only objects accept writes; on an array or a value the assignment is silently
            // ignored, and a null value is stored as JSON null.
            set
            {
                var tmpToken = _token as JObject;
                if (tmpToken != null)
                    tmpToken[key] = value?._token ?? JValue.CreateNull();
            }
        }

        /// <summary>
        /// Arrays are read by position, objects by the order of their properties, so index 1 of
        /// {"a":1,"b":2} gives 2; anything else, or an index past the end, gives JSON null.
        /// </summary>
        public JsonData this[int index] //index is index of json-array
        {
            get
            {
                var tmpToken = _token as JArray;
                if (tmpToken != null && index < tmpToken.Count)
                    return new JsonData(tmpToken[index]);

                // JObject 인덱스 접근 대응
                var obj = _token as JObject;
                if (obj != null)
                {
                    var i = 0;
                    foreach (var prop in obj.Properties())
                    {
                        if (i++ == index) return new JsonData(prop.Value);
                    }
                }

                return new JsonData(JValue.CreateNull());
            }
        }

        /// <summary>
        /// Counts array elements or object properties; scalars and null give 0.
        /// </summary>
        public int Count
        {
            get
            {
                if (_token is JArray arr) return arr.Count;
                if (_token is JObject obj) return obj.Count;
                return 0;
            }
        }
        
        public bool IsArray
        {
            get { return _token is JArray; }
        }
        
        public bool IsObject
        {
            get { return _token is JObject; }
        }

        public bool IsNull
        {
            // Undefined counts as null too.
            get { return _token == null || _token.Type == JTokenType.Null || _token.Type == JTokenType.Undefined; }
        }

        public bool ContainsKey(string key)
        {
            return _token is JObject obj && obj.ContainsKey(key);
        }

        /// <summary>
        /// Builds a fresh list of property names, empty for non-objects, so changing it does not
        /// touch the JSON.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                var obj = _token as JObject;
                if (obj != null)
                {
                    var keys = new List<string>();
                    foreach (var prop in obj.Properties())
                    {
                        keys.Add(prop.Name);
                    }
                    return keys;
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// Renders scalars bare: strings without quotes, integers through long, floats in the
        /// invariant culture so the decimal point is always '.', and booleans as "true" or "false".
        /// Null gives the empty string, and arrays and objects become compact JSON.
        /// </summary>
        public override string ToString()
        {
            if (_token == null || _token.Type == JTokenType.Null)
                return "";
            if (_token.Type == JTokenType.String)
                return _token.Value<string>() ?? "";
            if (_token.Type == JTokenType.Integer)
                return _token.Value<long>().ToString();
            if (_token.Type == JTokenType.Float)
                return _token.Value<double>().ToString(CultureInfo.InvariantCulture);
            if (_token.Type == JTokenType.Boolean)
                return _token.Value<bool>().ToString().ToLower();

            return _token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
