/*
 * Wraps one XML configuration file. When the file exists, the constructor parses it into an
 * XmlDocument and registers the cfg prefix, so XPath queries can use it through NamespaceManager.
 * WriteAndRefreshXml replaces both the in-memory document and the file's content with a new XML
 * string. If the file is missing at construction, Document, Reader and NamespaceManager stay null
 * until a write.
 */
using System.IO;
using System.Timers;
using System.Xml;

namespace IXVEVO.Smarttce.TransferInterface.CpsConfig
{
    internal class CpsXmlFileDescriptor
    {
        private const string CFG_NAMESPACE_PREFIX = "cfg";
        private const string CFG_NAMESPACE_URI = "http://cfgsvc.config.example/cfg/";
        private FileInfo _file;
        private XmlDocument _document;
        private XmlNamespaceManager _manager;
        private XmlReader _reader;

        internal CpsXmlFileDescriptor(FileInfo file)
        {
            this._file = file;
            if (FileExists)
            {
                LoadDocumentFromString(File.ReadAllText(_file.FullName));
            }
        }

        /// <summary>
        /// Stores the xml string into the Document property
        /// </summary>
        /// <param name="xmlString"></param>
        private void LoadDocumentFromString(string xmlString)
        {

            StringReader stringReader = new StringReader(xmlString);
            // ProhibitDtd makes any DTD in the input throw XmlException instead of being
            // processed. CloseInput ties the StringReader's lifetime to the XmlReader.
            this._reader = XmlReader.Create(stringReader, new XmlReaderSettings() { ProhibitDtd = true, CloseInput = true });

            this._document = new XmlDocument();
            // Load reads the reader to the end, so the reader returned by Reader has already been
            // consumed.
            this._document.Load(_reader);

            this._manager = new XmlNamespaceManager(_document.NameTable);
            this._manager.AddNamespace(CFG_NAMESPACE_PREFIX, CFG_NAMESPACE_URI);
        }

        internal XmlDocument Document
        {
            get
            {
                return _document;
            }
        }

        internal XmlReader Reader
        {
            get
            {
                return _reader;
            }
        }

        internal FileInfo XmlFile
        {
            get
            {
                return _file;
            }
        }

        internal XmlNamespaceManager NamespaceManager
        {
            get
            {
                return _manager;
            }
        }

        internal bool FileExists
        {
            get
            {
                // FileInfo caches its state, so Refresh is needed for Exists to reflect the disk
                // as it is now.
                _file.Refresh();
                return _file.Exists;
            }
        }

        /// <summary>
        /// Puts the specified xml into the xml file. Then refreshes the Document property.
        /// </summary>
        /// <param name="xml">The xml in a string</param>
        internal void WriteAndRefreshXml(string xml)
        {
            // Parsing comes first, so malformed xml throws before the file is opened and the file
            // keeps its old content. The new document is saved indented, not as the original
            // string.
            LoadDocumentFromString(xml);
            using (XmlWriter xmlWriter = XmlWriter.Create(_file.FullName, new XmlWriterSettings() { Indent = true }))
            {
                _document.Save(xmlWriter);
            }
        }
    }
}
