// Request parameters of the stand-in for the Moodle REST web service (state kept in memory), for
// the functions the client in src/ExternalServices/Moodle.cs calls.

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace MoodleStub
{
    /// <summary>
    /// Turns PHP-style names such as users[0][customfields][3][type] into a tree of objects
    /// (every bracket, index or name, is an object key) and reads values out of it.
    /// </summary>
    public static class MoodleParameters
    {
        /// <summary>
        /// Builds the tree; a later pair with the same name replaces an earlier one.
        /// </summary>
        public static JsonObject Parse(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            JsonObject root = new JsonObject();
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                List<string> path = SplitName(pair.Key);
                JsonObject node = root;
                for (int i = 0; i < path.Count - 1; i++)
                {
                    JsonObject child = node[path[i]] as JsonObject;
                    if (child == null)
                    {
                        child = new JsonObject();
                        node[path[i]] = child;
                    }
                    node = child;
                }

                string last = path[path.Count - 1];
                if (!(node[last] is JsonObject))
                {
                    node[last] = JsonValue.Create(pair.Value ?? string.Empty);
                }
            }
            return root;
        }

        /// <summary>
        /// The value of a plain parameter, or null when it is absent.
        /// </summary>
        public static string Text(JsonObject parent, string key)
        {
            JsonNode node = parent[key];
            if (node == null)
            {
                return null;
            }
            if (node is JsonValue value && value.TryGetValue(out string text))
            {
                return text;
            }
            throw MoodleException.InvalidParameter(key + ": a single value was expected");
        }

        /// <summary>
        /// A value that must be present and not empty.
        /// </summary>
        public static string RequiredText(JsonObject parent, string key, string context)
        {
            string text = Text(parent, key);
            if (string.IsNullOrWhiteSpace(text))
            {
                throw MoodleException.InvalidParameter(context + "Missing required key: " + key);
            }
            return text;
        }

        /// <summary>
        /// An integer that must be present.
        /// </summary>
        public static int RequiredInt(JsonObject parent, string key, string context)
        {
            RequiredText(parent, key, context);
            return OptionalInt(parent, key, context, 0);
        }

        /// <summary>
        /// An integer that may be absent or empty, in which case the default is returned.
        /// </summary>
        public static int OptionalInt(JsonObject parent, string key, string context, int defaultValue)
        {
            string text = Text(parent, key);
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultValue;
            }
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                throw MoodleException.InvalidParameter(context + key + ": integer expected, got '" + text + "'");
            }
            return number;
        }

        /// <summary>
        /// The entries of an indexed list of structures (name[0][...], name[1][...]), by index.
        /// </summary>
        public static List<JsonObject> Objects(JsonObject parent, string key)
        {
            List<JsonObject> result = new List<JsonObject>();
            foreach (JsonNode node in ListEntries(parent, key))
            {
                if (!(node is JsonObject entry))
                {
                    throw MoodleException.InvalidParameter(key + ": a list of structures was expected");
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// The entries of an indexed list of values (name[0]=a, name[1]=b), by index.
        /// </summary>
        public static List<string> Texts(JsonObject parent, string key)
        {
            List<string> result = new List<string>();
            foreach (JsonNode node in ListEntries(parent, key))
            {
                if (!(node is JsonValue value) || !value.TryGetValue(out string text))
                {
                    throw MoodleException.InvalidParameter(key + ": a list of values was expected");
                }
                result.Add(text);
            }
            return result;
        }

        private static List<JsonNode> ListEntries(JsonObject parent, string key)
        {
            JsonNode node = parent[key];
            if (node == null)
            {
                return new List<JsonNode>();
            }
            if (!(node is JsonObject container))
            {
                throw MoodleException.InvalidParameter(key + ": only arrays accepted");
            }

            List<KeyValuePair<int, JsonNode>> entries = new List<KeyValuePair<int, JsonNode>>();
            foreach (KeyValuePair<string, JsonNode> entry in container)
            {
                if (!int.TryParse(entry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    throw MoodleException.InvalidParameter(key + ": '" + entry.Key + "' is not a list index");
                }
                entries.Add(new KeyValuePair<int, JsonNode>(index, entry.Value));
            }
            return entries.OrderBy(e => e.Key).Select(e => e.Value).ToList();
        }

        private static List<string> SplitName(string name)
        {
            List<string> parts = new List<string>();
            int open = name.IndexOf('[');
            if (open <= 0)
            {
                parts.Add(name);
                return parts;
            }

            parts.Add(name.Substring(0, open));
            int position = open;
            while (position < name.Length)
            {
                int close = name.IndexOf(']', position);
                if (name[position] != '[' || close < 0)
                {
                    return new List<string> { name };
                }
                parts.Add(name.Substring(position + 1, close - position - 1));
                position = close + 1;
            }
            return parts;
        }
    }
}
