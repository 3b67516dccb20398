/*
 * Turns a table exported as raw JSON into a compact {"rows":[...]} document in which each field of
 * a row becomes an object holding its value as a string under "S". The root may be an object of
 * rows or an array of rows. Any other root gives no rows, and rows that are not objects are
 * dropped. The two public methods differ only in the flag passed to ConvertCore. The normalizing
 * form orders numeric-keyed roots by key value and finds the id column without regard to case,
 * while the legacy form keeps source order and needs an exact-case id column.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ChartJsonSourceConverter
{
    public const int SemanticsVersion = 2;

    public static string ConvertFlatTable(string tableName, string rawFirebaseJson)
    {
        return ConvertCore(tableName, rawFirebaseJson, true);
    }

    public static string ConvertLegacyFlatTable(string tableName, string rawFirebaseJson)
    {
        return ConvertCore(tableName, rawFirebaseJson, false);
    }

    private static string ConvertCore(
        string tableName,
        string rawFirebaseJson,
        bool normalizeNumericRows)
    {
        List<JObject> rows = new List<JObject>();

        JToken parsed;
        // Date parsing is switched off so that date-like strings keep the exact text of the source
        // instead of becoming DateTime values written back in another format.
        using (var reader = new JsonTextReader(new System.IO.StringReader(rawFirebaseJson)) { DateParseHandling = DateParseHandling.None })
        {
            parsed = JToken.ReadFrom(reader);
        }
        IEnumerable<JToken> rowTokens;

        if (parsed is JObject tableObject)
        {
            var properties = tableObject.Properties().ToList();
            // Rows are ordered by key value only when normalizing and every key is a non-negative
            // integer; keys "10", "2", "0" give rows 0, 2, 10. A single non-numeric or negative
            // key keeps source property order. int.Parse cannot fail here because TryParse already
            // accepted every name.
            bool allNumericKeys = normalizeNumericRows && properties.All(property =>
                int.TryParse(property.Name, out int key) && key >= 0);
            rowTokens = allNumericKeys
                ? properties.OrderBy(property => int.Parse(property.Name)).Select(property => property.Value)
                : properties.Select(property => property.Value);
        }
        else if (parsed is JArray tableArray)
        {
            rowTokens = tableArray.Children();
        }
        else
        {
            rowTokens = Enumerable.Empty<JToken>();
        }

        foreach (JToken rowToken in rowTokens)
        {
            if (!(rowToken is JObject srcRow))
            {
                continue;
            }

            JObject translatedRow = new JObject();
            // Null becomes an empty string, numbers and booleans their JSON text such as 42 or
            // true, strings their raw text, and nested objects or arrays their indented JSON.
            foreach (JProperty prop in srcRow.Properties())
            {
                // 기존 flat 테이블의 모든 리프를 Firebase와 같은 String 전송형으로 유지한다.
                string sValue = prop.Value.Type == JTokenType.Null ? ""
                    : prop.Value is JValue leaf && leaf.Type != JTokenType.String ? leaf.ToString(Formatting.None)
                    : prop.Value.ToString();
                translatedRow[prop.Name] = new JObject { ["S"] = sValue };
            }

            rows.Add(translatedRow);
        }

        if (rows.Count > 1)
        {
            string primaryKey = tableName + "_Id";
            string secondaryKey = tableName + "Table_Id";
            string idKey = null;

            if (normalizeNumericRows)
            {
                // The id column is looked up in the first row only. Names are compared without
                // regard to case, so whichever of "<table>_Id" or "<table>Table_Id" comes first in
                // that row wins, and "Idx" is the fallback; for table "Item", a column named
                // "item_id" matches.
                idKey = rows[0].Properties().Select(property => property.Name)
                    .FirstOrDefault(name =>
                        string.Equals(name, primaryKey, System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, secondaryKey, System.StringComparison.OrdinalIgnoreCase));
                if (idKey == null)
                {
                    idKey = rows[0].Properties().Select(property => property.Name)
                    .FirstOrDefault(name => string.Equals(name, "Idx", System.StringComparison.OrdinalIgnoreCase));
                }
            }
            else
            {
                // Legacy lookup is exact-case and ranks the candidates strictly: "<table>_Id",
                // then "<table>Table_Id", then "Idx".
                if (rows[0].ContainsKey(primaryKey))
                {
                    idKey = primaryKey;
                }
                else if (rows[0].ContainsKey(secondaryKey))
                {
                    idKey = secondaryKey;
                }
                else if (rows[0].ContainsKey("Idx"))
                {
                    idKey = "Idx";
                }
            }

            if (idKey != null)
            {
                // Firebase 키는 대개 숫자문자열. 파싱 실패는 0으로 처리해 원본 값을 보존하며 정렬한다.
                rows = rows
                    .Select((row, sourceIndex) => new { row, sourceIndex })
                    .OrderBy(item => int.TryParse(item.row[idKey]?["S"]?.ToString(), out int id) ? id : 0)
                    .ThenBy(item => item.sourceIndex)
                    .Select(item => item.row)
                    .ToList();
            }
        }

        var wrapper = new JObject
        {
            ["rows"] = new JArray(rows)
        };

        return wrapper.ToString(Formatting.None);
    }
}
