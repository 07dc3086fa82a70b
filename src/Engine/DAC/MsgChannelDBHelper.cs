/*
 * Deletes message channels whose source or target refers to rows that are gone, with one DELETE
 * statement on a connection opened for that call. Errors are written to the log and not thrown, so
 * a caller cannot tell whether anything was deleted.
 */
using System;
using System.Data.SqlClient;

using SelsaRo.AIF.MOM.Common.Log;

namespace SelsaRo.AIF.MOM.Engine.DAC
{
	/// <summary>
	/// 集成总线的消息通道(IB_MsgChannel)
	/// </summary>
	public class MsgChannelDBHelper
	{
		private LogWriter __log;
		private string __sDbConStr;

		public MsgChannelDBHelper(LogWriter log, string sDbConStr)
		{
			__log = log;
			__sDbConStr = sDbConStr;
		}

		/// <summary>
		/// 删除已无效的通道:源或目标的应用系统、应用类型、应用标识或消息类型已不在(小于等于0的不检查);
		/// 还有通道任务的通道不删除
		/// </summary>
		public void CleanInvalidChannels()
		{
			// A channel still referenced by any IB_PubMsg row is kept, even when it is invalid.
			// App system IDs are always checked. Type, tag and message type IDs are checked only
			// when greater than 0, so a channel with 0 or -1 in those columns is never deleted on
			// their account.
			string sSQL = "DELETE FROM IB_MsgChannel WHERE ID NOT IN (SELECT MsgChannelID FROM IB_PubMsg) AND ("
				+ "OriginAppSys NOT IN (SELECT ID FROM IB_AppSys) OR TargetAppSys NOT IN (SELECT ID FROM IB_AppSys)"
				+ " OR (OriginAppType>0 AND OriginAppType NOT IN (SELECT ID FROM IB_AppType)) OR (TargetAppType>0 AND TargetAppType NOT IN (SELECT ID FROM IB_AppType))"
				+ " OR (OriginAppTag>0 AND OriginAppTag NOT IN (SELECT ID FROM IB_AppTag)) OR (TargetAppTag>0 AND TargetAppTag NOT IN (SELECT ID FROM IB_AppTag))"
				+ " OR (OriginMsgType>0 AND OriginMsgType NOT IN (SELECT ID FROM IB_MsgType)) OR (TargetMsgType>0 AND TargetMsgType NOT IN (SELECT ID FROM IB_MsgType)))";
			SqlConnection con = new SqlConnection(__sDbConStr);
			try
			{
				con.Open();
				new SqlCommand(sSQL, con).ExecuteNonQuery();
			}
			catch(Exception e)
			{
				__log.WriteDebug(e.StackTrace + e.Message);
			}
			finally
			{
				// Close also runs when Open threw; closing a SqlConnection that never opened does
				// nothing.
				con.Close();
			}
		}
	}
}
