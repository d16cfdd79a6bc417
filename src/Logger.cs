/*
 * Appends timestamped text lines to daily log files in a Logs folder beside the entry assembly,
 * and optionally to a console. Date is fixed when the logger is created, so one instance keeps
 * writing to the same day's files.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ZoneramaLib;

namespace WcfServiceLibrary
{
    public class Logger
    {
        public string Date { get; set; }
        public string LogId { get; set; }
        protected bool WriteToConsole;
        protected bool WriteToFile;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool AllocConsole();

        public Logger()
        {
            // Day-month-year string used as the log file name prefix.
            Date = DateTime.Now.ToString("dd.MM.yyyy");
            WriteToFile = true;
        }

        private string GetPath(string name)
        {
            var p = Assembly.GetEntryAssembly();
            if (p == null)
                p = Assembly.GetExecutingAssembly();
            // Names follow Date, then .LogId and .name when set, then .log; with LogId a and name
            // ERROR the file is the date followed by .a.ERROR.log.
            var n = String.Format("{0}{1}{2}.log", Date, !String.IsNullOrEmpty(LogId) ? "." + LogId : "", !String.IsNullOrEmpty(name) ? "." + name : "");
            var f = Path.Combine(Path.GetDirectoryName(p.Location), "Logs", n);
            FileHelper.CreateDirectory(Path.GetDirectoryName(f));
            return f;
        }

        public void OpenConsole()
        {
            WriteToConsole = true;
        }

        public void Write(string name, string text)
        {
            // A named entry is first written as name: text to the unnamed log, then as plain text
            // to the named file, so Error(x) lands in both.
            if (name != null)
                Write(null, String.Format("{0}: {1}", name, text));
            // Any error while writing is swallowed, so Write does not throw.
            try
            {
                if (WriteToConsole)
                {
                    // AllocConsole is called before each console line on Windows NT platforms.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        AllocConsole();
                    Console.WriteLine(String.Format("{0} {1} {2}", DateTime.Now.ToString("mm:ss"), !String.IsNullOrEmpty(LogId) ? String.Format("[{0}]", LogId) : "", text));
                }
                if (WriteToFile)
                {
                    var t = String.Format("{0} {1} {2}", DateTime.Now.ToString(), !String.IsNullOrEmpty(LogId) ? String.Format("[{0}]", LogId) : "", text);
                    using (var fs = FileHelper.OpenFileStream(GetPath(name), FileMode.Append, FileAccess.Write, FileShare.None, 1000))
                    {
                        var w = new StreamWriter(fs);
                        w.WriteLine(t);
                        w.Close();
                        fs.Close();
                    }
                }
            }
            catch { }
        }

        public void Write(string text)
        {
            Write(null, text);
        }

        public void Error(string text)
        {
            Write("ERROR", text);
        }
    }
}
