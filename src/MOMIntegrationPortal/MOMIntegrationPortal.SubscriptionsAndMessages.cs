/*
 * Extends the portal web service with calls that subscribe a target consumer to a source message
 * type, read message schemas, run caller-supplied SQL, clean up messages and channels through
 * helper objects, and build a SQL script that recreates a message type. SubscibeByNewConsumer
 * turns each text tag into a numeric ID through MsgHelper, each lookup scoped by the one before it
 * (entity, then app type, then message type or app tag). It stops with null at the first
 * unresolved ID, makes sure the target message type exists and is bound to the target app tag,
 * then inserts the channel. Most failures are stored per session through SetError and written to
 * __log instead of being thrown. The private lookups share one pattern: they return null or -1
 * when __bInit is false, open a fresh SqlConnection from __sDbConStr, read the first cell of the
 * first row, and close the connection in finally if it is still open.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Xml.Serialization;
using System.Web.Services;
using System.Xml.XPath;

using SelsaRo.AIF.MOM.Common.MessageObjectModel;
using SelsaRo.AIF.MOM.MOMMessageFilter;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
    public partial class MOMIntegrationPortal: Common.WSBase.WebServiceBase,IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
    {
        /// <summary>
        /// Returns sMsgChannelID on success, the ID of an existing identical channel when that
        /// channel cannot be deleted first, and null on any other failure, with the reason stored
        /// under the session. The origin app tag and the filter expression are optional, and
        /// sTargetMsgType is not checked here because an unknown target message type is created
        /// further down.
        /// </summary>
        [WebMethod]
        public string SubscibeByNewConsumer(string sMsgChannelID, string sChannelName, string sOriginEntity, string sOriginAppType, string sOriginAppTag, string sOriginMsgType, string sTargetEntity, string sTargetAppType, string sTargetAppTag, string sTargetMsgType, string sFilterExpression, string sExtendProperties, string sSessionID)
        {
            // ret holds the latest error text; it is passed to SetError and the log but never
            // returned, so callers must read the session error to learn why null came back.
            string ret = "";
            try
            {
                //************************入参检查-start********************
                if (sOriginEntity == null || sOriginEntity.Trim().Length == 0)
                {
                    // Blank means null or whitespace only, since the length is tested after Trim.
                    // Each failed check stores the message, logs it and returns null.
                    ret = "方法SubscibeByNewConsumer中sOriginEntity参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                if (sOriginAppType == null || sOriginAppType.Trim().Length == 0)
                {
                    ret = "方法SubscibeByNewConsumer中sOriginAppType参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                if (sOriginMsgType == null || sOriginMsgType.Trim().Length == 0)
                {
                    ret = "方法SubscibeByNewConsumer中sOriginMsgType参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                if (sTargetEntity == null || sTargetEntity.Trim().Length == 0)
                {
                    ret = "方法SubscibeByNewConsumer中sTargetEntity参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                if (sTargetAppType == null || sTargetAppType.Trim().Length == 0)
                {
                    ret = "方法SubscibeByNewConsumer中sTargetAppType参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                if (sTargetAppTag == null || sTargetAppTag.Trim().Length == 0)
                {
                    ret = "方法SubscibeByNewConsumer中sTargetAppTag参数不能为空";
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }
                //************************入参检查-end********************
                //OriginAppSys
                int iOrgnAppSysID = MsgHelper.ConvertEntityTagToAppSysID(sOriginEntity);
                // The converters report "not found" as zero or a negative number, so every
                // required ID is tested with <= 0; the app type is looked up within the app system
                // just found, and the message type within that app type.
                if (iOrgnAppSysID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有源应用系统信息[AppSys={0}]", sOriginEntity);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                //OriginAppType
                int iOrgnAppTypeID = MsgHelper.ConvertAppTypeToAppTypeID(iOrgnAppSysID, sOriginAppType);
                if (iOrgnAppTypeID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有源应用类型信息[AppType={0}", sOriginAppType);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);

                    return null;
                }

                //OriginMsgType
                int iOrgnMsgTypeID = MsgHelper.ConvertMsgTypeToMsgTypeID(iOrgnAppTypeID, sOriginMsgType);
                if (iOrgnMsgTypeID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有源消息类型信息[MsgType={0}", sOriginMsgType);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }
                // Read from the source message type's IB_MsgType row; -1 when there is no row, the
                // column is DBNull or the query fails, and the value goes into the new channel
                // without a check.
                int iMsgFilterID = this.GetMsgFilterId(iOrgnMsgTypeID);

                //OriginAppTag
                int iOrgnAppTagID = -1;
                // The origin app tag stays -1 when blank; when given, its lookup result is used as
                // returned, without the <= 0 test applied to the other IDs.
                if (sOriginAppTag != null && sOriginAppTag.Trim().Length > 0)
                {
                    iOrgnAppTagID = MsgHelper.ConvertAppTagToAppTagID(iOrgnAppTypeID, sOriginAppTag);
                }

                //TargetAppSys
                int iTgetAppSysID = MsgHelper.ConvertEntityTagToAppSysID(sTargetEntity);
                // The target side repeats the source chain, but here the app tag is required
                // because it is needed both to find the endpoint and to bind the target message
                // type.
                if (iTgetAppSysID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有目标端点信息[AppSys={0};ID={1}]", sTargetEntity, iTgetAppSysID);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                //TargetAppType
                int iTgetAppTypeID = MsgHelper.ConvertAppTypeToAppTypeID(iTgetAppSysID, sTargetAppType);
                if (iTgetAppTypeID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有目标端点信息[AppType={0};ID={1}]", sTargetAppType, iTgetAppTypeID);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                //TargetAppTag
                int iTgetAppTagID = MsgHelper.ConvertAppTagToAppTagID(iTgetAppTypeID, sTargetAppTag);
                if (iTgetAppTagID <= 0)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有目标应用标识信息[AppTag={0}", sTargetAppTag);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                //TargetAppEndPoint
                string sTgetEndPointID = this.GetAppEndPointId(iTgetAppTagID);
                // GetAppEndPointId returns null both when IB_EndPoint has no row for the tag and
                // when the query throws, so both cases end here.
                if (sTgetEndPointID == null)
                {
                    ret = string.Format("SubscibeByNewConsumer：没有目标端点信息[AppTag={0};ID={1}]", sTargetAppTag, iTgetAppTagID);
                    SetError(sSessionID, "SubscibeByNewConsumer", ret);
                    __log.WriteDebug(ret);
                    return null;
                }

                //目标消息类型
                int iTargetMsgTypeID = MsgHelper.ConvertMsgTypeToMsgTypeID(iTgetAppTypeID, sTargetMsgType);
                // An unknown target message type is created on the fly under whichever category
                // GetFirstMsgTypeCategoryId returns, and must then be bound to the target app tag;
                // each of these three steps returns null when it fails.
                if (iTargetMsgTypeID <= 0)
                {
                    int iMsgTypeCategoryID = this.GetFirstMsgTypeCategoryId();
                    if (iMsgTypeCategoryID <= 0)
                    {
                        ret = "SubscibeByNewConsumer：没有MsgTypeCategory信息。";
                        SetError(sSessionID, "SubscibeByNewConsumer", ret);
                        __log.WriteDebug(ret);
                        return null;
                    }
                    // sTargetMsgType is passed in two argument positions, and the result is the
                    // new type's ID, checked with the same <= 0 rule.
                    iTargetMsgTypeID = AppendMsgTypeForIB(true, sTargetMsgType, sTargetMsgType, "", "", iTgetAppTypeID, iMsgTypeCategoryID, -1, "", sSessionID);
                    if (iTargetMsgTypeID <= 0)
                    {
                        ret = "SubscibeByNewConsumer：目标MsgType添加失败[" + sTargetMsgType + " ]。";
                        SetError(sSessionID, "SubscibeByNewConsumer", ret);
                        __log.WriteDebug(ret);
                        return null;
                    }
                    bool bSuccess = this.AppendMsgTypeAndAppTagRelationForIB(iTgetAppTagID, iTargetMsgTypeID, sSessionID);
                    if (!bSuccess)
                    {
                        ret = "SubscibeByNewConsumer：绑定MsgType和AppTag失败[" + sTargetMsgType + " ]。";
                        SetError(sSessionID, "SubscibeByNewConsumer", ret);
                        __log.WriteDebug(ret);
                        return null;                       
                    }
                }
                else
                {
                    // An existing type is bound only when ExistMsgTypeAndAppTagRelation reports no
                    // relation, so repeated subscriptions do not append the same relation again.
                    bool bExist = ExistMsgTypeAndAppTagRelation(iTgetAppTagID, iTargetMsgTypeID);
                    if (!bExist)
                    {
                        bool bSuccess = this.AppendMsgTypeAndAppTagRelationForIB(iTgetAppTagID, iTargetMsgTypeID, sSessionID);
                        if (!bSuccess)
                        {
                            ret = "SubscibeByNewConsumer：绑定MsgType和AppTag失败[" + sTargetMsgType + " ]。";
                            SetError(sSessionID, "SubscibeByNewConsumer", ret);
                            __log.WriteDebug(ret);
                            return null;
                        }
                    }
                }                
                //唯一性检查
                string sSameChannelID = null;
                // CheckUniqueForIB returns false when a channel with the same eight source and
                // target IDs exists, and reports its ID through sSameChannelID. That channel is
                // deleted so the new one replaces it; if deletion fails, the old ID is returned as
                // the result and no new channel is added.
                if (!CheckUniqueForIB(
                        iOrgnAppSysID, iOrgnAppTypeID, iOrgnAppTagID, iOrgnMsgTypeID,
                        iTgetAppSysID, iTgetAppTypeID, iTgetAppTagID, iTargetMsgTypeID,
                        out sSameChannelID, sSessionID))
                {
                    //已存在相同的消息通道时先删除，删除失败则返回已有的消息通道ID
                    bool bRet = DeleteMsgChannelForIBInTransaction(sSameChannelID, sSessionID);
                    if (!bRet)
                    {
                        return sSameChannelID;
                    }
                    
                }


                //**********************处理MsgFilter.xml-start***************
                if (sFilterExpression != null && sFilterExpression.Length > 0)
                {
                    // The filter XML is parsed into ConditionExpressionsFilter and written back
                    // out so that an XPath condition can gain namespace mappings from the source
                    // message schema. Any exception here is stored and logged but does not stop
                    // the subscription; sFilterExpression then keeps the caller's original text.
                    try
                    {
                        XmlDocument xmlFilterExpression = new XmlDocument();
                        xmlFilterExpression.LoadXml(sFilterExpression);
                        ConditionExpressionsFilter oFilter = new ConditionExpressionsFilter(new CommonDatas(null));
                        // When Init returns false the namespace step is skipped, but the filter
                        // object is still serialized below.
                        if (oFilter.Init(xmlFilterExpression))
                        {
                            if (oFilter.Expression.Script != null)
                            {
                                if (oFilter.Expression.Script.Interpreter.Type == EnumInterpreterType.XPath)
                                {
                                    XPath xPath = (XPath)oFilter.Expression.Script.Script;
                                    if (xPath != null)
                                    {
                                        // A null table is replaced by an empty one so the Count
                                        // test can run; namespaces already present in the filter
                                        // are kept and the schema is not consulted.
                                        if (xPath.NameSpaces == null)
                                        {
                                            xPath.NameSpaces = new Hashtable();
                                        }
                                        if (xPath.NameSpaces.Count == 0)
                                        {
                                            //检查xpath中是否有名称空间前缀
                                            int iColonIndex = xPath.Value.IndexOf(":");
                                            // Any colon in the XPath text triggers the schema
                                            // lookup, e.g. /ns0:Order has ':' at index 4; this
                                            // includes a colon inside a string literal or an axis
                                            // such as child::. An expression with no colon keeps
                                            // the empty table.
                                            if (iColonIndex >= 0)
                                            {
                                                string xmlSchemas = GetMsgSchemaForIB(iOrgnMsgTypeID, sSessionID);
                                                if (xmlSchemas != null && xmlSchemas.Length > 0)
                                                {
                                                    // The table is built from the schema text and the
                                                    // expression; a null or empty result leaves the
                                                    // filter's empty table in place.
                                                    Hashtable htNameSpaces = Common.XPath.NamespaceUtil.QueryScalarWithExpression(xmlSchemas, xPath.Value);
                                                    if (htNameSpaces != null && htNameSpaces.Count > 0)
                                                    {
                                                        xPath.NameSpaces = htNameSpaces;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }                            
                            }
                        }
                        // The stored filter is the re-serialized object model, including any
                        // namespaces added above, not the caller's exact text.
                        XmlDocument xmlNewFilterExpression = new XmlDocument();
                        xmlNewFilterExpression.AppendChild(oFilter.ToXmlNode(xmlNewFilterExpression));
                        sFilterExpression = xmlNewFilterExpression.OuterXml;
                    }
                    catch (Exception ex)
                    {
                        this.SetError(sSessionID, "SubscibeByNewConsumer", ex.Message);
                        this.__log.WriteDebug(ex.StackTrace + ex.Message);
                    }
                }                
                //**********************处理MsgFilter.xml-end***************
                if (AppendMsgChannelForIB(sMsgChannelID, sChannelName,
                                        iOrgnAppSysID, iOrgnAppTypeID, iOrgnAppTagID, iOrgnMsgTypeID,
                                        iTgetAppSysID, iTgetAppTypeID, iTgetAppTagID, iTargetMsgTypeID,
                                        true, false, iMsgFilterID, sFilterExpression, 
                                        "", sTgetEndPointID, "", sExtendProperties, "", sSessionID))
                {
                    // On success the caller's own sMsgChannelID is returned, so the caller chooses
                    // the new channel's ID.
                    return sMsgChannelID;
                }

                //失败看日志信息
                string errorMsg = base.GetError(sSessionID, "AppendMsgChannelForIB");
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    errorMsg = "SubscibeByNewConsumer：AppendMsgChannelForIB失败[" + errorMsg + " ]。";
                }
                else
                {
                    errorMsg = "SubscibeByNewConsumer：AppendMsgChannelForIB失败[未知原因]。";
                }
                
                SetError(sSessionID, "SubscibeByNewConsumer", errorMsg);
                __log.WriteDebug(errorMsg);
                return null;
            }
            catch (Exception ex)
            {
                // With IsExternalDBConnection set the exception reaches the caller; otherwise it
                // is stored under the session and null is returned like any other failure.
                if (IsExternalDBConnection)
                {
                    //非AIF场景
                    throw ex;
                }
                SetError(sSessionID, "SubscibeByNewConsumer", ex.Message);
                __log.WriteDebug(ex.StackTrace + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the ID of the first IB_EndPoint row for the app tag, or null when not
        /// initialised, when no row matches, or when the query throws. The finally block closes the
        /// connection only if it is still open after the call.
        /// </summary>
        private string GetAppEndPointId(int iAppTagID)
        {
            if (!__bInit)
            {
                return null;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                string strSQL = "SELECT ID FROM IB_EndPoint WITH (NOLOCK) WHERE AppTagID=" + iAppTagID.ToString();
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                DataTable dt = dbUtil.GetDataAndCloseConnection(strSQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The cast needs the ID column to come back as a string; any other type throws
                    // InvalidCastException, which the catch turns into null.
                    return (string)dt.Rows[0][0];
                }
                return null;
            }
            catch (Exception ex)
            {
                __log.WriteDebug(ex.StackTrace + ex.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Returns the MsgFilterID of the IB_MsgType row with the given ID, or -1 when not
        /// initialised, when no row exists or when the query fails. A DBNull in the column makes
        /// the int cast throw, which also ends in -1.
        /// </summary>
        private int GetMsgFilterId(int iMsgTypeID)
        {
            if (!__bInit)
            {
                return -1;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                string strSQL = "SELECT MsgFilterID FROM IB_MsgType WITH (NOLOCK) WHERE ID=" + iMsgTypeID.ToString();
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                DataTable dt = dbUtil.GetDataAndCloseConnection(strSQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return (int)dt.Rows[0][0];
                }
                return -1;
            }
            catch (Exception ex)
            {
                __log.WriteDebug(ex.StackTrace + ex.Message);
                return -1;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Returns the ID of one MOM_MsgTypeCategories row. TOP 1 has no ORDER BY, so when several
        /// categories exist the database decides which one comes back. -1 means not initialised, an
        /// empty table or an error.
        /// </summary>
        private int GetFirstMsgTypeCategoryId()
        {
            if (!__bInit)
            {
                return -1;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                string strSQL = "SELECT TOP 1 ID FROM MOM_MsgTypeCategories WITH (NOLOCK)";
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                DataTable dt = dbUtil.GetDataAndCloseConnection(strSQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return (int)dt.Rows[0][0];
                }
                return -1;
            }
            catch (Exception ex)
            {
                __log.WriteDebug(ex.StackTrace + ex.Message);
                return -1;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Resolves the three text identifiers in turn and returns GetMsgSchemaForIB's result. No
        /// ID is tested for &lt;= 0 here, so an unknown entity or type is passed down as is;
        /// exceptions are stored under the session and give null.
        /// </summary>
        [WebMethod]
        public string GetMsgSchemaByMsgEntity(string sEntityTag, string sAppType, string sMsgType, string sSessionID)
        {
            try
            {
                int iAppSysID = MsgHelper.ConvertEntityTagToAppSysID(sEntityTag);
                int iAppTypeID = MsgHelper.ConvertAppTypeToAppTypeID(iAppSysID, sAppType);
                int iMsgTypeID = MsgHelper.ConvertMsgTypeToMsgTypeID(iAppTypeID, sMsgType);
                return GetMsgSchemaForIB(iMsgTypeID, sSessionID);
            }
            catch (Exception ex)
            {
                this.SetError(sSessionID, "GetMsgSchemaByMsgEntity", ex.Message);
                this.__log.WriteDebug(ex.StackTrace + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs sSql exactly as given and wraps the resulting table in a new DataSet. An
        /// uninitialised service, an empty result and an error all return null; only an error is
        /// also stored under the session.
        /// </summary>
        [WebMethod]
        public DataSet GetData(string sSql, string sSessionID)
        {
            if (!__bInit)
            {
                return null;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                DataTable dt = dbUtil.GetDataAndCloseConnection(sSql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataSet ds = new DataSet();
                    ds.Tables.Add(dt);
                    return ds;
                }
                return null;
            }
            catch (Exception ex)
            {
                this.SetError(sSessionID, "GetData", ex.Message);
                this.__log.WriteDebug(ex.StackTrace + ex.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Returns true only when the statement reports at least one affected row; a statement that
        /// runs without error but affects no rows gives false.
        /// </summary>
        [WebMethod]
        public bool ExecuteNonQuery(string sSql, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                int iRet = dbUtil.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRet <= 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                this.SetError(sSessionID, "ExecuteNonQuery", ex.Message);
                this.__log.WriteDebug(ex.StackTrace + ex.Message);
                return false;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        [WebMethod]
        public bool DeleteMsgTypeForWF(int appTagID, string sSessionID)
        {
            if (!__bInit)
            {
                return false;
            }
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                string procedureName = "spDel_MsgType_By_WF";
                SqlParameter[] paras = new SqlParameter[]
					{
						new SqlParameter("@AppTagID", SqlDbType.Int)
					};
                paras[0].Value = appTagID;
                Common.DB.DbUtility dbUtil = new Common.DB.DbUtility(con, __log);
                dbUtil.ExecuteProcedureAndCloseConnection(procedureName, paras);
                return true;
            }
            catch (Exception ex)
            {
                this.SetError(sSessionID, "DeleteMsgTypeForWF", ex.Message);
                this.__log.WriteDebug(ex.StackTrace + ex.Message);
                return false;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// False comes back in two cases: when MsgHelper is null, with no error stored, and when
        /// termination fails, with the helper's description stored under the session and logged.
        /// </summary>
        [WebMethod]
        public bool TerminateMessagePublish(string msgId, string sSessionID)
        {
            if (MsgHelper != null)
            {
                string sDescription="";
                bool bSuccess = MsgHelper.TerminateMessagePublish(msgId, out sDescription);
                if (!bSuccess)
                {
                    SetError(sSessionID, "TerminateMessagePublish", sDescription);
                    __log.WriteDebug(sDescription);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as CleanInvalidMessage returns; false only when MsgHelper is null.
        /// Exceptions from the helper are not caught here.
        /// </summary>
        [WebMethod]
        public bool CleanInvalidMessages(string sSessionID)
        {
            if (MsgHelper != null)
            {                
                MsgHelper.CleanInvalidMessage(0);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Channel cleanup needs MsgChannelHelper; the workflow message type step runs only if
        /// MsgHelper is also set, and skipping it does not change the true result.
        /// </summary>
        [WebMethod]
        public bool CleanInvalidChannels(string sSessionID)
        {
            if (MsgChannelHelper != null)
            {
                MsgChannelHelper.CleanInvalidChannels();
                if (MsgHelper != null)
                {
                    //清信道的同时，把工作流的除首尾节点之外的转节点删除。
                    MsgHelper.DelWFMsgType();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Calls SetValidate before serializing the message with ToXml. Returns an empty string,
        /// not null, when MsgHelper is null or no message is found.
        /// </summary>
        [WebMethod]
        public string GetPubMsgContent(string msgId, string sSessionID)
        {
            if (MsgHelper != null)
            {
                string sDescription="";
                MOMMessage msg = MsgHelper.GetPubMsg(msgId, false, out sDescription);
                if (msg != null)
                {
                    msg.SetValidate();
                    return msg.ToXml();
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a T-SQL script that, when run, finds or creates the entity and app system for
        /// entityTag and each app type layer, then inserts or updates the message type using this
        /// database's schema and extended properties. A message type with any IB_AppTag_MsgType row
        /// is refused with an empty string and a session error. The script ends with go, the batch
        /// separator used by SQL Server tools.
        /// </summary>
        public string CreateMsgTypeSQL(bool bCustomize, string msgTypeCategory, string entityTag, string entityName, AppTypeLayer appTypeTopLayer, string msgType, string msgTypeName, int msgTypeID, string sSessionID)
        {
            SqlConnection con = new SqlConnection(__sDbConStr);
            try
            {
                string sql = string.Format("select * from IB_AppTag_MsgType where MsgTypeID={0}", msgTypeID);
                SqlCommand cmd = new SqlCommand(sql, con);
                con.Open();

                SqlDataReader reader = cmd.ExecuteReader();
                // Only the existence of a row matters; the reader and connection are closed on
                // both branches before anything else happens.
                if (reader.HasRows)
                {
                    reader.Close();
                    con.Close();
                    string err = "指令消息不能导出脚本.";
                    this.SetError(sSessionID, "CreateMsgTypeSQL", err);
                    this.__log.WriteDebug(err);
                    return "";
                }
                else
                {
                    reader.Close();
                    con.Close();

                    // The category and the XPathFilter filter are found by name when the script
                    // runs. The app system is found through IB_Entities by entity tag; when it is
                    // missing, an entity and then an app system are inserted, and @@identity from
                    // each insert supplies the next ID.
                    string os = "declare @AppSysID int,@AppTypeID int,@MsgTypeID int,@MsgTypeCategoryID int,@MsgFilterID int,@ParentAppTypeID int \r\n";
                    os += string.Format("select @MsgTypeCategoryID=ID from MOM_MsgTypeCategories where MsgTypeCategory='{0}' \r\n", EscapeSqlLiteral(msgTypeCategory));
                    os += "select @MsgFilterID=ID from IB_MsgFilter where FilterName='XPathFilter' \r\n";
                    os += string.Format("select @AppSysID=IB_AppSys.ID from IB_AppSys,IB_Entities where IB_Entities.ID=IB_AppSys.EntityID and IB_Entities.EntityTag='{0}' \r\n", EscapeSqlLiteral(entityTag));
                    os += "if @AppSysID is null \r\n";
                    os += "begin \r\n";
                    os += string.Format("insert into IB_Entities(EntityTag,FriendName)values('{0}','{1}') \r\n", EscapeSqlLiteral(entityTag), EscapeSqlLiteral(entityName));
                    os += string.Format("insert into IB_AppSys(AppSystem,FriendName,EntityID)values('{0}','{1}',@@identity) \r\n", EscapeSqlLiteral(entityTag), EscapeSqlLiteral(entityName));
                    os += "set @AppSysID=@@identity \r\n";
                    os += "end \r\n";
                    os += "set @ParentAppTypeID=0 \r\n";
                    // Emits one lookup-or-insert block per layer, following ChildAppType down from
                    // the top layer. @ParentAppTypeID carries the previous layer's ID, so for
                    // layers A then B, a newly inserted B gets ParentID set to A's ID, while the
                    // top layer starts with parent 0 and is never updated. Each layer is looked up
                    // by name within @AppSysID only.
                    while (appTypeTopLayer != null)
                    {
                        // Reset first because a SELECT that matches no row leaves the variable
                        // unchanged, which would carry the previous layer's ID into this one.
                        os += "set @AppTypeID=0 \r\n";
                        os += string.Format("select @AppTypeID=ID from IB_AppType where AppType='{0}' and AppSysID=@AppSysID \r\n", EscapeSqlLiteral(appTypeTopLayer.AppType));
                        os += "if @AppTypeID is null or @AppTypeID=0 \r\n";
                        os += "begin \r\n";
                        os += string.Format("insert into IB_AppType(AppType,FriendName,AppSysID)values('{0}','{1}',@AppSysID) \r\n", EscapeSqlLiteral(appTypeTopLayer.AppType), EscapeSqlLiteral(appTypeTopLayer.AppTypeName));
                        os += "select @AppTypeID=@@identity \r\n";
                        os += "if @ParentAppTypeID>0 \r\n";
                        os += "begin \r\n";
                        os += "update IB_AppType set ParentID=@ParentAppTypeID where ID=@AppTypeID \r\n";
                        os += "end \r\n";
                        os += "end \r\n";
                        os += "set @ParentAppTypeID=@AppTypeID \r\n";
                        appTypeTopLayer = appTypeTopLayer.ChildAppType;
                    }
                    // The message type is matched by name within the last app type the loop
                    // resolved; if found, its schema, extended properties and Customize flag are
                    // overwritten instead of inserted.
                    os += string.Format("select @MsgTypeID=ID from IB_MsgType where MsgType='{0}' and AppTypeID=@AppTypeID \r\n", EscapeSqlLiteral(msgType));
                    os += "if @MsgTypeID is null \r\n";
                    os += "begin \r\n";
                    // Schema and extended properties are embedded as string literals, so their
                    // single quotes are doubled here, and null or empty values become empty
                    // strings; the other text values go through EscapeSqlLiteral instead.
                    string sMsgSchema = this.GetMsgSchemaForIB(msgTypeID, sSessionID);
                    if (!string.IsNullOrEmpty(sMsgSchema))
                    {
                        sMsgSchema = sMsgSchema.Replace("'", "''");
                    }
                    else
                    {
                        sMsgSchema = "";
                    }
                    string sMsgTypeExProp = this.GetMsgTypeExPropertiesForIB(msgTypeID, sSessionID);
                    if (!string.IsNullOrEmpty(sMsgTypeExProp))
                    {
                        sMsgTypeExProp = sMsgTypeExProp.Replace("'", "''");
                    }
                    else
                    {
                        sMsgTypeExProp = "";
                    }
                    // Customize is written as the literal 1 or 0 from bCustomize. The category and
                    // filter IDs come from the variables set at the top of the script, so they
                    // stay NULL if those names do not exist in the target database.
                    os += string.Format("insert into IB_MsgType(MsgType,FriendName,MsgSchema,AppTypeID,MsgTypeCategoryID,MsgFilterID,ExtendProperties,Customize) \r\n values('{0}','{1}','{2}',@AppTypeID,@MsgTypeCategoryID,@MsgFilterID,'{3}',{4}) \r\n", EscapeSqlLiteral(msgType), EscapeSqlLiteral(msgTypeName), sMsgSchema, sMsgTypeExProp, bCustomize ? "1" : "0");
                    os += "end \r\n";
                    os += "else \r\n";
                    os += "begin \r\n";
                    os += string.Format("update IB_MsgType set MsgSchema='{0}',ExtendProperties='{1}',Customize={2} where ID=@MsgTypeID \r\n", sMsgSchema, sMsgTypeExProp, bCustomize ? "1" : "0");
                    os += "end \r\n";
                    os += "go \r\n";
                    return os;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to open the connection, gives an empty string
                // and stores the message under the session.
                this.SetError(sSessionID, "CreateMsgTypeSQL", ex.Message);
                this.__log.WriteDebug(ex.StackTrace + ex.Message);
                return "";
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }
    }
}
