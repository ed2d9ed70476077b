using System.Xml.Serialization;

namespace IXVEVO.SSF.Controllers.Aclm
{
    /// <summary>
    /// The ISSUERESULT file the ACLM detection writes: the issues detected and their count.
    /// </summary>
    [XmlRoot("ISSUERESULT", Namespace = "")]
    public class ISSUERESULT
    {
        [XmlAttribute]
        public int Detected { get; set; }

        [XmlElement("ISSUE")]
        public ISSUERESULTISSUE[] ISSUE { get; set; }
    }

    public class ISSUERESULTISSUE
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Category { get; set; }
    }
}
