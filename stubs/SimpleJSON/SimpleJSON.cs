// Stand-in for the host (SimpleJSON): parses JSON text through System.Text.Json into a small read-only node tree.
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        private static readonly JsonDocumentOptions Options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        public static JSONNode Parse(string aJSON)
        {
            using (JsonDocument document = JsonDocument.Parse(aJSON, Options))
            {
                return new JSONNode(document.RootElement);
            }
        }
    }

    public class JSONNode
    {
        private readonly string _value;
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, JSONNode> _children = new Dictionary<string, JSONNode>();

        internal JSONNode(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    _value = string.Empty;
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // A repeated key keeps its first position and its last value.
                        if (!_children.ContainsKey(property.Name))
                        {
                            _keys.Add(property.Name);
                        }
                        _children[property.Name] = new JSONNode(property.Value);
                    }
                    break;
                // Array elements are not kept in this stub: an array node has no children and an
                // empty Value, whereas SimpleJSON's array node holds its elements.
                case JsonValueKind.Array:
                    _value = string.Empty;
                    break;
                case JsonValueKind.String:
                    _value = element.GetString();
                    break;
                default:
                    _value = element.GetRawText();
                    break;
            }
        }

        public JSONNode this[string key]
        {
            get
            {
                JSONNode child;
                if (key != null && _children.TryGetValue(key, out child))
                {
                    return child;
                }
                // A missing key gives null here. SimpleJSON's object node instead returns a lazy
                // placeholder node that only compares equal to null, so using a member on the
                // result throws here but not there.
                return null;
            }
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return _keys.AsReadOnly();
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
        }
    }
}
