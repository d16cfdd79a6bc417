/*
 * Checks the parts the jobs rely on by building them directly instead of going through WCF:
 * ChangeList numbering, trimming and filtering, Cache listings and removal, Helper path functions,
 * PipeStream packet framing, Response casts, chunked uploads and CloudService errors. PipeStream
 * tests read through SlowPipe, which returns at most 3 bytes per Read, so a single packet takes
 * several reads. The upload test and CloudService reach the HTTP server on Servers.Stubs, while
 * the other tests use fresh local objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using WcfServiceLibrary.Services;
using Xunit;

namespace WcfServiceLibrary.Tests
{
	/// <summary>
	/// The rules that the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Index sets where an item falls when Cache lists a folder.
		/// </summary>
		private static Item Item(string id, uint index = 0)
		{
			return new Item { Id = id, Index = index };
		}

		[Fact]
		public void ChangeListNumbersTrimsAndClearsTheCache()
		{
			var cache = new Cache();
			var changes = new ChangeList { Cache = cache, MaxCount = 2 };
			cache.Add("en-US", new[] { "cloud", "1" }, Item("1"));
			cache.Add("en-US", new[] { "cloud", "2" }, Item("2"));
			cache.AddListing("en-US", new[] { "cloud" });
			// This change's InsertTime is one tick older than MaxAge allows. It takes number 1 and
			// is dropped by age once the next change is added, which is why Count is then 1.
			changes.Add(new Change { Path = new[] { "cloud", "old" }, InsertTime = DateTime.Now.Ticks - changes.MaxAge - 1 });
			changes.Add(new[] { "cloud", "1" }, ItemType.File, ChangeType.Rename);
			Assert.Equal(1, changes.Count);
			changes.Add(new[] { "cloud", "2" }, ItemType.Folder, ChangeType.Create);
			changes.Add(new[] { "cloud", "2" }, ItemType.Folder, ChangeType.Delete);
			// The changes are numbered 1 (old), 2 (rename), 3 (create) and 4 (delete). With
			// MaxCount 2, only 3 and 4 are kept.
			Assert.Equal(new long[] { 3, 4 }, changes.GetChanges(new string[0], 0).Select(a => a.Number));
			Assert.Equal(4, changes.Number);
			Assert.Null(cache.Get("en-US", new[] { "cloud", "1" }));
			// Recording changes removes the cached item {"cloud","1"} and the cached listing of
			// {"cloud"}.
			Assert.Null(cache.Enum("en-US", new[] { "cloud" }));
		}

		[Fact]
		public void GetChangesRangesFiltersAndUnknownAll()
		{
			var changes = new ChangeList();
			changes.Add(new[] { "cloud", "1" }, ItemType.File, ChangeType.Create);
			changes.Add(new[] { "cloud", "2" }, ItemType.Folder, ChangeType.Create);
			changes.Add(new[] { "fb", "3" }, ItemType.File, ChangeType.Create);
			// The changes are numbered 1 to 4. The last one, UnknownAll, has no path, and the
			// checks below treat it as covering every path.
			changes.Add(null, ItemType.Folder, ChangeType.UnknownAll);
			// The from and to bounds are both inclusive: 2 to 3 gives 2 and 3.
			Assert.Equal(new long[] { 2, 3 }, changes.GetChanges(new string[0], 2, 3).Select(a => a.Number));
			Assert.Equal(new long[] { 1, 2 }, changes.GetChanges(new[] { "cloud" }, 0, 3).Select(a => a.Number));
			// The Folder filter keeps the cloud folder (2) and the pathless UnknownAll (4).
			Assert.Equal(new long[] { 2, 4 }, changes.GetChanges(new[] { "cloud" }, 0, long.MaxValue, ItemType.Folder).Select(a => a.Number));
			// Read under {"fb"}, the UnknownAll becomes one Unknown change carrying the requested
			// path.
			var unknown = changes.GetChanges(new[] { "fb" }, 4).Single();
			Assert.Equal(ChangeType.Unknown, unknown.ChangeType);
			Assert.Equal(new[] { "fb" }, unknown.Path);
			changes.Remove(new[] { "cloud" });
			// Remove drops the changes under {"cloud"}, leaving only 3 up to number 3.
			Assert.Equal(new long[] { 3 }, changes.GetChanges(new string[0], 0, 3).Select(a => a.Number));
		}

		[Fact]
		public void Paths()
		{
			Assert.Equal(new[] { "a", "x", "b" }, Helper.PathInsert(new[] { "a", "b" }, "x", 1));
			// Without an index, PathInsert puts the element first.
			Assert.Equal(new[] { "x", "a" }, Helper.PathInsert(new[] { "a" }, "x"));
			// PathBuild puts the service first, then the parts, then the number as text.
			Assert.Equal(new[] { "fb", "a", "b", "3" }, Helper.PathBuild("fb", new[] { "a", "b" }, 3));
			Assert.Equal(new[] { "a", "c" }, Helper.PathReplaceLast(new[] { "a", "b" }, "c"));
			Assert.Null(Helper.PathParent(new[] { "a" }));
			Assert.Equal(new[] { "a" }, Helper.PathParent(new[] { "a", "b" }));
			// PathContains is true when the second path is a prefix of the first. A null second
			// path gives false.
			Assert.True(Helper.PathContains(new[] { "a", "b" }, new[] { "a" }));
			Assert.False(Helper.PathContains(new[] { "a" }, new[] { "a", "b" }));
			Assert.False(Helper.PathContains(new[] { "a" }, null));
			// PathCompare treats null and an empty path as equal.
			Assert.True(Helper.PathCompare(null, new string[0]));
			Assert.False(Helper.PathCompare(new[] { "a" }, new[] { "b" }));
			// IsSameService compares only first elements, and a null path never matches.
			Assert.True(Helper.IsSameService(new[] { "cloud", "1" }, new[] { "cloud" }));
			Assert.False(Helper.IsSameService(new[] { "cloud" }, new[] { "fb" }));
			Assert.False(Helper.IsSameService(new[] { "cloud" }, null));
			Assert.Equal(new[] { "1" }, Helper.PathForService(new[] { "cloud", "1" }));
		}

		/// <summary>
		/// A pipe that gives at most 3 bytes a read.
		/// </summary>
		private class SlowPipe : MemoryStream
		{
			/// <summary>
			/// Capping each read at 3 bytes forces PipeStream to collect packet headers and data
			/// across several reads.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				return base.Read(buffer, offset, Math.Min(3, count));
			}
		}

		/// <summary>
		/// Writes through one PipeStream and a BinaryWriter on the same memory, then rewinds. A
		/// fresh PipeStream is returned, so the reader starts without the writer's state.
		/// </summary>
		private static PipeStream Pipe(Action<PipeStream, BinaryWriter> write)
		{
			var pipe = new SlowPipe();
			write(new PipeStream(pipe), new BinaryWriter(pipe));
			pipe.Position = 0;
			return new PipeStream(pipe);
		}

		[Fact]
		public void PipeStreamFraming()
		{
			var data = Enumerable.Range(0, 20).Select(a => (byte)a).ToArray();
			var stream = Pipe((pipe, writer) =>
			{
				// SetLength writes the header, so Length is known before any data is read. The
				// data then goes out as packets of 15 and 5 bytes.
				pipe.SetLength(data.Length);
				pipe.Write(data, 0, 15);
				pipe.Write(data, 15, 5);
				writer.Write((int)PipeStream.PacketType.EOF);
			});
			Assert.Equal(data.Length, stream.Length);
			var buffer = new byte[8];
			// The full 8 bytes arrive despite 3-byte reads, all from the 15-byte packet.
			// StreamToArray then reads the remaining 12 bytes across the packet boundary.
			Assert.Equal(8, stream.Read(buffer, 0, 8));
			Assert.Equal(data.Take(8), buffer);
			Assert.Equal(data.Skip(8), Helper.StreamToArray(stream));
			Assert.True(stream.EOF);
			// After EOF, Read returns 0 and Position stays at the total, 20.
			Assert.Equal(0, stream.Read(buffer, 0, 8));
			Assert.Equal(20, stream.Position);
		}

		[Fact]
		public void PipeStreamErrorAndAbort()
		{
			var error = Pipe((pipe, writer) =>
			{
				// An Error packet holds its type, the byte length of the UTF-16 text, then the
				// text. Reading it raises ResponseException with StreamError and the decoded
				// message.
				var text = Encoding.Unicode.GetBytes("disk full");
				writer.Write((int)PipeStream.PacketType.Error);
				writer.Write(text.Length);
				writer.Write(text);
			});
			var e = Assert.Throws<ResponseException>(() => error.Read(new byte[4], 0, 4));
			Assert.Equal(ErrorCode.StreamError, e.Response.Error.Code);
			Assert.Equal("disk full", e.Response.Error.Message);
			var abort = Pipe((pipe, writer) => writer.Write((int)PipeStream.PacketType.Abort));
			Assert.Throws<AbortException>(() => abort.Read(new byte[4], 0, 4));
			// A second read throws AbortException again rather than some other error.
			Assert.Throws<AbortException>(() => abort.Read(new byte[4], 0, 4));
			var truncated = Pipe((pipe, writer) =>
			{
				writer.Write((int)PipeStream.PacketType.Data);
				writer.Write(10);
				writer.Write(new byte[3]);
			});
			// The Data header announces 10 bytes but only 3 follow, so the read ends with
			// EndOfStreamException.
			Assert.Throws<EndOfStreamException>(() => truncated.Read(new byte[10], 0, 10));
		}

		[Fact]
		public void PipeHelperServesTheStream()
		{
			var data = new byte[300000];
			new Random(3).NextBytes(data);
			// PipeHelper serves the stream on a new pipe and returns its name. ReadPipe must read
			// back all 300,000 bytes.
			Assert.Equal(data, Servers.ReadPipe(PipeHelper.CreatePipeWriteThread(new MemoryStream(data), new Logger())));
		}

		[Fact]
		public void ResponseConversions()
		{
			var item = Item("1");
			Response response = new Response<Item> { Result = item, ChangeNumber = 5, OpenUrl = new OpenUrl { Url = "u" } };
			// Result on the base type returns the typed result, and the cast below keeps Result
			// and OpenUrl.
			Assert.Same(item, response.Result);
			Assert.Equal(5, response.ChangeNumber);
			var typed = (Response<Item>)response;
			Assert.Same(item, typed.Result);
			Assert.Equal("u", typed.OpenUrl.Url);
			var error = (Response<Item>)Response.NotFound;
			Assert.False(error.IsOK);
			Assert.Equal(ErrorCode.NotFound, error.Error.Code);
			// Casting a response whose Result is not an Item gives a null Result instead of
			// throwing. Casting null gives null.
			Assert.Null(((Response<Item>)new Response { Result = "text" }).Result);
			Assert.Null((Response<Item>)(Response)null);
			// Response.OK hands out a new instance on each access.
			Assert.NotSame(Response.OK, Response.OK);
		}

		[Fact]
		public void CacheListsOnlyRecordedListings()
		{
			var cache = new Cache();
			cache.Add("en-US", new[] { "cloud", "f", "2" }, Item("2", 1));
			// A cached child alone does not make a listing. Enum stays null until AddListing
			// records one.
			Assert.Null(cache.Enum("en-US", new[] { "cloud", "f" }));
			cache.Add("en-US", new[] { "cloud", "f", "1" }, Item("1", 0));
			cache.Add("en-US", new[] { "cloud", "f", "1", "x" }, Item("x"));
			cache.AddListing("en-US", new[] { "cloud", "f" });
			// Children come back ordered by Index: "1" (0) before "2" (1). The grandchild "x" is
			// left out.
			Assert.Equal(new[] { "1", "2" }, cache.Enum("en-US", new[] { "cloud", "f" }).Select(a => a.Id));
			Assert.Null(cache.Enum("cs-CZ", new[] { "cloud", "f" }));
			cache.Remove(new[] { "cloud", "f", "1" });
			// Removing a path also removes the items below it, but not its siblings. Remove(null)
			// then clears everything.
			Assert.Null(cache.Get("en-US", new[] { "cloud", "f", "1", "x" }));
			Assert.NotNull(cache.Get("en-US", new[] { "cloud", "f", "2" }));
			cache.Remove(null);
			Assert.Null(cache.Get("en-US", new[] { "cloud", "f", "2" }));
		}

		[Fact]
		public void UploadOffsetPutsChunksAtTheirOffsets()
		{
			// (5 << 19) + 7 is 2,621,447 bytes. For this size UploadOffset calls the reply parser
			// three times, and the file read back must match byte for byte.
			var data = new byte[(5 << 19) + 7];
			new Random(4).NextBytes(data);
			var url = Servers.Stubs + "cloud/file?path=&name=chunks&token=token2";
			int calls = 0;
			var item = (Item)Helper.UploadOffset(url, null, new MemoryStream(data), reply =>
			{
				calls++;
				return Newtonsoft.Json.JsonConvert.DeserializeObject<Response<Item>>(Encoding.UTF8.GetString(reply)).Result;
			});
			Assert.Equal(3, calls);
			Assert.Equal(data, new WebClient().DownloadData(Servers.Stubs + "cloud/stream?name=&token=token2&path=" + item.Id));
			calls = 0;
			Assert.Throws<ResponseException>(() => Helper.UploadOffsetParallel(url, null, new MemoryStream(data), reply =>
			{
				calls++;
				throw new ResponseException(Response.NotAllowed);
			}));
			// The parser throws on every reply and the ResponseException reaches the caller. The
			// number of parser calls can vary, but stays between 1 and 4.
			Assert.InRange(calls, 1, 4);
		}

		[Fact]
		public void ServiceErrors()
		{
			var cloud = new CloudService("token1", "en-US", new Logger(), "device1", true);
			var e = Assert.ThrowsAny<WebException>(() => cloud.Get(new[] { "1" }));
			// OnError turns a WebException into a NetworkError response and returns null for any
			// other exception.
			Assert.Equal(ErrorCode.NetworkError, cloud.OnError(e, new[] { "1" }).Error.Code);
			Assert.Null(cloud.OnError(new Exception(), new[] { "1" }));
			var service = new CloudService("token2", "en-US", new Logger(), "device1", false);
			// With token2, id "404" gives NotFound, and copying to the empty root path is refused.
			Assert.Equal(ErrorCode.NotFound, service.Get(new[] { "404" }).Error.Code);
			Assert.Equal(CanDoIt.No, service.CanCopy(new[] { "1" }, new string[0], true).Result);
			Assert.True(service.BeginTrans(TransType.Optimistic).IsOK);
			// BeginTrans records the transaction type, and Commit clears it back to null.
			Assert.Equal(TransType.Optimistic, service.Transaction);
			Assert.True(service.Commit().IsOK);
			Assert.Null(service.Transaction);
		}
	}
}
