/*
 * Builds pruned copies of JSON. DeepNonNullWithPath turns an object into a token, and NonNull
 * walks that token recursively, dropping null members, null array items and anything below the
 * level limit. WithoutProps deep-copies an object and strips named top-level properties, leaving
 * the input unchanged.
 */
using Newtonsoft.Json.Linq;

namespace NorreRio.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// A JSON copy of the object without null members, cut off below pathLimit levels.
        /// </summary>
        public static JToken? DeepNonNullWithPath(object value, int pathLimit) => NonNull(JToken.FromObject(value), pathLimit);

        private static JToken? NonNull(JToken token, int levelsLeft)
        {
            // The root counts as one level. With pathLimit 1, {a:{b:1}} gives {a:{}}: b is reached
            // at levelsLeft -1 and dropped. A negative limit or a null root returns null.
            if (token.Type == JTokenType.Null || levelsLeft < 0)
                return null;

            switch (token)
            {
                case JObject obj:
                    var copy = new JObject();
                    foreach (var property in obj.Properties())
                        if (NonNull(property.Value, levelsLeft - 1) is { } value)
                            copy[property.Name] = value;
                    return copy;
                case JArray array:
                    return new JArray(array.Select(item => NonNull(item, levelsLeft - 1)).Where(item => item != null));
                default:
                    return token.DeepClone();
            }
        }

        /// <summary>
        /// A copy of the object without the named properties.
        /// </summary>
        public static JObject WithoutProps(JObject token, string[] names)
        {
            var copy = (JObject)token.DeepClone();
            // Matching is by exact name. Names that are absent are ignored.
            foreach (var name in names)
                copy.Remove(name);
            return copy;
        }
    }
}
