-- QUABETIA: the registry of the MOM integration platform, as the MOMIntegrationPortal service reads and writes it.
-- MOM_* and Reg_*: the MOM side. IB_*: the integration bus.

CREATE TABLE MOM_AppSys (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppSystem nvarchar(50) NOT NULL UNIQUE,
	FriendName nvarchar(100) NOT NULL,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE MOM_AppType (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppType nvarchar(50) NOT NULL,
	FriendName nvarchar(100) NOT NULL,
	AppSysID int NOT NULL REFERENCES MOM_AppSys(ID),
	ParentID int NULL REFERENCES MOM_AppType(ID),
	Description nvarchar(255) NULL,
	UNIQUE (AppSysID, AppType)
)
GO
CREATE TABLE MOM_AppTag (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppTag nvarchar(50) NOT NULL UNIQUE,
	FriendName nvarchar(100) NOT NULL,
	AppTypeID int NOT NULL REFERENCES MOM_AppType(ID),
	Description nvarchar(255) NULL
)
GO
CREATE TABLE MOM_MsgTypeCategories (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MsgTypeCategory nvarchar(50) NOT NULL UNIQUE,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE MOM_MsgFilter (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FilterName nvarchar(100) NULL UNIQUE,
	RuntimeInvokingInfo ntext NULL,
	DesigntimeInvokingInfo ntext NULL,
	Description nvarchar(255) NULL
)
GO
-- MsgFilterID has no foreign key: -1 stands for no filter
CREATE TABLE MOM_MsgType (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MsgType nvarchar(100) NOT NULL,
	FriendName nvarchar(100) NOT NULL,
	AppTypeID int NOT NULL REFERENCES MOM_AppType(ID),
	MsgTypeCategoryID int NOT NULL REFERENCES MOM_MsgTypeCategories(ID),
	MsgFilterID int NULL,
	Description nvarchar(255) NULL,
	MsgSchema ntext NULL,
	UNIQUE (AppTypeID, MsgType)
)
GO
CREATE TABLE MOM_AppTag_MsgType (
	AppTagID int NOT NULL REFERENCES MOM_AppTag(ID),
	MsgTypeID int NOT NULL REFERENCES MOM_MsgType(ID),
	PRIMARY KEY (AppTagID, MsgTypeID)
)
GO
CREATE TABLE MOM_Protocol (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ProtocolID nvarchar(50) NOT NULL UNIQUE,
	FriendName nvarchar(100) NULL UNIQUE,
	PARTInvokingInfo ntext NULL,
	PADTInvokingInfo ntext NULL,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE Reg_EndPoint (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	Address nvarchar(255) NULL,
	ProtocolID nvarchar(50) NULL,
	ProtocolParams ntext NULL,
	AppTagID int NULL REFERENCES MOM_AppTag(ID),
	Description nvarchar(255) NULL
)
GO
CREATE TABLE Reg_MsgChannel (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	ChannelName nvarchar(100) NULL UNIQUE,
	OriginAppSys int NULL,
	OriginAppType int NULL,
	OriginAppTag int NULL,
	OriginMsgType int NULL,
	TargetAppSys int NULL,
	TargetAppType int NULL,
	TargetAppTag int NULL,
	TargetMsgType int NULL,
	ResponseChannelID nvarchar(50) NULL,
	IsSubscription bit NULL,
	IsResponse bit NULL,
	MsgFilterID int NULL,
	FilterExpression ntext NULL,
	ChannelProcessors ntext NULL,
	EndPointID nvarchar(50) NULL,
	IsTemplate bit NULL,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE Reg_ExceptionReportSubChannel (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	ChannelName nvarchar(100) NULL UNIQUE,
	OriginAppSys int NULL,
	OriginAppType int NULL,
	OriginAppTag int NULL,
	OriginMsgType int NULL,
	EndPointID nvarchar(50) NULL,
	IsTemplate bit NULL,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE Reg_ChannelProcessorType (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ProcessorTypeName nvarchar(100) NOT NULL UNIQUE,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE Reg_ChannelProcessor (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	ProcessorName nvarchar(100) NOT NULL UNIQUE,
	ProcessorTypeID int NOT NULL REFERENCES Reg_ChannelProcessorType(ID),
	RuntimeInvokingInfo ntext NULL,
	DesigntimeInvokingInfo ntext NULL,
	DesigntimeArgs ntext NULL,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE IB_Entities (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	EntityTag nvarchar(50) NOT NULL UNIQUE,
	FriendName nvarchar(100) NOT NULL,
	ExtendProperties ntext NULL,
	Description nvarchar(255) NULL
)
GO
-- the application system that AppendIBEntity makes for each entity goes with it
CREATE TABLE IB_AppSys (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppSystem nvarchar(50) NULL,
	FriendName nvarchar(100) NULL,
	EntityID int NOT NULL REFERENCES IB_Entities(ID) ON DELETE CASCADE,
	Description nvarchar(255) NULL
)
GO
CREATE TABLE IB_AppType (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppType nvarchar(50) NOT NULL,
	FriendName nvarchar(100) NOT NULL,
	AppSysID int NOT NULL REFERENCES IB_AppSys(ID),
	ParentID int NULL REFERENCES IB_AppType(ID),
	ExtendProperties ntext NULL,
	Description nvarchar(255) NULL,
	UNIQUE (AppSysID, AppType)
)
GO
CREATE TABLE IB_MsgFilter (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FilterName nvarchar(100) NULL
)
GO
CREATE TABLE IB_AppTag (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AppTag nvarchar(50) NOT NULL,
	FriendName nvarchar(100) NOT NULL,
	AppTypeID int NOT NULL REFERENCES IB_AppType(ID),
	ExtendProperties ntext NULL,
	Description nvarchar(255) NULL,
	Customize bit NOT NULL DEFAULT 0,
	IsPlugin bit NOT NULL DEFAULT 0,
	UNIQUE (AppTypeID, AppTag)
)
GO
-- MsgTypeCategoryID takes the categories of the MOM side. MsgFilterID has no foreign key: -1 stands for no filter
CREATE TABLE IB_MsgType (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MsgType nvarchar(100) NOT NULL,
	FriendName nvarchar(100) NOT NULL,
	AppTypeID int NOT NULL REFERENCES IB_AppType(ID),
	MsgTypeCategoryID int NOT NULL REFERENCES MOM_MsgTypeCategories(ID),
	MsgFilterID int NULL,
	Description nvarchar(255) NULL,
	MsgSchema ntext NULL,
	ExtendProperties ntext NULL,
	Customize bit NOT NULL DEFAULT 0,
	UNIQUE (AppTypeID, MsgType)
)
GO
-- the links of a message type go with it (DeleteAppTagForIB deletes the message types before their links)
CREATE TABLE IB_AppTag_MsgType (
	AppTagID int NOT NULL REFERENCES IB_AppTag(ID),
	MsgTypeID int NOT NULL REFERENCES IB_MsgType(ID) ON DELETE CASCADE,
	PRIMARY KEY (AppTagID, MsgTypeID)
)
GO
-- an end point inserted without an ID (CreateAppTagInterfaceSQL's script) gets a new GUID
CREATE TABLE IB_EndPoint (
	ID nvarchar(50) NOT NULL PRIMARY KEY DEFAULT NEWID(),
	Address nvarchar(255) NULL,
	ProtocolID nvarchar(50) NULL,
	ProtocolParams ntext NULL,
	AppTagID int NULL REFERENCES IB_AppTag(ID),
	Description nvarchar(255) NULL
)
GO
-- Origin*/Target*, EndPointID and ResponseChannelID have no foreign keys: -1 and empty IDs stand for none
CREATE TABLE IB_MsgChannel (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	ChannelName nvarchar(100) NULL UNIQUE,
	OriginAppSys int NULL,
	OriginAppType int NULL,
	OriginAppTag int NULL,
	OriginMsgType int NULL,
	TargetAppSys int NULL,
	TargetAppType int NULL,
	TargetAppTag int NULL,
	TargetMsgType int NULL,
	IsSubscription bit NULL,
	IsResponse bit NULL,
	MsgFilterID int NULL,
	EndPointID nvarchar(50) NULL,
	ResponseChannelID nvarchar(50) NULL,
	ExtendProperties ntext NULL,
	Description nvarchar(255) NULL,
	FilterExpression ntext NULL,
	ChannelProcessors ntext NULL,
	IsTemplate bit NOT NULL DEFAULT 0,
	Enabled bit NOT NULL DEFAULT 1
)
GO
-- the messages published into the bus, each on a channel (the tasks of the channel). State: 0 publishing, 1 terminated
CREATE TABLE IB_PubMsg (
	ID nvarchar(50) NOT NULL PRIMARY KEY,
	MsgChannelID nvarchar(50) NOT NULL REFERENCES IB_MsgChannel(ID),
	MsgXml ntext NOT NULL,
	State int NOT NULL DEFAULT 0
)
GO
CREATE VIEW V_MsgType AS
SELECT MOM_MsgType.*, MOM_MsgTypeCategories.MsgTypeCategory, MOM_MsgFilter.FilterName
FROM MOM_MsgType
LEFT JOIN MOM_MsgTypeCategories ON MOM_MsgTypeCategories.ID = MOM_MsgType.MsgTypeCategoryID
LEFT JOIN MOM_MsgFilter ON MOM_MsgFilter.ID = MOM_MsgType.MsgFilterID
GO
CREATE VIEW V_AppTag_MsgType AS
SELECT MOM_AppTag_MsgType.AppTagID, MOM_MsgType.*
FROM MOM_AppTag_MsgType
INNER JOIN MOM_MsgType ON MOM_MsgType.ID = MOM_AppTag_MsgType.MsgTypeID
GO
CREATE VIEW V_IB_MsgType AS
SELECT IB_MsgType.*, MOM_MsgTypeCategories.MsgTypeCategory, IB_MsgFilter.FilterName
FROM IB_MsgType
LEFT JOIN MOM_MsgTypeCategories ON MOM_MsgTypeCategories.ID = IB_MsgType.MsgTypeCategoryID
LEFT JOIN IB_MsgFilter ON IB_MsgFilter.ID = IB_MsgType.MsgFilterID
GO
-- the service descriptions (message types named ..._SrvDes) of each application tag
CREATE VIEW V_MOMSrvDesc AS
SELECT IB_AppTag_MsgType.AppTagID, IB_MsgType.ID AS MsgTypeID, IB_MsgType.MsgType, IB_MsgType.MsgSchema
FROM IB_AppTag_MsgType
INNER JOIN IB_MsgType ON IB_MsgType.ID = IB_AppTag_MsgType.MsgTypeID
WHERE IB_MsgType.MsgType LIKE '%\_SrvDes' ESCAPE '\'
GO
-- deletes the message types that workflows made (Customize = 1) for an application tag. Their links go with them
CREATE PROCEDURE spDel_MsgType_By_WF @AppTagID int AS
DELETE FROM IB_MsgType WHERE Customize = 1 AND ID IN (SELECT MsgTypeID FROM IB_AppTag_MsgType WHERE AppTagID = @AppTagID)
GO
