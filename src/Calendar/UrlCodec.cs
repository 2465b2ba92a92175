/*
 * Decodes and encodes URL data with System.Uri escaping. A plus sign becomes a space before
 * decoding.
 */
namespace Calendar
{
    public static class UrlCodec
    {
        public static string UrlDecode(string data)
        {
            data = data.Replace("+", " ");
            return System.Uri.UnescapeDataString(data);
        }

        public static string UrlEncode(string data)
        {
            return System.Uri.EscapeDataString(data);
        }
    }
}
