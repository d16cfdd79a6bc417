using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace WcfServiceLibrary
{
	public static class PipeHelper
	{
		/// <summary>
		/// Serves the stream on a new named pipe with PipeStream framing: a Header when the length is
		/// known, Data, then EOF, or an Error with the message. Returns the pipe's name.
		/// </summary>
		public static string CreatePipeWriteThread(Stream stream, Logger log)
		{
			var name = Guid.NewGuid().ToString("N");
			var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1);
			new Thread(() =>
			{
				var writer = new BinaryWriter(server);
				try
				{
					server.WaitForConnection();
					var pipe = new PipeStream(server);
					if (stream.CanSeek)
						pipe.SetLength(stream.Length - stream.Position);
					stream.CopyTo(pipe);
					writer.Write((int)PipeStream.PacketType.EOF);
				}
				catch (Exception e)
				{
					log.Error(e.Message);
					try
					{
						var text = System.Text.Encoding.Unicode.GetBytes(e.Message);
						writer.Write((int)PipeStream.PacketType.Error);
						writer.Write(text.Length);
						writer.Write(text);
					}
					catch { }
				}
				finally
				{
					stream.Close();
					server.Close();
				}
			}) { IsBackground = true }.Start();
			return name;
		}
	}
}
