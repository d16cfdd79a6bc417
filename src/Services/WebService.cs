/*
 * Implements IService over HTTP and is the base of CloudService, FacebookService,
 * MobilePhotosService and ZoneramaService. Each call becomes a URL of baseUrl, the operation name
 * and query, with arguments added as escaped name/value pairs. The JSON reply is parsed into
 * Response<T>. Reads go through Call or OpenStream with a raw token cookie, and writes go through
 * Post or Upload with a cookie container. Find, CanMove and CanCopy are built on Enum and Get and
 * send no request of their own. Transaction is tracked locally.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace WcfServiceLibrary.Services
{
	/// <summary>
	/// A remote service over HTTP at the app setting named by its id. Replies come as JSON in the shape
	/// of Response&lt;T&gt;; the token goes as a cookie and the culture in the query.
	/// </summary>
	public abstract class WebService : IService
	{
		/// <summary>
		/// Always ends in exactly one slash, because TrimEnd strips all trailing slashes before one
		/// is added, so Url can append the operation name directly.
		/// </summary>
		protected string baseUrl;
		/// <summary>
		/// Starts as "?culture=..." so Url can add "&amp;name=value" pairs. Subclasses may append
		/// more, as CloudService does with device.
		/// </summary>
		protected string query;
		/// <summary>
		/// The same token is held twice: as a raw Cookie header value used by Call and OpenStream,
		/// and in the CookieContainer below, bound to baseUrl, for Post and Upload.
		/// </summary>
		private string cookie;
		private CookieContainer cookies = new CookieContainer();
		/// <summary>
		/// Set by OnClose and read only by IsValid.
		/// </summary>
		private bool closed;

		public TransType? Transaction { get; private set; }

		protected WebService(string id, string accessToken, string culture, bool develop)
		{
			var settings = ConfigurationManager.AppSettings;
			// For example, id "znrm" with develop set reads "znrm.develop" if it is defined and
			// "znrm" otherwise. If neither setting exists, TrimEnd runs on null and the
			// constructor throws.
			baseUrl = (develop && settings[id + ".develop"] != null ? settings[id + ".develop"] : settings[id]).TrimEnd('/') + "/";
			query = "?culture=" + Uri.EscapeDataString(culture);
			cookie = "token=" + accessToken;
			cookies.Add(new Uri(baseUrl), new Cookie("token", accessToken, "/"));
		}

		public bool IsValid()
		{
			return !closed;
		}

		public void OnClose()
		{
			closed = true;
		}

		protected string Url(string op, params string[] args)
		{
			var url = new StringBuilder(baseUrl + op + query);
			// args alternate name and value. Names go in as they are, and values are escaped, with
			// null sent as empty. For example, Url("get", "path", "a/b") gives baseUrl +
			// "get?culture=en&path=a%2Fb". An odd count throws IndexOutOfRangeException.
			for (int i = 0; i < args.Length; i += 2)
				url.AppendFormat("&{0}={1}", args[i], Uri.EscapeDataString(args[i + 1] ?? ""));
			return url.ToString();
		}

		private static Response<T> Parse<T>(byte[] data)
		{
			return JsonConvert.DeserializeObject<Response<T>>(Encoding.UTF8.GetString(data));
		}

		protected Response<T> Call<T>(string op, params string[] args)
		{
			return Parse<T>(Helper.Download(Url(op, args), cookie));
		}

		protected Response<T> Post<T>(string op, byte[] body, params string[] args)
		{
			// A null body is sent as zero bytes with length 0.
			body = body ?? new byte[0];
			return Parse<T>(Helper.Upload(Url(op, args), body, body.Length, cookies));
		}

		protected Response<T> Upload<T>(Stream stream, string op, params string[] args)
		{
			// Each reply handed to the callback is parsed. An Error stops the upload by throwing
			// ResponseException, a reply with a Result is returned, and one without a Result gives
			// null.
			var result = Helper.UploadOffsetParallel(Url(op, args), cookies, stream, data =>
			{
				var r = Parse<T>(data);
				if (r.Error != null)
					throw new ResponseException(r);
				return r.Result != null ? r : null;
			});
			// A null outcome, e.g. when no reply carried a Result, becomes an OK Response<T> with
			// a default Result.
			return (Response<T>)result ?? new Response<T>();
		}

		protected Response<Stream> OpenStream(string op, params string[] args)
		{
			// The whole remote stream is read into a MemoryStream (count 0 reads to the end)
			// positioned at 0, and the remote stream is closed before the method returns.
			using (var stream = Helper.OpenStreamUrl(Url(op, args), cookie))
				return new Response<Stream> { Result = ZoneramaLib.FileHelper.ReadStream(stream, 0, 0) };
		}

		public virtual Response OnError(Exception error, string[] path)
		{
			// Only a WebException with no HTTP response, such as a failed connection, becomes
			// NetworkError. HTTP error replies and other exceptions give null.
			var e = error as WebException;
			if (e != null && e.Response == null)
				return new Response { Error = new Error { Code = ErrorCode.NetworkError, Message = e.Message } };
			return null;
		}

		public Response<Item> Get(string[] path)
		{
			return Call<Item>("get", "path", Helper.FormatPath(path));
		}

		public Response<Item[]> Enum(string[] path, ItemType filter)
		{
			return Call<Item[]>("enum", "path", Helper.FormatPath(path), "filter", ((int)filter).ToString());
		}

		public Response<Item[]> Find(string[] path, string name, ItemType filter)
		{
			// Lists path with filter and keeps the items whose DisplayName equals name ignoring
			// case, so none, one or several may come back. A failed listing is returned unchanged.
			var response = Enum(path, filter);
			if (response.IsOK)
				response.Result = response.Result.Where(a => String.Compare(a.DisplayName, name, true) == 0).ToArray();
			return response;
		}

		public virtual Response<Item> CallCustomOp(string[] path, string name, ChangeList changes)
		{
			// Converting NotAllowed keeps its Error and leaves Result null.
			return (Response<Item>)Response.NotAllowed;
		}

		public Response<Item> CreateFolder(string[] path, string name)
		{
			return Post<Item>("folder", null, "path", Helper.FormatPath(path), "name", name);
		}

		public Response<Item> CreateFile(string[] path, string name, Stream stream)
		{
			return Upload<Item>(stream, "file", "path", Helper.FormatPath(path), "name", name);
		}

		public Response Delete(string[] path)
		{
			// Post<object> replies become a Response through the implicit conversion, which keeps
			// Error, ChangeNumber and OpenUrl.
			return Post<object>("delete", null, "path", Helper.FormatPath(path));
		}

		public Response SortByKey(string[] path, string key, bool descOrNewToBegin)
		{
			return Post<object>("sort", null, "path", Helper.FormatPath(path), "key", key, "desc", descOrNewToBegin.ToString());
		}

		public Response SortCustom(string[] path, string[] id)
		{
			return Post<object>("sortcustom", null, "path", Helper.FormatPath(path), "id", Helper.FormatPath(id));
		}

		public Response Rename(string[] path, string name)
		{
			return Post<object>("rename", null, "path", Helper.FormatPath(path), "name", name);
		}

		public Response UpdateMetadata(string[] path, string name, string jsonValue)
		{
			return Post<object>("metadata", Encoding.UTF8.GetBytes(jsonValue ?? ""), "path", Helper.FormatPath(path), "name", name);
		}

		public Response<string> GetMetadata(string[] path, string name)
		{
			return Call<string>("metadata", "path", Helper.FormatPath(path), "name", name);
		}

		public Response<Item> UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb)
		{
			return Post<Item>("rotate", null, "path", Helper.FormatPath(path), "flip", rotateFlip.ToString(), "adobergb", isAdobeRgb.ToString());
		}

		public Response UpdateImage(string[] path, Stream stream)
		{
			return Upload<object>(stream, "image", "path", Helper.FormatPath(path));
		}

		public Response DeleteImage(string[] path)
		{
			return Post<object>("deleteimage", null, "path", Helper.FormatPath(path));
		}

		public Response UpdateFileStream(string[] path, Stream stream, string streamName)
		{
			return Upload<object>(stream, "stream", "path", Helper.FormatPath(path), "name", streamName);
		}

		public Response<Stream> GetFileStream(string[] path, string name)
		{
			return OpenStream("stream", "path", Helper.FormatPath(path), "name", name);
		}

		public Response DeleteAltStream(string[] path, string name)
		{
			return Post<object>("deletestream", null, "path", Helper.FormatPath(path), "name", name);
		}

		public Response DeleteAllStreams(string[] path)
		{
			// Differs from DeleteAltStream only in sending an empty name.
			return Post<object>("deletestream", null, "path", Helper.FormatPath(path), "name", "");
		}

		public Response<Stream> GetImage(string[] path, int maxWidth, int maxHeight)
		{
			return OpenStream("image", "path", Helper.FormatPath(path), "width", maxWidth.ToString(), "height", maxHeight.ToString());
		}

		/// <summary>
		/// No when dst is the root or lies inside src; else, unless localOnly, dst must be a folder.
		/// </summary>
		private Response<CanDoIt> CanPut(string[] src, string[] dst, bool localOnly)
		{
			if (dst.Length == 0 || Helper.PathContains(dst, src))
				return new Response<CanDoIt> { Result = CanDoIt.No };
			// No request is made here, so a dst that is missing or is not a folder still gets Yes.
			if (localOnly)
				return new Response<CanDoIt> { Result = CanDoIt.Yes };
			// A failed Get returns its Error with the default result No. A found dst is Yes only
			// if its Type includes Folder, e.g. Folder|Root is 6 and 6 & 2 > 0 gives Yes, while
			// File is 1 and gives No.
			var response = Get(dst);
			if (!response.IsOK)
				return (Response<CanDoIt>)(Response)response;
			return new Response<CanDoIt> { Result = (response.Result.Type & ItemType.Folder) > 0 ? CanDoIt.Yes : CanDoIt.No };
		}

		public Response<CanDoIt> CanMove(string[] src, string[] dst, bool localOnly)
		{
			return CanPut(src, dst, localOnly);
		}

		public Response<CanDoIt> CanCopy(string[] src, string[] dst, bool localOnly)
		{
			return CanPut(src, dst, localOnly);
		}

		public Response<Item> Copy(string[] src, string[] dst)
		{
			return Post<Item>("copy", null, "src", Helper.FormatPath(src), "dst", Helper.FormatPath(dst));
		}

		public Response<Item> Move(string[] src, string[] dst)
		{
			return Post<Item>("move", null, "src", Helper.FormatPath(src), "dst", Helper.FormatPath(dst));
		}

		public Response BeginTrans(TransType type)
		{
			// Transaction changes only when the server accepts begin, so a failed begin leaves any
			// earlier value in place.
			Response response = Post<object>("begin", null, "type", type.ToString());
			if (response.IsOK)
				Transaction = type;
			return response;
		}

		public Response Commit()
		{
			// Cleared before the request is sent, so Transaction is null even if commit fails.
			// Rollback does the same.
			Transaction = null;
			return Post<object>("commit", null);
		}

		public Response Rollback()
		{
			Transaction = null;
			return Post<object>("rollback", null);
		}

		public Response<Video> GetVideo(string[] path)
		{
			return Call<Video>("video", "path", Helper.FormatPath(path));
		}
	}
}
