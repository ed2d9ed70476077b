/*
 * Reads the embedded XML resource into a key-to-text dictionary the first time Instance is used,
 * and answers each later lookup from that one dictionary, giving back the key when it has no text.
 */
using System.Collections.Generic;
using System.Xml;

namespace VelriFen.Utilities
{
    /// <summary>
    /// Window text by key, read once from the embedded Localization.xml (English).
    /// </summary>
    internal class Localization
    {
        private static Localization _instance;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        private Localization()
        {
            XmlDocument doc = new XmlDocument();
            using (var stream = typeof(Localization).Assembly.GetManifestResourceStream("VelriFen.Utilities.Localization.xml"))
            {
                doc.Load(stream);
            }
            // Only String elements directly under the root element are read; when two share a Key,
            // the later one wins because the indexer overwrites the earlier text.
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("String"))
            {
                _strings[node.GetAttribute("Key")] = node.InnerText;
            }
        }

        internal static Localization Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Localization();
                }
                return _instance;
            }
        }

        /// <summary>
        /// A key with no text is shown as itself.
        /// </summary>
        internal string GetTranslationFromKey(string key)
        {
            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
