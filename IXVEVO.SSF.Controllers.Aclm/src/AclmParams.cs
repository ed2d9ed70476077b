/*
 * Holds one scan's product, language and country parameters. GetKey joins them, so ProductOid 42,
 * Lc "en" and Cc "us" give ".42.en.us".
 */
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.Aclm
{
    public class AclmParams : IForceable
    {
        public long ProductOid { get; set; }
        public string Lc { get; set; }
        public string Cc { get; set; }
        [OptionalParameter]
        public bool Xml { get; set; }

        public string GetKey()
        {
            return string.Format(".{0}.{1}.{2}", ProductOid, Lc, Cc);
        }
        
        [OptionalParameter]
        public bool Force { get; set; }
    }
}
