/*
 * Looks up bus IDs by their codes and manages published messages in IB_PubMsg, opening a new
 * SqlConnection for each statement. The code-to-ID lookups are meant to be chained: entity tag to
 * app system ID, app system ID plus app type to app type ID, and app type ID plus a message type
 * or app tag to its ID. A code that is not found gives -1 at each step, so every later step also
 * finds nothing. The public message methods catch every exception, log it, and report failure
 * through a return value or the out description.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using SelsaRo.AIF.MOM.Common.Log;
using SelsaRo.AIF.MOM.Common.MessageObjectModel;

namespace SelsaRo.AIF.MOM.Engine.DAC
{
	/// <summary>
	/// 集成总线的代码与ID的转换,及发布到总线上的消息(IB_PubMsg,消息通道的通道任务)
	/// </summary>
	public class MsgDBHelper
	{
		//IB_PubMsg.State:0发布中,1已终止发布
		private const int TERMINATED = 1;

		private LogWriter __log;
		private string __sDbConStr;

		public MsgDBHelper(LogWriter log, string sDbConStr)
		{
			__log = log;
			__sDbConStr = sDbConStr;
		}

		private DataTable GetData(string sSQL, string sValue)
		{
			using(SqlConnection con = new SqlConnection(__sDbConStr))
			{
				SqlCommand cmd = new SqlCommand(sSQL, con);
				if(sValue != null)
				{
					cmd.Parameters.AddWithValue("@Value", sValue);
				}
				DataTable dt = new DataTable();
				new SqlDataAdapter(cmd).Fill(dt);
				return dt;
			}
		}

		private int ExecuteNonQuery(string sSQL, string sValue)
		{
			using(SqlConnection con = new SqlConnection(__sDbConStr))
			{
				SqlCommand cmd = new SqlCommand(sSQL, con);
				if(sValue != null)
				{
					cmd.Parameters.AddWithValue("@Value", sValue);
				}
				con.Open();
				return cmd.ExecuteNonQuery();
			}
		}

		private int GetID(string sSQL, string sCode)
		{
			DataTable dt = GetData(sSQL, sCode == null ? "" : sCode);
			if(dt.Rows.Count > 0)
			{
				return (int)dt.Rows[0][0];
			}
			return -1;
		}

		public int ConvertEntityTagToAppSysID(string sEntityTag)
		{
			return GetID("SELECT IB_AppSys.ID FROM IB_AppSys,IB_Entities WHERE IB_Entities.ID=IB_AppSys.EntityID AND IB_Entities.EntityTag=@Value", sEntityTag);
		}

		public int ConvertAppTypeToAppTypeID(int iAppSysID, string sAppType)
		{
			// The parent ID goes into the SQL as literal text. A parent of -1 from a failed lookup
			// matches no row, so this returns -1 again.
			return GetID("SELECT ID FROM IB_AppType WHERE AppType=@Value AND AppSysID=" + iAppSysID.ToString(), sAppType);
		}

		public int ConvertMsgTypeToMsgTypeID(int iAppTypeID, string sMsgType)
		{
			return GetID("SELECT ID FROM IB_MsgType WHERE MsgType=@Value AND AppTypeID=" + iAppTypeID.ToString(), sMsgType);
		}

		public int ConvertAppTagToAppTagID(int iAppTypeID, string sAppTag)
		{
			return GetID("SELECT ID FROM IB_AppTag WHERE AppTag=@Value AND AppTypeID=" + iAppTypeID.ToString(), sAppTag);
		}

		/// <summary>
		/// 取发布的消息;bIncludeTerminated为false时已终止发布的消息不返回
		/// </summary>
		public MOMMessage GetPubMsg(string sMsgID, bool bIncludeTerminated, out string sDescription)
		{
			sDescription = "";
			try
			{
				DataTable dt = GetData("SELECT MsgXml,State FROM IB_PubMsg WHERE ID=@Value", sMsgID);
				if(dt.Rows.Count == 0)
				{
					sDescription = "没有该消息[" + sMsgID + "]";
					return null;
				}
				// The cast requires State to be a non-null int column. With bIncludeTerminated
				// true, a terminated message (State 1) is still returned.
				if(!bIncludeTerminated && (int)dt.Rows[0]["State"] == TERMINATED)
				{
					sDescription = "该消息已终止发布[" + sMsgID + "]";
					return null;
				}
				// The MOMMessage constructor parses MsgXml, so a stored value that is not valid
				// XML ends up in the catch block with its parser message as the description.
				return new MOMMessage((string)dt.Rows[0]["MsgXml"]);
			}
			catch(Exception e)
			{
				sDescription = e.Message;
				__log.WriteDebug(e.StackTrace + e.Message);
				return null;
			}
		}

		/// <summary>
		/// 终止消息的发布
		/// </summary>
		public bool TerminateMessagePublish(string sMsgID, out string sDescription)
		{
			sDescription = "";
			try
			{
				// Zero affected rows means that no message has this ID. Terminating an already
				// terminated message still counts one row, so it returns true again.
				if(ExecuteNonQuery("UPDATE IB_PubMsg SET State=" + TERMINATED.ToString() + " WHERE ID=@Value", sMsgID) <= 0)
				{
					sDescription = "没有该消息[" + sMsgID + "]";
					return false;
				}
				return true;
			}
			catch(Exception e)
			{
				sDescription = e.Message;
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
		}

		/// <summary>
		/// 删除不能再发送的消息:已终止发布的,和通道已不在(已删除或已标为模板)的;
		/// iMaxCount为一次最多删除的条数,0为不限
		/// </summary>
		public void CleanInvalidMessage(int iMaxCount)
		{
			try
			{
				// The IDs are read first and deleted one at a time. With 5 matching rows and
				// iMaxCount 2, the first 2 are deleted; with iMaxCount 0, all 5 are.
				DataTable dt = GetData("SELECT ID FROM IB_PubMsg WHERE State=" + TERMINATED.ToString()
					+ " OR MsgChannelID NOT IN (SELECT ID FROM IB_MsgChannel WHERE IsTemplate=0)", null);
				for(int i = 0; i < dt.Rows.Count && (iMaxCount <= 0 || i < iMaxCount); i++)
				{
					// Each delete opens its own connection. Because the catch block is outside the
					// loop, one failed delete skips all the remaining ones.
					ExecuteNonQuery("DELETE FROM IB_PubMsg WHERE ID=@Value", (string)dt.Rows[i][0]);
				}
			}
			catch(Exception e)
			{
				__log.WriteDebug(e.StackTrace + e.Message);
			}
		}

		/// <summary>
		/// 删除工作流订阅生成的(Customize=1)、已没有通道使用的消息类型,即工作流除首尾节点之外的转节点
		/// </summary>
		public void DelWFMsgType()
		{
			try
			{
				// A message type stays as long as any channel still uses it as its origin or its
				// target.
				ExecuteNonQuery("DELETE FROM IB_MsgType WHERE Customize=1"
					+ " AND ID NOT IN (SELECT OriginMsgType FROM IB_MsgChannel) AND ID NOT IN (SELECT TargetMsgType FROM IB_MsgChannel)", null);
			}
			catch(Exception e)
			{
				__log.WriteDebug(e.StackTrace + e.Message);
			}
		}
	}
}
