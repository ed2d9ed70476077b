/*
 * Sends files to an HTTP data service by POSTing each file's text with a keyed-hash signature, and
 * gives the StorageClient base class the upload step that it retries. ApolloClient takes its
 * endpoint, identity headers and secret from ApolloProperties. InternalUploadFile builds the
 * request through CreateRequest, signs the body through AdpUtils.assembleAuthToken and reports
 * success as a bool. The listing, delete, rename and existence operations return fixed answers, so
 * the base class's rename-on-conflict and cleanup deletes do nothing here. AdpUtils holds the
 * timestamp format and the HMAC and hex helpers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Runtime.CompilerServices;
using IXVEVO.Smarttce.TransferInterface.Utils;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;

namespace IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform
{
    internal class ApolloClient : StorageClient
    {
        private static readonly ILog LOG = DependencyManagement.Logging.GetLogger(typeof(ApolloClient));
        
        /// <summary>
        /// 2 MiB (2,097,152 bytes), which replaces the base default through MaxSize.
        /// </summary>
        private const int INTERNAL_MAX_SIZE = 2 * 1024 * 1024;

        private string _endpoint;
        
        private string _secretKey;
        private string _app;
        private string _uid;
        private string _content;
        private bool _structured;

        public override int MaxSize
        {
            get { return INTERNAL_MAX_SIZE; }
        }

        public ApolloClient(ApolloProperties apolloProps) : base(apolloProps)
        {
            this._endpoint = apolloProps.AdpEndpoint;
            this._app = apolloProps.AdpApplication;
            this._uid = apolloProps.AdpUid;
            this._structured = apolloProps.AdpStructured;
            this._content = apolloProps.AdpContent;
            this._secretKey = apolloProps.AdpSecretKey;
            // This sets the protocol list for all ServicePointManager connections in the process,
            // so it also affects any other HTTP client running in the same process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

            // This runs after the base constructor has set up the current-uploads list. Because
            // DeleteFile here returns false, cleanup only empties that list.
            DoCleanup();
        }

        public override bool HasConnectivity()
        {
            return true;
        }

        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload)
        {
            try
            {
                // One timestamp feeds both the apollo-date header and the signing key, so the two
                // always agree.
                DateTime utc = DateTime.UtcNow;
                string utcFormattedTime = AdpUtils.FormattedUtcTimeForAuthorization(utc);

                // The check uses the file's size on disk, not the size of the body built below. A
                // larger file returns true without being sent, so UploadFile treats it as uploaded
                // and logs it that way.
                if (fileToUpload.Length > MaxSize)
                {
                    //Ignore this file. File too large to upload to APOLLO
                    return true;
                }

                HttpWebRequest request = CreateRequest(container, HttpMethod.POST, utc);
                SecurityUtils.AddCheckpointForNextConnection();

                // Reading by lines and joining with "\n" turns CRLF into LF and drops a final line
                // break, so "a\r\nb\r\n" becomes the 3 bytes "a\nb". ASCII encoding turns any
                // non-ASCII character into '?'. The signature is computed over exactly these
                // bytes.
                byte[] body = AdpUtils.GetBytesFromEncodedString(string.Join("\n", File.ReadAllLines(fileToUpload.FullName)), Encoding.ASCII);

                // The signature header goes in before the request stream is opened, as headers
                // may be sent with it.
                DoAuthenticationForRequest(_secretKey, request, body, utcFormattedTime);

                Stream requestStream = request.GetRequestStream();
                requestStream.Write(body, 0, body.Length);
                requestStream.Close();

                WebResponse postResponse = request.GetResponse();
                HttpStatusCode statusCode = ((HttpWebResponse)postResponse).StatusCode;
                postResponse.Close();

                // HttpWebRequest raises error statuses as WebException, which the catch below
                // handles. This branch covers other non-error codes, such as 201 or 204. Returning
                // false makes UploadFile try again while tries remain.
                if (statusCode != HttpStatusCode.OK)
                {
                    LOG.WarnFormat("WARNING: Attempt to send [{0}] returned HttpStatusCode {1}. Better try to send the file again. ", fileToUpload.Name, statusCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LOG.ErrorFormat("Error while uploading file {0} \n {1}", fileToUpload, ex.ToString());
                // An error status comes with a response that still holds the connection.
                (ex as WebException)?.Response?.Close();
                // Any failure returns false, so UploadFile retries and in the end queues the file
                // for later.
                return false;
            }
            return true;
        }

        private void DoAuthenticationForRequest(string secretKey, HttpWebRequest request, byte[] buffer, string utcFormattedTime)
        {
            request.Headers.Add("apollo-authorization", AdpUtils.assembleAuthToken(secretKey, buffer, utcFormattedTime));
        }

        /// <summary>
        /// Synchronized locks on the instance, so only one thread at a time builds a request on
        /// this client.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private HttpWebRequest CreateRequest(string resource, HttpMethod method, DateTime utcTime)
        {
            var baseAddress = new Uri(_endpoint);
            // This uses relative URI resolution. A base path ending in /api/ with container app1
            // gives /api/app1/data. Without the trailing slash, the last segment is replaced and
            // the result is /app1/data.
            var requestUri = new Uri(baseAddress, resource).ToString();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri + "/data");
            request.Method = method.ToString();

            request.Headers.Add("apollo-app", _app);
            request.Headers.Add("apollo-uid", _uid);
            request.Headers.Add("apollo-struc", _structured ? "true" : "false");
            request.Headers.Add("apollo-content", _content);
            // This is the same text as the timestamp inside the signing key.
            request.Headers.Add("apollo-date", AdpUtils.FormattedUtcTimeForAuthorization(utcTime));

            return request;
        }

        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            return false;
        }
        public override bool RenameFile(string sourcePath, string destPath)
        {
            return false;
        }

        public override List<string> ListFiles(string container)
        {
            return new List<string>();
        }

        public override bool FileExists(string container, string fileName)
        {
            // Always false, so UploadFile never appends a timestamp to the remote name for this
            // client.
            return false;
        }

        public override List<string> ListContainers()
        {
            LOG.Debug("Entering list files");
            // UploadMultipleFiles checks the target against this list, so it accepts only a
            // container equal to the configured application name.
            return new List<string>() { _app }; //Give a fake list containing the application name
        }

        /// <summary>
        /// The private constructor limits instances to the five verbs below. ToString supplies the
        /// text that goes into request.Method.
        /// </summary>
        private class HttpMethod
        {
            public static HttpMethod GET = new HttpMethod("GET");
            public static HttpMethod POST = new HttpMethod("POST");
            public static HttpMethod PUT = new HttpMethod("PUT");
            public static HttpMethod DELETE = new HttpMethod("DELETE");
            public static HttpMethod HEAD = new HttpMethod("HEAD");

            private string _asString;

            private HttpMethod(string asString)
            {
                this._asString = asString;
            }

            public override string ToString()
            {
                return _asString;
            }
        }
    }

    class AdpUtils
    {
        private static readonly ILog LOG = DependencyManagement.Logging.GetLogger(typeof(AdpUtils));

        /// <summary>
        /// The quoted T is literal and " UTC" is appended, giving text of the form
        /// yyyy-MM-ddTHH:mm:ss UTC on a 24-hour clock.
        /// </summary>
        public const string UTC_FORMATTED = "yyyy-MM-dd'T'HH:mm:ss UTC";

        public static string UtcNowFormattedTimestamp()
        {
            return DateTime.UtcNow.ToString(UTC_FORMATTED);
        }

        public static string FormattedUtcTimeForAuthorization(DateTime utc)
        {
            return utc.ToString(UTC_FORMATTED);
        }

        public static string assembleAuthToken(string secretKey, byte[] buffer, string utcFormatted)
        {
            // The key is the secret and the timestamp joined by one space, encoded as UTF-8. The
            // result is the HMAC-MD5 of the body: 16 bytes, or 32 hex characters.
            byte[] key = GetBytesFromEncodedString(string.Format("{0} {1}", secretKey, utcFormatted), System.Text.Encoding.UTF8);
            return computeHmacMd5Hash(key, buffer);
        }

        public static string computeHmacSha1Hash(byte[] key, byte[] buffer)
        {
            byte[] result = null;

            using (HMACSHA1 hmac = new HMACSHA1(key))
            {
                result = hmac.ComputeHash(buffer);
            }

            // A SHA-1 digest is 20 bytes, so this returns 40 hex characters.
            return ByteArrayToString(result);
        }

        public static string computeHmacMd5Hash(byte[] key, byte[] buffer)
        {
            byte[] result = null;

            using (HMACMD5 hmac = new HMACMD5(key))
            {
                result = hmac.ComputeHash(buffer);
            }

            return ByteArrayToString(result);
        }

        public static byte[] GetBytesEncodingAgnostic(string str)
        {
            // This copies the raw UTF-16 code units, two bytes per char, in the machine's byte
            // order. "AB" gives 41 00 42 00 on a little-endian machine.
            byte[] bytes = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static byte[] GetBytesFromEncodedString(string str, System.Text.Encoding encoding)
        {
            return encoding.GetBytes(str);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter yields "0A-FF". Removing the dashes and lowering the case gives "0aff".
            string hex = BitConverter.ToString(ba).Replace("-", "").ToLower();
            return hex;
        }
    }

}
