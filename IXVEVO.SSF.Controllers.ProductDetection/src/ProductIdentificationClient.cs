/*
 * Posts detected devices as JSON to the identification service and pairs its reply with those
 * devices.
 */
using System;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class ProductIdentificationClient
    {
        private readonly Uri _basePidsUri;

        public ProductIdentificationClient(Uri basePidsUri)
        {
            _basePidsUri = basePidsUri;
        }

        public List<IdentificationResult> IdentifyProducts(PidsPostParams pidsArg)
        {
            // Create Request
            string url = String.Format("{0}/Solutions/ProductIdentification", _basePidsUri);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = "POST";

            List<IdentificationResult> identificationResults = new List<IdentificationResult>();

            // Add parameters to request stream
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                // Disposing the writer at the end of this block closes the request stream before
                // GetResponse sends the request. A failed or non-success reply makes GetResponse
                // throw WebException, which reaches the caller.
                string json = new JavaScriptSerializer().Serialize(pidsArg);
                streamWriter.Write(json);
            }


            // Execute Request
            using (var responseStream = request.GetResponse().GetResponseStream())
            {
                if (responseStream == null)
                {
                    // A missing response stream returns null rather than an empty list.
                    return null;
                }
                using (var reader = new StreamReader(responseStream))
                {
                    var detectedDevicesJson = reader.ReadToEnd();

                    var identifiedProducts = new JavaScriptSerializer().Deserialize<IdentifiedProduct[]>(detectedDevicesJson);

                    int count = 0;
                    // Replies are matched by position: the n-th product in the response array is
                    // paired with the n-th device sent in pk, so the service's array is taken to
                    // follow request order.
                    foreach (DeviceResult result in pidsArg.pk)
                    {
                        identificationResults.Add( new IdentificationResult { DeviceDetection = result, ProductIdentification = identifiedProducts[count] } );
                        count++;
                    }
                }
            }

            return identificationResults;
        }
    }
}
