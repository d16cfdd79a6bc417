/*
 * Shared static helpers: the fixed root and service items, path arrays whose first segment names a
 * service, HTTP download and chunked upload with retries, and a lock with timeout. Paths are
 * string arrays where null or empty means the root, and the path functions build new arrays
 * instead of changing their input. The chunked uploads split a stream into pieces, send each
 * through Upload with offset and eof query values, and pass every response to a callback whose
 * first non-null result ends the upload.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using WcfServiceLibrary.Resources;

namespace WcfServiceLibrary
{
	public static class Helper
	{
        #region Item

        /// <summary>
        /// The root item only allows enumerating folders; its children are the entries of Services.
        /// </summary>
        public static Item Root = new Item() { Id = "root:", DisplayName = "Zps Cloud Connector", Type = ItemType.Folder | ItemType.Root,
            AllowedOperations = new AllowedOperations()
            { EnumFiles = false, EnumFolders = true, Delete = false, GetImage = false, SortKeys = null, UpdateStream = false } };

        /// <summary>
        /// Each Id is the first path segment the service checks below compare against; only some
        /// entries allow CreateFolder, each with its own length limit and forbidden characters.
        /// </summary>
        public static Item[] Services = new Item[] {
                new Item() { Id = "znrm", DisplayName = "Zonerama", Type = ItemType.Folder | ItemType.Service,
                    AllowedOperations = new AllowedOperations()
                    {
                        EnumFiles = false, EnumFolders = true, Delete = false, GetImage = false, SortKeys = null, UpdateStream = false,
                        CreateFolder = new RenamingRule() { MaxLength = 50, InvalidChars = new char[] { '\\', '/', '*', '?', '<', '>', '"', '\'', '|', '#', '&', '+', '%' } }
                    } },
                new Item() { Id = "znrm_mobile_photos", DisplayName = Text.MobilePhotos, Type = ItemType.Folder | ItemType.Service,
                    AllowedOperations = new AllowedOperations()
                    { EnumFiles = false, EnumFolders = true, Delete = false, GetImage = false, SortKeys = null, UpdateStream = false } },
                new Item() { Id = "fb", DisplayName = "Facebook", Type = ItemType.Folder | ItemType.Service,
                    AllowedOperations = new AllowedOperations()
                    {
                        EnumFiles = false, EnumFolders = true, Delete = false, GetImage = false, SortKeys = null, UpdateStream = false, 
                        CreateFolder = new RenamingRule() { MaxLength = 65, InvalidChars = new char[] { '\\', '/', '*', '?', '<', '>', '"', '\'', '|', '#', '&', '+', '%' }, OnlyOnce = true }
                    } },
                new Item() { Id = "cloud", DisplayName = "Cloud", Type = ItemType.Folder | ItemType.Service,
                    AllowedOperations = new AllowedOperations()
                    {
                        EnumFiles = false, EnumFolders = true, Delete = false, GetImage = false, SortKeys = null, UpdateStream = false,
                        CreateFolder = new RenamingRule() { MaxLength = 50, InvalidChars = new char[] { '\\', '/', '*', '?', '<', '>', '"', '\'', '|', '#', '&', '+', '%' } },
                        UpdateImage = new ImageInfo() { Width = 10000, Height = 10000, Type = ImageType.JPEG },
                            AltStreams = true
                    } } 
            };

        public static bool IsRoot(string[] path)
        {
            // Null and empty arrays both mean the root, so the service checks never read a first
            // segment from them.
            return path == null || path.Length == 0;
        }

        public static bool IsZonerama(string[] path)
        {
            return !IsRoot(path) && path.First() == "znrm";
        }

        public static bool IsCloud(string[] path)
        {
            return !IsRoot(path) && path.First() == "cloud";
        }

        public static bool IsMobilePhotos(string[] path)
        {
            return !IsRoot(path) && path.First() == "znrm_mobile_photos";
        }

        public static bool IsFacebook(string[] path)
        {
            return !IsRoot(path) && path.First() == "fb";
        }

        public static bool IsSameService(params string[][] paths)
        {
            // Any root path makes the answer false; otherwise all first segments must match, so
            // [cloud, a] and [cloud, b] give true. With no paths the distinct count is zero and
            // the result is false.
            if (paths.Count(a => IsRoot(a)) > 0)
                return false;
            return paths.Select(a => a.First()).Distinct().Count() == 1;
        }

        public static string[] PathForService(string[] path)
        {
            // Drops the service segment: [cloud, a, b] becomes [a, b].
            return path.Skip(1).ToArray();
        }

        public static string[] PathAdd(string[] path, string add)
        {
            List<string> l = path.ToList();
            l.Add(add);
            return l.ToArray();
        }

        public static string[] PathReplaceLast(string[] path, string replace)
        {
            // [cloud, a] with b gives [cloud, b]; an empty path is returned as the same instance.
            if (path.Length > 0)
                return path.Take(path.Length - 1).Concat(new string[] { replace }).ToArray();
            else
                return path;
        }

        public static string[] PathInsert(string[] path, string add, int index = 0)
        {
            List<string> l = path.ToList();
            l.Insert(index, add);
            return l.ToArray();
        }

        public static string[] PathBuild(params object[] parts)
        {
            List<string> l = new List<string>();
            foreach (var part in parts)
            {
                // Strings are added whole, string sequences are flattened and anything else is
                // added via ToString, so (cloud, [a, b], 5) gives [cloud, a, b, 5].
                if (part is string)
                    l.Add(part as string);
                else if (part is IEnumerable<string>)
                    l.AddRange(part as IEnumerable<string>);
                else
                    l.Add(part.ToString());
            }
            return l.ToArray();
        }

        public static bool PathContains(string[] path, string[] find)
        {
            // True when find is a prefix of path: [cloud, a, b] contains [cloud, a] and itself, an
            // empty find matches any non-null path, and a null on either side gives false.
            if (path == null || find == null)
                return false;
            if (find.Length > path.Length)
                return false;
            for (int i = 0; i < find.Length; i++)
                if (path[i] != find[i])
                    return false;
            return true;
        }

        public static string[] PathParent(string[] path)
        {
            // [cloud, a] gives [cloud] and a one-segment path gives null, so a service has no
            // parent; an empty array gives an empty array.
            if (path == null || path.Length == 1)
                return null;
            return path.Take(path.Length - 1).ToArray();
        }

        public static bool PathCompare(params string[][] paths)
        {
            var p = paths.First();
            // A null path counts as length zero, so it compares equal to an empty array; each
            // later path is compared with the first.
            int l = p != null ? p.Length : 0;
            foreach (var path in paths.Skip(1))
            {
                int l2 = path != null ? path.Length : 0;
                if (l2 != l)
                    return false;
                for (int i = 0; i < l2; i++)
                    if (path[i] != p[i])
                        return false;
            }
            return true;
        }

        public static string FormatPath(string[] path)
        {
            if (path == null)
                return "";
            return String.Join("/", path);
        }

        #endregion

        #region HTTP

        public static byte[] Download(string url, string cookie = null)
        {
            WebClient wc = new WebClient();
            if (!String.IsNullOrEmpty(cookie))
                wc.Headers.Add("Cookie", cookie);
            // Reads the whole response into memory; the cookie header is sent only when one is
            // given.
            return wc.DownloadData(url);
        }

        public static byte[] Upload(string url, byte[] data, int count, CookieContainer cookies = null)
        {
            WebClient wc = new WebClient();
            if (cookies != null)
            {
                // Only the cookies the container holds for this URL are sent.
                var cookie = cookies.GetCookieHeader(new Uri(url));
                wc.Headers.Add("Cookie", cookie);
            }
            var form = new MultipartFormDataContent();
            // count limits the part to the filled start of the buffer, so a short last chunk sends
            // only the bytes read.
            form.Add(new StreamContent(new MemoryStream(data, 0, count)), "file", "file.tmp");
            // !!!! FILE NAME IS REQUIRED !!!!
            var b = form.ReadAsByteArrayAsync().Result;
            // The multipart body is built in memory and posted as raw bytes, so its Content-Type
            // with the boundary must be copied onto the request.
            wc.Headers.Add("Content-Type", form.Headers.ContentType.ToString());
            return wc.UploadData(url, "POST", b);
        }

        public static object UploadOffset(string baseUrl, CookieContainer cookies, Stream stream, Func<byte[], object> callback)
        {
            // Chunks are sent one after another; offset is each chunk's position in the stream,
            // and eof marks the chunk that reaches the stream's end.
            byte[] buffer = new byte[1 << 20]; // 1MB
            int read = 0;
            long offset = 0;
            bool eof = false;
            do
            {
                read = stream.Read(buffer, 0, buffer.Length);
                // eof comes from Position and Length, so the stream must be able to report both.
                eof = stream.Position >= stream.Length;
                if (read == 0 && !eof)
                    throw new Exception("Stream.Read() => read == 0 && !eof");
                var url = String.Format("{0}&offset={1}&eof={2}", baseUrl, offset, eof);
                // retry
                var r = 3;
                do
                {
                    try
                    {
                        var data = Upload(url, buffer, read, cookies);
                        // try upload
                        var o = callback(data);
                        // A non-null callback result ends the whole upload and is returned; null
                        // moves on to the next chunk.
                        if (o != null)
                            return o;
                        r = 0; // quit
                    }
                    catch (ResponseException) // response exception -> do not retry
                    {
                        throw;
                    }
                    catch
                    {
                        if (--r <= 0)
                            throw;  // retry n-times
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                while (r > 0);
                // A 2.5 MB stream is sent at offsets 0, 1048576 and 2097152, the last with eof
                // true.
                offset += read;
            }
            while (!eof);
            return null;
        }

        /// <summary>
        /// Carries one chunk into its task, so each task works on its own buffer and offset.
        /// </summary>
        private class UploadOffsetThreadsTask
        {
            public long Offset;
            public bool Eof;
            public byte[] Buffer;
            public int Size;
        }

        public static object UploadOffsetParallel(string baseUrl, CookieContainer cookies, Stream stream, Func<byte[], object> callback)
        {
            byte[] buffer = new byte[1 << 19]; // 512KB
            int read = 0;
            long offset = 0;
            bool eof = false;
            object result = null;
            List<Task<object>> tasks = new List<Task<object>>();
            // file small -> use single thread
            if (stream.Length <= buffer.Length * 2)
                return UploadOffset(baseUrl, cookies, stream, callback);
            try
            {
                do
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                    eof = stream.Position >= stream.Length;
                    if (read == 0 && !eof)
                        throw new Exception("Stream.Read() => read == 0 && !eof");
                    // At most four uploads run at once; a fifth chunk waits until one of them
                    // finishes.
                    if (tasks.Count >= 4) // wait for a free thread
                        Task.WaitAny(tasks.ToArray());
                    // The chunk with eof is started only after every earlier chunk has finished,
                    // so it is always the last one sent.
                    if (eof) // wait for all threads
                        Task.WaitAll(tasks.ToArray());
                    var completed = tasks.Where(a => a.IsCompleted).ToArray();
                    // Reading Result of a faulted task throws an AggregateException, which the
                    // outer catch unwraps.
                    var success = completed.FirstOrDefault(a => a.Result != null);
                    // The first finished task with a non-null callback result ends the upload with
                    // that result.
                    if (success != null)
                        return success.Result;
                    foreach (var done in completed)
                        tasks.Remove(done);
                    var task = Task<object>.Factory.StartNew((a) =>
                    {
                        var t = a as UploadOffsetThreadsTask;
                        var url = String.Format("{0}&offset={1}&eof={2}", baseUrl, t.Offset, t.Eof);
                        var r = 3;
                        do
                        {
                            try
                            {
                                var data = Upload(url, t.Buffer, t.Size, cookies);
                                object o;
                                // try upload
                                if ((o = callback(data)) != null)
                                    return (result = o);
                                r = 0; // quit
                            }
                            catch (ResponseException e)
                            {
                                // A ResponseException whose response is OK is not retried, nor one
                                // whose error code is other than UnknownError; only responses
                                // without an error or with UnknownError get further attempts.
                                if (e.Response.IsOK)
                                    throw;
                                if (--r <= 0 || (e.Response.Error != null && e.Response.Error.Code != ErrorCode.UnknownError))
                                    throw;  // retry n-times
                                System.Threading.Thread.Sleep(1000);
                            }
                            catch
                            {
                                if (--r <= 0)
                                    throw;  // retry n-times
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        while (r > 0);
                        return null;
                    }, new UploadOffsetThreadsTask() { Offset = offset, Eof = eof, Buffer = buffer, Size = read });
                    tasks.Add(task);
                    if (eof)
                        return task.Result;
                    offset += read;
                    // A fresh buffer per chunk, since the started task still reads the previous
                    // one.
                    buffer = new byte[buffer.Length];
                }
                while (!eof);
            }
            catch (AggregateException e)
            {
                // Rethrows the first inner exception so callers see the upload error itself.
                throw e.InnerException;
            }
            return null;
        }

        public static Stream OpenStreamUrl(string url, string cookie = null)
        {
            WebClient wc = new WebClient();
            if (!String.IsNullOrEmpty(cookie))
                wc.Headers.Add("Cookie", cookie);
            try
            {
                // Returns the open response stream, which the caller must dispose.
                return wc.OpenRead(url);
            }
            catch (WebException e)
            {
                // On an HTTP error the response body is read as UTF-8 text and thrown as a
                // ResponseException with UnknownError; when there is no response or it cannot be
                // read, the original WebException is rethrown.
                string text = null;
                try
                {
                    using (e.Response)
                    {
                        byte[] data = ZoneramaLib.FileHelper.ReadStream(e.Response.GetResponseStream(), 0, 0).ToArray();
                        text = Encoding.UTF8.GetString(data);
                    }
                }
                catch
                {
                    throw e; // throw original exception if cannot read response 
                }
                throw new ResponseException(new Response()
                    {
                        Error = new Error()
                        { Code = ErrorCode.UnknownError, Message = text }
                    });
            }
        }

        #endregion

        #region Misc

        /// <summary>
        /// Copies stream to array
        /// </summary>
        public static byte[] StreamToArray(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Copies from the stream's current position to its end.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Set name to id if empty
        /// </summary>
        public static void Validate(Item a)
		{
			if (a != null && String.IsNullOrEmpty(a.DisplayName))
				a.DisplayName = a.Id;
		}

        /// <summary>
        /// Object locking with timeout
        /// </summary>
        public static void Lock(object obj, Action action)
        {
            int timeout = 3000;
            // Waits up to 3000 ms for the monitor; on timeout it writes a console line with the
            // object's type name and still runs the action without holding the lock.
            if (System.Threading.Monitor.TryEnter(obj, timeout))
            {
                try
                {
                    action();
                }
                finally
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
            else
            {
                Console.WriteLine(String.Format("!!! Lock {0} timeout !!!", obj.GetType().Name));
                action();
            }
		}

        /// <summary>
        /// Get resource as byte[]
        /// </summary>
        public static byte[] ResxGetBytes(string name)
        {
            // A missing resource gives null; a resource of another type makes the cast throw.
            return (byte[])Icon.ResourceManager.GetObject(name);
        }

		#endregion
	}
}
