/*
 * Web service methods behind the configuration screens that read and edit three tables: the
 * message-type/app-tag relation (IB_AppTag_MsgType), application endpoints (IB_EndPoint) and
 * message channels (IB_MsgChannel). Every method first checks __bInit and returns null or false
 * without recording an error when it is unset. Most other failures are passed to SetError with the
 * session ID and method name and logged through __log, so callers see only null or false. Most
 * methods open their own SqlConnection from __sDbConStr and close it in finally. The relation
 * append, channel append and transactional channel delete instead take GetDBConnection, join
 * _momDBTrans when it is set, rethrow when IsExternalDBConnection is true and leave that
 * connection open for its owner; a channel that cannot be deleted is flagged with IsTemplate=1
 * instead, and is disabled through EnabledMsgChannelForIB when that flagging fails with a SQL
 * error.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.Web.Configuration;

using SelsaRo.AIF.MOM.Common.WSBase;
using SelsaRo.AIF.MOM.MOMIntegrationPortal;
using SelsaRo.AIF.MOM.Common.MessageObjectModel;
using SelsaRo.AIF.MOM.Common.Error;
using SelsaRo.AIF.MOM.Common.DB;
namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	/// <summary>
	/// MOMIntegrationPortal 的摘要说明
	/// </summary>
	public partial class MOMIntegrationPortal : WebServiceBase, IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
	{
		#region 界面端调用的接口

        /// <summary>
        /// 获取与消息类型相关的应用标记(通过消息类型标识获取与之相关的应用标记)
        /// </summary>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns>应用标记数据集,如果获取失败则返回null,检查SetError消息</returns>
		[WebMethod]
		public DataSet GetAppTagsForMsgTypeForIB( int iMsgTypeID, string sSessionID )
		{
			// When the service is not initialised the method returns null without calling
			// SetError, so the caller gets no message for this case.
			if(!__bInit)
			{
				return null;
			}
			// Zero is rejected as well as negatives, e.g. iMsgTypeID = 0 returns null with an
			// error recorded.
			if(iMsgTypeID <= 0)
			{
				SetError(sSessionID, "GetAppTagsForMsgTypeForIB", "iMsgTypeID不能为负值");
				return null;
			}
			// A new connection is made for each call; the finally block closes it only if it is
			// still open after the helper returns or throws.
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
                string sSQL = "SELECT * FROM IB_AppTag_MsgType WHERE MsgTypeID=" + iMsgTypeID.ToString();
                DbUtility dbUtility = new DbUtility(conn, __log);
                // Formatting the int gives a statement such as "SELECT * FROM IB_AppTag_MsgType
                // WHERE MsgTypeID=7".
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				// An empty result returns null without SetError, while the exception path returns
				// null with the message recorded.
				if(dt != null && dt.Rows.Count > 0)
				{
					DataSet ds = new DataSet("AppTagsForMsgType");
					// If the table already belonged to another DataSet, Add would throw and the
					// catch below would turn that into null.
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "GetAppTagsForMsgTypeForIB", er.Message);
                __log.WriteDebug(er.StackTrace + er.Message);
				return null;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 删除消息类型和应用标记之间的关系
        /// </summary>
        /// <param name="iAppTagID">应用标记ID</param>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
		[WebMethod]
		public bool DeleteMsgTypeAndAppTagRelationForIB(int iAppTagID, int iMsgTypeID, string sSessionID)
		{
			// Same initialisation rule as above: false with no error recorded.
			if(!__bInit)
			{
				return false;
			}
			if(iAppTagID <= 0)
			{
				SetError(sSessionID, "DeleteMsgTypeAndAppTagRelationForIB", "iAppTagID不能为负值");
				return false;
			}
			if(iMsgTypeID <= 0)
			{
				SetError(sSessionID, "DeleteMsgTypeAndAppTagRelationForIB", "iMsgTypeID不能为负值");
				return false;
            }
            SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{                
                // Both IDs are ints, so the statement reads e.g. "DELETE FROM IB_AppTag_MsgType
                // WHERE AppTagID=3 AND MsgTypeID=7".
                string sSQL = string.Format("DELETE FROM IB_AppTag_MsgType WHERE AppTagID={0} AND MsgTypeID={1}", iAppTagID, iMsgTypeID);
                DbUtility dbUtility = new DbUtility(conn, __log);
                int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// Zero affected rows means the pair was not stored; this is reported as false with
				// "没有该记录".
				if(iRet <= 0)
				{
					SetError(sSessionID, "DeleteMsgTypeAndAppTagRelationForIB", "没有该记录");
					return false;
				}
                return true;
			}
			catch(Exception er)
			{
                SetError(sSessionID, "DeleteMsgTypeAndAppTagRelationForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
                return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}
        /// <summary>
        /// 增加消息类型和应用标记之间的关系
        /// </summary>
        /// <param name="iAppTagID">应用标记ID</param>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
		[WebMethod]
		public bool AppendMsgTypeAndAppTagRelationForIB(int iAppTagID, int iMsgTypeID, string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			if(iAppTagID <= 0)
			{
				SetError(sSessionID, "AppendMsgTypeAndAppTagRelationForIB", "iAppTagID不能为0或负值");
				return false;
			}
			if(iMsgTypeID <= 0)
			{
				SetError(sSessionID, "AppendMsgTypeAndAppTagRelationForIB", "iMsgTypeID不能为0或负值");
				return false;
            }
            // GetDBConnection is used instead of a new connection so this call can share a
            // connection supplied from outside; the open and close handling below depends on which
            // kind it is.
            SqlConnection conn = GetDBConnection();
			try
			{                
                // The statement switches the database context with USE before inserting; with
                // iAppTagID=3 and iMsgTypeID=7 it ends in "VALUES(3,7)".
                string strSql = String.Format("USE QUABETIA;INSERT INTO IB_AppTag_MsgType(AppTagID,MsgTypeID) VALUES({0},{1})", iAppTagID, iMsgTypeID);
                SqlCommand cmdAppendMsgTypeAndAppTagRelationForIB = new SqlCommand(strSql, conn);
               
                // When _momDBTrans is set the command joins that transaction and the connection is
                // not opened here, so it must already be open by the transaction's owner;
                // otherwise the connection is opened only if it is closed.
                if (_momDBTrans != null)                          //重复使用外部MOM数据库事务优先原则
                    cmdAppendMsgTypeAndAppTagRelationForIB.Transaction = _momDBTrans;
                else if (conn.State == ConnectionState.Closed)    //自己开启连接
                    conn.Open();

                // The affected-row count is not checked; any execution that does not throw counts
                // as success.
                cmdAppendMsgTypeAndAppTagRelationForIB.ExecuteNonQuery();
				return true;
			}
			catch(SqlException e)
			{
                // With an external connection the exception goes up to the caller that owns the
                // shared connection and transaction instead of being turned into false.
                if (IsExternalDBConnection) throw e;
                // A unique-key violation, i.e. the pair already exists, is reported as "输入重复";
                // other SQL errors pass their own message.
                if (e.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "AppendMsgTypeAndAppTagRelationForIB", "输入重复");
                }
                else
                {
                    SetError(sSessionID, "AppendMsgTypeAndAppTagRelationForIB", e.Message);
                }
				__log.WriteDebug(e.StackTrace + e.Message);
                return false;
			}
			catch(Exception er)
			{
                if (IsExternalDBConnection) throw er;
				SetError(sSessionID, "AppendMsgTypeAndAppTagRelationForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
                // An external connection is left open so its owner can commit or roll back and
                // close it.
                if (!IsExternalDBConnection && conn.State == ConnectionState.Open) 
                {
                    conn.Close();
                }
			}
		}

        /// <summary>
        /// 判断消息类型和应用标记之间的关系是否存在
        /// </summary>
        /// <param name="iAppTagID">应用标记ID</param>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <returns>存在返回true,否则返回false</returns>
		bool ExistMsgTypeAndAppTagRelation(int iAppTagID, int iMsgTypeID)
		{
			// Private helper with no SetError: uninitialised state, non-positive IDs and
			// exceptions all give false, the same as "relation absent".
			if(!__bInit)
			{
				return false;
			}
			if(iAppTagID <= 0)
			{
				return false;
			}
			if(iMsgTypeID <= 0)
			{
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
                // NOLOCK reads without taking shared locks, so the count can include rows another
                // transaction has not committed yet.
                string sSQL = string.Format("SELECT COUNT(*) FROM IB_AppTag_MsgType WITH (NOLOCK) WHERE AppTagID={0} AND MsgTypeID={1}", iAppTagID, iMsgTypeID);
                DbUtility dbUtility = new DbUtility(conn, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				if(dt != null && dt.Rows != null && dt.Rows.Count > 0)
				{
					// COUNT(*) comes back as an int, so the cast holds; a count of 0 falls through
					// to false.
					int iCount = (int)dt.Rows[0][0];
					if(iCount > 0)
					{
						return true;
					}
				}
				return false;
			}
			catch(Exception er)
			{
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}
		#endregion

		#region 应用终点管理
        /// <summary>
        /// 获取应用服务终点(获取应用服务终点数据集,条件表达式为空则获取全部)
        /// </summary>
        /// <param name="sCondition">条件表达式</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns></returns>
		[WebMethod]
		public DataSet GetAppEndPointsForIB( string sCondition, string sSessionID)
		{
			// Same initialisation rule: null with no error recorded.
			if(!__bInit)
			{
				return null;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = "";
				// A null or whitespace-only condition selects all endpoints; otherwise the text is
				// appended verbatim after WHERE, e.g. "AppTagID=3" gives "SELECT * FROM
				// IB_EndPoint WHERE AppTagID=3".
				if(sCondition != null && sCondition.Trim().Length > 0)
				{
					sSQL = "SELECT * FROM IB_EndPoint WHERE " + sCondition;
				}
				else
				{
					sSQL = "SELECT * FROM IB_EndPoint";
				}
                DbUtility dbUtility = new DbUtility(conn, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				if(dt != null && dt.Rows.Count > 0)
				{
					DataSet ds = new DataSet("Reg_EndPoint");
					ds.Tables.Add(dt);
					return ds;
				}
				// Unlike GetAppTagsForMsgTypeForIB, an empty result here records "没有数据" as well as
				// returning null.
				SetError(sSessionID, "GetAppEndPointsForIB", "没有数据");
				return null;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "GetAppEndPointsForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return null;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 修改应用服务终点
        /// </summary>
        /// <param name="sEndPointID">应用服务终点ID</param>
        /// <param name="iAppTagID">应用标记</param>
        /// <param name="sAppAddress">应用地址</param>
        /// <param name="sProtocolParams">协议参数</param>
        /// <param name="sProtocolID">协议编码</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns></returns>
        [WebMethod]
		public bool ModifyAppEndPointForIB(string sEndPointID, 
			int iAppTagID, 
			string sAppAddress,
			string sProtocolParams,
			string sProtocolID,
			string sDes,
			string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			// Only the endpoint ID is required; a null, empty or blank ID stops the call before
			// any connection is made.
			if(sEndPointID == null || sEndPointID.Trim().Length == 0)
			{
				SetError(sSessionID, "ModifyAppEndPointForIB", "sEndPointID不能为空");
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				// sSQL collects the SET list; each field that is present is added with a leading
				// comma once the list is non-empty.
				string sSQL = string.Empty;
				// Address and Description are skipped when null or blank, while ProtocolParams and
				// ProtocolID are skipped only when null, so passing an empty string writes an
				// empty value to those two columns.
				if(sAppAddress != null && sAppAddress.Trim() != "")
				{
					sSQL = "Address='" + EscapeSqlLiteral(sAppAddress) + "'";
				}
				if(sProtocolParams != null)
				{
					if(sSQL.Trim() == string.Empty)
					{
						sSQL += "ProtocolParams='" + EscapeSqlLiteral(sProtocolParams) + "'";						
					}
					else
					{
						sSQL += ",ProtocolParams='" + EscapeSqlLiteral(sProtocolParams) + "'";						
					}
				}
				if(sProtocolID != null)
				{
					if(sSQL.Trim() == string.Empty)
					{
						sSQL += "ProtocolID='" + EscapeSqlLiteral(sProtocolID) + "'";						
					}
					else
					{
						sSQL += ",ProtocolID='" + EscapeSqlLiteral(sProtocolID) + "'";						
					}
				}
				if(sDes != null && sDes.Trim() != "")
				{
					if(sSQL.Trim() == string.Empty)
					{
						sSQL += "Description='" + EscapeSqlLiteral(sDes) + "'";						
					}
					else
					{
						sSQL += ",Description='" + EscapeSqlLiteral(sDes) + "'";						
					}
				}
				// AppTagID is always written, even 0 or negative, so the SET list is never empty;
				// for plain values "a1", "", null, null and 5 the list becomes
				// "Address='a1',ProtocolParams='',AppTagID=5".
				if(sSQL.Trim() == string.Empty)
				{
					sSQL += "AppTagID=" + iAppTagID.ToString();
				}
				else
				{
					sSQL += ",AppTagID=" + iAppTagID.ToString();
				}
				if(sSQL.Trim() == "")
				{
					SetError(sSessionID, "ModifyAppEndPointForIB", "没有要修改的字段");
					return false;
                }
                // The row is matched on its ID as a quoted string after EscapeSqlLiteral.
                string sUpdateModifyAppEndPointForIB = "UPDATE IB_EndPoint SET " + sSQL + " WHERE ID='" + EscapeSqlLiteral(sEndPointID) + "'";
                DbUtility dbUtility = new DbUtility(conn, __log);
                int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sUpdateModifyAppEndPointForIB);
				// Zero affected rows means no endpoint has that ID, reported as "执行失败".
				if(iRet <= 0)
				{
					SetError(sSessionID, "ModifyAppEndPointForIB", "执行失败");
					return false;
				}
				return true;
			}
			catch(SqlException e)
			{
				// A unique-key violation is reported with a fixed duplicate message; other SQL
				// errors pass their own text.
				if(e.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID, "ModifyAppEndPointForIB", "不能输入重复的协议编码和协议名");
				}
				else
				{
					SetError(sSessionID, "ModifyAppEndPointForIB", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "ModifyAppEndPointForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 增加应用服务终点
        /// </summary>
        /// <param name="sEndPointID">应用服务终点ID</param>
        /// <param name="iAppTagID">应用标记</param>
        /// <param name="sAppAddress">应用地址</param>
        /// <param name="sProtocolParams">协议参数</param>
        /// <param name="sProtocolID">协议编码</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns></returns>
		[WebMethod]
		public bool AppendAppEndPointForIB(string sEndPointID,
			int iAppTagID, 
			string sAppAddress,
			string sProtocolParams,
			string sProtocolID,
			string sDes,
			string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			// Only the ID is validated; the other string arguments go into the insert as given.
			if(sEndPointID == null || sEndPointID.Trim().Length == 0)
			{
				SetError(sSessionID, "AppendAppEndPointForIB", "sEndPointID不能为空");
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				// String fields sit in quoted slots and AppTagID is unquoted at {4}; each string
				// passes through EscapeSqlLiteral before formatting.
				string sSQL = "INSERT INTO IB_EndPoint(ID,Address,ProtocolID,ProtocolParams,AppTagID,Description) VALUES('{0}','{1}','{2}','{3}',{4},'{5}')";
				sSQL = string.Format(sSQL, EscapeSqlLiteral(sEndPointID), EscapeSqlLiteral(sAppAddress), EscapeSqlLiteral(sProtocolID), EscapeSqlLiteral(sProtocolParams), iAppTagID, EscapeSqlLiteral(sDes));
                var dbUtility = new DbUtility(conn, __log);
                int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// A successful insert affects one row, so zero rows is reported as "执行失败".
				if(iRet <= 0)
				{
					SetError(sSessionID, "AppendAppEndPointForIB", "执行失败");
					return false;
				}
				return true;
			}
			catch(SqlException e)
			{
				// The duplicate-key message is the same one used by ModifyAppEndPointForIB.
				if(e.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID, "AppendAppEndPointForIB", "不能输入重复的协议编码和协议名");
				}
				else
				{
					SetError(sSessionID, "AppendAppEndPointForIB", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "AppendAppEndPointForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 删除应用服务终点
        /// </summary>
        /// <param name="sEndPointID">应用服务终点ID</param>
        /// <param name="sSessionID">Session ID</param>
        /// <returns></returns>
		[WebMethod]
		public bool DeleteAppEndPointForIB(string sEndPointID, string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			if(sEndPointID == null || sEndPointID.Trim().Length == 0)
			{
				SetError(sSessionID, "DeleteAppEndPointForIB", "sEndPointID不能为空");
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
                // Deletion is by ID only; zero affected rows is reported as false with "没有该记录".
                string sSQL = "DELETE FROM IB_EndPoint WHERE ID='" + EscapeSqlLiteral(sEndPointID) + "'";
                DbUtility dbUtility = new DbUtility(conn, __log);
                int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRet <= 0)
				{
					SetError(sSessionID, "DeleteAppEndPointForIB", "没有该记录");
					return false;
				}
				return true;
			}
			catch(SqlException e)
			{
				SetError(sSessionID, "DeleteAppEndPointForIB", e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
            catch (Exception er)
            {
                SetError(sSessionID, "DeleteAppEndPointForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}
		#endregion

		#region 界面端引擎配置模块调用接口

	    /// <summary>
	    /// 查询通道表获取通道集
	    /// </summary>
	    /// <param name="sSessionID"></param>
	    /// <returns>如果失败返回null,检查SetError消息</returns>
        [WebMethod]
		public DataSet GetMsgChannelsForIB(string sSessionID)
		{
			// Same initialisation rule: null with no error recorded.
			if(!__bInit)
			{
				return null;
			}
            SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				// No filter is applied, so rows flagged IsTemplate=1 by a failed delete are
				// returned too.
				string sSQL = "SELECT * FROM IB_MsgChannel";
                DbUtility dbUtility = new DbUtility(conn, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				// An empty table returns null without SetError.
				if(dt != null && dt.Rows.Count > 0)
				{
					DataSet ds = new DataSet("IB_MsgChannels");
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "GetMsgChannelsForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return null;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 获取指定通道
        /// </summary>
        /// <param name="sMsgChannelID">要查询的通道名(如果获取成功返回包含一个通道的数据集，失败则返回null,检查SetError消息)</param>
        /// <param name="sSessionID"></param>
        /// <returns>如果失败返回null,检查SetError消息</returns>
		[WebMethod]
		public DataSet GetMsgChannelForIB(string sMsgChannelID, string sSessionID)
		{
			if(!__bInit)
			{
				return null;
			}
			// Only null or zero-length IDs are rejected here; a blank ID is not trimmed and simply
			// matches nothing.
			if(sMsgChannelID == null || sMsgChannelID.Length == 0)
			{
				SetError(sSessionID, "GetMsgChannelForIB", "sMsgChannelID不能为空");
				return null;
			}
            SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
                string sSQL = "SELECT * FROM IB_MsgChannel WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(conn, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				// A matching row gives a DataSet with one table; no match returns null without
				// SetError.
				if(dt != null && dt.Rows.Count > 0)
				{
					DataSet ds = new DataSet("IB_MsgChannel");
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "GetMsgChannelForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return null;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 添加消息通道,参数同ModifyMsgChannelForIB;有外部连接时使用外部连接和事务
        /// </summary>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
        [WebMethod]
		public bool AppendMsgChannelForIB(string sMsgChannelID, string sChannelName,
			int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType,
			int iTargetAppSys, int iTargetAppType, int iTargetAppTag, int iTargetMsgType,
			bool bIsSubscription, bool bIsResponse, int iMsgFilterID,
			string sFilterExpression, string sChannelProcessors,
			string sEndPointID, string sResponseChannelID, string sExtendProperties, string sDes,
            string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			// Required: channel ID, channel name, origin system, target system and target type;
			// origin type, tags, message types and the filter ID are not checked.
			if(sMsgChannelID == null || sMsgChannelID.Trim() == string.Empty)
			{
				SetError(sSessionID, "AppendMsgChannelForIB", "sMsgChannelID不能为空");
				return false;
			}
			if(sChannelName == null || sChannelName.Trim() == string.Empty)
			{
				SetError(sSessionID, "AppendMsgChannelForIB", "sChannelName不能为空");
				return false;
			}
			// The int checks reject zero as well as negatives, although the message says "不能为空".
			if(iOriginAppSys <= 0)
			{
				SetError(sSessionID, "AppendMsgChannelForIB", "iOriginAppSys不能为空");
				return false;
			}
			if(iTargetAppSys <= 0)
			{
				SetError(sSessionID, "AppendMsgChannelForIB", "iTargetAppSys不能为空");
				return false;
			}
			if(iTargetAppType <= 0)
			{
				SetError(sSessionID, "AppendMsgChannelForIB", "iTargetAppType不能为空");
				return false;
			}
			// Null filter and processor texts become empty strings so their Length can size the
			// NText parameters below.
			if(sFilterExpression == null)
			{
				sFilterExpression = "";
			}
			if(sChannelProcessors == null)
			{
				sChannelProcessors = "";
			}
            SqlConnection conn = GetDBConnection();
			try
			{
				// @ID, @FE and @CP are sent as parameters while the other values are formatted
				// into the text; IsTemplate is fixed at 0 for a new channel, and booleans become 1
				// or 0.
				string sSQL = "INSERT INTO IB_MsgChannel" +
					"(ID,ChannelName,OriginAppSys,OriginAppType,OriginAppTag,OriginMsgType,TargetAppSys,TargetAppType,TargetAppTag,TargetMsgType" +
					",IsSubscription,IsResponse,MsgFilterID,FilterExpression,ChannelProcessors,EndPointID,ResponseChannelID,ExtendProperties,IsTemplate,Description)" +
					" VALUES(@ID,'{0}',{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},@FE,@CP,'{12}','{13}','{14}',0,'{15}')";
				sSQL = string.Format(sSQL, EscapeSqlLiteral(sChannelName),
					iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType,
					iTargetAppSys, iTargetAppType, iTargetAppTag, iTargetMsgType,
					bIsSubscription ? "1" : "0", bIsResponse ? "1" : "0", iMsgFilterID,
					EscapeSqlLiteral(sEndPointID), EscapeSqlLiteral(sResponseChannelID), EscapeSqlLiteral(sExtendProperties), EscapeSqlLiteral(sDes));
				SqlCommand cmd = new SqlCommand(sSQL, conn);
				// The ID is sent as NVarChar(50); the two NText parameters are sized to their
				// string length, 0 for an empty string.
				cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 50);
				cmd.Parameters.Add("@FE", SqlDbType.NText, sFilterExpression.Length);
				cmd.Parameters.Add("@CP", SqlDbType.NText, sChannelProcessors.Length);
				cmd.Parameters["@ID"].Value = sMsgChannelID;
				cmd.Parameters["@FE"].Value = sFilterExpression;
				cmd.Parameters["@CP"].Value = sChannelProcessors;
				// Same transaction rule as AppendMsgTypeAndAppTagRelationForIB: join _momDBTrans
				// if set, otherwise open the connection only when it is closed.
				if(_momDBTrans != null)                          //重复使用外部MOM数据库事务优先原则
					cmd.Transaction = _momDBTrans;
				else if(conn.State == ConnectionState.Closed)    //自己开启连接
					conn.Open();
				// The row count is not checked; success means the insert did not throw.
				cmd.ExecuteNonQuery();
				return true;
			}
			catch(SqlException e)
			{
				// With an external connection the SQL error goes up to the transaction owner
				// instead of being reported here.
				if(IsExternalDBConnection) throw e;

				// A unique-key violation is reported as a duplicate channel name.
				if(e.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID, "AppendMsgChannelForIB", "不能输入重复的通道名");
				}
				else
				{
					SetError(sSessionID, "AppendMsgChannelForIB", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
			catch(Exception er)
			{
				// Non-SQL exceptions are also rethrown when the connection is external.
				if(IsExternalDBConnection) throw er;

				SetError(sSessionID, "AppendMsgChannelForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				// Only a connection this method owns is closed; an external one stays open.
				if(!IsExternalDBConnection && conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 修改指定消息通道
        /// </summary>
        /// <param name="sMsgChannelID">不能为NULL or ""</param>
        /// <param name="sChannelName">可以为null or ""</param>
        /// <param name="iOriginAppSys">iOriginAppSys不能为负值</param>
        /// <param name="iOriginAppType">iOriginAppType不能为负值 iOriginAppSys,iOriginAppType,iOriginAppTag,iOriginMsgType可以组成1至4层路由</param>
        /// <param name="iOriginAppTag">iOriginAppTag不能为负值</param>
        /// <param name="iOriginMsgType">iOriginMsgType不能为负值</param>
        /// <param name="iTargetAppSys">iTargetAppSys不能为负值</param>
        /// <param name="iTargetAppType">iTargetAppType不能为负值 iTargetAppSys,iTargetAppType,iTargetAppTag,iTargetMsgType可以组成1至4层路由</param>
        /// <param name="iTargetAppTag">iTargetAppTag不能为负值</param>
        /// <param name="iTargetMsgType">iTargetMsgType不能为负值</param>
        /// <param name="bIsSubscription">是否要订阅后才能发送消息</param>
        /// <param name="bIsResponse">是否返回</param>
        /// <param name="iMsgFilterID">消息过滤器ID iMsgFilterID==1,表达式类型;iMsgFilterID==2,过程型类型,如果不使用过滤器则写一个负数,iMsgFilterID==1和2分别由服务端控制</param>
        /// <param name="sEndPointID">应用终点标识</param>
        /// <param name="sFilterExpression">过滤表达式或过滤过程,根据iMsgFilterID==1 or 2分别执行</param>
        /// <param name="sChannelProcessors">通道处理器</param>
        /// <param name="sResponseChannelID">返回的通道名通道ChannelId不能相同(主要指通过UION重进路由的通道): ResponseChannelID为null or "",不返回消息 </param>
        /// <param name="sExtendProperties">扩展属性,XML文本如:SELECT MsgTypeName FROM CM_V_MsgType_All v WHERE ID=12 for XML auto 在客户端执行</param>
        /// <param name="sDes">描述可以为null or ""</param>
        /// <param name="sSessionID"></param>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
        [WebMethod]
		public bool ModifyMsgChannelForIB(string sMsgChannelID, 
			string sChannelName, //可以为null or "",
			
			int iOriginAppSys, //iOriginAppSys、iOriginAppType、iOriginAppTag、iOriginMsgType确定通道的起点，可以只，一级如iOriginAppSys，则ap将传给IMOM的所有消息都进入该通道。要小心使用，特别是最高级，至少要求有iOriginAppSys,不能为小于0
			int iOriginAppType,//iOriginAppSys、iOriginAppType、iOriginAppTag、iOriginMsgType确定通道的起点，可以只，一级如iOriginAppSys，则ap将传给IMOM的所有消息都进入该通道。要小心使用，特别是最高级
			int iOriginAppTag, //iOriginAppSys、iOriginAppType、iOriginAppTag、iOriginMsgType确定通道的起点，可以只，一级如iOriginAppSys，则ap将传给IMOM的所有消息都进入该通道。要小心使用，特别是最高级
			int iOriginMsgType, //iOriginAppSys、iOriginAppType、iOriginAppTag、iOriginMsgType确定通道的起点，可以只，一级如iOriginAppSys，则ap将传给IMOM的所有消息都进入该通道。要小心使用，特别是最高级，不能为小于0

			int iTargetAppSys, //iTargetAppSys、iTargetAppType、iTargetAppTag、iTargetMsgType确定消息的目标APP，可以只有一级如iTargetAppSys，则IMOM将把消息提交给APP，由APP选择处理的消息即可。要小心使用，可能由于一些配置错误，导致某些不相关的消息流经某个APP，使APP获得一些处理不了的消息，特别是最高级的,望注意，至少能有iTargetAppSys,不能为小于0
			int iTargetAppType,//iTargetAppSys、iTargetAppType、iTargetAppTag、iTargetMsgType确定消息的目标APP，可以只有一级如iTargetAppSys，则IMOM将把消息提交给APP，由APP选择处理的消息即可。要小心使用，可能由于一些配置错误，导致某些不相关的消息流经某个APP，使APP获得一些处理不了的消息，特别是最高级的
									//(此二个关系到消息的路由问题，1到4级组成的路由)
			int iTargetAppTag, //iTargetAppSys、iTargetAppType、iTargetAppTag、iTargetMsgType确定消息的目标APP，可以只有一级如iTargetAppSys，则IMOM将把消息提交给APP，由APP选择处理的消息即可。要小心使用，可能由于一些配置错误，导致某些不相关的消息流经某个APP，使APP获得一些处理不了的消息，特别是最高级的
			int iTargetMsgType, //iTargetAppSys、iTargetAppType、iTargetAppTag、iTargetMsgType确定消息的目标APP，可以只有一级如iTargetAppSys，则IMOM将把消息提交给APP，由APP选择处理的消息即可。要小心使用，可能由于一些配置错误，导致某些不相关的消息流经某个APP，使APP获得一些处理不了的消息，特别是最高级的 不能为小于0
			
			bool bIsSubscription, //是否允许订阅，如果允许订阅，客户端代理(IB)在发送消息前要先调用订阅方法，才能发送没有$Subscription属性的消息。
			bool bIsResponse, //是否返回
			int iMsgFilterID, //消息过滤器ID，只有二种，该通道目前是采用表达式过滤器还是采用过程模式下的过滤器。可以不写值,在数据库中自动产生。iMsgFilterID==1,表达式类型,iMsgFilterID==2,过程型类型,如果不使用过滤器则写一个负数,iMsgFilterID==1和2分别由服务端控制
			
            //以下二个字符串是：在不同的类型中调用不同的数值 
			string sFilterExpression,//过滤表达式或过滤过程，根据iMsgFilterID==1 or 2，由服务机分别执行
			string sChannelProcessors,//通道处理器，采用SQL Server，通过FormatMessage函数得到XML格式的消息
			
			string sEndPointID, //应用终点标识
			string sResponseChannelID,//ChannelResponse
			string sExtendProperties, //扩展属性
			string sDes, //描述
            string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			// Only the channel ID is validated; all routing values are written as given, including
			// zero or negative ones.
			if(sMsgChannelID == null || sMsgChannelID.Length == 0)
			{
				SetError(sSessionID, "ModifyMsgChannelForIB", "sMsgChannelID不能为空");
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				// Apart from ChannelName every column is always overwritten, so callers must pass
				// the current values of the fields they do not mean to change.
				string sSQL = string.Empty;
				// A null or blank ChannelName keeps the stored name; otherwise its trailing comma
				// joins it to OriginAppSys.
				if(sChannelName != null && sChannelName.Trim() != "")
				{
					sSQL = "ChannelName='" + EscapeSqlLiteral(sChannelName) + "',";						
				}
				sSQL += "OriginAppSys=" + iOriginAppSys.ToString() + ",";
				sSQL += "OriginAppType=" + iOriginAppType.ToString() + ",";
				sSQL += "OriginAppTag=" + iOriginAppTag.ToString() + ",";
				sSQL += "OriginMsgType=" + iOriginMsgType.ToString() + ",";
				sSQL += "TargetAppSys=" + iTargetAppSys.ToString() + ",";
				sSQL += "TargetAppType=" + iTargetAppType.ToString() + ",";
				sSQL += "TargetAppTag=" + iTargetAppTag.ToString() + ",";
				sSQL += "TargetMsgType=" + iTargetMsgType.ToString() + ",";
				sSQL += "IsSubscription=" + (bIsSubscription ? "1" : "0") + ",";
				sSQL += "IsResponse=" + (bIsResponse ? "1" : "0") + ",";
				sSQL += "MsgFilterID=" + iMsgFilterID.ToString() + ",";
				sSQL += "EndPointID='" + EscapeSqlLiteral(sEndPointID) + "',";
				sSQL += "ResponseChannelID='" + EscapeSqlLiteral(sResponseChannelID) + "',";
				sSQL += "ExtendProperties='" + EscapeSqlLiteral(sExtendProperties) + "',";
				// Description is the last item and has no trailing comma, so the SET list ends
				// cleanly before WHERE.
				sSQL += "Description='" + EscapeSqlLiteral(sDes) + "'";
				if(sSQL.Trim() == "")
				{
					SetError(sSessionID, "ModifyMsgChannelForIB", "没有要修改的字段");
					return false;
                }
                string sUpdateModifyMsgChannelForIB = "UPDATE IB_MsgChannel SET " + sSQL + " WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(conn, __log);
                // The connection is meant to stay usable for the two parameterised updates below,
                // which run on the same conn without opening it; they are separate statements
                // outside any transaction, so a failure in them leaves this first update in place.
                int iRet = dbUtility.ExecuteNonQueryAndKeepConnection(sUpdateModifyMsgChannelForIB);
				// Zero affected rows means no channel has this ID; the two updates below are then
				// skipped.
				if(iRet <= 0)
				{
					SetError(sSessionID, "ModifyMsgChannelForIB", "执行失败");
					conn.Close();
					return false;
				}
				// A null or empty filter is stored as an empty string, which clears the column.
				if(sFilterExpression == null || sFilterExpression.Length == 0)
				{
					sFilterExpression = "";
				}
				// FilterExpression is written on its own through an NText parameter instead of
				// inside the SET list above.
				sUpdateModifyMsgChannelForIB = "UPDATE IB_MsgChannel SET FilterExpression=@FE WHERE ID=@ID";
				SqlCommand cmd = new SqlCommand(sUpdateModifyMsgChannelForIB, conn);
				cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 50);
				cmd.Parameters.Add("@FE", SqlDbType.NText, sFilterExpression.Length);
				cmd.Parameters["@ID"].Value = sMsgChannelID;
				cmd.Parameters["@FE"].Value = sFilterExpression;
				// The row count is not checked here because the first update already found the
				// row.
				cmd.ExecuteNonQuery();

				// ChannelProcessors gets the same treatment: null or empty clears it.
				if(sChannelProcessors == null || sChannelProcessors.Length == 0)
				{
					sChannelProcessors = "";
				}
				sUpdateModifyMsgChannelForIB = "UPDATE IB_MsgChannel SET ChannelProcessors=@CP WHERE ID=@ID";
				cmd = new SqlCommand(sUpdateModifyMsgChannelForIB, conn);
				cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 50);
				cmd.Parameters.Add("@CP", SqlDbType.NText, sChannelProcessors.Length);
				cmd.Parameters["@ID"].Value = sMsgChannelID;
				cmd.Parameters["@CP"].Value = sChannelProcessors;
				cmd.ExecuteNonQuery();

				// The connection is closed explicitly on success; the finally block would
				// otherwise close it too.
				conn.Close();
				return true;
			}
			catch(SqlException e)
			{
				// A unique-key violation is reported as a duplicate channel name; the UPDATE may
				// have changed ChannelName to one already in use.
				if(e.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID, "ModifyMsgChannelForIB", "不能输入重复的通道名");
				}
				else
				{
					SetError(sSessionID, "ModifyMsgChannelForIB", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "ModifyMsgChannelForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 删除消息通道 
        /// </summary>
        /// <param name="sMsgChannelID">要删除的通道ID,该通道不能正在被使用</param>
        /// <param name="sSessionID"></param>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
        [WebMethod]
		public bool DeleteMsgChannelForIB(string sMsgChannelID, string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			if(sMsgChannelID == null || sMsgChannelID.Length == 0)
			{
				SetError(sSessionID, "DeleteMsgChannelForIB", "sMsgChannelID不能为空");
				return false;
			}
            SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = "";
                // The helper is created outside the inner try, so a failure here goes straight to
                // the outer catch blocks.
                DbUtility dbUtility = new DbUtility(conn, __log);
				// A hard delete is tried first; any exception, e.g. a foreign-key violation from
				// rows still referring to the channel, drops into the soft-delete branch.
				try
				{
					sSQL = "DELETE FROM IB_MsgChannel WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                    int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
					// Zero affected rows still returns true, with "没有该记录" recorded through
					// SetError.
					if(iRet <= 0)
					{
						SetError(sSessionID, "DeleteMsgChannelForIB", "没有该记录");
						return true;
					}
				}
				catch(Exception ex)
				{
					// Fallback: the channel is kept and flagged IsTemplate=1, using the same
					// helper and connection as the failed delete.
					sSQL = "UPDATE IB_MsgChannel SET IsTemplate=1 WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                    int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
					if(iRet <= 0)
					{
						SetError(sSessionID, "DeleteMsgChannelForIB", "没有该记录");
						return true;
					}
					// When the flag is set the method returns false, with a foreign-key error
					// translated to "请先删除相关的通道任务"; false here means the row remains but is
					// flagged.
					SetError(sSessionID, "DeleteMsgChannelForIB", ex is SqlException && ((SqlException)ex).Number == SQLErrorCodes.FOREIGN_KEY ? "请先删除相关的通道任务" : ex.Message);
					return false;
				}
				return true;
			}
			catch(SqlException e)
			{
				// Reached when the fallback update itself throws a SqlException: the connection is
				// closed, then EnabledMsgChannelForIB uses its own connection to set Enabled=0.
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
				// The disable result becomes the return value, so the call can return true even
				// though an error message is recorded just after.
				bool bRet = EnabledMsgChannelForIB(sMsgChannelID, false, sSessionID);
				// This SetError runs after any SetError made inside EnabledMsgChannelForIB.
				if(e.Number == SQLErrorCodes.FOREIGN_KEY)
				{
					SetError(sSessionID, "DeleteMsgChannelForIB", "请先删除相关的通道任务");
				}
				else
				{
					SetError(sSessionID, "DeleteMsgChannelForIB", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return bRet;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "DeleteMsgChannelForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}
        /// <summary>
        /// 删除消息通道 (被事务处理调用)
        /// </summary>
        /// <param name="sMsgChannelID">要删除的通道ID,该通道不能正在被使用</param>
        /// <param name="sSessionID"></param>
        /// <returns>成功返回true,失败返回false,检查SetError消息</returns>
        private bool DeleteMsgChannelForIBInTransaction(string sMsgChannelID, string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			if(sMsgChannelID == null || sMsgChannelID.Length == 0)
			{
				SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", "sMsgChannelID不能为空");
				return false;
			}
            // Shares the connection from GetDBConnection so the delete can take part in an outer
            // transaction.
            SqlConnection conn = GetDBConnection();
			try
			{
				string sSQL = "";
				try
				{
					// Same hard delete as DeleteMsgChannelForIB, prefixed with the USE switch of
					// database context.
					sSQL = "USE QUABETIA;DELETE FROM IB_MsgChannel WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                    SqlCommand cmdDelete = new SqlCommand(sSQL, conn);
                    
                    // Joins _momDBTrans when set; otherwise opens the connection only if it is
                    // closed.
                    if (_momDBTrans != null)                          //重复使用外部MOM数据库事务优先原则
                        cmdDelete.Transaction = _momDBTrans;
                    else if (conn.State == ConnectionState.Closed)    //自己开启连接
                        conn.Open();

                    int iRet = cmdDelete.ExecuteNonQuery();
					// Zero affected rows returns true with "没有该记录" recorded.
					if(iRet <= 0)
					{
						SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", "没有该记录");
						return true;
					}
				}
				catch(Exception ex)
				{
					// The soft-delete fallback runs on the same connection and joins the same
					// transaction as the failed delete.
					sSQL = "USE QUABETIA;UPDATE IB_MsgChannel SET IsTemplate=1 WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                    SqlCommand cmdUpdate = new SqlCommand(sSQL, conn);

                    if (_momDBTrans != null)                          //重复使用外部MOM数据库事务优先原则
                        cmdUpdate.Transaction = _momDBTrans;
                    else if (conn.State == ConnectionState.Closed)    //自己开启连接
                        conn.Open();

                    int iRet = cmdUpdate.ExecuteNonQuery();
					if(iRet <= 0)
					{
						SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", "没有该记录");
						return true;
					}
					// Returns false after flagging, translating a foreign-key error as in
					// DeleteMsgChannelForIB.
					SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", ex is SqlException && ((SqlException)ex).Number == SQLErrorCodes.FOREIGN_KEY ? "请先删除相关的通道任务" : ex.Message);
					return false;
				}
				return true;
			}
			catch(SqlException e)
			{
                // With an external connection a SQL error from the fallback goes up to the
                // transaction owner, and the channel is not disabled here.
                if (IsExternalDBConnection) throw e;

				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
				// Only on an owned connection is the channel disabled, through
				// EnabledMsgChannelForIB's own connection; its result is returned.
				bool bRet = EnabledMsgChannelForIB(sMsgChannelID, false, sSessionID);
				if(e.Number == SQLErrorCodes.FOREIGN_KEY)
				{
					SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", "请先删除相关的通道任务");
				}
				else
				{
					SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", e.Message);
				}
				__log.WriteDebug(e.StackTrace + e.Message);
				return bRet;
			}
			catch(Exception er)
			{
                // Non-SQL exceptions are also rethrown for an external connection.
                if (IsExternalDBConnection) throw er;
				SetError(sSessionID, "DeleteMsgChannelForIBInTransaction", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
                // An external connection is left open for its owner.
                if (!IsExternalDBConnection && conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 启用或停用消息通道
        /// </summary>
        /// <param name="sMsgChannelID">通道ID</param>
        /// <param name="bEnabled">true启用,false停用</param>
        /// <param name="sSessionID"></param>
        /// <returns>有通道被修改时返回true,否则返回false,检查SetError消息</returns>
        [WebMethod]
		public bool EnabledMsgChannelForIB(string sMsgChannelID, bool bEnabled, string sSessionID)
		{
			if(!__bInit)
			{
				return false;
			}
			if(sMsgChannelID == null || sMsgChannelID.Length == 0)
			{
				SetError(sSessionID, "EnabledMsgChannelForIB", "sMsgChannelID不能为空");
				return false;
			}
            SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
				// Enabled is written as 1 or 0; e.g. bEnabled=false with ID "C1" gives "UPDATE
				// IB_MsgChannel SET Enabled=0 WHERE ID='C1'" for a plain ID.
				string sSQL = "UPDATE IB_MsgChannel SET Enabled=" + (bEnabled ? "1" : "0") + " WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(conn, __log);
                int iRet = dbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// Zero affected rows gives false; this is also the value DeleteMsgChannelForIB
				// returns on its SqlException path.
				if(iRet <= 0)
				{
					SetError(sSessionID, "EnabledMsgChannelForIB", "没有该记录");
					return false;
				}
				return true;
			}
			catch(Exception er)
			{
				SetError(sSessionID, "EnabledMsgChannelForIB", er.Message);
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Returns true when no channel has exactly these eight origin and target values, and
		/// returns false with the first matching ID in sChannelId when one does; it also returns
		/// false with sChannelId null when uninitialised or on an exception, so false alone does
		/// not prove a duplicate.
		/// </summary>
		private bool CheckUniqueForIB(int iOriginAppSys, 
			int iOriginAppType, 
			int iOriginAppTag, 
			int iOriginMsgType,
			int iTargetAppSys, 
			int iTargetAppType, 
			int iTargetAppTag, 
			int iTargetMsgType,

			out string sChannelId,
			string sSessionID)
		{
			// The out parameter is set first so every return path leaves it assigned; it stays
			// null unless a match is found.
			sChannelId = null;
			if(!__bInit)
			{
				return false;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);
			try
			{
                // Each value is compared by equality, so 0 matches only a stored 0 and is not a
                // wildcard; e.g. (1,2,0,0,3,4,0,0) matches rows with exactly those eight columns.
                string sSQL = "SELECT ID FROM IB_MsgChannel WITH (NOLOCK) WHERE OriginAppSys=" + iOriginAppSys + " AND OriginAppType=" + iOriginAppType + " AND OriginAppTag=" + iOriginAppTag + " AND OriginMsgType=" + iOriginMsgType
                    + " AND TargetAppSys=" + iTargetAppSys + " AND TargetAppType=" + iTargetAppType + " AND TargetAppTag=" + iTargetAppTag + " AND TargetMsgType=" + iTargetMsgType;
                DbUtility dbUtility = new DbUtility(conn, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSQL);
				// Only the first returned row is examined; an empty ID string counts as no match
				// and gives true.
				if(dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != null)
				{
					string s = (string)dt.Rows[0][0];
					if(s.Length > 0)
					{
						sChannelId = s;
						return false;
					}
				}
				return true;

			}
			catch(Exception er)
			{
				__log.WriteDebug(er.StackTrace + er.Message);
				return false;
			}
			finally
			{
				if(conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

		#endregion
	}
}
