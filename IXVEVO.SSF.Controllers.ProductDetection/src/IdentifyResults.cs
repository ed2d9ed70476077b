/*
 * Data shapes exchanged with the product identification service. PidsPostParams is serialized as
 * the request body, an IdentifiedProduct array is deserialized from the reply, and
 * IdentificationResult pairs each detected device with its match.
 */
using System;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class PidsPostParams
    {
        /// <summary>
        /// The lowercase names matter because JavaScriptSerializer writes property names as they
        /// are, so these become the JSON keys of the request.
        /// </summary>
        public string client { get; set; }
        public string lc { get; set; }
        public string cc { get; set; }
        /// <summary>
        /// Carries whole DeviceResult objects, so every device property is sent.
        /// </summary>
        public DeviceResult[] pk { get; set; }
    }

    public class ProductKey
    {
        public string ProductInstance { get; set; }
        public string ProductNumber { get; set; }
        public long ProductNameOid { get; set; }
        public long SupportNameOid { get; set; }
        public string ProductName { get; set; }
        public long ProductSeriesOid { get; set; }
        public long ProductBigSeriesOid { get; set; }
        public string SerialNumber { get; set; }
        public string Pid { get; set; }
        public DetectionMethod DetectMethod { get; set; }
    }

    public class IdentifiedProduct : ProductKey
    {
        public string LgImgUri { get; set; }
        public string SmImgUri { get; set; }
        public Link FaqLink { get; set; }
        public Link ManualLink { get; set; }
        public Link SupportLink { get; set; }
        public Link SoftwareLink { get; set; }
        public long SupportSubcategoryOid { get; set; }
        public long ProductNumberOid { get; set; }
        public string ProductLineCode { get; set; }
        public string Audience { get; set; }
        /// <summary>
        /// A reply without IdMethod leaves the enum at its zero value, UNIDENTIFIED, and the
        /// progress path drops such results.
        /// </summary>
        public IdentificationMethod IdMethod { get; set; }
    }

    public enum DetectionMethod
    {
        UNKNOWN,
        SYSTEM_BIOS,
        USB,
        WSD,
        SLP,
        SNMP,
        ENUM_PRINTER,
        DEF_PRINTER
    }

    public class IdentificationResult
    {
        public string ErrorMessage { get; set; }
        public DeviceResult DeviceDetection { get; set; }
        /// <summary>
        /// This is null when the service was not called or its call failed; otherwise it is taken
        /// from the reply array.
        /// </summary>
        public IdentifiedProduct ProductIdentification { get; set; }
    }

    public enum IdentificationMethod
    {
        UNIDENTIFIED,
        PRODUCT_NUMBER,
        PRODUCT_NAME_OID,
        SUPPORT_NAME_OID,
        PRODUCT_NAME,
        PRODUCT_SERIES_OID,
        PRODUCT_BIG_SERIES_OID,
        SERIAL_NUMBER
    }

    public class Link
    {
        public string Text { get; set; }
        public string Uri { get; set; }
    }
}
