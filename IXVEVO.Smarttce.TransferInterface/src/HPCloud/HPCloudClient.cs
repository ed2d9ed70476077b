using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using IXVEVO.Smarttce.TransferInterface.HPCloud.HPCloudObjects;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System.Xml.XPath;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;


namespace IXVEVO.Smarttce.TransferInterface.HPCloud
{
	/// <summary>
	/// This class contains the implementation of the IXVEVO Cloud Client.
	/// </summary>
	internal class HpCloudClient : StorageClient
	{
		private static readonly ILog LOG = Logging.GetLogger(typeof(HpCloudClient));

		//Body template of the authentication request.
		private const string AUTHENTICATION_JSON = 
			"{{\"auth\": {{\"tenantId\": \"{0}\", \"apiAccessKeyCredentials\": {{\"accessKey\": \"{1}\", \"secretKey\": \"{2}\"}}}}}}";

		private string _identityEndpoint;
		private string _objectStorageEndpoint;
		private string _tenantId;
		private string _accessKey;
		private string _secretKey;

		//This constant defines how large an uploaded piece must be(maximum)
		private const int PIECE_SIZE = 1048576; //bytes
		private const string PIECE_PARTS_CONTAINER = "pieces"; //the container where the parts will be uploaded
		/// <summary>
		/// Pieces are named "pieces/&lt;name&gt;.001", "pieces/&lt;name&gt;.002" and so on; the
		/// zero padding, three digits or as many as the piece count has, keeps their name order
		/// the same as their byte order.
		/// </summary>
		private const string FILE_PARTS_FORMAT = PIECE_PARTS_CONTAINER + "/{0}.{1}";

		private string _authToken;
		private DateTime _tokenExpiration;

		/// <summary>
		/// Initializes a new instance of the <see cref="HpCloudClient"/> class.
		/// </summary>
		/// <param name="hpcloudProps">The hp cloud properties.</param>
		public HpCloudClient(HPCloudProperties hpcloudProps)
			: base(hpcloudProps)
		{
			this._identityEndpoint = hpcloudProps.HpCloudIdentityEndpoint;
			this._objectStorageEndpoint = hpcloudProps.HpCloudObjectStorageEndpoint;
			this._tenantId = hpcloudProps.HpCloudTenantId;
			this._accessKey = hpcloudProps.HpCloudAccessKey;
			this._secretKey = hpcloudProps.HpCloudSecretKey;

			// Gets a token before the cleanup, since every request sends it.
			InternalDoAuthentication();
			DoCleanup();
		}

		/// <summary>
		/// Lists the containers in the cloud provider. The internal implementation calls the appropriate methods from the SDK or
		/// uses a webclient.
		/// </summary>
		/// <returns>
		/// A list of strings with the container names.
		/// </returns>
		public override List<string> ListContainers()
		{
			HttpWebRequest req = CreateRequest("", HttpMethod.GET);
			HttpWebResponse resp = GetResponseFromRequest(req);
			
			if (resp.StatusCode == HttpStatusCode.OK)
			{
				string respstr = ReadContentFromResponse(resp);
				// The body is a JSON array of container objects; only the names are kept.
				List<DirectoryListing> dirs = JsonUtils.JsonDeserialize<List<DirectoryListing>>(respstr);

				return new List<string>(
					from container in dirs
					select container.Name);
			}

			resp.Close();
			throw new Exception(
				string.Format("Couldn't list containers. Server returned code {0} with message:\n{1}",
					resp.StatusCode,
					resp.StatusDescription));
		}

