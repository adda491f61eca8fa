using System.Xml;

namespace CECommon.Settings
{
    /// <summary>
    /// Reads the value of a child element. A missing or unparsable value gives the type's default
    /// when optional, and otherwise throws naming the node.
    /// </summary>
    public static class SettingsLoader
    {
        public static int LoadInteger(XmlNode node, string name, bool optional)
            => Load(node, name, optional, text => int.TryParse(text, out var value) ? value : (int?)null);

        public static bool LoadBoolean(XmlNode node, string name, bool optional)
            => Load(node, name, optional, text => bool.TryParse(text, out var value) ? value : (bool?)null);

        public static Guid LoadGuid(XmlNode node, string name, bool optional)
            => Load(node, name, optional, text => Guid.TryParse(text, out var value) ? value : (Guid?)null);

        public static string LoadString(XmlNode node, string name, bool optional)
        {
            var child = node.SelectSingleNode(name);
            if (child == null && !optional)
                throw new Exception("Settings node '" + name + "' is missing.");

            return child?.InnerText;
        }

        private static T Load<T>(XmlNode node, string name, bool optional, Func<string, T?> parse) where T : struct
        {
            var text = LoadString(node, name, optional);
            var value = text == null ? null : parse(text.Trim());
            if (value == null && !optional)
                throw new Exception("Settings node '" + name + "' has an invalid value: '" + text + "'.");

            return value ?? default;
        }
    }
}
