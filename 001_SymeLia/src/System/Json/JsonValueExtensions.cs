using System;
using System.Globalization;

namespace System.Json
{
    static class JsonValueExtensions
    {
        public static bool TryGetValue(this JsonValue source, string key, out JsonValue value)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            value = null;
            var jsonObject = source as JsonObject;
            return jsonObject != null && jsonObject.TryGetValue(key, out value);
        }

        public static T Value<T>(this JsonValue source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            string text = source.JsonType == JsonType.String ? (string)source : source.ToString();
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
