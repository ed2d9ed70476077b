using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects;
using IXVEVO.Smarttce.TransferInterface.Utils;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop
{
	/// <summary>
	/// This Client is compatible with Apache HDFS. For documentation on the protocol used, see:
	/// http://hadoop.apache.org/docs/stable/webhdfs.html
	/// </summary>
	internal class HadoopClient : StorageClient
	{
		private static readonly ILog LOG = Logging.GetLogger(typeof(HadoopClient));

		/// <summary>
		/// Together with URI_PREFIX this forms the path root of every request, so a request for
		/// "/a/b" goes to "&lt;endpoint&gt;/webhdfs/v1/smarttce/a/b".
		/// </summary>
		private const string API_PREFIX = "webhdfs/v1"; //WebHDFS API version
		/// <summary>
		/// RenameFile prepends this to the destination, because WebHDFS wants an absolute path
		/// there, while every other path here is relative to it.
		/// </summary>
		private const string URI_PREFIX = "/smarttce"; //service root path

		private string _endpoint;
		private string _user;
		private bool _singleNode;

		/// <summary>
		/// Initializes a new instance of the <see cref="HadoopClient"/> class.
		/// </summary>
		/// <param name="hadoopProps">The hadoop properties.</param>
		public HadoopClient(HadoopProperties hadoopProps) : base(hadoopProps)
		{
			_endpoint = hadoopProps.HdfsEndpoint;
            _user = hadoopProps.HdfsUser;
			// When true, InternalUploadFile swaps the host of the redirect target for the host of
			// this endpoint.
			_singleNode = hadoopProps.HdfsSingleNode;
            //Test connectivity;
			if (!HasConnectivity())
			{
				LOG.Error("Couldn't connect to HDFS");
				throw new Exception("Couldn't connect to HDFS");
			}

			// Runs only after connectivity is proven, since the cleanup itself needs the server.
			DoCleanup();
		}

		/// <summary>
		/// Determines whether this client has connectivity, to its remote server.
		/// </summary>
		/// <returns>A boolean indicating if the client has connectivity or not.</returns>
		public override bool HasConnectivity()
		{
			WebResponse resp = null;
			try
			{
				// A cheap call used only as a reachability check; any failure, including a
				// non-success status that raises, counts as no connectivity.
				HttpWebRequest req = CreateRequest("", WebHdfsOperation.GET_HOME_DIRECTORY);
				resp = GetResponseFromRequest(req);
				resp.Close();
				return true;
			}
			catch (Exception e)
			{
				if(resp != null)
				{
					resp.Close();
				}

				LOG.Error("Failed to test connectivity: ", e);
			}

			return false;
		}

		/// <summary>
		/// Lists the containers (i.e. folders) in the client's sink path.
		/// </summary>
		/// <returns>A list of container names.</returns>
		public override List<string> ListContainers()
		{
			LOG.Debug("Entering list containers");

			List<string> containers = new List<string>();

			HttpWebRequest req = CreateRequest("", WebHdfsOperation.DIRECTORY_STATUS);

			HttpWebResponse resp = GetResponseFromRequest(req);
			string respStr = ReadContentFromResponse(resp);
			resp.Close();

			// Only OK is parsed; any other status that comes back without an exception reaches the
			// throw below with the body as its message.
			if (resp.StatusCode == HttpStatusCode.OK)
			{
				HdfsJsonWrapper jsonContainers = JsonUtils.JsonDeserialize<HdfsJsonWrapper>(respStr);
				// A listing without entries yields an empty list rather than a null reference.
				if(jsonContainers.FileStatuses == null || jsonContainers.FileStatuses.Entries == null)
				{
					return new List<string>();
				}
				return new List<string>(
					from entry in jsonContainers.FileStatuses.Entries
					where entry.Type.ToUpper() == "DIRECTORY"
					select entry.PathSuffix);
			}

			throw new Exception(string.Format(
				"Couldn't list containers, server returned status code {0}. Message:\n{1}", resp.StatusCode, respStr));
		}

		/// <summary>
		/// Lists the files in the specified remote path.
		/// </summary>
		/// <param name="container">The remote path to list the containing files.</param>
		/// <returns>A list of file names.</returns>
		public override List<string> ListFiles(string container)
		{
			LOG.Debug("Entering list files");
			HttpWebRequest req = CreateRequest("/" + container + "/", WebHdfsOperation.DIRECTORY_STATUS);
			HttpWebResponse resp = GetResponseFromRequest(req);
			string respStr = ReadContentFromResponse(resp);
			resp.Close();

			if (resp.StatusCode == HttpStatusCode.OK)
			{
				HdfsJsonWrapper jsonContainers = JsonUtils.JsonDeserialize<HdfsJsonWrapper>(respStr);
                if (jsonContainers.FileStatuses == null || jsonContainers.FileStatuses.Entries == null)
                {
                    return new List<string>();
                }
                return new List<string>(
                    from entry in jsonContainers.FileStatuses.Entries
                    where entry.Type.ToUpper() == "FILE"
                    select entry.PathSuffix);
			}
			
			if(resp != null)
			{
				resp.Close();
			}
			throw new Exception(string.Format("Couldn't list files, server returned status code {0}. Message:\n{1}", resp.StatusCode, respStr)); 
		}

		/// <summary>
		/// Determines whether the specified remote file exists.
		/// </summary>
		/// <param name="container">The name of the remote folder containing the file.</param>
		/// <param name="fileName">Name of the remote file.</param>
		/// <returns>A boolean indicating if the specified remote file exists or not.</returns>
		public override bool FileExists(string container, string fileName)
		{
			LOG.Debug("Entering file exists");
			HttpWebRequest req = CreateRequest("/" + container + "/" + fileName, WebHdfsOperation.FILE_STATUS);
			// Asks for only the first bytes, since success of the request is all that is checked
			// here.
			req.AddRange(0, 1);
			try {
				// Any exception, whether 404 or a network fault, is read as "does not exist".
				GetResponseFromRequest(req).Close();
			} catch(Exception) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Actually performs the file upload on a remote file system.
		/// It is up to the implementation class on how this is done.
		/// </summary>
		/// <param name="container">The name of the target folder, to which the file will be uploaded.</param>
		/// <param name="destinationFileName">The projected name of the remote file, which will be created.</param>
		/// <param name="fileToUpload">The local file, which will be uploaded.</param>
		/// <returns>A boolean value indicating if the upload was successful or not.</returns>
		protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload) 
		{
			FileStream fileStream = null;
			try 
			{
				// do not overwrite
				// upload to ongoing first
				// WebHdfs expects a re-route if it is a 307 status code; the problem is that .NET API doesn't know how to redirect;
				// see: http://hadoop.apache.org/docs/stable/webhdfs.html#CREATE
				HttpWebRequest req = CreateRequest(
												string.Format("/{0}/{1}/{2}",
												container,
												ONGOING_FOLDER,
												destinationFileName),
												WebHdfsOperation.CREATE_FILE);

				// This first PUT carries no body; the name node only answers with the data node
				// location to write to.
				HttpWebResponse resp = GetResponseFromRequest(req);
				// Closing the response leaves its status code and headers readable below.
				resp.Close();

				// check if it is a re-route
				if (resp.StatusCode != HttpStatusCode.TemporaryRedirect)
					throw new Exception("Expected a 307 (Temporary Redirect) but received " + resp.StatusCode);

				// get re-route.
				string redirectUrl = resp.Headers.Get("Location");
				if(_singleNode)
				{
					//in a single-node cluster, the node that will redirect (the only entry) will answer with another containerID, 
					// though always at the same IP address as the first one.
					//So we going to overwrite the URI IP:port with the addressed IP:port.
					string pattern = "https*://(.+?):.*";
					Match m = Regex.Match(redirectUrl, pattern);

					if (m.Success)
					{
						string redirectIP = m.Groups[1].ToString();
						// Assumes the endpoint has an explicit port; if the match fails, group 1
						// is empty and Replace would throw.
						m = Regex.Match(_endpoint, pattern);
						string addressedIP = m.Groups[1].ToString();
						// Replace swaps every occurrence of the host text in the URL, including
						// any in its query.
						redirectUrl = redirectUrl.Replace(redirectIP, addressedIP);
					}
					else
					{
						throw new Exception(string.Format("Location {0} isn't an URL", redirectUrl));
					}
				}
  				Uri hdfsRedirectUri = new Uri(redirectUrl);

				// do the upload for realz
				req = CreateRequest(hdfsRedirectUri, WebHdfsOperation.CREATE_FILE);
				fileStream = fileToUpload.OpenRead();

				// do the upload in 8MB chunks
				Stream transmissionStream = req.GetRequestStream();
				long bytesSent = 0;
				// Caps memory use at one buffer of 8 MB, whatever the file size.
				int chunkSize = 8 * 1024 * 1024; // 8MB
				byte[] buffer = new byte[chunkSize];

				// bytesSent is a long, as a file can be larger than 2 GB.
				while (bytesSent < fileStream.Length) 
				{
					int bytesToRead = (int)Math.Min(chunkSize, fileStream.Length - bytesSent);
					if (bytesToRead < chunkSize)
					{
						// The last partial chunk gets a buffer of its exact size, e.g. a 20 MB
						// file is sent as 8 MB, 8 MB, then 4 MB.
						buffer = new byte[bytesToRead];
					}

					// The return value of Read is ignored; the code relies on it filling the whole
					// request every time.
					fileStream.Read(buffer, 0, bytesToRead);
					transmissionStream.Write(buffer, 0, bytesToRead);
					bytesSent += bytesToRead;
				}

				transmissionStream.Close();
				
				// The file is registered only once the body has been sent, and removed right after
				// the response or in the catch.
				AddToCurrentUploads(container, destinationFileName);

				// Receive response
				HttpWebResponse response = GetResponseFromRequest(req);

				RemoveFromCurrentUploads(container, destinationFileName);

				response.Close();

				// evaluate response
				if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created)
					throw new Exception("Expected 200 (OK) or 201 (Created) but got: " + response.StatusCode);

				// Move from the "ongoing" folder to the assigned container;
				bool success = RenameFile(
					string.Format("/{0}/{1}/{2}",container, ONGOING_FOLDER, destinationFileName),
					string.Format("/{0}/{1}",container, destinationFileName));

				fileStream.Close();
				return success;
			}
			catch(Exception e)
			{
				// Runs on every failure path so the current uploads entry never survives a failed
				// upload.
				RemoveFromCurrentUploads(container, destinationFileName);

				if(fileStream != null)
				{
					fileStream.Close();
				}
				//Delete the file, it might be corrupt
				DeleteFile(container, destinationFileName, true);

				LOG.ErrorFormat("Error while uploading file {0}: {1}\n{2}", fileToUpload, e.Message, e.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Deletes the specified remote file.
		/// </summary>
		/// <param name="container">Name of the remote folder containing the file to be deleted.</param>
		/// <param name="fileName">Name of the remote file to be deleted.</param>
		/// <param name="wasOngoing">Indicates if the file being sent is located in the "ongoing" folder or not.</param>
		/// <returns>A boolean indicating if the remote file was sucessfully deleted or not.</returns>
		public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
		{
			string remotePath = wasOngoing ? string.Format("/{0}/{1}/{2}", container, ONGOING_FOLDER, fileName) : 
					string.Format("/{0}/{1}", container, fileName);

			HttpWebRequest req = CreateRequest(remotePath, WebHdfsOperation.DELETE_FILE);
			WebResponse response = null;

			try
			{
				// Calls GetResponse directly, so a non-success status arrives as an exception and
				// returns false.
				response = req.GetResponse();
				response.Close();
			}
			catch(Exception e)
			{
				if(response != null)
					response.Close();

				LOG.ErrorFormat("Error while deleting file {0} from {1}\n{2}", fileName, container, e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Renames the specified remote file.
		/// </summary>
		/// <param name="sourcePath">The current remote file path.</param>
		/// <param name="destPath">The new path to which the remote file has to be moved.</param>
		/// <returns>A boolean indicating if the remote file was sucessfully renamed or not.</returns>
		public override bool RenameFile(string sourcePath, string destPath)
		{
			// WebHDFS expects the destination as a query parameter; the source path comes from the
			// request URI.
			HttpWebRequest req = CreateRequest(sourcePath, WebHdfsOperation.RENAME_FILE, "destination=" + URI_PREFIX + destPath);
			WebResponse resp = null;

			try
			{
				resp = req.GetResponse();
				resp.Close();
			}
			catch(Exception e)
			{
				if(resp != null)
				{
					resp.Close();
				}

				LOG.ErrorFormat("Error while renaming file [{0}] from [{1}]\n{2}", sourcePath, destPath, e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Constructs an Http Request object that can be submitted to a WebHDFS endpoint.
		/// </summary>
		/// <param name="path">The target path for the WebHDFS operation</param>
		/// <param name="operation">The WebHDFS operation to perform</param>
		/// <param name="query">The HTTP query string, if any. Should not have leading '&'</param>
		/// <returns>A request that can be submitted to the WebHDFS polling URI.</returns>
		private HttpWebRequest CreateRequest(string path, WebHdfsOperation operation, string query = "")
		{
			// base polling uri
			string uri = new Uri(new Uri(_endpoint), API_PREFIX + URI_PREFIX + path).ToString();

			// query prep
			if (query != "")
			{
				query = "&" + query;
			}

			// query append
			uri += "?";
			if (!string.IsNullOrEmpty(_user))
			{
				// The user name is added only when configured, and always comes before "op".
				uri += string.Format(CultureInfo.InvariantCulture, "user.name={0}&", _user);
			}

			// signature
			uri += "op=" + operation.Name + query;

			return CreateRequest(new Uri(uri), operation);
		}

		/// <summary>
		/// Constructs an Http Request object that can be submitted to a WebHDFS endpoint.
		/// </summary>
		/// <param name="absoluteUri">The absolute URI.</param>
		/// <param name="operation">The WebHDFS operation to perform.</param>
		/// <returns>A request that can be submitted to the WebHDFS polling URI.</returns>
		private HttpWebRequest CreateRequest(Uri absoluteUri, WebHdfsOperation operation)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(absoluteUri);
			request.Method = operation.Method;
			// Redirects must stay visible, because CREATE relies on reading the 307 and its
			// Location header.
			request.AllowAutoRedirect = false;
			// 86400000 ms is 24 hours, so long uploads are not cut off by a timeout.
			request.Timeout = 86400000;
			request.KeepAlive = false;

			LOG.DebugFormat("Creating a request => [{0}] [{1}]", operation.Method, absoluteUri.AbsoluteUri);

			return request;
		}

		/// <summary>
		/// Pairs each WebHDFS "op" value with the HTTP verb the protocol requires for it.
		/// </summary>
		private class WebHdfsOperation
		{
			public string Name { get; set; }
			public string Method { get; set; }

			private WebHdfsOperation(string name, string method)
			{
				this.Name = name;
				this.Method = method;
			}

			public static WebHdfsOperation DIRECTORY_STATUS = new WebHdfsOperation("LISTSTATUS", "GET");
			public static WebHdfsOperation FILE_STATUS = new WebHdfsOperation("GETFILESTATUS", "GET");
			public static WebHdfsOperation CREATE_FILE = new WebHdfsOperation("CREATE", "PUT");
			public static WebHdfsOperation DELETE_FILE = new WebHdfsOperation("DELETE", "DELETE");
			public static WebHdfsOperation APPEND_FILE = new WebHdfsOperation("APPEND", "POST");
			public static WebHdfsOperation GET_HOME_DIRECTORY = new WebHdfsOperation("GETHOMEDIRECTORY", "GET");
			public static WebHdfsOperation RENAME_FILE = new WebHdfsOperation("RENAME", "PUT");
		}
	}
}
