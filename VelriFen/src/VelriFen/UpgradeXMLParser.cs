/*
 * Reads the translated title, description and new-version text for an upgrade offer from an XML
 * file in the common application data folder. The element is chosen by SharedCommon.UILanguage.
 * The constructor parses immediately, and the read-only properties return the results, with null
 * for anything missing.
 */
using System;
using System.IO;
using System.Xml;

using System.Management;

using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    class UpgradeXMLParser
    {
        private string _newHPSATitleInXML;
        private string _newHPSAVersion;
        private string _newHPSADescription;
        private bool _hasParsed = false;

        /// <summary>
        /// Parsing happens on construction, so SharedCommon.UILanguage must already be set.
        /// </summary>
        public UpgradeXMLParser()
        {
            if (!_hasParsed)
            {
                //call ParseUpgradeXML() to invoke the parser
                ParseUpgradeXML();
                _hasParsed = true;
            }
        }

        private void ParseUpgradeXML()
        {
            string fileUrl = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                @"\MellaDor\IXVEVO Support Framework\Resources\Updater8\HPSA_Upgrade.xml";

            // A missing file leaves all three fields null. Any load or XPath error is swallowed,
            // keeping whatever fields were read before it.
            try
            {
                if (File.Exists(fileUrl))
                {
                    XmlDocument upgrageXML = new XmlDocument();
                    // With no resolver, loading fetches no external DTDs or entities.
                    upgrageXML.XmlResolver = null;
                    upgrageXML.Load(fileUrl);
                    // Each lookup is an absolute XPath, such as
                    // /HPSA_Upgrade/Translations/en/title when UILanguage is "en"; a missing node
                    // leaves that field null.
                    XmlNode titleNode = upgrageXML.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/"
                        + SharedCommon.UILanguage + "/title");
                    if (titleNode != null)
                    {
                        _newHPSATitleInXML = titleNode.InnerText;
                    }

                    XmlNode titleDescriptionNode = upgrageXML.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/"
                        + SharedCommon.UILanguage + "/description");
                    if (titleDescriptionNode != null)
                    {
                        _newHPSADescription = titleDescriptionNode.InnerText;
                    }

                    XmlNode verNode = upgrageXML.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/"
                        + SharedCommon.UILanguage + "/newVersionText");
                    if (verNode != null)
                    {
                        _newHPSAVersion = verNode.InnerText;
                    }
                }
            }
            catch { }
        }

        public string NewHPSATitle
        {
            get { return _newHPSATitleInXML; }
        }

        public string NewHPSADescription
        {
            get { return _newHPSADescription; }
        }

        public string NewHPSAVersion
        {
            get { return _newHPSAVersion; }
        }
    }
    }
