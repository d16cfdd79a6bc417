// Stand-in for the remote servers behind the four services (znrm, znrm_mobile_photos, fb, cloud)
// and for the sign-in service, which cannot be had here: one HttpListener that keeps a tree per
// account and service in memory and answers as shared/DESIGN.md, "The stand-in servers", says.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using WcfServiceLibrary;

namespace RemoteServices
{
	class Node
	{
		public string Id, Name, Cover;
		public bool Folder;
		public byte[] Content, Preview;
		public Dictionary<string, byte[]> Streams = new Dictionary<string, byte[]>();
		public Dictionary<string, string> Metadata = new Dictionary<string, string>();
		public long Version = 1;
		public DateTime Created = DateTime.Now, Updated = DateTime.Now;
		public List<Node> Children = new List<Node>();

		/// <summary>
		/// Deep copy; newId gives the copies new ids, null keeps them.
		/// </summary>
		public Node Clone(Func<string> newId)
		{
			var n = (Node)MemberwiseClone();
			n.Id = newId != null ? newId() : Id;
			n.Streams = new Dictionary<string, byte[]>(Streams);
			n.Metadata = new Dictionary<string, string>(Metadata);
			n.Children = Children.Select(a => a.Clone(newId)).ToList();
			return n;
		}
	}

	class Tree
	{
		public Node Root = new Node { Id = "", Folder = true };
		public Node Saved;
		public int LastId;
		public Dictionary<string, MemoryStream> Uploads = new Dictionary<string, MemoryStream>();

		public string NewId()
		{
			return (++LastId).ToString();
		}
	}

	class StubException : Exception
	{
		public ErrorCode Code;

		public StubException(ErrorCode code, string message) : base(message)
		{
			Code = code;
		}
	}

	public class Server
	{
		private Dictionary<string, ulong> accounts = new Dictionary<string, ulong>();
		private Dictionary<string, Tree> trees = new Dictionary<string, Tree>();
		private HashSet<ulong> fbAuthorized = new HashSet<ulong>();
		private HttpListener listener = new HttpListener();

