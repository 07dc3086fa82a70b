/*
 * Builds a T-SQL registration script for one application tag and returns it as text without
 * running it. It first reads the tag's linked message type and endpoint over one connection, then
 * closes that connection. It then emits find-or-insert blocks in dependency order: entity and app
 * system, each app type layer, the app tag, its endpoint, the message type, and the
 * tag-to-message-type link. On any exception it records the error for the session, logs it and
 * returns an empty string. The interface members forward login, logout and error lookup to the
 * base class.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Messaging;
using System.Text;


using SelsaRo.AIF.MOM;
using SelsaRo.AIF.MOM.Common;
using SelsaRo.AIF.MOM.Common.WSBase;


namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
    #region 系统中的模型

    public partial class MOMIntegrationPortal : WebServiceBase, IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
    {
        /// <summary>
        /// Static settings shared by every instance of the partial class; none of them is
        /// referenced inside CreateAppTagInterfaceSQL.
        /// </summary>
        private static string __sLogKey = "MOMPortal_LOG";
        private static string __sDbConKey = "MOMPortal_DBCON";
        private static string __sCfgPath = @"\UFMOMCF\MOMIntegrationPortal\MOMIntegrationPortal.xml";

        private static string __sAppID = "MOMIntegrationPortal";
        private static string __sDbID = "MOMMGR";


        

        #region 生成注册SQL

        /// <summary>
        /// appTypeTopLayer is a chain linked through ChildAppType and is walked from the top layer
        /// down. bCustomize and bPlugin are written as 1 or 0, but bPlugin only takes effect when
        /// the tag is newly inserted.
        /// </summary>
        public string CreateAppTagInterfaceSQL(bool bCustomize,bool bPlugin, 
                                                string entityTag,string entityName,AppTypeLayer appTypeTopLayer,
                                                string appTag, string appTagName, 
                                                string appTagExProp, int appTagID, string appTagDesc,
                                                string sSessionID)
        {
            // Created outside the try so that the finally block can check its State and close it
            // if an exception left it open.
            SqlConnection cn = new SqlConnection(__sDbConStr);
            try
            {
                string sSQL="";

                //查找消息类型
                int iMsgType = -1;
                string sMsgTypeTag = "", sMsgTypeName = "";
                // appTagID is an int, so it is formatted in without quoting; top 1 takes only the
                // first linked message type.
                sSQL = string.Format("select top 1 MsgTypeID from IB_AppTag_MsgType where AppTagID={0}", appTagID);
                SqlCommand cmd = new SqlCommand(sSQL, cn);
                cn.Open();
                SqlDataReader dr = cmd.ExecuteReader();
                // With no link row, iMsgType stays -1 and the message type tag and name stay
                // empty, so the script later looks up and may insert a message type with an empty
                // MsgType.
                if (dr.HasRows)
                {
                    if (dr.Read())
                        iMsgType = dr.GetInt32(0);
                    dr.Close();
                    // Each reader is closed before the next ExecuteReader because the same
                    // connection is reused for every query.
                    if (iMsgType > 0)
                    {
                        sSQL = string.Format("select MsgType,FriendName from IB_MsgType where ID={0}", iMsgType);
                        cmd = new SqlCommand(sSQL, cn);
                        dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                            if (dr.Read())
                            {
                                // A NULL in either column makes GetString throw, which ends in the
                                // catch block and an empty result.
                                sMsgTypeTag = dr.GetString(0);
                                sMsgTypeName = dr.GetString(1);
                            }
                        dr.Close();
                    }
                }
                else
                    dr.Close();

                //查找地址
                string sEndPointAddress="",sEndPointProtocol="",sEndPointProtocolParams="";
                sSQL = string.Format("select top 1 Address,ProtocolID,ProtocolParams from IB_EndPoint where AppTagID={0}", appTagID);
                cmd = new SqlCommand(sSQL, cn);
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                    if (dr.Read())
                    {
                        // A NULL column becomes an empty string, and single quotes are doubled so
                        // the value can sit inside a quoted literal, e.g. a'b becomes a''b.
                        sEndPointAddress = dr.IsDBNull(0) ? "" : dr.GetString(0).Replace("'", "''");
                        sEndPointProtocol = dr.IsDBNull(1) ? "" : dr.GetString(1).Replace("'", "''");
                        sEndPointProtocolParams = dr.IsDBNull(2) ? "" : dr.GetString(2).Replace("'", "''");
                    }
                dr.Close();

                // From here on nothing touches the database; the rest only builds the script
                // string.
                cn.Close();

                // Each value placed between quotes in the script passes through EscapeSqlLiteral
                // or is quote-doubled.
                entityTag = EscapeSqlLiteral(entityTag);
                entityName = EscapeSqlLiteral(entityName);
                appTag = EscapeSqlLiteral(appTag);
                appTagName = EscapeSqlLiteral(appTagName);
                appTagDesc = EscapeSqlLiteral(appTagDesc);
                sMsgTypeTag = EscapeSqlLiteral(sMsgTypeTag);
                sMsgTypeName = EscapeSqlLiteral(sMsgTypeName);

                sSQL = "declare @AppSysID int,@AppTypeID int,@AppTagID int,@EndpointID nvarchar(50),@MsgTypeID int,@MsgTypeCategoryID int,@MsgFilterID int,@ParentAppTypeID int \r\n";

                //处理应用系统
                sSQL += string.Format("select @AppSysID=IB_AppSys.ID from IB_AppSys,IB_Entities where IB_Entities.ID=IB_AppSys.EntityID and IB_Entities.EntityTag='{0}' \r\n", entityTag);
                // The entity must be inserted first, because the app system row takes its EntityID
                // from @@identity of that insert.
                sSQL += "if @AppSysID is null \r\n";
                sSQL += "begin \r\n";
                sSQL += string.Format("insert into IB_Entities(EntityTag,FriendName)values('{0}','{1}') \r\n", entityTag, entityName);
                sSQL += string.Format("insert into IB_AppSys(AppSystem,FriendName,EntityID)values('{0}','{1}',@@identity) \r\n", entityTag, entityName);
                sSQL += "set @AppSysID=@@identity \r\n";
                sSQL += "end \r\n";
                //处理应用类型
                sSQL += "set @ParentAppTypeID=0 \r\n";
                // One block is emitted per layer. @ParentAppTypeID carries the previous layer's ID
                // so that a newly inserted type is linked to its parent. After the loop,
                // @AppTypeID holds the deepest layer, which the tag and message type attach to. If
                // the chain is null, @AppTypeID is never set.
                while (appTypeTopLayer != null)
                {
                    // Reset needed because a SELECT assignment that matches no row leaves the
                    // variable unchanged; without it a missing layer would keep the previous
                    // layer's ID and skip its insert.
                    sSQL += "set @AppTypeID=0 \r\n";
                    sSQL += string.Format("select @AppTypeID=ID from IB_AppType where AppType='{0}' and AppSysID=@AppSysID \r\n", EscapeSqlLiteral(appTypeTopLayer.AppType));
                    sSQL += "if @AppTypeID is null or @AppTypeID=0 \r\n";
                    sSQL += "begin \r\n";
                    sSQL += string.Format("insert into IB_AppType(AppType,FriendName,AppSysID)values('{0}','{1}',@AppSysID) \r\n", EscapeSqlLiteral(appTypeTopLayer.AppType), EscapeSqlLiteral(appTypeTopLayer.AppTypeName));
                    sSQL += "select @AppTypeID=@@identity \r\n";
                    sSQL += "if @ParentAppTypeID>0 \r\n";
                    sSQL += "begin \r\n";
                    // Only newly inserted types get a ParentID. The top layer has parent 0, so it
                    // is left unlinked, and existing types keep whatever parent they had.
                    sSQL += "update IB_AppType set ParentID=@ParentAppTypeID where ID=@AppTypeID \r\n";
                    sSQL += "end \r\n";
                    sSQL += "end \r\n";

                    sSQL += "set @ParentAppTypeID=@AppTypeID \r\n";

                    appTypeTopLayer = appTypeTopLayer.ChildAppType;
                }
                
                //处理应用点
                sSQL += string.Format("select @AppTagID=ID from IB_AppTag where AppTag='{0}' and AppTypeID=@AppTypeID \r\n", appTag);
                sSQL += "if @AppTagID is null \r\n";
                sSQL += "begin \r\n";
                // A null or empty value becomes an empty string.
                if (!String.IsNullOrEmpty(appTagExProp)) appTagExProp = appTagExProp.Replace("'", "''"); else appTagExProp = "";
                sSQL += string.Format("insert into IB_AppTag(AppTag,FriendName,AppTypeID,ExtendProperties,Description,Customize,IsPlugin) \r\n values('{0}','{1}',@AppTypeID,'{2}','{3}',{4},{5}) \r\n",
                                        appTag, appTagName, appTagExProp, appTagDesc, bCustomize ? "1" : "0", bPlugin ? "1" : "0");
                sSQL += "set @AppTagID=@@identity \r\n";
                sSQL += "end \r\n";
                sSQL += "else \r\n";
                sSQL += "begin \r\n";
                // The update path leaves FriendName and IsPlugin unchanged.
                sSQL += string.Format("update IB_AppTag set ExtendProperties='{0}',Description='{1}',Customize={2} where ID=@AppTagID \r\n", appTagExProp, appTagDesc, bCustomize ? "1" : "0");
                sSQL += "end \r\n";
                //处理端点
                sSQL += "select top 1 @EndpointID=ID from IB_EndPoint where AppTagID=@AppTagID \r\n";
                sSQL += "if @EndpointID is null \r\n";
                sSQL += "begin \r\n";
                sSQL += string.Format("insert into IB_EndPoint(Address,ProtocolID,ProtocolParams,AppTagID) \r\n values('{0}','{1}','{2}',@AppTagID) \r\n", 
                            sEndPointAddress, sEndPointProtocol, sEndPointProtocolParams);
                sSQL += "end \r\n";
                sSQL += "else \r\n";
                sSQL += "begin \r\n";
                sSQL += string.Format("update IB_EndPoint set Address='{0}',ProtocolID='{1}',ProtocolParams='{2}' where ID=@EndpointID \r\n", sEndPointAddress, sEndPointProtocol, sEndPointProtocolParams);
                sSQL += "end \r\n";

                // Category and filter are found by fixed names; if either is absent its variable
                // stays NULL and is inserted as NULL.
                sSQL += "select @MsgTypeCategoryID=ID from MOM_MsgTypeCategories where MsgTypeCategory='指令消息' \r\n";
                sSQL += "select @MsgFilterID=ID from IB_MsgFilter where FilterName='XPathFilter' \r\n";
                sSQL += string.Format("select @MsgTypeID=ID from IB_MsgType where MsgType='{0}' and AppTypeID=@AppTypeID \r\n", sMsgTypeTag);
                sSQL += "if @MsgTypeID is null \r\n";
                sSQL += "begin \r\n";
                //处理消息类型
                string sAppTagSchema = this.GetMsgSchemaForIB(iMsgType, sSessionID);
                if (!string.IsNullOrEmpty(sAppTagSchema))
                    sAppTagSchema = sAppTagSchema.Replace("'", "''");
                else sAppTagSchema = "";
                string sMsgTypeExProp = this.GetMsgTypeExPropertiesForIB(iMsgType, sSessionID);
                if (!String.IsNullOrEmpty(sMsgTypeExProp)) sMsgTypeExProp = sMsgTypeExProp.Replace("'", "''"); else sMsgTypeExProp = "";
                sSQL += string.Format("insert into IB_MsgType(MsgType,FriendName,MsgSchema,AppTypeID,MsgTypeCategoryID,MsgFilterID,ExtendProperties) \r\n values('{0}','{1}','{2}',@AppTypeID,@MsgTypeCategoryID,@MsgFilterID,'{3}') \r\n", 
                                        sMsgTypeTag, sMsgTypeName, sAppTagSchema, sMsgTypeExProp);
                sSQL += "set @MsgTypeID=@@identity \r\n";
                sSQL += "end \r\n";
                sSQL += "else \r\n";
                sSQL += "begin \r\n";
                sSQL += string.Format("update IB_MsgType set MsgSchema='{0}',ExtendProperties='{1}' where ID=@MsgTypeID \r\n", sAppTagSchema, sMsgTypeExProp);
                sSQL += "end \r\n";
                //消息类型关联应用点
                sSQL += "if (select count(*) from IB_AppTag_MsgType where AppTagID=@AppTagID and MsgTypeID=@MsgTypeID) = 0 \r\n";
                sSQL += "begin \r\n";
                sSQL += "insert into IB_AppTag_MsgType(AppTagID,MsgTypeID) values(@AppTagID,@MsgTypeID) \r\n";
                sSQL += "end \r\n";





                // GO is a batch separator understood by client tools, not by SqlCommand, and it
                // ends the scope of the declared variables.
                sSQL += "go \r\n";

                return sSQL;
            }
            catch (Exception exp)
            {
                // The error is stored against the session under this method's name, the stack
                // trace is logged, and the empty return tells callers that no script was built.
                base.SetError(sSessionID, "CreateAppTagInterfaceSQL", exp.Message);
                //写日志
                __log.WriteDebug(exp.StackTrace + exp.Message);
                return "";
            }
            finally
            {
                if (cn.State == ConnectionState.Open) cn.Close();
            }
        }



        #endregion


        #region IMOMIntegrationPortal 成员

        /// <summary>
        /// Explicit interface implementations that delegate straight to the WebServiceBase members.
        /// </summary>
        string IMOMIntegrationPortal.GetError(string sSessionID, string sErrorCodeToGetDetailInfo)
        {
            return base.GetError(sSessionID , sErrorCodeToGetDetailInfo);
        }

        string IMOMIntegrationPortal.Login()
        {
            return base.Login();
        }

        void IMOMIntegrationPortal.Logout(string sSessionID)
        {
            base.Logout(sSessionID);
        }
        #endregion
    }


    #endregion
}
