/*
 * Appends timestamped lines, each tagged Error, Message, Warning or Fatal, to one log file whose
 * path LOG_INIT sets. Until that path is non-blank, every logging call does nothing.
 */
using System;
using System.IO;

namespace BrileRex
{
	internal static class CLog
	{
		public static void LOG_INIT(string sFilename)
		{
			strLog_ = sFilename;
		}

		public static void LOG_ERR(string sMessage)
		{
			if (! string.IsNullOrWhiteSpace(strLog_))
			{
				// The true argument appends instead of overwriting. The writer is disposed after
				// each line, so no file handle stays open between calls.
				using (StreamWriter output = new StreamWriter(strLog_, true))
				{
					output.WriteLine("Error (" + DateTime.Now + "): " + sMessage);
				}
			}
		}

		public static void LOG_MSG(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				using (StreamWriter output = new StreamWriter(strLog_, true))
				{
					output.WriteLine("Message (" + DateTime.Now + "): " + sMessage);
				}
			}
		}

		public static void LOG_WARN(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				using (StreamWriter output = new StreamWriter(strLog_, true))
				{
					output.WriteLine("Warning (" + DateTime.Now + "): " + sMessage);
				}
			}
		}

		public static void LOG_FATAL(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				using (StreamWriter output = new StreamWriter(strLog_, true))
				{
					output.WriteLine("Fatal (" + DateTime.Now + "): " + sMessage);
				}
			}
		}

		/// <summary>
		/// This is the single path shared by all four writers. It stays null until LOG_INIT runs.
		/// </summary>
		static string strLog_;
	}
}
