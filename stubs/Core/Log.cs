/*
 * Stand-in for the outside installer core's log: appends timestamped lines to the installation
 * log file in the temporary folder, which Utilities.OpenInstallationLog opens.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer
{
	public static class Log
	{
		static readonly object writeLock = new object ();
		static StreamWriter writer;

		internal static string FilePath {
			get { return Path.Combine (Path.GetTempPath (), "WindowsInstaller.log"); }
		}

		internal static void Open ()
		{
			lock (writeLock) {
				if (writer == null)
					writer = new StreamWriter (FilePath, true) { AutoFlush = true };
			}
		}

		public static void Debug (string format, params object[] args)
		{
			Write ("DEBUG", format, args);
		}

		public static void Info (string format, params object[] args)
		{
			Write ("INFO", format, args);
		}

		public static void Warning (string format, params object[] args)
		{
			Write ("WARNING", format, args);
		}

		public static void Error (string format, params object[] args)
		{
			Write ("ERROR", format, args);
		}

		public static void Exception (string format, Exception ex, params object[] args)
		{
			Write ("ERROR", Format (format, args) + Environment.NewLine + ex, null);
		}

		public static void QuitWriters ()
		{
			lock (writeLock) {
				if (writer != null)
					writer.Dispose ();
				writer = null;
			}
		}

		static string Format (string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : String.Format (format, args);
		}

		static void Write (string level, string format, object[] args)
		{
			string message = Format (format, args);
			lock (writeLock) {
				if (writer != null)
					writer.WriteLine ("{0:u} [{1}] {2}", DateTime.Now, level, message);
			}
		}
	}
}
