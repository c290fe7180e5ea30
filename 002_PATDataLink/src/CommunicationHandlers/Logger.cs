/*
 * Appends timestamped lines to one log file per day in a PATDataLinkLogs folder beside the
 * assembly, and deletes old files. Lines are written only while IsLoggerEnabled is true. Writing
 * and cleanup hold the same lock, so calls from several threads do not interleave. For example,
 * with days set to 7, CleanupLog deletes every PATDataLink_*.log last written more than seven days
 * before now.
 */
using System;
using System.IO;

namespace PATDataLink.CommunicationHandlers
{
	internal static class Logger
	{
		#region Private Members

		private static readonly object _lock = new object();
		private static readonly string _folder = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "PATDataLinkLogs");

		#endregion

		#region Public Properties

		public static bool IsLoggerEnabled { get; set; }

		#endregion

		#region Public Methods

		public static void LogInfo(string information)
		{
			if (!IsLoggerEnabled)
			{
				return;
			}
			lock (_lock)
			{
				DateTime now = DateTime.Now;
				Directory.CreateDirectory(_folder);
				File.AppendAllText(Path.Combine(_folder, "PATDataLink_" + now.ToString("yyyy-MM-dd") + ".log"), now.ToString("HH:mm:ss.fff") + " " + information + Environment.NewLine);
			}
		}

		public static void CleanupLog(int days)
		{
			if (!Directory.Exists(_folder))
			{
				return;
			}
			lock (_lock)
			{
				foreach (string file in Directory.GetFiles(_folder, "PATDataLink_*.log"))
				{
					if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
					{
						File.Delete(file);
					}
				}
			}
		}

		#endregion
	}
}
