// Stand-in for the maker's web API at AzureAPIBaseURL (and its file storage at
// AzureFamilyStorageBaseUrl), which cannot be had. A loopback HttpListener that answers the routes
// the add-in builds, from the files of a data folder:
//   GET  /api/GetRegions|GetChannels|GetCountries|GetRoles|GetContacts  lists from <data>/<name>.json
//   GET  /api/GetUser/{id}, /api/GetCompany/{name}   404: as a licence server it never finds a user
//                                                     or a company, so the activation check holds
//   POST /api/UpdateUserTermsAndConditions            stored; 404 (no such user)
//   POST /api/AddFeedback                              stored; 204 (the user is not known)
//   POST /api/PostGetAQuote                            stored; 200
//   POST /api/SendUserThumbnail?name=file.png         body saved under storage/Thumbnails; answers its link
//   GET  /api/GetTemplates?region=&version=           catalogue of storage/Templates/<region>/<version>
//   GET  /api/GetReferenceDocuments?path=             links of storage/<path>/Documents
//   GET  /api/GetCouplings                             catalogue of storage/Couplings/*.rfa
//   POST /api/project-events/record-many              events stored; answers the new id
//   GET  /api/update.xml                               the auto-update file
//   GET  /storage/<path>                               files of <data>/storage
// The function keys ride along in ?code= and are not checked. In served .json and .xml files
// "{base}" becomes the address the request came to (e.g. http://localhost:5858).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelvinoApi
{
	public sealed class ApiServer : IDisposable
	{
		public const string DefaultPrefix = "http://localhost:5858/";

		private readonly HttpListener _listener = new HttpListener();
		private readonly string _dataFolder;
		private readonly string _storageFolder;
		private readonly object _writeLock = new object();

		/// <summary>
		/// Told "METHOD path -> status" for every request answered.
		/// </summary>
		public Action<string> Log { get; set; }

		public ApiServer(string dataFolder, string prefix = DefaultPrefix)
		{
			_dataFolder = Path.GetFullPath(dataFolder);
			_storageFolder = Path.Combine(_dataFolder, "storage");
			_listener.Prefixes.Add(prefix);
			// The add-in's settings say localhost; 127.0.0.1 is answered as well.
			if (prefix.Contains("localhost"))
				_listener.Prefixes.Add(prefix.Replace("localhost", "127.0.0.1"));
		}

		public void Start()
		{
			_listener.Start();
			Task.Run(Listen);
		}

		public void Dispose()
		{
			if (_listener.IsListening)
				_listener.Stop();
			_listener.Close();
		}

		private async Task Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			string path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimEnd('/');
			Reply reply;
			try
			{
				reply = Route(request, path);
			}
			catch (Exception ex)
			{
				reply = Text(500, ex.Message);
			}
			// Told before answering, so a client that has its answer finds the request logged.
			Log?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} -> {reply.Status}");
			try
			{
				response.StatusCode = reply.Status;
				if (reply.Content != null)
				{
					response.ContentType = reply.ContentType;
					response.ContentLength64 = reply.Content.Length;
					response.OutputStream.Write(reply.Content, 0, reply.Content.Length);
				}
				response.Close();
			}
			catch (Exception) { }
		}

		private Reply Route(HttpListenerRequest request, string path)
		{
			string baseUrl = request.Url.GetLeftPart(UriPartial.Authority);
			string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
			bool get = request.HttpMethod == "GET";
			bool post = request.HttpMethod == "POST";

			if (get && segments.Length > 1 && segments[0] == "storage")
				return ServeFile(Path.Combine(_storageFolder, string.Join('/', segments.Skip(1))), baseUrl);
			if (segments.Length < 2 || segments[0] != "api")
				return new Reply(404);

			string route = string.Join('/', segments.Skip(1));
			switch (route)
			{
				case "GetRegions" when get:
				case "GetChannels" when get:
				case "GetCountries" when get:
				case "GetRoles" when get:
				case "GetContacts" when get:
					return ServeFile(Path.Combine(_dataFolder, route.Substring(3).ToLowerInvariant() + ".json"), baseUrl);
				case "update.xml" when get:
					return ServeFile(Path.Combine(_dataFolder, "update.xml"), baseUrl);
				case "GetTemplates" when get:
					return Json(GetTemplates(request.QueryString["region"], request.QueryString["version"], baseUrl));
				case "GetReferenceDocuments" when get:
					return Json(GetReferenceDocuments(request.QueryString["path"], baseUrl));
				case "GetCouplings" when get:
					return Json(GetCouplings(baseUrl));
				case "UpdateUserTermsAndConditions" when post:
					Store(route, ReadBody(request));
					return Text(404, "User not found.");
				case "AddFeedback" when post:
					Store(route, ReadBody(request));
					return new Reply(204);
				case "PostGetAQuote" when post:
					Store(route, ReadBody(request));
					return new Reply(200);
				case "SendUserThumbnail" when post:
					return Text(200, SaveThumbnail(request.QueryString["name"], ReadBody(request), baseUrl));
				case "project-events/record-many" when post:
					string id = Store("project-events", ReadBody(request));
					return Text(200, id);
			}
			// GetUser/{id} and GetCompany/{name}: nobody is ever found.
			return new Reply(404);
		}

		private List<object> GetTemplates(string region, string version, string baseUrl)
		{
			var templates = new List<object>();
			string folder = Path.Combine(_storageFolder, "Templates", region ?? "", version ?? "");
			if (region == null || version == null || !Inside(folder) || !Directory.Exists(folder))
				return templates;

			foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f))
			{
				// A subfolder names the system type the template is for.
				string subFolder = Path.GetRelativePath(folder, Path.GetDirectoryName(file));
				templates.Add(new
				{
					name = Path.GetFileNameWithoutExtension(file),
					systemType = subFolder == "." ? null : subFolder,
					absoluteUri = StorageLink(file, baseUrl)
				});
			}
			return templates;
		}

		/// <summary>
		/// Documents are answered as absolute links (they are downloaded as given); their .png
		/// previews as paths under the storage root (the client puts the storage address before them).
		/// </summary>
		private List<string> GetReferenceDocuments(string familyPath, string baseUrl)
		{
			var links = new List<string>();
			string folder = Path.Combine(_storageFolder, familyPath ?? "", "Documents");
			if (familyPath == null || !Inside(folder) || !Directory.Exists(folder))
				return links;

			foreach (string file in Directory.GetFiles(folder).OrderBy(f => f))
			{
				string link = StorageLink(file, baseUrl);
				links.Add(Path.GetExtension(file).ToLowerInvariant() == ".png"
					? link.Substring((baseUrl + "/storage").Length)
					: link);
			}
			return links;
		}

		private List<object> GetCouplings(string baseUrl)
		{
			var couplings = new List<object>();
			string folder = Path.Combine(_storageFolder, "Couplings");
			if (!Directory.Exists(folder))
				return couplings;

			foreach (string file in Directory.GetFiles(folder, "*.rfa").OrderBy(f => f))
			{
				string thumbnail = Path.ChangeExtension(file, ".png");
				couplings.Add(new
				{
					name = Path.GetFileNameWithoutExtension(file),
					familyUri = StorageLink(file, baseUrl),
					thumbnailUri = File.Exists(thumbnail) ? StorageLink(thumbnail, baseUrl) : null,
					lastModified = File.GetLastWriteTimeUtc(file)
				});
			}
			return couplings;
		}

		private string SaveThumbnail(string name, byte[] content, string baseUrl)
		{
			string fileName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? Guid.NewGuid() + ".png" : name);
			string folder = Path.Combine(_storageFolder, "Thumbnails");
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, fileName);
			lock (_writeLock)
				File.WriteAllBytes(file, content);
			return StorageLink(file, baseUrl);
		}

		/// <summary>
		/// Keeps what was posted under posted/&lt;route&gt;/&lt;id&gt;; returns the id.
		/// </summary>
		private string Store(string route, byte[] content)
		{
			string id = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
			string folder = Path.Combine(_dataFolder, "posted", route);
			Directory.CreateDirectory(folder);
			lock (_writeLock)
				File.WriteAllBytes(Path.Combine(folder, id + ".json"), content);
			return id;
		}

		private string StorageLink(string file, string baseUrl)
		{
			string relative = Path.GetRelativePath(_storageFolder, file).Replace('\\', '/');
			return baseUrl + "/storage/" + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString));
		}

		private bool Inside(string path)
		{
			return Path.GetFullPath(path).StartsWith(_dataFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
		}

		private Reply ServeFile(string file, string baseUrl)
		{
			if (!Inside(file) || !File.Exists(file))
				return new Reply(404);

			string extension = Path.GetExtension(file).ToLowerInvariant();
			byte[] content = File.ReadAllBytes(file);
			string contentType = extension switch
			{
				".json" => "application/json",
				".xml" => "application/xml",
				".png" => "image/png",
				".txt" => "text/plain",
				_ => "application/octet-stream",
			};
			if (extension == ".json" || extension == ".xml")
				content = Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{base}", baseUrl));
			return new Reply(200, contentType, content);
		}

		private static byte[] ReadBody(HttpListenerRequest request)
		{
			using var memory = new MemoryStream();
			request.InputStream.CopyTo(memory);
			return memory.ToArray();
		}

		private static Reply Json(object value)
		{
			return new Reply(200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
		}

		private static Reply Text(int status, string text)
		{
			return new Reply(status, "text/plain", Encoding.UTF8.GetBytes(text));
		}

		private record Reply(int Status, string ContentType = null, byte[] Content = null);
	}
}
