/*
 * Adds a per-instance certificate check to the process-wide ServicePointManager callback when
 * built with a request, and removes it in Dispose, so a using block limits it to that block. The
 * check runs ValidateSSLCertificate only for the given request object, or for every connection
 * when the request is null. For other senders it returns the result of the callback that was
 * registered before construction, or accepts only certificates without policy errors.
 * ValidateSSLCertificate records why a certificate was rejected in ErrorType,
 * X509ChainStatusFlagsError and PolicyError, which the caller can read afterwards.
 */
using System;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework.ServiceManager.Utilities
{
    /// <summary>
    /// Server certifciate validataion scope by using "using" statement. Using "using" statement to create a scope callback event
    /// so the scope isn't expected to impact process globally
    /// </summary>
    public class ServerCertificateValidationScope : IDisposable
    {
        /// <summary>
        /// The exact delegate added to the shared callback, kept so Dispose can remove that same
        /// one.
        /// </summary>
        private readonly RemoteCertificateValidationCallback _callback;

        private int _ErrorType;

        /// <summary>
        /// When true, a certificate with no policy errors is accepted whatever its subject.
        /// </summary>
        private bool _ignoreCertSubjectCheck;

        /// <summary>
        /// What error has been encountered on this validation:
        /// 0:  No error,succesfully validated
        /// 1:  RemoteCertificate Chain Error
        /// 2:  Other policy error, such as name mismatch or certificate not available
        /// 3:  Certificate subject not accepted
        /// 4:  Exception during validation
        /// </summary>
        public int ErrorType { get { return _ErrorType; } }

        /// <summary>
        /// Raw X509ChainStatusFlags of the first failing chain status, set only with code 1.
        /// Neither this nor _PolicyError is reset between validations.
        /// </summary>
        private int _ChainStatusFlagsError;

        public int X509ChainStatusFlagsError { get { return _ChainStatusFlagsError; } }

        private int _PolicyError;

        public int PolicyError { get { return _PolicyError; } }

        static ServerCertificateValidationScope()
        {
            // Runs once before the first instance is built and sets the default per-host
            // connection limit to 15 for ServicePoints created afterwards.
            ServicePointManager.DefaultConnectionLimit = 15;
        }

        /// <summary>
        /// Adds no callback; Dispose then removes a null delegate, which leaves the shared callback
        /// unchanged.
        /// </summary>
        public ServerCertificateValidationScope()
        {
            // nothing
        }

        /// <summary>
        /// Chains to the one-argument constructor first, so the callback is added before the flag
        /// is stored. The flag is read only when a validation runs.
        /// </summary>
        public ServerCertificateValidationScope(object request, bool ignoreCertSubjectCheck = false)
            : this(request)
        {
            _ignoreCertSubjectCheck = ignoreCertSubjectCheck;
        }

        /// <summary>
        /// Initiate the callback scope 
        /// </summary>
        /// <param name="request"></param>
        public ServerCertificateValidationScope(object request)
        {

            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("ServerCertificateValidationScope: setting up callback", DebugLog.IndentType.None); }
            // Captured at construction, so for other senders this lambda never consults callbacks
            // added later.
            var previous = ServicePointManager.ServerCertificateValidationCallback;
            _callback = new RemoteCertificateValidationCallback((sender, certificate, chain, errors) =>
            {
                // The == here compares references, so only that exact request object gets this
                // instance's checks.
                if (sender == request || request == null)
                {
                    return ValidateSSLCertificate(sender, certificate, chain, errors);
                }
                return previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors);
            });
            // += combines this delegate with those already registered. As with any multicast
            // delegate that returns a value, a plain invocation yields the result of the last one.
            ServicePointManager.ServerCertificateValidationCallback += _callback;
        }

        /// <summary>
        /// Remove the call back scope by invoked this func in "using" exit
        /// </summary>
        public void Dispose()
        {

            // Removal matches _callback by reference, so callbacks of other scopes stay
            // registered.
            if (ServicePointManager.ServerCertificateValidationCallback != null)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("ServerCertificateValidationScope: removing callback", DebugLog.IndentType.None); }
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }

        }

        #region validate certificate

        /// <summary>
        /// Core function for validate SSL certificate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        public bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Enter into function ValidateSSLCertificate", DebugLog.IndentType.None); }
                // Policy errors are checked before the subject, so a certificate with any policy
                // error is rejected even when the subject check is ignored. Chain errors take
                // precedence: RemoteCertificateChainErrors | RemoteCertificateNameMismatch gives
                // code 1, not 2.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors)) // chain error
                    {
                        if (chain != null && chain.ChainStatus != null)
                        {
                            // Only the first non-NoError status is reported. If every status is
                            // NoError or the chain is missing, code 1 is still returned, with the
                            // policy errors recorded instead.
                            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                            {
                                if (chainStatus.Status != X509ChainStatusFlags.NoError)
                                {
                                    if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("There're ssl errors: " + chainStatus.StatusInformation, DebugLog.IndentType.None); }
                                    _ErrorType = 1;
                                    _ChainStatusFlagsError = (int)chainStatus.Status;
                                    return false;
                                }
                            }
                        }
                        if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("There're ssl chain errors: " + sslPolicyErrors, DebugLog.IndentType.None); }
                        _ErrorType = 1;
                        _PolicyError = (int)sslPolicyErrors;
                        return false;
                    }
                    else
                    {
                        if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("There're other ssl policy errors: " + sslPolicyErrors, DebugLog.IndentType.None); }
                        _ErrorType = 2;
                        _PolicyError = (int)sslPolicyErrors;
                        return false;
                    }
                }
                // check request url from remote source
                var req = sender as HttpWebRequest;
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("check certificate subject", DebugLog.IndentType.None); }
                // With no policy errors, the certificate is accepted only if its subject, compared
                // in lower case, contains one of several fixed substrings, unless the check is
                // ignored. req is used only for the log line.
                X509Certificate2 c2 = new X509Certificate2(certificate);
                var subject = c2.Subject;
                if (_ignoreCertSubjectCheck || subject.ToLowerInvariant().Contains("mellador") || subject.ToLowerInvariant().Contains("hp inc") ||
                    subject.ToLowerInvariant().Contains(".hpicorp.net") || subject.ToLowerInvariant().Contains(".hp.com") || subject.ToLowerInvariant().Contains(".hpcloud.hp.net"))
                {
                    if (req != null)
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("current certificate is a valid hp certificate, the request is from: " + req.Address,
                                DebugLog.IndentType.None);
                    _ErrorType = 0;
                    return true;
                }
                // Falls through to the return false below.
                _ErrorType = 3;

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception in ValidateSSLCertificate: " + ex.Message, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Stacktrace: " + ex.StackTrace, DebugLog.IndentType.None);
                }
                // Any exception, including one from building the X509Certificate2, rejects the
                // certificate with code 4.
                _ErrorType = 4;
            }
            return false;

        }

        #endregion
    }
}