		public Server(int port, string accountsFile)
		{
			foreach (var line in File.ReadAllLines(accountsFile).Select(a => a.Split(' ')).Where(a => a.Length == 2))
				accounts[line[0]] = ulong.Parse(line[1]);
			listener.Prefixes.Add(String.Format("http://localhost:{0}/", port));
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					var context = listener.GetContext();
					ThreadPool.QueueUserWorkItem(a => Handle(context));
				}
			}) { IsBackground = true }.Start();
		}

		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 8780;
			new Server(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
			Console.WriteLine("http://localhost:{0}/", port);
			Thread.Sleep(Timeout.Infinite);
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var op = request.Url.AbsolutePath.Trim('/').Split('/').Last();
			bool get = request.HttpMethod == "GET";
			int status = 200;
			string type = "application/json";
			byte[] data;
			try
			{
				object result;
				lock (this)
					result = Serve(request);
				data = result as byte[];
				if (data != null && get)
					type = "application/octet-stream";
				else
					data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result as Answer ?? new Answer { Result = result }));
			}
			catch (Exception e)
			{
				var code = e is StubException ? ((StubException)e).Code : ErrorCode.UnknownError;
				data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Answer { Error = new Error { Code = code, Message = e.Message } }));
				if (get && (op == "image" || op == "stream"))
				{
					status = 404;
					type = "text/plain";
					data = Encoding.UTF8.GetBytes(e.Message);
				}
			}
			try
			{
				context.Response.StatusCode = status;
				context.Response.ContentType = type;
				context.Response.ContentLength64 = data.Length;
				context.Response.OutputStream.Write(data, 0, data.Length);
				context.Response.Close();
			}
			catch { }
		}

		class Answer
		{
			public object Result;
			public Error Error;
			public OpenUrl OpenUrl;
		}

		private object Serve(HttpListenerRequest request)
		{
			var q = request.QueryString;
			var segments = request.Url.AbsolutePath.Trim('/').Split('/');
			string service = segments[0], op = segments.Length > 1 ? segments[1] : "";
			var token = request.Cookies["token"] != null ? request.Cookies["token"].Value : q["token"];
			ulong account = 0;
			if (token == null || !accounts.TryGetValue(token, out account))
			{
				if (service == "account")
					return 0;
				throw new StubException(ErrorCode.AccountCredentialsInvalid, "Unknown token.");
			}
			if (service == "account")
				return account;
			if (service == "fb" && op == "authorize")
				return fbAuthorized.Add(account);
			if (service == "fb" && !fbAuthorized.Contains(account))
				return new Answer
				{
					Error = new Error { Code = ErrorCode.RequireAuthorization, Message = "Authorization is required." },
					OpenUrl = new OpenUrl { Url = String.Format("http://{0}/fb/authorize?token={1}", request.Url.Authority, Uri.EscapeDataString(token)), Width = 600, Height = 400 }
				};
			Tree tree;
			if (!trees.TryGetValue(service + "/" + account, out tree))
				trees[service + "/" + account] = tree = new Tree();
			bool post = request.HttpMethod == "POST";
			var body = post ? FilePart(request) : null;
			string path = q["path"] ?? "", name = q["name"] ?? "";
			var node = op == "copy" || op == "move" || op == "begin" || op == "commit" || op == "rollback" ? null : Find(tree, path);
			switch (op)
			{
				case "get":
					return ItemOf(service, node);
				case "enum":
					var filter = (ItemType)int.Parse(q["filter"] ?? "15");
					return Folder(node).Children.Select(a => ItemOf(service, a)).Where(a => (a.Type & filter) > 0).ToArray();
				case "folder":
					var folder = new Node { Id = tree.NewId(), Name = name, Folder = true };
					Folder(node).Children.Add(folder);
					return ItemOf(service, folder);
				case "file":
					var content = Chunk(tree, request, body);
					if (content == null)
						return null;
					var file = new Node { Id = tree.NewId(), Name = name, Content = content };
					Folder(node).Children.Add(file);
					return ItemOf(service, file);
				case "delete":
					Parent(tree, path).Children.Remove(node);
					return null;
				case "rename":
					node.Name = name;
					Touch(node);
					return null;
				case "sort":
					Func<Node, object> key = q["key"] == "created" ? a => a.Created : q["key"] == "updated" ? (Func<Node, object>)(a => a.Updated) : a => a.Name;
					var sorted = Folder(node).Children.OrderBy(key).ToList();
					if (q["desc"] == "True")
						sorted.Reverse();
					node.Children = sorted;
					return null;
				case "sortcustom":
					var ids = (q["id"] ?? "").Split('/').ToList();
					node.Children = Folder(node).Children.OrderBy(a => ids.IndexOf(a.Id)).ToList();
					return null;
				case "metadata":
					if (!post)
						return node.Metadata.ContainsKey(name) ? node.Metadata[name] : null;
					node.Metadata[name] = Encoding.UTF8.GetString(body);
					Touch(node);
					return null;
				case "image":
					if (post)
					{
						node.Preview = Chunk(tree, request, body) ?? node.Preview;
						return null;
					}
					using (var image = Image.FromStream(new MemoryStream(ImageOf(node) ?? throw new StubException(ErrorCode.NotFound, "No image."))))
					{
						var scale = Math.Min(1.0, Math.Min(double.Parse(q["width"]) / image.Width, double.Parse(q["height"]) / image.Height));
						using (var scaled = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
							return Jpeg(scaled);
					}
				case "rotate":
					using (var image = Image.FromStream(new MemoryStream(node.Preview ?? node.Content)))
					{
						image.RotateFlip((RotateFlipType)Enum.Parse(typeof(RotateFlipType), q["flip"]));
						if (node.Preview != null)
							node.Preview = Jpeg(image);
						else
							node.Content = Jpeg(image);
					}
					Touch(node);
					return ItemOf(service, node);
				case "deleteimage":
					node.Preview = null;
					Touch(node);
					return null;
				case "stream":
					if (!post)
						return name == "" ? node.Content : node.Streams.ContainsKey(name) ? node.Streams[name] : throw new StubException(ErrorCode.NotFound, "No stream " + name + ".");
					var stream = Chunk(tree, request, body);
					if (stream != null && name == "")
						node.Content = stream;
					else if (stream != null)
						node.Streams[name] = stream;
					Touch(node);
					return null;
				case "deletestream":
					if (name == "")
						node.Streams.Clear();
					else
						node.Streams.Remove(name);
					Touch(node);
					return null;
				case "copy":
				case "move":
					var src = Find(tree, q["src"] ?? "");
					var dst = Folder(Find(tree, q["dst"] ?? ""));
					if (op == "copy")
						src = src.Clone(tree.NewId);
					else
						Parent(tree, q["src"]).Children.Remove(src);
					dst.Children.Add(src);
					return ItemOf(service, src);
				case "op":
					if (name != "UpdateAlbumCover" || node.Folder)
						throw new StubException(ErrorCode.NotAllowed, "Not allowed.");
					var album = Parent(tree, path);
					album.Cover = node.Id;
					Touch(album);
					return ItemOf(service, album);
				case "video":
					if (!Regex.IsMatch(node.Name ?? "", @"\.(mp4|mov|avi)$", RegexOptions.IgnoreCase))
						throw new StubException(ErrorCode.NotAllowed, "Not a video.");
					return new Video { Url = String.Format("http://{0}/{1}/stream?path={2}&token={3}", request.Url.Authority, service, Uri.EscapeDataString(path), Uri.EscapeDataString(token)) };
				case "begin":
					tree.Saved = tree.Root.Clone(null);
					return null;
				case "commit":
					tree.Saved = null;
					return null;
				case "rollback":
					tree.Root = tree.Saved ?? tree.Root;
					tree.Saved = null;
					return null;
			}
			throw new StubException(ErrorCode.NotFound, "Unknown operation " + op + ".");
		}

		private static Item ItemOf(string service, Node node)
		{
			bool cloud = service == "cloud";
			return new Item
			{
				Id = node.Id,
				DisplayName = node.Name,
				Type = node.Folder ? ItemType.Folder : ItemType.File,
				Version = node.Version,
				AllowedOperations = node.Folder
					? new AllowedOperations { EnumFiles = true, EnumFolders = true, Delete = true, CreateFolder = new RenamingRule { MaxLength = 50 }, SortKeys = new[] { "name", "created", "updated" } }
					: new AllowedOperations { Delete = true, GetImage = true, UpdateStream = true, AltStreams = cloud, UpdateImage = cloud ? new ImageInfo { Width = 10000, Height = 10000, Type = ImageType.JPEG } : null }
			};
		}

		private static void Touch(Node node)
		{
			node.Version++;
			node.Updated = DateTime.Now;
		}

		private static Node Find(Tree tree, string path)
		{
			var node = tree.Root;
			foreach (var id in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				node = node.Children.FirstOrDefault(a => a.Id == id) ?? throw new StubException(ErrorCode.NotFound, "Not found: " + path);
			return node;
		}

		private static Node Parent(Tree tree, string path)
		{
			return Find(tree, path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "");
		}

		private static Node Folder(Node node)
		{
			if (!node.Folder)
				throw new StubException(ErrorCode.NotAllowed, "Not a folder.");
			return node;
		}

		private static byte[] ImageOf(Node node)
		{
			var cover = node.Children.FirstOrDefault(a => a.Id == node.Cover);
			return node.Preview ?? node.Content ?? (cover != null ? ImageOf(cover) : null);
		}

		private static byte[] Jpeg(Image image)
		{
			var result = new MemoryStream();
			image.Save(result, ImageFormat.Jpeg);
			return result.ToArray();
		}

		/// <summary>
		/// Puts the chunk at its offset; gives the whole upload at eof, else null.
		/// </summary>
		private static byte[] Chunk(Tree tree, HttpListenerRequest request, byte[] body)
		{
			var key = request.Url.AbsolutePath + "?" + request.QueryString["path"] + "&" + request.QueryString["name"];
			MemoryStream upload;
			if (!tree.Uploads.TryGetValue(key, out upload))
				tree.Uploads[key] = upload = new MemoryStream();
			upload.Position = long.Parse(request.QueryString["offset"] ?? "0");
			upload.Write(body, 0, body.Length);
			if (request.QueryString["eof"] != "True")
				return null;
			tree.Uploads.Remove(key);
			return upload.ToArray();
		}

		/// <summary>
		/// The multipart part "file" of the request's body.
		/// </summary>
		private static byte[] FilePart(HttpListenerRequest request)
		{
			var data = new MemoryStream();
			request.InputStream.CopyTo(data);
			var body = data.ToArray();
			var boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
			if (!boundary.Success)
				return body;
			var text = Encoding.GetEncoding(28591).GetString(body);
			int start = text.IndexOf("\r\n\r\n", text.IndexOf("--" + boundary.Groups[1].Value)) + 4;
			int end = text.IndexOf("\r\n--" + boundary.Groups[1].Value, start);
			var part = new byte[end - start];
			Buffer.BlockCopy(body, start, part, 0, part.Length);
			return part;
		}
	}
}
