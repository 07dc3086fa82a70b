/*
 * Web service operations that maintain the integration registry: protocols, application end points
 * in Reg_EndPoint, message channel templates in Reg_MsgChannel and exception-report sub-channel
 * templates in Reg_ExceptionReportSubChannel. Every public method first checks the shared __bInit
 * flag, then creates a new SqlConnection from __sDbConStr. It builds SQL text by concatenation or
 * string.Format and runs it through a DbUtility bound to that connection and the shared __log. On
 * a database failure nothing is thrown to the caller: the method stores a message with SetError
 * under the session ID and its own name, writes the stack trace and message to __log, and returns
 * false or null. AppendMsgChannelTemplate calls the private CheckUnique helper before inserting,
 * and CheckUniqueForExceptionChannel counts exception-channel rows the same way.
 */
namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;
    using System.Web.Services;
    using SelsaRo.AIF.MOM.Common;
    using SelsaRo.AIF.MOM.Common.DB;
    using SelsaRo.AIF.MOM.Common.Error;
    using SelsaRo.AIF.MOM.Common.MessageObjectModel;
    using SelsaRo.AIF.MOM.Common.WSBase;

    /// <summary>
    /// MOMIntegrationPortal 的摘要说明
    /// 系统集成端接口的实现
    /// </summary>
    public partial class MOMIntegrationPortal : WebServiceBase, IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
    {
        /// <summary>
        /// 删除一个协议
        /// </summary>
        /// <param name="iID">协议ID</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool DeleteProtocol(int iID, string sSessionID)
        {
            // When the service has not been initialised, the method returns false at once and does
            // not call SetError, so no error text is stored for the session in that case.
            if (!__bInit)
            {
                return false;
            }
            // Protocol IDs must be positive; 0 or a negative number is refused before any
            // connection is created.
            if (iID <= 0)
            {
                SetError(sSessionID, "DeleteProtocol", "iID不能为零或负数");
                return false;
            }
            // This method never opens the connection itself; the DbUtility call works on it. The
            // finally block closes it if it is still open when the method leaves, including after
            // an exception.
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // iID is known to be positive here, so its ToString text is plain digits and is
                // compared with the numeric ID column without quotes.
                string sSql = "DELETE FROM MOM_Protocol WHERE ID=" + iID.ToString();
                DbUtility dbUtility = new DbUtility(connSql, __log);
                // The affected-row count decides the result. A count of 0 means no MOM_Protocol
                // row had that ID, and it is reported as "没有该记录" rather than as success.
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "DeleteProtocol", "没有该记录");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // SQL errors and all other exceptions are handled the same way here. The message
                // is stored for the session, the stack trace plus message goes to the debug log,
                // and false is returned.
                SetError(sSessionID, "DeleteProtocol", eSql.Message);
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "DeleteProtocol", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 获得集成组件连接点的数据集
        /// </summary>
        /// <param name="sCondition">查询条件</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public DataSet GetAppEndPoints(string sCondition, string sSessionID)
        {
            // Without initialisation the method returns null and stores no error, so a null result
            // alone does not say why nothing came back.
            if (!__bInit)
            {
                return null;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                string sSql = "";
                // A null, empty or whitespace-only condition selects the whole Reg_EndPoint table.
                // Otherwise sCondition is appended after WHERE exactly as given, so the caller
                // must supply a complete predicate such as AppTagID=3.
                if (sCondition != null && sCondition.Trim().Length > 0)
                {
                    sSql = "SELECT * FROM Reg_EndPoint WHERE " + sCondition;
                }
                else
                {
                    sSql = "SELECT * FROM Reg_EndPoint";
                }
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dTable = dbUtility.GetDataAndCloseConnection(sSql);
                // An empty result is treated as an error: "没有数据" is stored and null is returned,
                // the same value used for the exception and not-initialised paths.
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    // The table is wrapped in a new DataSet named Reg_EndPoint so that the web
                    // method can return it as a DataSet.
                    DataSet endPoints = new DataSet("Reg_EndPoint");
                    endPoints.Tables.Add(dTable);
                    return endPoints;
                }
                else
                {
                    SetError(sSessionID, "GetAppEndPoints", "没有数据");
                    return null;
                }
            }
            catch (Exception e)
            {
                SetError(sSessionID, "GetAppEndPoints", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 修改集成组件连接点(匹配、更新)
        /// </summary>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="iAppTagID">应用标识</param>
        /// <param name="sAppAddress">IP地址</param>
        /// <param name="sProtocolParams">连接点协议参数</param>
        /// <param name="sProtocolID">连接点数据交换协议ID</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool ModifyAppEndPoint(string sEndPointID, int iAppTagID, string sAppAddress, 
            string sProtocolParams, string sProtocolID, string sDes, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // Only the end point ID is required. Every other argument is optional and decides
            // which columns the UPDATE writes.
            if (sEndPointID == null || sEndPointID.Trim().Length == 0)
            {
                SetError(sSessionID, "ModifyAppEndPoint", "sEndPointID不能为空");
                return false;
            }


            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // sPara collects the SET list. Each column after the first present one is prefixed
                // with a comma, so the list never starts with one. Address is skipped when null or
                // whitespace.
                string sPara = string.Empty;
                if (sAppAddress != null && sAppAddress.Trim() != "")
                {
                    sPara = "Address='" + EscapeSqlLiteral(sAppAddress) + "'";
                }
                // ProtocolParams and ProtocolID are skipped only when null. An empty or blank
                // string still gets written, which differs from the treatment of Address and
                // Description.
                if (sProtocolParams != null)
                {
                    if (sPara.Trim() == string.Empty)
                    {
                        sPara = sPara + "ProtocolParams='" + EscapeSqlLiteral(sProtocolParams) + "'";
                    }
                    else
                    {
                        sPara = sPara + ",ProtocolParams='" + EscapeSqlLiteral(sProtocolParams) + "'";
                    }
                }
                if (sProtocolID != null)
                {
                    if (sPara.Trim() == string.Empty)
                    {
                        sPara = sPara + "ProtocolID='" + EscapeSqlLiteral(sProtocolID) + "'";
                    }
                    else
                    {
                        sPara = sPara + ",ProtocolID='" + EscapeSqlLiteral(sProtocolID) + "'";
                    }
                }
                // Description follows the Address rule: a null or whitespace-only value leaves the
                // stored description untouched.
                if (sDes != null && sDes.Trim() != "")
                {
                    if (sPara.Trim() == string.Empty)
                    {
                        sPara = sPara + "Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                    else
                    {
                        sPara = sPara + ",Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                }
                // AppTagID is appended on every call, so every update rewrites it. For example,
                // sAppAddress "hostA", sProtocolParams null, sProtocolID "P1", sDes "" and
                // iAppTagID 3 give Address='…',ProtocolID='…',AppTagID=3, with the quoted parts as
                // EscapeSqlLiteral returns them.
                if (sPara.Trim() == string.Empty)
                {
                    sPara = sPara + "AppTagID=" + iAppTagID.ToString();
                }
                else
                {
                    sPara = sPara + ",AppTagID=" + iAppTagID.ToString();
                }
                if (sPara.Trim() == "")
                {
                    SetError(sSessionID, "ModifyAppEndPoint", "没有要修改的字段");
                    return false;
                }
                // The ID is compared as a quoted, escaped literal, so Reg_EndPoint IDs are matched
                // as text.
                string sSql = "UPDATE Reg_EndPoint SET " + sPara + " WHERE ID='" + EscapeSqlLiteral(sEndPointID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                // A row count of 0, meaning no Reg_EndPoint row has that ID, is reported as
                // "执行失败".
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "ModifyAppEndPoint", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // A unique-key violation, identified by the number in SQLErrorCodes.UNIQUE, gets a
                // fixed message instead of the server text. Any other SQL error passes its own
                // message through.
                if (eSql.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "ModifyAppEndPoint", "不能输入重复的协议编码和协议名");
                }
                else
                {
                    SetError(sSessionID, "ModifyAppEndPoint", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "ModifyAppEndPoint", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 添加集成组件连接点(匹配、更新)
        /// </summary>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="iAppTagID">应用标识</param>
        /// <param name="sAppAddress">IP地址</param>
        /// <param name="sProtocolParams">连接点协议参数</param>
        /// <param name="sProtocolID">连接点数据交换协议ID</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool AppendAppEndPoint(string sEndPointID, int iAppTagID, string sAppAddress, 
            string sProtocolParams, string sProtocolID, string sDes, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // As in ModifyAppEndPoint, the ID must be non-null and not just whitespace; the other
            // values are not checked before the insert.
            if (sEndPointID == null || sEndPointID.Trim().Length == 0)
            {
                SetError(sSessionID, "AppendAppEndPoint", "sEndPointID不能为空");
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // Placeholders {0} to {5} follow the column list: ID, Address, ProtocolID,
                // ProtocolParams, AppTagID and Description. The five strings are escaped and
                // placed inside quotes, while iAppTagID is written unquoted as a number. Unlike
                // the update, every column is written here whatever the argument holds.
                string sSql = "INSERT INTO Reg_EndPoint" +
                    "(ID,Address,ProtocolID,ProtocolParams,AppTagID,Description)" +
                    " VALUES('{0}','{1}','{2}','{3}',{4},'{5}')";
                sSql = string.Format(sSql, EscapeSqlLiteral(sEndPointID), EscapeSqlLiteral(sAppAddress), EscapeSqlLiteral(sProtocolID),
                    EscapeSqlLiteral(sProtocolParams), iAppTagID, EscapeSqlLiteral(sDes));
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                // A zero row count from the insert is reported as "执行失败".
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "AppendAppEndPoint", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // A duplicate key on insert is reported with the same fixed message that
                // ModifyAppEndPoint uses; other SQL errors keep the server message.
                if (eSql.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "AppendAppEndPoint", "不能输入重复的协议编码和协议名");
                }
                else
                {
                    SetError(sSessionID, "AppendAppEndPoint", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "AppendAppEndPoint", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 删除集成组件连接点(匹配、更新)
        /// </summary>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool DeleteAppEndPoint(string sEndPointID, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // The delete needs a non-blank ID. The check trims, so an ID of only spaces is refused
            // here.
            if (sEndPointID == null || sEndPointID.Trim().Length == 0)
            {
                SetError(sSessionID, "DeleteAppEndPoint", "sEndPointID不能为空");
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // Rows are removed by text ID; a foreign-key conflict here is not translated and
                // surfaces as the raw SQL message.
                string sSql = "DELETE FROM Reg_EndPoint WHERE ID='" + EscapeSqlLiteral(sEndPointID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                // No matching row gives "没有该记录" and false.
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "DeleteAppEndPoint", "没有该记录");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                SetError(sSessionID, "DeleteAppEndPoint", eSql.Message);
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "DeleteAppEndPoint", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 获得所有消息传送通道模板
        /// </summary>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public DataSet GetMsgChannelTemplates(string sSessionID)
        {
            if (!__bInit)
            {
                return null;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // Only rows flagged IsTemplate=1 are returned. Rows inserted by
                // AppendMsgChannelTemplate always carry that flag.
                string sSql = "SELECT * FROM Reg_MsgChannel WHERE IsTemplate=1";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dTable = dbUtility.GetDataAndCloseConnection(sSql);
                // Unlike GetAppEndPoints, an empty result returns null without calling SetError,
                // so no error text is stored when there are simply no templates.
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    // The DataSet here is named "Reg_MsgChannels", while GetMsgChannelTemplate
                    // names its single-row result "Reg_MsgChannel".
                    DataSet msgChannels = new DataSet("Reg_MsgChannels");
                    msgChannels.Tables.Add(dTable);
                    return msgChannels;
                }
                return null;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "GetMsgChannelTemplates", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 获得指定消息传送通道ID的消息传送通道模板
        /// </summary>
        /// <param name="sMsgChannelID">消息传送通道ID</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public DataSet GetMsgChannelTemplate(string sMsgChannelID, string sSessionID)
        {
            if (!__bInit)
            {
                return null;
            }
            // This check uses Length without Trim, so a whitespace-only ID passes and is looked up
            // as given.
            if (sMsgChannelID == null || sMsgChannelID.Length == 0)
            {
                SetError(sSessionID, "GetMsgChannelTemplate", "sMsgChannelID不能为空");
                return null;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // The lookup is by ID alone, without the IsTemplate=1 filter of
                // GetMsgChannelTemplates, so any Reg_MsgChannel row with this ID is returned.
                string sSql = "SELECT * FROM Reg_MsgChannel WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dTable = dbUtility.GetDataAndCloseConnection(sSql);
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    DataSet msgChannels = new DataSet("Reg_MsgChannel");
                    msgChannels.Tables.Add(dTable);
                    return msgChannels;
                }
                // No matching row returns null without storing an error.
                return null;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "GetMsgChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 修改消息传送通道模板(匹配、更新)
        /// </summary>
        /// <param name="sMsgChannelID">消息传送通道ID</param>
        /// <param name="sChannelName">消息传送通道名称</param>
        /// <param name="iOriginAppSys">原系统ID</param>
        /// <param name="iOriginAppType">原系统类型</param>
        /// <param name="iOriginAppTag">原系统标识</param>
        /// <param name="iOriginMsgType">原系统消息类型</param>
        /// <param name="iTargetAppSys">目标系统ID</param>
        /// <param name="iTargetAppType">目标系统类型</param>
        /// <param name="iTargetAppTag">目标系统标识</param>
        /// <param name="iTargetMsgType">目标消息类型</param>
        /// <param name="bIsSubscription">是否要处理订阅</param>
        /// <param name="bIsResponse">是否要处理应答</param>
        /// <param name="iMsgFilterID">消息过滤条件ID</param>
        /// <param name="sFilterExpression">过滤条件表达式</param>
        /// <param name="sChannelProcessors">消息通道处理器列表</param>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="sResponseChannelID">响应通道模板ID</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool ModifyMsgChannelTemplate(string sMsgChannelID, string sChannelName, 
            int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType,
            int iTargetAppSys, int iTargetAppType, int iTargetAppTag, int iTargetMsgType,
            bool bIsSubscription, bool bIsResponse, int iMsgFilterID, string sFilterExpression,
            string sChannelProcessors, string sEndPointID, string sResponseChannelID, string sDes, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // Only a null or zero-length ID is refused; whitespace is not trimmed before the
            // check.
            if (sMsgChannelID == null || sMsgChannelID.Length == 0)
            {
                SetError(sSessionID, "ModifyMsgChannelTemplate", "sMsgChannelID不能为空");
                return false;
            }

            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                string sSql = string.Empty;
                string sPara = string.Empty;
                // ChannelName is the only optional column. When it is null or blank it is left
                // out, and because each fragment ends with its own comma, the list then simply
                // starts at OriginAppSys. Every other column is always written, so callers must
                // pass the current values of fields they do not mean to change.
                if (sChannelName != null && sChannelName.Trim() != "")
                {
                    sPara = "ChannelName='" + EscapeSqlLiteral(sChannelName) + "',";
                }
                sPara = sPara + "OriginAppSys=" + iOriginAppSys.ToString() + ",";
                sPara = sPara + "OriginAppType=" + iOriginAppType.ToString() + ",";
                sPara = sPara + "OriginAppTag=" + iOriginAppTag.ToString() + ",";
                sPara = sPara + "OriginMsgType=" + iOriginMsgType.ToString() + ",";
                sPara = sPara + "TargetAppSys=" + iTargetAppSys.ToString() + ",";
                sPara = sPara + "TargetAppType=" + iTargetAppType.ToString() + ",";
                sPara = sPara + "TargetAppTag=" + iTargetAppTag.ToString() + ",";
                sPara = sPara + "TargetMsgType=" + iTargetMsgType.ToString() + ",";
                // The two flags are written as the literals 1 and 0.
                sPara = sPara + "IsSubscription=" + (bIsSubscription ? "1" : "0") + ",";
                sPara = sPara + "IsResponse=" + (bIsResponse ? "1" : "0") + ",";
                sPara = sPara + "MsgFilterID=" + iMsgFilterID.ToString() + ",";
                // The string columns are always written through EscapeSqlLiteral, so a null or
                // empty argument still overwrites the stored value with whatever EscapeSqlLiteral
                // returns for it.
                sPara = sPara + "FilterExpression='" + EscapeSqlLiteral(sFilterExpression) + "',";
                sPara = sPara + "ChannelProcessors='" + EscapeSqlLiteral(sChannelProcessors) + "',";
                sPara = sPara + "EndPointID='" + EscapeSqlLiteral(sEndPointID) + "',";
                sPara = sPara + "ResponseChannelID='" + EscapeSqlLiteral(sResponseChannelID) + "',";
                // Description is the last item and carries no trailing comma, which keeps the SET
                // list valid before the WHERE clause is appended.
                sPara = sPara + "Description='" + EscapeSqlLiteral(sDes) + "'";

                if (sPara.Trim() == "")
                {
                    SetError(sSessionID, "ModifyMsgChannelTemplate", "没有要修改的字段");
                    return false;
                }

                // The row is chosen by ID only; IsTemplate is neither checked nor changed, so the
                // update applies to whichever Reg_MsgChannel row has that ID.
                sSql = "UPDATE Reg_MsgChannel SET " + sPara + " WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                // Zero affected rows, meaning no channel with this ID, is reported as "执行失败".
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "ModifyMsgChannelTemplate", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // A unique-key violation is reported as a duplicate channel name; other SQL errors
                // keep their own message.
                if (eSql.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "ModifyMsgChannelTemplate", "不能输入重复的通道名");
                }
                else
                {
                    SetError(sSessionID, "ModifyMsgChannelTemplate", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "ModifyMsgChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 删除消息传送通道模板
        /// </summary>
        /// <param name="sMsgChannelID">消息传送通道ID</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool DeleteMsgChannelTemplate(string sMsgChannelID, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            if (sMsgChannelID == null || sMsgChannelID.Length == 0)
            {
                SetError(sSessionID, "DeleteMsgChannelTemplate", "sMsgChannelID不能为空");
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // The delete matches by ID only, like the update, and does not restrict itself to
                // template rows.
                string sSql = "DELETE FROM Reg_MsgChannel WHERE ID='" + EscapeSqlLiteral(sMsgChannelID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "DeleteMsgChannelTemplate", "没有该记录");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // A foreign-key conflict, whose number is held in SQLErrorCodes.FOREIGN_KEY, is
                // turned into a message asking the user to delete the related channel tasks first.
                // Every other SQL error keeps the server text.
                if (eSql.Number == SQLErrorCodes.FOREIGN_KEY)
                {
                    SetError(sSessionID, "DeleteMsgChannelTemplate", "请先删除相关的通道任务");
                }
                else
                {
                    SetError(sSessionID, "DeleteMsgChannelTemplate", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "DeleteMsgChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// Reports whether a Reg_MsgChannel row with the same eight origin and target values
        /// already exists. It returns true when the count is zero. It returns false when a match
        /// exists, storing "不能添加重复的通道" under the name CheckUnique, and also when the query throws,
        /// so a failed check blocks the caller's insert just as a duplicate would. Without
        /// initialisation it returns false and stores nothing.
        /// </summary>
        private bool CheckUnique(int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType, 
            int iTargetAppSys, int iTargetAppType, int iTargetAppTag, int iTargetMsgType, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // All eight values are ints placed unquoted in the WHERE clause. For example,
                // origin 1,2,0,5 and target 4,1,0,7 count only rows whose eight columns equal
                // exactly those numbers. A 0 is matched as the value 0, not treated as "any".
                string sSql = @"SELECT COUNT(ID) FROM Reg_MsgChannel WHERE OriginAppSys={0} AND OriginAppType={1} AND OriginAppTag={2} AND OriginMsgType={3} AND TargetAppSys={4} AND TargetAppType={5} AND TargetAppTag={6} AND TargetMsgType={7}";
                sSql = string.Format(sSql, iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType, 
                    iTargetAppSys, iTargetAppType, iTargetAppTag, iTargetMsgType);
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSql);
                // If the query returns no row at all, the channel is treated as unique.
                if (dt != null && dt.Rows.Count > 0)
                {
                    // COUNT yields one row with one column, and SQL Server returns COUNT as int,
                    // which is what this unboxing cast expects.
                    int iCount = (int)dt.Rows[0][0];
                    if (iCount > 0)
                    {
                        SetError(sSessionID, "CheckUnique", "不能添加重复的通道");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "CheckUnique", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 添加消息传送通道模板(匹配、更新)
        /// </summary>
        /// <param name="sMsgChannelID">消息传送通道ID</param>
        /// <param name="sChannelName">消息传送通道名称</param>
        /// <param name="iOriginAppSys">原系统ID</param>
        /// <param name="iOriginAppType">原系统类型</param>
        /// <param name="iOriginAppTag">原系统标识</param>
        /// <param name="iOriginMsgType">原系统消息类型</param>
        /// <param name="iTargetAppSys">目标系统ID</param>
        /// <param name="iTargetAppType">目标系统类型</param>
        /// <param name="iTargetAppTag">目标系统标识</param>
        /// <param name="iTargetMsgType">目标消息类型</param>
        /// <param name="bIsSubscription">是否要处理订阅</param>
        /// <param name="bIsResponse">是否要处理应答</param>
        /// <param name="iMsgFilterID">消息过滤条件ID</param>
        /// <param name="sFilterExpression">过滤条件表达式</param>
        /// <param name="sChannelProcessors">消息通道处理器列表</param>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="sResponseChannelID">响应通道模板ID</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool AppendMsgChannelTemplate(string sMsgChannelID, string sChannelName, 
            int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType,
            int iTargetAppSys, int iTargetAppType, int iTargetAppTag, int iTargetMsgType,
            bool bIsSubscription, bool bIsResponse, int iMsgFilterID, string sFilterExpression,
            string sChannelProcessors, string sEndPointID, string sResponseChannelID, string sDes, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // Unlike the modify and delete methods, this one trims before checking, so a
            // whitespace-only ID or name is refused.
            if (sMsgChannelID == null || sMsgChannelID.Trim() == string.Empty)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", "sMsgChannelID不能为空");
                return false;
            }
            if (sChannelName == null || sChannelName.Trim() == string.Empty)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", "sChannelName不能为空");
                return false;
            }
            // Only OriginAppSys, TargetAppSys and TargetAppType must be positive. The origin type,
            // both tags and both message types may be zero or negative.
            if (iOriginAppSys <= 0)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", "iOriginAppSys不能为空");
                return false;
            }
            if (iTargetAppSys <= 0)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", "iTargetAppSys不能为空");
                return false;
            }
            if (iTargetAppType <= 0)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", "iTargetAppType不能为空");
                return false;
            }
            // The uniqueness check runs on its own connection before this method creates the
            // insert connection. When it fails, the text GetError returns for the CheckUnique
            // entry is stored again under AppendMsgChannelTemplate. The caller then finds the
            // reason under this method's name, whether it was a duplicate or a query error.
            if (!CheckUnique(iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType,
                    iTargetAppSys, iTargetAppType, iTargetAppTag, iTargetMsgType, sSessionID))
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", GetError(sSessionID, "CheckUnique"));
                return false;
            }

            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // {10} is ResponseChannelID, placed after the target columns to match the column
                // list order. IsTemplate is the literal 1, so every row created here is a template
                // and appears in GetMsgChannelTemplates. Strings are escaped and quoted; numbers
                // and the 1/0 flags are unquoted.
                string sSql = "INSERT INTO Reg_MsgChannel" +
                    "(ID,ChannelName,OriginAppSys,OriginAppType,OriginAppTag,OriginMsgType,TargetAppSys,TargetAppType,TargetAppTag,TargetMsgType" +
                    ",ResponseChannelID,IsSubscription,IsResponse,MsgFilterID,FilterExpression,ChannelProcessors,EndPointID,IsTemplate,Description)" +
                    " VALUES('{0}','{1}',{2},{3},{4},{5},{6},{7},{8},{9}" +
                    ",'{10}',{11},{12},{13},'{14}','{15}','{16}',1,'{17}')";
                sSql = string.Format(sSql, EscapeSqlLiteral(sMsgChannelID), EscapeSqlLiteral(sChannelName), 
                    iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType,
                    iTargetAppSys, iTargetAppType, iTargetAppTag, iTargetMsgType,
                    EscapeSqlLiteral(sResponseChannelID), bIsSubscription ? "1" : "0", bIsResponse ? "1" : "0", iMsgFilterID, 
                    EscapeSqlLiteral(sFilterExpression), EscapeSqlLiteral(sChannelProcessors), EscapeSqlLiteral(sEndPointID), EscapeSqlLiteral(sDes));
                DbUtility dbUtility = new DbUtility(connSql, __log);
                // True is returned once the INSERT completes without an exception.
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                return true;
            }
            catch (SqlException eSql)
            {
                // A unique-key violation raised by the insert itself gets the same "不能添加重复的通道"
                // text that CheckUnique stores.
                if (eSql.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "AppendMsgChannelTemplate", "不能添加重复的通道");
                }
                else
                {
                    SetError(sSessionID, "AppendMsgChannelTemplate", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "AppendMsgChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 获得所有异常报告子通道模板
        /// </summary>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public DataSet GetExceptionChannelTemplates(string sSessionID)
        {
            if (!__bInit)
            {
                return null;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // Only template rows of the exception-report sub-channel table are listed. An
                // empty result returns null without storing an error, as in
                // GetMsgChannelTemplates.
                string sSql = "SELECT * FROM Reg_ExceptionReportSubChannel WHERE IsTemplate=1";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dTable = dbUtility.GetDataAndCloseConnection(sSql);
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    DataSet msgChannels = new DataSet("Reg_ExceptionReportSubChannels");
                    msgChannels.Tables.Add(dTable);
                    return msgChannels;
                }
                return null;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "GetExceptionChannelTemplates", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 修改异常报告子通道模板(匹配、更新)
        /// </summary>
        /// <param name="sChannelID">异常报告子通道ID</param>
        /// <param name="sChannelName">异常报告子通道名称</param>
        /// <param name="iOriginAppSys">原系统ID</param>
        /// <param name="iOriginAppType">原系统类型</param>
        /// <param name="iOriginAppTag">原系统标识</param>
        /// <param name="iOriginMsgType">原系统消息类型</param>
        /// <param name="sEndPointID">连接点ID</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool ModifyExceptionChannelTemplate(string sChannelID, string sChannelName,
            int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType,
            string sEndPointID, string sDes, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            // As with message channels, only a null or zero-length ID is refused here.
            if (sChannelID == null || sChannelID.Length == 0)
            {
                SetError(sSessionID, "ModifyExceptionChannelTemplate", "sChannelID不能为空");
                return false;
            }

            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                string sSql = string.Empty;
                string sPara = string.Empty;
                // ChannelName is optional as in ModifyMsgChannelTemplate. OriginAppSys,
                // OriginAppType, OriginAppTag, OriginMsgType, EndPointID and Description are
                // always written, so omitted strings overwrite the stored values. This table has
                // no target columns to set.
                if (sChannelName != null && sChannelName.Trim() != "")
                {
                    sPara = "ChannelName='" + EscapeSqlLiteral(sChannelName) + "',";
                }
                sPara = sPara + "OriginAppSys=" + iOriginAppSys.ToString() + ",";
                sPara = sPara + "OriginAppType=" + iOriginAppType.ToString() + ",";
                sPara = sPara + "OriginAppTag=" + iOriginAppTag.ToString() + ",";
                sPara = sPara + "OriginMsgType=" + iOriginMsgType.ToString() + ",";
                sPara = sPara + "EndPointID='" + EscapeSqlLiteral(sEndPointID) + "',";
                sPara = sPara + "Description='" + EscapeSqlLiteral(sDes) + "'";

                if (sPara.Trim() == "")
                {
                    SetError(sSessionID, "ModifyExceptionChannelTemplate", "没有要修改的字段");
                    return false;
                }

                // The update picks the row by ID alone and leaves IsTemplate unchanged.
                sSql = "UPDATE Reg_ExceptionReportSubChannel SET " + sPara + " WHERE ID='" + EscapeSqlLiteral(sChannelID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                // A missing row gives "执行失败"; a duplicate channel name is mapped to a fixed
                // message in the SQL handler below.
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "ModifyExceptionChannelTemplate", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                if (eSql.Number == SQLErrorCodes.UNIQUE)
                {
                    SetError(sSessionID, "ModifyExceptionChannelTemplate", "不能输入重复的通道名");
                }
                else
                {
                    SetError(sSessionID, "ModifyExceptionChannelTemplate", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "ModifyExceptionChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// 删除异常报告子通道模板
        /// </summary>
        /// <param name="sChannelID">异常报告子通道ID</param>
        /// <param name="sSessionID"></param>
        /// <returns></returns>
        [WebMethod]
        public bool DeleteExceptionChannelTemplate(string sChannelID, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            if (sChannelID == null || sChannelID.Length == 0)
            {
                SetError(sSessionID, "DeleteExceptionChannelTemplate", "sChannelID不能为空");
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // The delete matches by text ID only, whether or not the row is a template.
                string sSql = "DELETE FROM Reg_ExceptionReportSubChannel WHERE ID='" + EscapeSqlLiteral(sChannelID) + "'";
                DbUtility dbUtility = new DbUtility(connSql, __log);
                int iRetVal = dbUtility.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRetVal <= 0)
                {
                    SetError(sSessionID, "DeleteExceptionChannelTemplate", "没有该记录");
                    return false;
                }
                return true;
            }
            catch (SqlException eSql)
            {
                // A foreign-key conflict is translated into the same "delete the related channel
                // tasks first" message used for message channel templates.
                if (eSql.Number == SQLErrorCodes.FOREIGN_KEY)
                {
                    SetError(sSessionID, "DeleteExceptionChannelTemplate", "请先删除相关的通道任务");
                }
                else
                {
                    SetError(sSessionID, "DeleteExceptionChannelTemplate", eSql.Message);
                }
                __log.WriteDebug(eSql.StackTrace + eSql.Message);
                return false;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "DeleteExceptionChannelTemplate", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }

        /// <summary>
        /// Counts Reg_ExceptionReportSubChannel rows with the same four origin values. It returns
        /// true when none exist. It returns false when one does, storing "不能添加重复的通道" under
        /// CheckUniqueForExceptionChannel, when the query throws, or when the service is not
        /// initialised.
        /// </summary>
        private bool CheckUniqueForExceptionChannel(int iOriginAppSys, int iOriginAppType, 
            int iOriginAppTag, int iOriginMsgType, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            SqlConnection connSql = new SqlConnection(__sDbConStr);
            try
            {
                // The four ints are formatted unquoted. For example, 1,2,0,5 counts rows whose
                // OriginAppSys, OriginAppType, OriginAppTag and OriginMsgType are exactly 1, 2, 0
                // and 5.
                string sSql = @"SELECT COUNT(ID) FROM Reg_ExceptionReportSubChannel WHERE OriginAppSys={0} AND OriginAppType={1} AND OriginAppTag={2} AND OriginMsgType={3}";
                sSql = string.Format(sSql, iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType);
                DbUtility dbUtility = new DbUtility(connSql, __log);
                DataTable dt = dbUtility.GetDataAndCloseConnection(sSql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The single COUNT value is unboxed as int; any count above zero marks the
                    // origin combination as already taken.
                    int iCount = (int)dt.Rows[0][0];
                    if (iCount > 0)
                    {
                        SetError(sSessionID, "CheckUniqueForExceptionChannel", "不能添加重复的通道");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(sSessionID, "CheckUniqueForExceptionChannel", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (connSql.State == ConnectionState.Open)
                {
                    connSql.Close();
                }
            }
        }
    }
}
