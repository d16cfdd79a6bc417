using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace WcfServiceLibrary.Tests
{
	/// <summary>
	/// Starts the stand-in servers and CloudConnector's host on localhost, once for all tests.
	/// </summary>
	public static class Servers
	{
		public const string Address = "net.tcp://localhost:8732/CloudConnector";
		public const string Stubs = "http://localhost:8781/";

		static Servers()
		{
			new RemoteServices.Server(8781, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
			CloudConnector.Program.Open(Address);
		}

		/// <summary>
		/// A client on a new session, after Init with the token unless it is null.
		/// </summary>
		public static IWcfApiService Client(string token = "token1")
		{
			var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
			var client = new ChannelFactory<IWcfApiService>(binding, Address).CreateChannel();
			// Mono's NetTcp listener now and then loses a new connection, whose opening then hangs or is reset:
			// such a channel is aborted and a new one opened.
			for (int attempt = 1; !Opened((IClientChannel)client, attempt); attempt++)
				client = new ChannelFactory<IWcfApiService>(binding, Address).CreateChannel();
			if (token != null)
				Assert.True(client.Init("en-US", token, "device1", "log1", false).IsOK);
			return client;
		}

		private static bool Opened(IClientChannel channel, int attempt)
		{
			var open = System.Threading.Tasks.Task.Run(() => channel.Open());
			try
			{
				if (open.Wait(5000))
					return true;
			}
			catch (AggregateException) when (attempt < 3)
			{
			}
			Assert.True(attempt < 3);
			channel.Abort();
			return false;
		}

		/// <summary>
		/// Path of a new folder under the service.
		/// </summary>
		public static string[] Folder(IWcfApiService client, string service, string name = "Folder")
		{
			return new[] { service, client.CreateFolder(new[] { service }, name).Result.Id };
		}

		public static byte[] Jpeg(int width, int height)
		{
			using (var bitmap = new Bitmap(width, height))
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}

		public static Size ImageSize(byte[] data)
		{
			using (var image = Image.FromStream(new MemoryStream(data)))
				return image.Size;
		}

		/// <summary>
		/// Serves the data on a new pipe as the client program does: a Header, Data packets of 1 MB, EOF.
		/// </summary>
		public static string ServePipe(byte[] data)
		{
			var name = Guid.NewGuid().ToString("N");
			var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1);
			new Thread(() =>
			{
				server.WaitForConnection();
				var pipe = new PipeStream(server);
				pipe.SetLength(data.Length);
				for (int offset = 0; offset < data.Length; offset += 1 << 20)
					pipe.Write(data, offset, Math.Min(1 << 20, data.Length - offset));
				new BinaryWriter(server).Write((int)PipeStream.PacketType.EOF);
			}) { IsBackground = true }.Start();
			return name;
		}

		public static byte[] ReadPipe(string name)
		{
			using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
			{
				client.Connect();
				return Helper.StreamToArray(new PipeStream(client));
			}
		}
	}
}
