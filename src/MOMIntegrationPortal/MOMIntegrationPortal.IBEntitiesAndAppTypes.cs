/*
 * Exposes web methods that read and maintain rows in SQL Server configuration tables: exception
 * report channel templates, entities with their application systems, application types arranged as
 * top-level and child rows, and message type schemas and extended properties. Each method first
 * returns a failure value when __bInit is false. It then checks the arguments it has rules for,
 * builds one SQL string, runs it through DbUtility or a SqlCommand, and in finally closes the
 * connection if it is still open. Failures are returned as false, -1 or null rather than thrown,
 * and the message is stored with SetError under the session ID and the method's own name, so
 * callers must read the text from there. Reads return null both when nothing matches and when an
 * error occurs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Services;

using SelsaRo.AIF.MOM.Common.WSBase;
using SelsaRo.AIF.MOM.Common.DB;
using SelsaRo.AIF.MOM.Common.MessageObjectModel;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
    public partial class MOMIntegrationPortal : WebServiceBase, IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
    {
        #region 对应AppTag创建异常补偿通道
        /// <summary>
        /// Inserts one template row, with IsTemplate fixed to 1, into
        /// Reg_ExceptionReportSubChannel, but only after CheckUniqueForExceptionChannel accepts the
        /// four origin values. Returns true on success. Only sChannelID, sChannelName and
        /// iOriginAppSys are validated here. iOriginAppType, iOriginAppTag and iOriginMsgType go
        /// into the statement as they are, so values of 0 or below are stored unchanged.
        /// </summary>
        [WebMethod]
        public bool AppendExceptionChannelTemplate(string sChannelID, string sChannelName, int iOriginAppSys, int iOriginAppType, int iOriginAppTag, int iOriginMsgType, string sEndPointID, string sDes, string sSessionID)
        {
            // When the service has not been initialised, the method returns false without calling
            // SetError, so no message is recorded for this case. The other methods handle it the
            // same way.
            if (!__bInit)
            {
                return false;
            }

            if (sChannelID == null || sChannelID.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendExceptionChannelTemplate", "sChannelID不能为空");
                return false;
            }
            if (sChannelName == null || sChannelName.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendExceptionChannelTemplate", "sChannelName不能为空");
                return false;
            }
            // iOriginAppSys must be greater than 0. A value of 0 or below is rejected with the
            // same wording used for the empty string checks above.
            if (iOriginAppSys <= 0)
            {
                base.SetError(sSessionID, "AppendExceptionChannelTemplate", "iOriginAppSys不能为空");
                return false;
            }
            #region 检查唯一性
            //检查已经存在于系统中的ID
            if (!CheckUniqueForExceptionChannel(iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType, sSessionID))
            {
                // CheckUniqueForExceptionChannel stores its own error under its own method name.
                // This line copies that text under AppendExceptionChannelTemplate, so a caller
                // that reads errors for this method finds the reason.
                base.SetError(sSessionID, "AppendExceptionChannelTemplate", base.GetError(sSessionID, "CheckUniqueForExceptionChannel"));
                return false;
            }
            #endregion

            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // Each string value is passed through EscapeSqlLiteral and placed inside single
                // quotes. The four integers are formatted straight into the statement as digits.
                string sSql = "INSERT INTO Reg_ExceptionReportSubChannel(ID,ChannelName,OriginAppSys,OriginAppType,OriginAppTag,OriginMsgType,EndPointID,IsTemplate,Description) VALUES('{0}','{1}',{2},{3},{4},{5},'{6}',1,'{7}')";
                sSql = string.Format(sSql, EscapeSqlLiteral(sChannelID), EscapeSqlLiteral(sChannelName), iOriginAppSys, iOriginAppType, iOriginAppTag, iOriginMsgType, EscapeSqlLiteral(sEndPointID), EscapeSqlLiteral(sDes));
                DbUtility du = new DbUtility(conn, __log);
                // The affected-row count is not checked. Any execution that does not throw counts
                // as success.
                du.ExecuteNonQueryAndCloseConnection(sSql);
                return true;
            }
            catch (SqlException ee)
            {
                // A SqlException whose Number equals SQLErrorCodes.UNIQUE means a unique
                // constraint rejected the row, and it is reported with a readable message. Any
                // other SQL error passes its own message through.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "AppendExceptionChannelTemplate", "不能添加重复的通道");
                }
                else
                {
                    base.SetError(sSessionID, "AppendExceptionChannelTemplate", ee.Message);
                }
                // Stack trace and message go to the debug log. The caller only receives the
                // message, through SetError.
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "AppendExceptionChannelTemplate", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            finally
            {
                // Closing only an open connection covers every path that left it open, such as an
                // exception thrown before or during execution.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        #endregion
        #region 实体代码管理
        /// <summary>
        /// 获取产品代码
        /// </summary>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>返回数据集</returns>
        [WebMethod]
        public DataSet GetIBEntities(string sSessionID)
        {
            #region 检查是否已经初始化了
            // Returns every entity joined to its app systems. The result is wrapped in a DataSet
            // named IB_Entities.
            if (!__bInit)
            {
                return null;
            }
            #endregion

            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // Because this is an INNER JOIN, an entity with no IB_AppSys row is left out, and
                // an entity with two app systems appears twice, once per app system. AppSysID and
                // AppSysName alias the IB_AppSys columns so they do not clash with IB_Entities.ID
                // and FriendName.
                string sSql = "SELECT IB_Entities.ID,IB_Entities.EntityTag,IB_Entities.FriendName,IB_Entities.ExtendProperties,IB_Entities.Description,IB_AppSys.ID AS AppSysID,IB_AppSys.AppSystem,IB_AppSys.FriendName AS AppSysName FROM IB_Entities INNER JOIN IB_AppSys ON IB_Entities.ID=IB_AppSys.EntityID";

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                // An empty result returns null. Null is also returned on errors and when the
                // service is uninitialised, so callers cannot tell these cases apart by the return
                // value alone.
                if (dtbl != null && dtbl.Rows.Count > 0)
                {
                    DataSet dsSub = new DataSet("IB_Entities");
                    dsSub.Tables.Add(dtbl);
                    return dsSub;
                }
                return null;
            }
            catch (Exception ee)
            {
                //设置错误
                base.SetError(sSessionID, "GetIBEntities", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 修改实体代码
        /// </summary>
        /// <param name="iEntityID">实体代码ID</param>
        /// <param name="sEntityTag">实体代码</param>
        /// <param name="sFriendName">实体代码别名</param>
        /// <param name="sExtendProperties">扩展属性</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool ModifyIBEntity(int iEntityID, string sEntityTag, string sFriendName, string sExtendProperties, string sDes, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return false;
            }
            #endregion
            // A null sExtendProperties becomes an empty string, because ExtendProperties is
            // written on every update below. Passing null therefore stores an empty value in that
            // column.
            if (sExtendProperties == null)
            {
                sExtendProperties = "";
            }
            // iEntityID must be greater than 0. It is the only value that selects the row to
            // update.
            if (iEntityID <= 0)
            {
                base.SetError(sSessionID, "ModifyIBEntity", "iEntityID不能为负值");
                return false;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                // The SET list is built by appending Column=value pairs, with a comma only when
                // sFields already holds a pair. EntityTag, FriendName and Description are included
                // only when non-blank, so a blank argument leaves that column unchanged. Example,
                // with values shown before escaping: sEntityTag 'E1', sFriendName null,
                // sExtendProperties '' and sDes 'd' give
                // EntityTag='E1',ExtendProperties='',Description='d'.
                string sFields = string.Empty;

                if (sEntityTag != null && sEntityTag.Trim() != "")
                {
                    sFields = "EntityTag='" + EscapeSqlLiteral(sEntityTag) + "'";
                }
                if (sFriendName != null && sFriendName.Trim() != "")
                {
                    if (sFields.Trim() == string.Empty)
                    {
                        sFields = sFields + "FriendName='" + EscapeSqlLiteral(sFriendName) + "'";
                    }
                    else
                    {
                        sFields = sFields + ",FriendName='" + EscapeSqlLiteral(sFriendName) + "'";
                    }
                }
                // Unlike the other columns, ExtendProperties is added with no non-blank test.
                // Every call therefore overwrites it, even when the caller meant to change only
                // the tag or name.
                if (sFields.Trim() == string.Empty)
                {
                    sFields = sFields + "ExtendProperties='" + EscapeSqlLiteral(sExtendProperties) + "'";
                }
                else
                {
                    sFields = sFields + ",ExtendProperties='" + EscapeSqlLiteral(sExtendProperties) + "'";
                }
                if (sDes != null && sDes.Trim() != "")
                {
                    if (sFields.Trim() == string.Empty)
                    {
                        sFields = sFields + "Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                    else
                    {
                        sFields = sFields + ",Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                }

                if (sFields.Trim() == "")
                {
                    base.SetError(sSessionID, "ModifyIBEntity", "没有要修改的字段");
                    return false;
                }
                // iEntityID is an int, so it is appended as plain digits with no quoting.
                string sSql = "UPDATE IB_Entities SET " + sFields + " WHERE ID=" + iEntityID.ToString();

                DbUtility du = new DbUtility(conn, __log);
                // A count of 0 means no row has that ID. This is reported as the failure "执行失败"
                // instead of success.
                int iRet = du.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRet <= 0)
                {
                    base.SetError(sSessionID, "ModifyIBEntity", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException ee)
            {
                // A unique-constraint violation, for example an updated value already held by
                // another row under a unique index, gets a readable message. Other SQL errors pass
                // their own text through.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "ModifyIBEntity", "不能输入重复的应用系统代码");
                }
                else
                {
                    base.SetError(sSessionID, "ModifyIBEntity", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "ModifyIBEntity", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 删除实体代码
        /// </summary>
        /// <param name="iEntityID">要删除的实体代码的ID</param>
        /// <param name="sSessionID">会话</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool DeleteIBEntity(int iEntityID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return false;
            }
            #endregion

            if (iEntityID <= 0)
            {
                base.SetError(sSessionID, "DeleteIBEntity", "iEntityID不能为负值");
                return false;
            }

            // The delete runs inside an explicit transaction on a connection opened in this
            // method. This lets a zero-row result be rolled back before returning.
            SqlConnection conn = new SqlConnection(__sDbConStr);
            SqlTransaction trans = null;
            try
            {
                string sSql = "DELETE FROM IB_Entities WHERE ID=" + iEntityID.ToString();


                SqlCommand cmd = new SqlCommand(sSql, conn);
                // The connection must be open before BeginTransaction can be called.
                conn.Open();

                // cmd.Transaction must be set: ADO.NET refuses to run a command on a connection
                // with a pending local transaction unless the command is enlisted in it.
                trans = conn.BeginTransaction();
                cmd.Transaction = trans;

                int iRet = cmd.ExecuteNonQuery();
                // No affected rows means the ID did not exist. The transaction is rolled back and
                // the connection closed before returning false.
                if (iRet <= 0)
                {
                    base.SetError(sSessionID, "DeleteIBEntity", "没有该记录");
                    trans.Rollback();
                    conn.Close();
                    return false;
                }

                // Commit happens only after exactly the rows matching the ID were removed. The
                // connection is then closed here rather than left to finally.
                trans.Commit();
                conn.Close();
                return true;
            }
            catch (SqlException ee)
            {
                // Rollback is tried only when the transaction was started and the connection is
                // still open. Errors from Rollback itself are swallowed, so the original
                // exception's message is the one reported.
                if (trans != null && conn.State == ConnectionState.Open)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch { }
                }

                // A foreign-key violation means other rows still reference this entity. The
                // message tells the caller to delete the child product modules first.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.FOREIGN_KEY)
                {
                    base.SetError(sSessionID, "DeleteIBEntity", "请先删除子产品模块");
                }
                else
                {
                    base.SetError(sSessionID, "DeleteIBEntity", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);

                return false;
            }
            catch (Exception ee)
            {
                if (trans != null && conn.State == ConnectionState.Open)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch { }
                }

                base.SetError(sSessionID, "DeleteIBEntity", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 添加实体代码
        /// </summary>
        /// <param name="sEntityTag">实体名称</param>
        /// <param name="sFriendName">FriendName</param>
        /// <param name="sAppSys">应用系统</param>
        /// <param name="sFriendNameForAppSys">FriendNameApp</param>
        /// <param name="sExtendProperties">扩展字段</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>成功则返回实体代码ID,失败则返回-1</returns>
        [WebMethod]
        public int AppendIBEntity(string sEntityTag, string sFriendName, string sAppSys, string sFriendNameForAppSys, string sExtendProperties, out int iAppSysID, string sDes, string sSessionID)
        {
            // Creates an IB_Entities row and its first IB_AppSys row in one transaction, and
            // returns the new entity ID with the new app system ID in iAppSysID. iAppSysID is set
            // first because an out parameter must be assigned on every return path. It stays -1
            // whenever no IB_AppSys row is read back.
            iAppSysID = -1;

            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return -1;
            }
            #endregion
            // The four name arguments must be non-blank. sExtendProperties and sDes are not
            // checked and go straight to EscapeSqlLiteral.
            if (sEntityTag == null || sEntityTag.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendIBEntity", "sEntityTag不能为空");
                return -1;
            }
            if (sFriendName == null || sFriendName.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendIBEntity", "sFriendName不能为空");
                return -1;
            }
            if (sAppSys == null || sAppSys.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendIBEntity", "sAppSys不能为空");
                return -1;
            }
            if (sFriendNameForAppSys == null || sFriendNameForAppSys.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendIBEntity", "sFriendNameForAppSys不能为空");
                return -1;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);
            SqlTransaction trans = null;

            try
            {
                // Appending ';SELECT @@identity' makes the same batch return the identity value
                // just generated in this session. That value is read below from the first cell of
                // the result.
                string sSql = "INSERT INTO IB_Entities(EntityTag,FriendName,ExtendProperties,Description) VALUES('" + EscapeSqlLiteral(sEntityTag) + "','" + EscapeSqlLiteral(sFriendName) + "','" + EscapeSqlLiteral(sExtendProperties) + "','" + EscapeSqlLiteral(sDes) + "');SELECT @@identity";

                DbUtility du = new DbUtility(conn, __log);
                // Both inserts go through the DbUtility instance that began this transaction. They
                // are committed together or, if Commit is never reached, rolled back together in
                // finally.
                trans = du.BeginTransaction();
                DataTable dtbl = du.GetDataAndKeepConnection(sSql);
                if (dtbl.Rows.Count > 0)
                {
                    // The identity arrives as a numeric value and is converted through its string
                    // form. For example, 42 becomes "42" and then the int 42.
                    int iEntityID = int.Parse(dtbl.Rows[0][0].ToString());
                    // A non-positive ID returns -1 without committing. The finally block then
                    // rolls back the entity insert.
                    if (iEntityID > 0)
                    {
                        // The app system row is linked to the new entity through EntityID and gets
                        // an empty Description. The entity's own sDes is not copied to it.
                        sSql = "INSERT INTO IB_AppSys(AppSystem,FriendName,EntityID,Description) VALUES('" + EscapeSqlLiteral(sAppSys) + "','" + EscapeSqlLiteral(sFriendNameForAppSys) + "'," + iEntityID.ToString() + ",'');SELECT @@identity";


                        dtbl = du.GetDataAndKeepConnection(sSql);
                        // If this statement returns no row, iAppSysID stays -1, but the
                        // transaction is still committed and the entity ID is still returned.
                        if (dtbl.Rows.Count > 0)
                        {

                            iAppSysID = int.Parse(dtbl.Rows[0][0].ToString());

                        }

                        // After Commit, SqlTransaction.Connection becomes null. The finally block
                        // relies on that to skip the rollback for a committed transaction.
                        trans.Commit();
                        return iEntityID;

                    }
                    else
                    {
                        return -1;
                    }

                }
                else
                {
                    return -1;
                }
            }
            catch (SqlException ee)
            {
                // A duplicate in either insert ends up here. Since Commit was not reached, the
                // finally block rolls back both statements.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "AppendIBEntity", "不能输入重复的代码");
                }
                else
                {
                    base.SetError(sSessionID, "AppendIBEntity", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "AppendIBEntity", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            finally
            {
                //没有提交的事务在关闭连接前回滚
                if (trans != null && trans.Connection != null)
                {
                    // Errors from Rollback are ignored so they do not replace the return value
                    // already chosen by the try or catch block.
                    try
                    {
                        trans.Rollback();
                    }
                    catch { }
                }
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        #endregion

        #region 子产品模块
        /// <summary>
        /// 获取顶层子产品模块
        /// </summary>
        /// <param name="iAppSysID">实体代码ID</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>返回数据集</returns>
        [WebMethod]
        public DataSet GetAppTypesForIB(int iAppSysID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return null;
            }
            #endregion
            // Top-level app types are looked up per app system, so iAppSysID must be greater than
            // 0.
            if (iAppSysID <= 0)
            {
                base.SetError(sSessionID, "GetAppTypesForIB", "iAppSysID不能为负值");
                return null;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // ParentID IS NULL keeps only top-level app types for this app system. Their
                // children are fetched with GetSubAppTypesForIB, one level at a time.
                string sSql = "SELECT * FROM IB_AppType WHERE ParentID IS NULL AND AppSysID=" + iAppSysID.ToString();

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                if (dtbl != null && dtbl.Rows.Count > 0)
                {
                    DataSet dsSub = new DataSet("IB_AppType");
                    dsSub.Tables.Add(dtbl);
                    return dsSub;
                }
                return null;
            }
            catch (Exception ee)
            {
                //设置错误
                base.SetError(sSessionID, "GetAppTypesForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取子产品模块
        /// </summary>
        /// <param name="iParentID">子产品模块ID</param>
        /// <param name="iAppSysID">实体代码ID</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>返回数据集</returns>
        [WebMethod]
        public DataSet GetSubAppTypesForIB(int iParentID, int iAppSysID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return null;
            }
            #endregion
            if (iAppSysID <= 0)
            {
                base.SetError(sSessionID, "GetSubAppTypesForIB", "iAppSysID不能为负值");
                return null;
            }
            // iParentID must be greater than 0, because the query compares ParentID with it
            // directly and cannot express the top level.
            if (iParentID <= 0)
            {
                base.SetError(sSessionID, "GetSubAppTypesForIB", "iParentID不能为负值");
                return null;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // Returns only the direct children of iParentID within iAppSysID. Grandchildren
                // need another call that passes a child's ID as iParentID.
                string sSql = string.Format("SELECT * FROM IB_AppType WHERE AppSysID={0} AND ParentID={1}", iAppSysID, iParentID);

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                if (dtbl != null && dtbl.Rows.Count > 0)
                {
                    // The wrapping DataSet is named IB_SubAppType, which differs from the
                    // IB_AppType name used for top-level results.
                    DataSet dsSub = new DataSet("IB_SubAppType");
                    dsSub.Tables.Add(dtbl);
                    return dsSub;
                }
                return null;
            }
            catch (Exception ee)
            {
                //设置错误
                base.SetError(sSessionID, "GetSubAppTypesForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 修改子产品模块
        /// </summary>
        /// <param name="iAppTypeID">子产品模块ID</param>
        /// <param name="sAppType">子产品模块</param>
        /// <param name="sFriendName">子产品模块别名</param>
        /// <param name="sExtendProperties">扩展属性</param>
        /// <param name="sDes">描述</param>
        /// <param name="iAppSysID">实体代码ID</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool ModifyAppTypeForIB(int iAppTypeID, string sAppType, string sFriendName, string sExtendProperties, string sDes, int iAppSysID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return false;
            }
            #endregion
            // A null sExtendProperties becomes an empty string, because ExtendProperties is
            // written on every update below.
            if (sExtendProperties == null)
            {
                sExtendProperties = "";
            }
            if (iAppTypeID <= 0)
            {
                base.SetError(sSessionID, "ModifyAppTypeForIB", "iAppTypeID不能为负值");
                return false;
            }
            if (iAppSysID <= 0)
            {
                base.SetError(sSessionID, "ModifyAppTypeForIB", "iAppSysID不能为负值");
                return false;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                // The SET list is built the same way as in ModifyIBEntity, with AppType in place
                // of EntityTag. Example: sAppType null, sFriendName 'F', sExtendProperties 'x',
                // sDes null and iAppSysID 3 give FriendName='F',ExtendProperties='x',AppSysID='3'.
                string sFields = string.Empty;

                if (sAppType != null && sAppType.Trim() != "")
                {
                    sFields = "AppType='" + EscapeSqlLiteral(sAppType) + "'";
                }
                if (sFriendName != null && sFriendName.Trim() != "")
                {
                    if (sFields.Trim() == string.Empty)
                    {
                        sFields = sFields + "FriendName='" + EscapeSqlLiteral(sFriendName) + "'";
                    }
                    else
                    {
                        sFields = sFields + ",FriendName='" + EscapeSqlLiteral(sFriendName) + "'";
                    }
                }
                if (sFields.Trim() == string.Empty)
                {
                    sFields = sFields + "ExtendProperties='" + EscapeSqlLiteral(sExtendProperties) + "'";
                }
                else
                {
                    sFields = sFields + ",ExtendProperties='" + EscapeSqlLiteral(sExtendProperties) + "'";
                }
                // AppSysID is written on every update, so the same call can move an app type to a
                // different app system. ParentID is never changed by this method.
                if (sFields.Trim() == string.Empty)
                {
                    sFields = sFields + "AppSysID='" + iAppSysID.ToString() + "'";
                }
                else
                {
                    sFields = sFields + ",AppSysID='" + iAppSysID.ToString() + "'";
                }
                if (sDes != null && sDes.Trim() != "")
                {
                    if (sFields.Trim() == string.Empty)
                    {
                        sFields = sFields + "Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                    else
                    {
                        sFields = sFields + ",Description='" + EscapeSqlLiteral(sDes) + "'";
                    }
                }

                if (sFields.Trim() == "")
                {
                    base.SetError(sSessionID, "ModifyAppTypeForIB", "没有要修改的字段");
                    return false;
                }
                // Only iAppTypeID selects the row. A count of 0 below means that ID does not
                // exist.
                string sSql = "UPDATE IB_AppType SET " + sFields + " WHERE ID=" + iAppTypeID.ToString();

                DbUtility du = new DbUtility(conn, __log);
                int iRet = du.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRet <= 0)
                {
                    base.SetError(sSessionID, "ModifyAppTypeForIB", "执行失败");
                    return false;
                }
                return true;
            }
            catch (SqlException ee)
            {
                // A unique-constraint violation on the updated values gets a readable message.
                // Other SQL errors pass their own text through.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "ModifyAppTypeForIB", "不能输入重复的子系统代码");
                }
                else
                {
                    base.SetError(sSessionID, "ModifyAppTypeForIB", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "ModifyAppTypeForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 删除子产品模块
        /// </summary>
        /// <param name="iAppTypeID">子产品模块ID</param>
        /// <param name="sSessionID">会话</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool DeleteAppTypeForIB(int iAppTypeID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return false;
            }
            #endregion
            if (iAppTypeID <= 0)
            {
                base.SetError(sSessionID, "DeleteAppTypeForIB", "iAppTypeID不能为负值");
                return false;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                // Unlike DeleteIBEntity, this is a single statement with no explicit transaction.
                // A zero-row result therefore needs no rollback.
                string sSql = "DELETE FROM IB_AppType WHERE ID=" + iAppTypeID.ToString();

                DbUtility du = new DbUtility(conn, __log);
                int iRet = du.ExecuteNonQueryAndCloseConnection(sSql);
                if (iRet <= 0)
                {
                    base.SetError(sSessionID, "DeleteAppTypeForIB", "没有该记录");
                    return false;
                }
                return true;
            }
            catch (SqlException ee)
            {
                // A foreign-key violation means rows still reference this app type. The message
                // asks the caller to delete its message types and app tags first.
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.FOREIGN_KEY)
                {
                    base.SetError(sSessionID, "DeleteAppTypeForIB", "请先删除消息类型和应用标识");
                }
                else
                {
                    base.SetError(sSessionID, "DeleteAppTypeForIB", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "DeleteAppTypeForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 添加顶层子产品模块
        /// </summary>
        /// <param name="sAppType">子产品模块代码</param>
        /// <param name="sFriendName">FriendName</param>
        /// <param name="iAppSysID">实体代码ID</param>
        /// <param name="sExtendProperties">扩展字段</param>
        /// <param name="sDes">描述</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>成功则返回子产品模块ID,失败则返回-1</returns>
        [WebMethod]
        public int AppendAppTypeForIB(string sAppType, string sFriendName, string sExtendProperties, string sDes, int iAppSysID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return -1;
            }
            #endregion
            // iAppSysID must be greater than 0 because the new row is stored under that app
            // system.
            if (iAppSysID <= 0)
            {
                base.SetError(sSessionID, "AppendAppTypeForIB", "iAppSysID不能为0或负值");
                return -1;
            }
            if (sAppType == null || sAppType.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendAppTypeForIB", "sAppType不能为空");
                return -1;
            }
            if (sFriendName == null || sFriendName.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendAppTypeForIB", "sFriendName不能为空");
                return -1;
            }

            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // ParentID is omitted from the column list, unlike in AppendSubAppTypeForIB, so
                // the row is created as a top-level app type of iAppSysID.
                string sSql = "INSERT INTO IB_AppType(AppType,FriendName,AppSysID,ExtendProperties,Description) VALUES('{0}','{1}',{2},'{3}','{4}');SELECT @@identity";
                sSql = string.Format(sSql, EscapeSqlLiteral(sAppType), EscapeSqlLiteral(sFriendName), iAppSysID, EscapeSqlLiteral(sExtendProperties), EscapeSqlLiteral(sDes));

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                // The first cell holds the identity returned by SELECT @@identity, and it is
                // returned as the new ID. An empty result gives -1.
                if (dtbl.Rows.Count > 0)
                {
                    return int.Parse(dtbl.Rows[0][0].ToString());
                }
                else
                {
                    return -1;
                }
            }
            catch (SqlException ee)
            {
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "AppendAppTypeForIB", "不能输入重复的子系统代码");
                }
                else
                {
                    base.SetError(sSessionID, "AppendAppTypeForIB", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "AppendAppTypeForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 添加子产品模块
        /// </summary>
        /// <param name="sAppType">子产品模块代码</param>
        /// <param name="sFriendName">FriendName</param>
        /// <param name="iAppSysID">实体代码ID</param>
        /// <param name="sExtendProperties">扩展字段</param>
        /// <param name="sDes">描述</param>
        /// <param name="iParentID">父子产品模块ID</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>成功则返回子产品模块ID,失败则返回-1</returns>
        [WebMethod]
        public int AppendSubAppTypeForIB(string sAppType, string sFriendName, string sExtendProperties, string sDes, int iAppSysID, int iParentID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return -1;
            }
            #endregion
            if (iAppSysID <= 0)
            {
                base.SetError(sSessionID, "AppendSubAppTypeForIB", "iAppSysID不能为0或负值");
                return -1;
            }
            // iParentID must be greater than 0. Whether it names an existing app type of the same
            // app system is not checked here.
            if (iParentID <= 0)
            {
                base.SetError(sSessionID, "AppendSubAppTypeForIB", "iParentID不能为0或负值");
                return -1;
            }
            if (sAppType == null || sAppType.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendSubAppTypeForIB", "sAppType不能为空");
                return -1;
            }
            if (sFriendName == null || sFriendName.Trim() == string.Empty)
            {
                base.SetError(sSessionID, "AppendSubAppTypeForIB", "sFriendName不能为空");
                return -1;
            }
            SqlConnection conn = new SqlConnection(__sDbConStr);
            try
            {
                // This is the same insert as in AppendAppTypeForIB with ParentID added, so the new
                // row is listed by GetSubAppTypesForIB(iParentID, iAppSysID).
                string sSql = "INSERT INTO IB_AppType(AppType,FriendName,AppSysID,ParentID,ExtendProperties,Description) VALUES('{0}','{1}',{2},{3},'{4}','{5}');SELECT @@identity";
                sSql = string.Format(sSql, EscapeSqlLiteral(sAppType), EscapeSqlLiteral(sFriendName), iAppSysID, iParentID, EscapeSqlLiteral(sExtendProperties), EscapeSqlLiteral(sDes));

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                // A parse failure on the identity value would throw and be caught below, which
                // also yields -1.
                if (dtbl.Rows.Count > 0)
                {
                    return int.Parse(dtbl.Rows[0][0].ToString());
                }
                else
                {
                    return -1;
                }
            }
            catch (SqlException ee)
            {
                if (ee.Number == SelsaRo.AIF.MOM.Common.Error.SQLErrorCodes.UNIQUE)
                {
                    base.SetError(sSessionID, "AppendSubAppTypeForIB", "不能输入重复的子系统代码");
                }
                else
                {
                    base.SetError(sSessionID, "AppendSubAppTypeForIB", ee.Message);
                }
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            catch (Exception ee)
            {
                base.SetError(sSessionID, "AppendSubAppTypeForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return -1;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        #endregion

        #region 消息类型
        /// <summary>
        /// 显示实体产品下所有消息类型
        /// </summary>
        /// <param name="iAppTypeID">子产品模块ID</param>
        /// <param name="sSessionID">会话标识</param>
        /// <returns>数据集</returns>
        [WebMethod]
        public DataSet GetMsgTypesForIB(int iAppTypeID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return null;
            }
            #endregion
            // Message types are read per app type, so iAppTypeID must be greater than 0.
            if (iAppTypeID <= 0)
            {
                base.SetError(sSessionID, "GetMsgTypesForIB", "iAppTypeID不能为负值");
                return null;
            }
            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                // In LIKE, _ matches any single character. This filter therefore excludes every
                // MsgType that ends in SrvDes preceded by at least one character, such as
                // 'Order_SrvDes' and also 'OrderXSrvDes'.
                string sSql = string.Format("SELECT * FROM V_IB_MsgType WHERE AppTypeID={0} AND MsgType not like '%_SrvDes'", iAppTypeID);

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                if (dtbl != null && dtbl.Rows.Count > 0)
                {
                    // Setting ID as the primary key lets callers use Rows.Find by ID on the
                    // returned table. If ID values repeat, this assignment throws and the method
                    // returns null through the catch block.
                    dtbl.PrimaryKey = new DataColumn[1] { dtbl.Columns["ID"] };
                    DataSet dsSub = new DataSet("IB_MsgType");
                    dsSub.Tables.Add(dtbl);
                    return dsSub;
                }
                return null;
            }
            catch (Exception ee)
            {
                //设置错误
                base.SetError(sSessionID, "GetMsgTypesForIB", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

		/// <summary>
		/// 根据MsgTypeID获取相应的MsgSchema
		/// </summary>
		[WebMethod]
		public string GetMsgSchemaForIB(int iMsgTypeID, string sSessionID)
		{
			#region 检查是否已经初始化了
			if (!__bInit)
			{
				return null;
			}
			#endregion

			if (iMsgTypeID <= 0)
			{
				base.SetError(sSessionID, "GetMsgSchemaForIB", "iMsgTypeID不能为负值");
				return null;
			}
			SqlConnection conn = new SqlConnection(__sDbConStr);

			try
			{
				// WITH (NOLOCK) reads without taking shared locks, so the value may come from a
				// change that is not yet committed.
				string sSql = string.Format("SELECT MsgSchema FROM IB_MsgType WITH (NOLOCK) WHERE ID={0}", iMsgTypeID );

				DbUtility du = new DbUtility(conn, __log);
				DataTable dtbl = du.GetDataAndCloseConnection(sSql);
				// Null is returned when the ID has no row or its MsgSchema is NULL. Rows[0][0] is
				// MsgSchema because it is the only selected column.
				if (dtbl != null && dtbl.Rows.Count > 0 && !dtbl.Rows[0].IsNull("MsgSchema"))
				{
					return dtbl.Rows[0][0] as string;
				   
				}
				return null;
			}
			catch (Exception ee)
			{
				//设置错误
				base.SetError(sSessionID, "GetMsgSchemaForIB", ee.Message);
				__log.WriteDebug(ee.StackTrace + ee.Message);
				return null;
			}
			finally
			{
				if (conn.State == ConnectionState.Open)
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 根据AppTag信息获取相应的MsgSchema，该信息是公开的
        /// </summary>
        [WebMethod]
        public string GetMsgSchemaForIBByAppTagID(int iAppTagID, string sSessionID)
        {
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return null;
            }
            #endregion

            if (iAppTagID <= 0)
            {
                base.SetError(sSessionID, "GetMsgSchemaForIBByAppTagID", "iAppTagID不能为负值");
                return null;
            }
            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                // The schema is looked up through the V_MOMSrvDesc view by AppTagID, also with
                // NOLOCK. If several rows match, only the first is used, and with no ORDER BY
                // which row comes first is not defined.
                string sSql = string.Format("SELECT MsgSchema FROM V_MOMSrvDesc WITH (NOLOCK) WHERE AppTagID={0}", iAppTagID );

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                // As in GetMsgSchemaForIB, a missing row or a NULL MsgSchema returns null without
                // setting an error.
                if (dtbl != null && dtbl.Rows.Count > 0 && !dtbl.Rows[0].IsNull("MsgSchema"))
                {
                    return dtbl.Rows[0][0] as string;

                }
                return null;
            }
            catch (Exception ee)
            {
                //设置错误
                base.SetError(sSessionID, "GetMsgSchemaForIBByAppTagID", ee.Message);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取扩展信息
        /// </summary>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <param name="sSessionID">Session标识</param>
        /// <returns>消息类型中的扩展字段的相关信息</returns>
        [WebMethod]
        public string GetMsgTypeExPropertiesForIB(int iMsgTypeID, string sSessionID)
        {
            // sError holds the text passed to SetError on each failure path of this method.
            string sError = "";
            #region 检查是否已经初始化了
            if (!__bInit)
            {
                return null;
            }
            #endregion
            if (iMsgTypeID <= 0)
            {
                sError = "iMsgTypeID不能为负值";
                base.SetError(sSessionID, "GetMsgTypeExPropertiesForIB", sError);
                return null;
            }
            SqlConnection conn = new SqlConnection(__sDbConStr);

            try
            {
                string sSql = string.Format("SELECT ExtendProperties FROM IB_MsgType WHERE ID={0}", iMsgTypeID);

                DbUtility du = new DbUtility(conn, __log);
                DataTable dtbl = du.GetDataAndCloseConnection(sSql);
                // Unlike the schema getters, a missing row or a NULL ExtendProperties is recorded
                // as an error, not only returned as null. Callers can therefore tell this case
                // apart from an uninitialised service, which sets no error.
                if (dtbl != null && dtbl.Rows.Count > 0 && !dtbl.Rows[0].IsNull("ExtendProperties"))
                {
                    return dtbl.Rows[0][0] as string;
                }
                sError = "ExtendProperties字段值为空.";
                base.SetError(sSessionID, "GetMsgTypeExPropertiesForIB", sError);
                
                return null;

            }
            catch (Exception ee)
            {
                sError = ee.Message;
                //设置错误
                base.SetError(sSessionID, "GetMsgTypeExPropertiesForIB", sError);
                __log.WriteDebug(ee.StackTrace + ee.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

       
        #endregion

    }
}
