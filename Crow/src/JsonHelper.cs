/*
 * Converts JSON text into plain .NET values by walking the token tree recursively. Objects become
 * dictionaries keyed by property name, arrays become lists, and other tokens yield their raw
 * value.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

public static class JsonHelper
{
    public static object Deserialize(string json)
    {
        return ToObject(JToken.Parse(json));
    }

    public static object ToObject(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                return token.Children<JProperty>()
                            .ToDictionary(prop => prop.Name,
                                           prop => ToObject(prop.Value));

            case JTokenType.Array:
                return token.Select(ToObject).ToList();

            default:
                // Every token that isn't an object or array is cast to JValue, so a JSON null
                // comes back as null.
                return ((JValue)token).Value;
        }
    }
}
