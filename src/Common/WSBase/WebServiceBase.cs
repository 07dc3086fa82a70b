/*
 * Base for the portal's web services. Init reads an XML settings file under the application's base
 * directory for a log file and a connection string, and sets __bInit only when the file exists and
 * the connection string is non-empty. Error messages are kept per session and per method in one
 * static synchronized table, so every service instance sees the same data. Login registers a fresh
 * GUID, SetError overwrites a method's previous message, GetError reads it, and Logout drops the
 * whole session.
 */
using System;
using System.Collections;
using System.IO;
using System.Web.Services;
using System.Xml;

using SelsaRo.AIF.MOM.Common.Log;

namespace SelsaRo.AIF.MOM.Common.WSBase
{
	/// <summary>
	/// MOM的Web服务基类:配置文件,会话,错误信息和日志
	/// </summary>
	public class WebServiceBase : WebService
	{
		//会话ID -> (方法名 -> 错误信息);宿主每次请求都新建服务对象,所以是静态的
		private static Hashtable __htSessions = Hashtable.Synchronized(new Hashtable());

		protected bool __bInit = false;
		protected string __sDbConStr = null;
		protected string __sCfgFile = null;
		protected LogWriter __log = new LogWriter(null);

		/// <summary>
		/// 读取配置文件sCfgPath(相对于应用程序的根目录),取得数据库连接串和日志文件
		/// </summary>
		protected void Init(string sClassName, string sCfgPath, string sAppID, string sDbID, string sLogKey, string sDbConKey)
		{
			__sCfgFile = GetAppFile(sCfgPath);
			// With no settings file, __bInit stays false, __sDbConStr stays null and the log
			// writer keeps its null path.
			if(!File.Exists(__sCfgFile))
			{
				return;
			}
			XmlDocument xmlCfg = new XmlDocument();
			xmlCfg.Load(__sCfgFile);
			string sLogFile = GetSetting(xmlCfg, sLogKey);
			if(sLogFile != null)
			{
				__log = new LogWriter(GetAppFile(sLogFile));
			}
			__sDbConStr = GetSetting(xmlCfg, sDbConKey);
			__bInit = !string.IsNullOrEmpty(__sDbConStr);
		}

		private static string GetAppFile(string sPath)
		{
			// Backslashes become slashes and leading slashes are cut, so Path.Combine keeps the
			// base directory; for example "\cfg\a.xml" becomes "cfg/a.xml" under it.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sPath.Replace('\\', '/').TrimStart('/'));
		}

		private static string GetSetting(XmlDocument xmlCfg, string sKey)
		{
			// The first add element anywhere in the document with a matching key wins, and an
			// unmatched key yields null.
			foreach(XmlElement xmlItem in xmlCfg.GetElementsByTagName("add"))
			{
				if(xmlItem.GetAttribute("key") == sKey)
				{
					return xmlItem.GetAttribute("value");
				}
			}
			return null;
		}

		private static Hashtable GetSessionErrors(string sSessionID)
		{
			lock(__htSessions.SyncRoot)
			{
				// A null session ID shares the entry stored under the empty string, here and in
				// GetError.
				string sKey = sSessionID == null ? "" : sSessionID;
				Hashtable htErrors = (Hashtable)__htSessions[sKey];
				if(htErrors == null)
				{
					htErrors = Hashtable.Synchronized(new Hashtable());
					__htSessions[sKey] = htErrors;
				}
				return htErrors;
			}
		}

		/// <summary>
		/// 记录该会话中某方法的最后一个错误
		/// </summary>
		protected void SetError(string sSessionID, string sMethod, string sMessage)
		{
			GetSessionErrors(sSessionID)[sMethod] = sMessage;
		}

		/// <summary>
		/// 取该会话中某方法的最后一个错误,没有时返回null
		/// </summary>
		[WebMethod]
		public string GetError(string sSessionID, string sMethodName)
		{
			Hashtable htErrors = (Hashtable)__htSessions[sSessionID == null ? "" : sSessionID];
			return htErrors == null ? null : (string)htErrors[sMethodName];
		}

		/// <summary>
		/// 登录,返回新的SessionID
		/// </summary>
		[WebMethod]
		public string Login()
		{
			string sSessionID = Guid.NewGuid().ToString();
			GetSessionErrors(sSessionID);
			return sSessionID;
		}

		/// <summary>
		/// 注销,忘记该会话和它的错误信息
		/// </summary>
		[WebMethod]
		public void Logout(string sSessionID)
		{
			if(sSessionID != null)
			{
				__htSessions.Remove(sSessionID);
			}
		}
	}
}