		/// <summary>
		/// Check if a file exists. The internal implementation will call the cloud provider 
		/// using the appropriate method.
		/// </summary>
		/// <param name="container">The container to check the file on.</param>
		/// <param name="fileName">The file name to verify.</param>
		/// <returns>A bool indicating if the file exists in the container or not.</returns>
		public override bool FileExists(string container, string fileName)
		{
			HttpWebRequest req = CreateRequest(string.Format("{0}/{1}", container, fileName), HttpMethod.HEAD);
			// The HEAD request only has to succeed; its body is never read.
			req.AddRange(0, 1);
			try {
				GetResponseFromRequest(req).Close();
			} catch(Exception) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// List the files in a container. The internal implementation will call the cloud provider 
		/// using the appropriate method.
		/// </summary>
		/// <param name="container">The container to list the files from.</param>
		/// <returns>
		/// A list of strings containing the files on the cloud provider.
		/// </returns>
		public override List<string> ListFiles(string container)
		{
			HttpWebRequest req = CreateRequest(container, HttpMethod.GET);
			HttpWebResponse resp = GetResponseFromRequest(req);
			if (resp.StatusCode == HttpStatusCode.OK)
			{
				string respstr = ReadContentFromResponse(resp);
				IEnumerable<DirectoryEntry> dirs = JsonUtils.JsonDeserialize<List<DirectoryEntry>>(respstr);

				return new List<string>(
					from file in dirs
					select file.Name);
			}

			resp.Close();
			throw new Exception(
				string.Format("Couldn't list files. Server returned code {0} with message:\n{1}",
					resp.StatusCode,
					resp.StatusDescription));
		}

		/// <summary>
		/// Indicates whether this instance has connectivity to the service.
		/// </summary>
		/// <returns>A boolean indicating whether the service is up and the client has connectivity.</returns>
		public override bool HasConnectivity()
		{
			// Always true; a broken connection shows up instead as exceptions from the other
			// calls.
			return true;
		}

		/// <summary>
		/// Deletes the specified file.
		/// </summary>
		/// <param name="container">The container where the file resides.</param>
		/// <param name="fileName">The file name to be deleted.</param>
		/// <param name="wasOngoing">Indicates if the file was located in the ongoing directory or not.</param>
		/// <returns>A bool that indicates whether the file was deleted or not.</returns>
		public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
		{
			// wasOngoing is not used here; the target is always container/fileName.
			string target = string.Format("{0}/{1}", container, fileName);

			try
			{
				HttpWebRequest req = CreateRequest(target, HttpMethod.DELETE);
				GetResponseFromRequest(req).Close();
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Error while trying to delete {0}:\n{1}", target, e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Renames the file in the cloud provider from source to destPath.
		/// </summary>
		/// <param name="sourcePath">The source path.</param>
		/// <param name="destPath">The destination path.</param>
		/// <returns>
		/// A bool indicating whether the file was renamed or not.
		/// </returns>
		public override bool RenameFile(string sourcePath, string destPath)
		{
			// IXVEVO Cloud Object Storage doesn't support renaming a file, a file can be moved from one container to
			// another one, but it won't change its name.
			return false;
		}

		/// <summary>
		/// Uploads a file to IXVEVO Cloud Object Storage
		/// This method uploads files in pieces if their size is bigger than the maximum size of a piece.
		/// If the file is uploaded in pieces it uploads a manifest, which points to the pieces location.
		/// In this implementation the pieces are uploaded in a "pieces"
		/// in the container specified.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="destinationFileName">Name of the destination file.</param>
		/// <param name="fileToUpload">The local file to upload to the cloud provider.</param>
		/// <returns>
		/// A bool indicating if the file was uploaded successfully or not
		/// </returns>
		protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload)
		{
			// do not overwrite, IXVEVO Cloud does this by default it seems, at least it doesn't maintain any file version

			if (FileExists(container, destinationFileName))
				throw new Exception(string.Format("File {0} already exists in container {1}, cannot upload!",
					destinationFileName, container));

			FileStream fileStream = null;
			try
			{
				fileStream = fileToUpload.OpenRead();
				// Files up to one piece size are sent in a single PUT with no manifest.
				if (fileToUpload.Length <= PIECE_SIZE)
				{
					// don't split simple files

					HttpWebRequest req = CreateRequest(
						string.Format("{0}/{1}", container, destinationFileName),
							HttpMethod.PUT);

					// upload the file
					Stream uploadStream = req.GetRequestStream();
					// The whole file is buffered in memory, which is bounded here by PIECE_SIZE.
					byte[] buffer = new byte[fileToUpload.Length];
					fileStream.Read(buffer, 0, (int)fileToUpload.Length);
					uploadStream.Write(buffer, 0, (int)fileToUpload.Length);
					uploadStream.Close();

					req.GetResponse().Close();

					return true;
				}

				
				byte[] pieceBuffer = new byte[PIECE_SIZE];
				// Rounds up, e.g. 2.5 MiB over 1 MiB gives 3 pieces.
				int pieces = (int)Math.Ceiling((double)fileStream.Length / PIECE_SIZE);
				string pieceDigits = new string('0', Math.Max(3, pieces.ToString().Length));
				LOG.DebugFormat("File will be split in {0} pieces", pieces);

				for (int i = 1; i <= pieces; i++)
				{
					string pieceName = string.Format(FILE_PARTS_FORMAT, destinationFileName, i.ToString(pieceDigits));

					//add the uploaded piece to currently uploading
					AddToCurrentUploads(container, pieceName);

					// Counts from the stream position, so it relies on each earlier Read having
					// used up exactly bytesToRead bytes.
					int bytesToRead = (int)Math.Min(PIECE_SIZE, fileStream.Length - fileStream.Position);
					if (bytesToRead < PIECE_SIZE)
					{
						pieceBuffer = new byte[bytesToRead];
					}

					// read piece
					fileStream.Read(pieceBuffer, 0, bytesToRead);
					int retCount = 5; //re-try count
					// Up to five tries in all; after they are used up, retCount ends at -1.
					while (--retCount >= 0)
					{
						// upload piece
						HttpWebRequest req = CreateRequest(string.Format("{0}/{1}", container, pieceName), HttpMethod.PUT);
						// Each try builds a new request and resends the same buffered piece,
						// because a request body can only be written once.
						Stream uploadStream = req.GetRequestStream();
						LOG.DebugFormat("Piece {0}/{1}, tries remaining: {2}", i, pieces, retCount);
						uploadStream.Write(pieceBuffer, 0, bytesToRead);
						uploadStream.Close();
						try
						{
							req.GetResponse().Close();
							break;
						}
						catch (Exception e)
						{
							LOG.ErrorFormat("Error while uploading a piece:\n{0}", e.ToString());
						}
					}

					if (retCount < 0)
					{
						LOG.ErrorFormat("Error while uploading file {0}: A piece failed more than 5 times", fileToUpload.Name);

						//remove all parts that may already have been uploaded.
						for (int j = 1; j <= i; j++)
						{
							string partName = string.Format(FILE_PARTS_FORMAT, destinationFileName, j.ToString(pieceDigits));
							DeleteFile(container, partName, true);

							//remove all the parts from currently uploaded
							RemoveFromCurrentUploads(container, partName);
						}

						return false;
					}
				}

				HttpWebRequest manifestRequest = CreateRequest(string.Format("{0}/{1}", container, destinationFileName), HttpMethod.PUT);
				// Manifest: an empty object whose header names the piece prefix, so a GET returns
				// all the pieces joined in name order. The trailing "." keeps other files' pieces
				// out.
				manifestRequest.Headers.Add("X-Object-Manifest", string.Format("{0}/{1}/{2}.", container, PIECE_PARTS_CONTAINER, destinationFileName));
				manifestRequest.ContentLength = 0;
				manifestRequest.GetRequestStream().Close();
				// Pieces stay listed as current uploads until the manifest has been accepted.
				manifestRequest.GetResponse().Close();
				LOG.Debug("Manifest sent!");

				//remove all the parts from currently uploaded
				for (int i = 1; i <= pieces; i++)
				{
					string pieceName = string.Format(FILE_PARTS_FORMAT, destinationFileName, i.ToString(pieceDigits));
					RemoveFromCurrentUploads(container, pieceName);
				}

				return true;
			}
			catch (Exception e)
			{
				LOG.ErrorFormat("Error while uploading file {0} \n {1}", fileToUpload, e.ToString());
				return false;
			}
			finally
			{
				if(fileStream != null)
				{
					fileStream.Close();
				}
			}
		}

		/// <summary>
		/// Synchronized method to create request to the cloud provider.
		/// </summary>
		/// <param name="resource">The resource to be requested.</param>
		/// <param name="method">The HTTP method to be used.</param>
		/// <returns>An HTTPWebRequest with the authorization token and endpoint info.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private HttpWebRequest CreateRequest(string resource, HttpMethod method)
		{
			// Renews once the recorded expiry is less than an hour away; before that the stored
			// token is reused.
			if(DateTime.Now.AddHours(1) >= _tokenExpiration)
			{
				InternalDoAuthentication();
			}

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_objectStorageEndpoint + "/" + resource);
			request.Method = method.ToString();
			request.AllowAutoRedirect = false;
			// Forces HTTP/1.0 for every storage request.
			request.ProtocolVersion = HttpVersion.Version10;
			request.Timeout = 86400000;
			request.KeepAlive = false;
			request.Accept = "application/json";
			request.Headers.Add("X-Auth-Token", _authToken);
			
			return request;
		}

		/// <summary>
		/// Internal implementation of the authentication method.
		/// </summary>
		private void InternalDoAuthentication()
		{
			// build auth json
			string authRequestStr = string.Format(AUTHENTICATION_JSON, _tenantId, _accessKey, _secretKey);

			// setup request
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_identityEndpoint + "/v2.0/tokens");
			req.Method = HttpMethod.POST.ToString();
			req.ContentType = "application/json";
			// Asks for XML even though the request body is JSON, because the token is read with
			// the regex below.
			req.Accept = "application/xml";

			// write auth request
			StreamWriter writer = new StreamWriter(req.GetRequestStream());
			writer.Write(authRequestStr);
			writer.Close();

			// get auth response
			HttpWebResponse resp = GetResponseFromRequest(req);

			// evaluate response
			if(resp.StatusCode == HttpStatusCode.OK)
			{
				string authResponseStr = ReadContentFromResponse(resp);

				// some schemas are buggy and won't parse as XML, so the token and its expiration date are matched directly
				Match m = Regex.Match(authResponseStr, "<token.*?id=\"(.+?)\".*?expires=\"(.+?)\".*?>");
				if (m.Success)
				{
					_authToken = m.Groups[1].Value;
					// Parsed with the current culture.
					_tokenExpiration = DateTime.Parse(m.Groups[2].Value);
				}
				else
				{
					throw new Exception(string.Format("Received unknown authentication result from server:\n{0}",
						authResponseStr));
				}
			}
			else
			{
				resp.Close();

				throw new Exception(string.Format("Couldn't authenticate. Server returned code {0}.",
					resp.StatusCode));
			}
		}

		/// <summary>
		/// Http method names helper class.
		/// </summary>
		private class HttpMethod
		{
			/// <summary>
			/// The GET Http Method
			/// </summary>
			public static HttpMethod GET = new HttpMethod("GET");

			/// <summary>
			/// The POST Http Method
			/// </summary>
			public static HttpMethod POST = new HttpMethod("POST");

			/// <summary>
			/// The PUT Http Method
			/// </summary>
			public static HttpMethod PUT = new HttpMethod("PUT");

			/// <summary>
			/// The DELETE Http Method
			/// </summary>
			public static HttpMethod DELETE = new HttpMethod("DELETE");

			/// <summary>
			/// The HEAD Http Method
			/// </summary>
			public static HttpMethod HEAD = new HttpMethod("HEAD");

			private string _asString;

			private HttpMethod(string asString)
			{
				this._asString = asString;
			}

			public override string ToString()
			{
				return this._asString;
			}
		}
	}
}
