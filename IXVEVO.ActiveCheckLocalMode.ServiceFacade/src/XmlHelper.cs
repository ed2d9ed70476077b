/*
 * Reads values out of the lite XML hpasset writes with /xmloutlite: one element per inventory
 * class under the root, one child element per property, e.g.
 * <HPAssetLite><Win32_ComputerSystem><Manufacturer>...</Manufacturer></Win32_ComputerSystem></HPAssetLite>.
 */
using System;
using System.Xml;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    public static class XmlHelper
    {
        /// <summary>
        /// The value of the property of the class, or null when the XML has none. xml is the path
        /// of the file or, when it starts with '&lt;', the XML text itself.
        /// </summary>
        public static string GetValue(string xml, string className, string property)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            if (xml.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                document.LoadXml(xml);
            }
            else
            {
                document.Load(xml);
            }
            XmlNode node = document.DocumentElement.SelectSingleNode(className + "/" + property);
            return node == null ? null : node.InnerText;
        }
    }
}
