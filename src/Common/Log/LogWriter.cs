/*
 * Appends one timestamped line per debug message to a log file, creating its folder first. A null
 * path turns logging off, and a lock shared by every instance keeps appends from different
 * instances from interleaving.
 */
using System;
using System.IO;

namespace SelsaRo.AIF.MOM.Common.Log
{
	/// <summary>
	/// 调试日志,每条写一行带时间的记录;没有日志文件时不写
	/// </summary>
	public class LogWriter
	{
		private static object __oLock = new object();
		private string __sLogFile;

		public LogWriter(string sLogFile)
		{
			__sLogFile = sLogFile;
		}

		public void WriteDebug(string sMessage)
		{
			if(__sLogFile == null)
			{
				return;
			}
			lock(__oLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(__sLogFile));
				File.AppendAllText(__sLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sMessage + Environment.NewLine);
			}
		}
	}
}
