/*
 * Holds the detection request's protocol flags, a timeout in seconds that defaults to 30, and a
 * Force switch.
 */
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class ProductDetectionParams : IForceable
    {
        public bool USB { get; set; }
        public bool SystemBios { get; set; }
        public bool HTTP { get; set; }
        public bool SNMP { get; set; }
        public bool EnumPrinter { get; set; }
        public bool SLP { get; set; }
        public bool WSD { get; set; }

        [OptionalParameter]
        public int MaximumTimeOut { get; set; } // seconds


        public virtual string GetKey()
        {
            // Each bool's hash code is 1 for true and 0 for false, so USB and SNMP alone give
            // ".1.0.0.1.0.0.0". MaximumTimeOut and Force are not part of the key.
            return string.Format(".{0}.{1}.{2}.{3}.{4}.{5}.{6}", USB.GetHashCode(), SystemBios.GetHashCode(), HTTP.GetHashCode(), SNMP.GetHashCode(),
                                 EnumPrinter.GetHashCode(), SLP.GetHashCode(), WSD.GetHashCode());
        }

        public ProductDetectionParams()
        {
            MaximumTimeOut = 30;
        }

        [OptionalParameter]
        public bool Force { get; set; }
    }
}
