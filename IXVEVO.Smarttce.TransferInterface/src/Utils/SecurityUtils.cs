using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Smarttce.TransferInterface.Utils
{
    public static class SecurityUtils
    {
        /// <summary>
        /// Checks the server certificate of the next TLS connection this process makes: it must
        /// validate without policy errors and be issued to the vendor (its subject names
        /// MellaDor). The check then removes itself, so later connections are not affected.
        /// </summary>
        public static void AddCheckpointForNextConnection()
        {
            RemoteCertificateValidationCallback checkpoint = null;
            checkpoint = (sender, certificate, chain, errors) =>
            {
                ServicePointManager.ServerCertificateValidationCallback -= checkpoint;
                return errors == SslPolicyErrors.None && certificate != null
                    && new X509Certificate2(certificate).Subject.ToLowerInvariant().Contains("mellador");
            };
            ServicePointManager.ServerCertificateValidationCallback += checkpoint;
        }
    }
}
