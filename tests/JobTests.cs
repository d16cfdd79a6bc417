/*
 * Runs each job of the service through a WCF client connected to the host that Servers starts.
 * xUnit builds a new instance of the class for every test, so each test opens its own session,
 * initialised with token1 by the field initialiser, and Dispose aborts that session afterwards.
 * Tests make fresh folders with Servers.Folder and read change numbers before acting, then assert
 * relative to them. The File and Names helpers wrap CreateFile and Enum so tests can chain paths
 * and compare listings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using WcfServiceLibrary.Services;
using Xunit;

namespace WcfServiceLibrary.Tests
{
	/// <summary>
	/// One test a job, through a WCF client of the host, against the stand-in servers.
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// Runs once per test because xUnit builds a new instance for each one. SignIn and
		/// MobilePhotos replace the session held here, so Dispose at the end aborts the session
		/// they replaced it with.
		/// </summary>
		private IWcfApiService client = Servers.Client();

		/// <summary>
		/// Abort drops the channel at once. Close would try a closing exchange, and on a faulted
		/// channel that throws. SignIn and MobilePhotos call this mid-test before opening another
		/// session.
		/// </summary>
		public void Dispose()
		{
			((System.ServiceModel.IClientChannel)client).Abort();
		}

		/// <summary>
		/// Appends the server-assigned id to the folder path. For example, {"cloud", folderId}
		/// gives {"cloud", folderId, fileId}, which Get, GetFileStream and the other calls take.
		/// </summary>
		private string[] File(string[] folder, string name, byte[] data)
		{
			return Helper.PathAdd(folder, client.CreateFile(folder, name, data).Result.Id);
		}

		/// <summary>
		/// Keeps the order Enum returns. DeleteRenameSortMetadata and Transactions compare that
		/// order, not just membership.
		/// </summary>
		private string[] Names(string[] folder)
		{
			return client.Enum(folder, ItemType.All).Result.Select(a => a.DisplayName).ToArray();
		}

		[Fact]
		public void SignIn()
		{
			// Builds the log path next to the entry assembly, or next to the assembly holding
			// Logger when there is no entry assembly. The file name ends in log1 because that is
			// the log name Servers.Client passes to Init.
			var log = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly).Location), "Logs", DateTime.Now.ToString("dd.MM.yyyy") + ".log1.log");
			Assert.True(System.IO.File.Exists(log));
			Dispose();
			// A null token skips Init, so this session has no account, and Get must fail until
			// Init succeeds.
			client = Servers.Client(null);
			Assert.False(client.Get(new[] { "cloud", "1" }).IsOK);
			Assert.Equal(ErrorCode.AccountCredentialsInvalid, client.Init("en-US", "unknown", "device1", "log1", false).Error.Code);
		}

		[Fact]
		public void Browse()
		{
			var services = client.Enum(null, ItemType.All).Result;
			// A top-level Enum with a null path lists the services in this fixed order. Index 1 is
			// the one whose display name is checked next.
			Assert.Equal(new[] { "znrm", "znrm_mobile_photos", "fb", "cloud" }, services.Select(a => a.Id));
			Assert.Equal("Mobile photos", services[1].DisplayName);
			Assert.Equal("Cloud", client.Get(new[] { "cloud" }).Result.DisplayName);
			Assert.Equal("cloud", client.Find(null, "Cloud", ItemType.All).Result.Single().Id);
			var folder = Servers.Folder(client, "cloud");
			var a = File(folder, "a.txt", new byte[1]);
			File(folder, "b.txt", new byte[1]);
			// The upper-case query still finds "a.txt", so Find matches names without regard to
			// case.
			Assert.Equal("a.txt", client.Find(folder, "A.TXT", ItemType.All).Result.Single().DisplayName);
			Assert.Equal("a.txt", client.Get(a).Result.DisplayName);
			Assert.Equal(new[] { "a.txt", "b.txt" }, Names(folder));
			// The repeat checks that a second listing of the same folder gives the same names in
			// the same order.
			Assert.Equal(new[] { "a.txt", "b.txt" }, Names(folder));
		}

		[Fact]
		public void Changes()
		{
			// A query from 0 with a null path carries the latest change number. The folder created
			// next is expected to be exactly first + 1.
			var first = client.GetChanges(null, 0, ItemType.All).ChangeNumber;
			var folder = Servers.Folder(client, "cloud");
			var change = client.GetChanges(new[] { "cloud" }, first + 1, ItemType.All).Result.Single();
			Assert.Equal(ChangeType.Create, change.ChangeType);
			Assert.Equal(folder, change.Path);
			// While changes are paused, the rename must neither appear from first + 2 nor raise
			// the folder's own change number. The finally block resumes changes even if an assert
			// fails.
			client.SetChanges(ChangesState.Paused);
			try
			{
				client.Rename(folder, "Renamed");
				Assert.Empty(client.GetChanges(folder, first + 2, ItemType.All).Result);
				Assert.Equal(first + 1, client.Get(folder).ChangeNumber);
			}
			finally
			{
				client.SetChanges(ChangesState.Running);
			}
			// After resuming, the rename shows up at first + 2. The change held back while paused
			// is delivered, not dropped.
			Assert.Equal(ChangeType.Rename, client.GetChanges(folder, first + 2, ItemType.All).Result.Single().ChangeType);
		}

		[Fact]
		public void CreateFolder()
		{
			var folder = Servers.Folder(client, "cloud", "New folder");
			var inner = client.CreateFolder(folder, "Inner").Result;
			Assert.Equal(ItemType.Folder, client.Get(Helper.PathAdd(folder, inner.Id)).Result.Type);
			Assert.Equal(new[] { "Inner" }, Names(folder));
			// Only this test uses the name "New folder". That is what lets Single succeed when the
			// search is restricted to folders.
			Assert.Equal(folder[1], client.Find(new[] { "cloud" }, "New folder", ItemType.Folder).Result.Single().Id);
		}

		[Fact]
		public void Upload()
		{
			var folder = Servers.Folder(client, "cloud");
			// 3 << 20 is 3,145,728 bytes, so ServePipe sends it as three 1 MB Data packets. The
			// temp file gets only the first 1000 bytes.
			var data = new byte[3 << 20];
			new Random(1).NextBytes(data);
			var local = Path.GetTempFileName();
			System.IO.File.WriteAllBytes(local, data.Take(1000).ToArray());
			var first = client.GetChanges(folder, 0, ItemType.All).ChangeNumber;
			Assert.Equal("bytes", client.CreateFile(folder, "bytes", data.Take(10).ToArray()).Result.DisplayName);
			Assert.Equal("file", client.File_CreateFile(folder, "file", local).Result.DisplayName);
			var pipe = client.Pipe_CreateFile(folder, "pipe", Servers.ServePipe(data)).Result;
			// A local path that does not exist fails, and the listing below confirms it added no
			// item.
			Assert.False(client.File_CreateFile(folder, "missing", local + ".missing").IsOK);
			Assert.Equal(new[] { "bytes", "file", "pipe" }, Names(folder));
			// Only ItemType.File changes since first + 1 are counted. There is one Create for each
			// upload: bytes, file and pipe.
			Assert.Equal(3, client.GetChanges(folder, first + 1, ItemType.File).Result.Count(a => a.ChangeType == ChangeType.Create));
			Assert.Equal(data, client.GetFileStream(Helper.PathAdd(folder, pipe.Id), "").Result);
		}

		[Fact]
		public void Download()
		{
			var data = new byte[100000];
			new Random(2).NextBytes(data);
			var file = File(Servers.Folder(client, "cloud"), "data.bin", data);
			Assert.Equal(data, client.GetFileStream(file, "").Result);
			// Pipe_GetFileStream returns a pipe name instead of bytes. ReadPipe connects to it and
			// unpacks the PipeStream packets.
			Assert.Equal(data, Servers.ReadPipe(client.Pipe_GetFileStream(file, "").Result));
		}

		[Fact]
		public void DeleteRenameSortMetadata()
		{
			var folder = Servers.Folder(client, "cloud");
			var b = File(folder, "b", new byte[1]);
			var a = File(folder, "a", new byte[1]);
			var c = File(folder, "c", new byte[1]);
			// Without sorting, Enum returns the files in creation order.
			Assert.Equal(new[] { "b", "a", "c" }, Names(folder));
			Assert.True(client.SortByKey(folder, "name", false).IsOK);
			Assert.Equal(new[] { "a", "b", "c" }, Names(folder));
			// SortCustom takes item ids, the last element of each path, in the wanted order.
			Assert.True(client.SortCustom(folder, new[] { c.Last(), a.Last(), b.Last() }).IsOK);
			Assert.Equal(new[] { "c", "a", "b" }, Names(folder));
			Assert.True(client.Rename(a, "d").IsOK);
			Assert.True(client.Delete(b).IsOK);
			// The renamed item keeps its place after the custom sort, so c comes before d.
			Assert.Equal(new[] { "c", "d" }, Names(folder));
			Assert.True(client.UpdateMetadata(c, "rating", "{\"value\":5}").IsOK);
			Assert.Equal("{\"value\":5}", client.GetMetadata(c, "rating").Result);
		}

		[Fact]
		public void Images()
		{
			var file = File(Servers.Folder(client, "cloud"), "photo.jpg", Servers.Jpeg(400, 200));
			// A 400x200 image bounded by 100x100 scales by min(100/400, 100/200) = 0.25 to 100x50.
			// A 1000x1000 bound leaves it at 400x200, so it is not enlarged.
			Assert.Equal(new System.Drawing.Size(100, 50), Servers.ImageSize(client.GetImage(file, 100, 100).Result));
			Assert.Equal(new System.Drawing.Size(400, 200), Servers.ImageSize(Servers.ReadPipe(client.Pipe_GetImage(file, 1000, 1000).Result)));
			var version = client.Get(file).Result.Version;
			// A 90° rotation must change Version and swap the sides to 200x400.
			Assert.NotEqual(version, client.UpdateImage(file, System.Drawing.RotateFlipType.Rotate90FlipNone, false).Result.Version);
			Assert.Equal(new System.Drawing.Size(200, 400), Servers.ImageSize(client.GetImage(file, 1000, 1000).Result));
			Assert.True(client.Pipe_UpdateImage(file, Servers.ServePipe(Servers.Jpeg(30, 60))).IsOK);
			Assert.Equal(new System.Drawing.Size(30, 60), Servers.ImageSize(client.GetImage(file, 1000, 1000).Result));
			Assert.True(client.DeleteImage(file).IsOK);
			// DeleteImage removes the piped 30x60 replacement and brings back the rotated 200x400
			// image, not the first upload.
			Assert.Equal(new System.Drawing.Size(200, 400), Servers.ImageSize(client.GetImage(file, 1000, 1000).Result));
		}

		[Fact]
		public void AltStreams()
		{
			var file = File(Servers.Folder(client, "cloud"), "photo.jpg", new byte[] { 1 });
			var local = Path.GetTempFileName();
			System.IO.File.WriteAllBytes(local, new byte[] { 4, 5 });
			Assert.True(client.UpdateFileStream(file, new byte[] { 2 }, "one").IsOK);
			Assert.True(client.Pipe_UpdateFileStream(file, Servers.ServePipe(new byte[] { 3 }), "two").IsOK);
			Assert.True(client.File_UpdateFileStream(file, local, "three").IsOK);
			// Each named stream holds what was written through its own route: bytes, pipe or local
			// file.
			Assert.Equal(new byte[] { 2 }, client.GetFileStream(file, "one").Result);
			Assert.Equal(new byte[] { 3 }, client.GetFileStream(file, "two").Result);
			Assert.Equal(new byte[] { 4, 5 }, client.GetFileStream(file, "three").Result);
			Assert.True(client.DeleteAltStream(file, "one").IsOK);
			Assert.False(client.GetFileStream(file, "one").IsOK);
			Assert.True(client.DeleteAllStreams(file).IsOK);
			Assert.False(client.GetFileStream(file, "two").IsOK);
			// DeleteAllStreams removes the remaining named streams, but the main stream "" keeps
			// its byte.
			Assert.Equal(new byte[] { 1 }, client.GetFileStream(file, "").Result);
		}

		[Fact]
		public void CopyMove()
		{
			var src = Servers.Folder(client, "cloud", "Source");
			var dst = Servers.Folder(client, "cloud", "Destination");
			var file = File(src, "file", new byte[] { 7 });
			Assert.Equal(CanDoIt.Yes, client.CanCopy(file, dst, false).Result);
			// Moving a folder onto itself, or into a path below itself, is refused. Copying a
			// folder into a file is refused too.
			Assert.Equal(CanDoIt.No, client.CanMove(src, src, false).Result);
			Assert.Equal(CanDoIt.No, client.CanMove(src, Helper.PathAdd(src, "x"), true).Result);
			Assert.Equal(CanDoIt.No, client.CanCopy(src, file, false).Result);
			var copy = client.Copy(file, dst).Result;
			// Copy gives the new item its own id, while Move keeps the id it had.
			Assert.NotEqual(file.Last(), copy.Id);
			Assert.Equal(new byte[] { 7 }, client.GetFileStream(Helper.PathAdd(dst, copy.Id), "").Result);
			Assert.Equal(file.Last(), client.Move(file, dst).Result.Id);
			Assert.Empty(Names(src));
			// The destination holds the copy and the moved file, and both are named "file", so
			// duplicate names are allowed.
			Assert.Equal(new[] { "file", "file" }, Names(dst));
		}

		[Fact]
		public void CustomOperation()
		{
			var album = Servers.Folder(client, "znrm", "Album");
			File(album, "first.jpg", Servers.Jpeg(10, 20));
			var photo = File(album, "second.jpg", Servers.Jpeg(30, 20));
			Assert.True(client.CallCustomOp(photo, "UpdateAlbumCover").IsOK);
			// After UpdateAlbumCover, the album's image is the second photo. Its 30x20 size fits
			// the 100x100 bound, so it comes back unscaled.
			Assert.Equal(new System.Drawing.Size(30, 20), Servers.ImageSize(client.GetImage(album, 100, 100).Result));
			Assert.Equal(ErrorCode.NotAllowed, client.CallCustomOp(photo, "Other").Error.Code);
		}

		[Fact]
		public void Transactions()
		{
			var folder = Servers.Folder(client, "cloud");
			var first = client.GetChanges(folder, 0, ItemType.All).ChangeNumber;
			Assert.True(client.BeginTrans(folder, TransType.Pessimistic).IsOK);
			client.CreateFolder(folder, "one");
			client.CreateFolder(folder, "two");
			// Inside a pessimistic transaction the two new folders record no visible change until
			// Commit, which then shows both.
			Assert.Empty(client.GetChanges(folder, first + 1, ItemType.All).Result);
			Assert.True(client.Commit(folder).IsOK);
			Assert.Equal(2, client.GetChanges(folder, first + 1, ItemType.All).Result.Length);
			Assert.True(client.BeginTrans(folder, TransType.Optimistic).IsOK);
			client.CreateFolder(folder, "three");
			// Rolling back the optimistic transaction discards "three", so only the committed
			// folders remain.
			Assert.True(client.Rollback(folder).IsOK);
			Assert.Equal(new[] { "one", "two" }, Names(folder));
		}

		[Fact]
		public void Video()
		{
			var data = new byte[] { 1, 2, 3 };
			var video = File(Servers.Folder(client, "znrm"), "clip.mp4", data);
			// GetVideo returns a URL that serves the file's raw bytes over HTTP.
			Assert.Equal(data, new WebClient().DownloadData(client.GetVideo(video).Result.Url));
		}

		[Fact]
		public void Authorization()
		{
			var response = client.Enum(new[] { "fb" }, ItemType.All);
			// An unauthorised service answers with RequireAuthorization and an OpenUrl. The test
			// fetches that URL, then calls OnAuthorize, before Enum can succeed.
			Assert.Equal(ErrorCode.RequireAuthorization, response.Error.Code);
			new WebClient().DownloadData(response.OpenUrl.Url);
			client.OnAuthorize(new[] { "fb" });
			Assert.True(client.Enum(new[] { "fb" }, ItemType.All).IsOK);
			var first = client.GetChanges(null, 0, ItemType.All).ChangeNumber;
			client.RefreshAuthorization();
			// RefreshAuthorization records an Unknown change on the service path itself, newer
			// than the number read just before.
			Assert.Contains(client.GetChanges(new[] { "fb" }, first + 1, ItemType.All).Result, a => a.ChangeType == ChangeType.Unknown && a.Path.SequenceEqual(new[] { "fb" }));
			Assert.True(client.Enum(new[] { "fb" }, ItemType.All).IsOK);
		}

		[Fact]
		public void Icons()
		{
			Assert.Equal(new System.Drawing.Size(1, 1), Servers.ImageSize(client.GetIconStream("resx:cloud").Result));
			var jpeg = Servers.Jpeg(3, 2);
			var id = client.CreateFile(new[] { "cloud" }, "icon.jpg", jpeg).Result.Id;
			// An icon given as a server URL comes back as the exact bytes of the file it points
			// at. An unknown resx name yields a null Result.
			Assert.Equal(jpeg, client.GetIconStream(Servers.Stubs + "cloud/stream?token=token1&path=" + id).Result);
			Assert.Null(client.GetIconStream("resx:unknown").Result);
		}

		[Fact]
		public void MobilePhotos()
		{
			var jpeg = Servers.Jpeg(20, 10);
			// The upload goes straight to the server's HTTP endpoint with token2, not through the
			// host. A token2 session then has to find it in the mobile photos listing.
			Helper.Upload(Servers.Stubs + "znrm_mobile_photos/file?path=&name=phone.jpg&offset=0&eof=True&token=token2", jpeg, jpeg.Length);
			Dispose();
			// Assigning the new session to the field lets Dispose abort it after the test.
			var other = client = Servers.Client("token2");
			var photo = other.Enum(new[] { "znrm_mobile_photos" }, ItemType.All).Result.Single();
			Assert.Equal("phone.jpg", photo.DisplayName);
			Assert.Equal(new System.Drawing.Size(20, 10), Servers.ImageSize(other.GetImage(new[] { "znrm_mobile_photos", photo.Id }, 100, 100).Result));
		}

		[Fact]
		public void OfflineModeAndClose()
		{
			client.SetOfflineMode(true);
			try
			{
				// In offline mode Enum fails with NetworkError. The finally block turns offline
				// mode off so the later calls run online.
				Assert.Equal(ErrorCode.NetworkError, client.Enum(new[] { "cloud" }, ItemType.Folder).Error.Code);
			}
			finally
			{
				client.SetOfflineMode(false);
			}
			Assert.True(client.Enum(new[] { "cloud" }, ItemType.Folder).IsOK);
			client.OnClose();
			// The session still serves requests after OnClose.
			Assert.True(client.CreateFolder(new[] { "cloud" }, "After close").IsOK);
		}
	}
}
