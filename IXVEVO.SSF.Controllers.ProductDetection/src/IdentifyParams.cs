/*
 * Adds language and country codes and the IdentifyAsDetected switch to the detection flags. The
 * key appends Lc and Cc, so different locales are scanned separately.
 */
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class IdentifyParams : ProductDetectionParams
    {
        public string Lc { get; set; }
        public string Cc { get; set; }
        [OptionalParameter]
        public bool IdentifyAsDetected { get; set; }

        public override string GetKey()
        {
            return base.GetKey() + string.Format(".{0}.{1}", Lc, Cc);
        }
    }
}
