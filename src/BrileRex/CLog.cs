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
				StreamWriter output;
				string sLogMessage;
			
				sLogMessage = "Error (" + DateTime.Now + "): " + sMessage;
				using (output = new StreamWriter(strLog_, true))
				{
					output.WriteLine(sLogMessage);
				}
			}
		}

		public static void LOG_MSG(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				StreamWriter output;
				string sLogMessage;

				sLogMessage = "Message (" + DateTime.Now + "): " + sMessage;
				using (output = new StreamWriter(strLog_, true))
				{
					output.WriteLine(sLogMessage);
				}
			}
		}

		public static void LOG_WARN(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				StreamWriter output;
				string sLogMessage;

				sLogMessage = "Warning (" + DateTime.Now + "): " + sMessage;
				using (output = new StreamWriter(strLog_, true))
				{
					output.WriteLine(sLogMessage);
				}
			}
		}

		public static void LOG_FATAL(string sMessage)
		{
			if (!string.IsNullOrWhiteSpace(strLog_))
			{
				StreamWriter output;
				string sLogMessage;

				sLogMessage = "Fatal (" + DateTime.Now + "): " + sMessage;
				using (output = new StreamWriter(strLog_, true))
				{
					output.WriteLine(sLogMessage);
				}
			}
		}

		static string strLog_;
	}
}
