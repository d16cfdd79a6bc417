using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZoneramaLib
{
	public static class FileHelper
	{
		public static void CreateDirectory(string path)
		{
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Opens the file, retrying while it is locked, until timeoutMs have passed.
		/// </summary>
		public static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share, int timeoutMs)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				try
				{
					return new FileStream(path, mode, access, share);
				}
				catch (IOException e) when (IsFileLocked(e) && watch.ElapsedMilliseconds < timeoutMs)
				{
					Thread.Sleep(20);
				}
			}
		}

		/// <summary>
		/// True for a sharing or lock violation.
		/// </summary>
		public static bool IsFileLocked(IOException e)
		{
			int code = e.HResult & 0xFFFF;
			return code == 32 || code == 33;
		}

		/// <summary>
		/// Reads count bytes from offset, or to the end when count is 0.
		/// </summary>
		public static MemoryStream ReadStream(Stream stream, long offset, long count)
		{
			if (offset > 0)
				stream.Seek(offset, SeekOrigin.Begin);
			var result = new MemoryStream();
			var buffer = new byte[81920];
			int read;
			while ((count == 0 || result.Length < count)
				&& (read = stream.Read(buffer, 0, count == 0 ? buffer.Length : (int)Math.Min(buffer.Length, count - result.Length))) > 0)
				result.Write(buffer, 0, read);
			result.Position = 0;
			return result;
		}

		public static string ValidFileName(string name)
		{
			if (name == null)
				return null;
			foreach (var c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			return name;
		}
	}
}
