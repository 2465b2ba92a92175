/*
 * Parses JSON text with System.Text.Json, then turns the element tree into untyped .NET
 * collections and values by recursing through Convert.
 */
using System.Collections;
using System.Text.Json;

namespace CommandLine
{
    /// <summary>
    /// Decodes JSON text into Hashtable (objects), ArrayList (arrays), string, double, bool or null.
    /// </summary>
    public static class JSON
    {
        public static object JsonDecode(string json)
        {
            // The document is disposed when this returns, so Convert must copy everything out of
            // it, which it does by building new collections and strings.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return Convert(document.RootElement);
            }
        }

        private static object Convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Hashtable table = new Hashtable();
                    foreach (JsonProperty property in element.EnumerateObject())
                        table[property.Name] = Convert(property.Value);
                    return table;
                case JsonValueKind.Array:
                    ArrayList list = new ArrayList();
                    foreach (JsonElement item in element.EnumerateArray())
                        list.Add(Convert(item));
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Every number becomes a double, so 3 comes back as 3.0 and very large
                    // integers lose precision.
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    // JSON null, and any other kind, map to null.
                    return null;
            }
        }
    }
}
