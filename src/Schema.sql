-- The configuration database of the task manager: every table, view and procedure that the
-- queries of the task manager name, in its plainest form. Load it into the working folder's
-- database (see README.md):  sqlite3 historian.db < Schema.sql
--
-- Stored procedures are kept in sys_Procedures: their name, their parameter names in call order and
-- their body, which the data stand-in runs with the call's parameters; output parameters take the
-- first row of the body's result, by name.

-- The tasks. TypeID is a TaskType: 2 ActiveX script, 4 send e-mail, 5 execute DTS package,
-- 6 upload SCADA trends, 7 upload SCADA alarms, 8 download SCADA tag data, 9 upload SCADA tag data,
-- 10 upload historian tag data.
CREATE TABLE tb_Tasks (
	ID integer PRIMARY KEY,
	Name nvarchar(255) NOT NULL,
	TypeID int NOT NULL,
	Enabled bit NOT NULL DEFAULT 1
);

-- One row per task property. Properties named SourceDataSourceID, DestinationDataSourceID,
-- SourceTableID and DestinationTableID hold an ID of tb_DataSources or tb_Tables.
CREATE TABLE tb_TaskProperties (
	TaskID int NOT NULL REFERENCES tb_Tasks (ID),
	Name nvarchar(255) NOT NULL,
	Value nvarchar(4000),
	PRIMARY KEY (TaskID, Name)
);

-- Data sources. TypeID is a DataSourceType: 1 SQL Server, 2 Oracle, 3 OPC DA; any other number is
-- another kind, such as a control system. A control system's connection string may join the
-- strings of its redundant servers with '/'.
CREATE TABLE tb_DataSources (
	ID integer PRIMARY KEY,
	Name nvarchar(255) NOT NULL,
	TypeID int NOT NULL,
	ConnectionString nvarchar(2048)
);

-- The tables of the data sources that tasks read or write.
CREATE TABLE tb_Tables (
	ID integer PRIMARY KEY,
	DataSourceID int NOT NULL REFERENCES tb_DataSources (ID),
	Name nvarchar(255) NOT NULL
);

-- The tags (attributes) of the data sources. DataTypeID: 1 numeric, 2 digital, 3 string.
CREATE TABLE tb_Attributes (
	ID integer PRIMARY KEY,
	DataSourceID int NOT NULL REFERENCES tb_DataSources (ID),
	Name nvarchar(255) NOT NULL,
	Description nvarchar(1000),
	DataFormatID int NOT NULL DEFAULT 1,
	DataTypeID smallint NOT NULL DEFAULT 1
);

CREATE TABLE tb_Events (
	ID integer PRIMARY KEY,
	Name nvarchar(255) NOT NULL,
	Enabled bit NOT NULL DEFAULT 1
);

-- The events that trigger a task.
CREATE TABLE tb_TaskTriggers (
	TaskID int NOT NULL REFERENCES tb_Tasks (ID),
	EventID int NOT NULL REFERENCES tb_Events (ID),
	PRIMARY KEY (TaskID, EventID)
);

-- The events that a task raises. State is an EventState: 1 started, 4 succeeded, 8 failed.
CREATE TABLE tb_TaskEvents (
	TaskID int NOT NULL REFERENCES tb_Tasks (ID),
	EventID int NOT NULL REFERENCES tb_Events (ID),
	State int NOT NULL,
	PRIMARY KEY (TaskID, EventID, State)
);

CREATE TABLE tb_TaskHistory (
	ID integer PRIMARY KEY,
	TaskID int NOT NULL,
	TaskCalled datetime,
	ExecutionStart datetime,
	ExecutionEnd datetime,
	Success bit NOT NULL,
	ErrorDescription ntext
);

CREATE TABLE sys_Procedures (
	Name nvarchar(128) PRIMARY KEY,
	Parameters nvarchar(1000),
	Body ntext NOT NULL
);

CREATE VIEW vw_TaskEvents AS
	SELECT TaskID, EventID, State FROM tb_TaskEvents;

CREATE VIEW vw_DataSources AS
	SELECT ID, Name, TypeID, ConnectionString FROM tb_DataSources;

CREATE VIEW vw_Attributes AS
	SELECT ID, DataSourceID, Name, Description, DataFormatID, DataTypeID FROM tb_Attributes;

-- Each tag as "data source name.tag name".
CREATE VIEW vw_LinkedAttributes AS
	SELECT a.ID, d.Name || '.' || a.Name AS Source
	FROM tb_Attributes a INNER JOIN tb_DataSources d ON d.ID = a.DataSourceID;

-- The upload tasks' properties, with the data source name and connection string joined to the
-- rows that hold a data source ID, and the table name to the row that holds the destination table ID.
CREATE VIEW vw_UploadTaskInfo AS
	SELECT p.TaskID, p.Name, p.Value, d.Name AS DataSourceName, d.ConnectionString, t.Name AS DestinationTable
	FROM tb_TaskProperties p
	LEFT JOIN tb_DataSources d ON p.Name IN ('SourceDataSourceID', 'DestinationDataSourceID') AND CAST(d.ID AS varchar) = p.Value
	LEFT JOIN tb_Tables t ON p.Name = 'DestinationTableID' AND CAST(t.ID AS varchar) = p.Value;

-- The download tasks' properties, with the task name, the data source name and connection string
-- joined to the rows that hold a data source ID, and the table name to the row that holds the
-- source table ID.
CREATE VIEW vw_TagDownloadTasks AS
	SELECT p.TaskID, k.Name AS TaskName, p.Name, p.Value, d.Name AS DataSourceName, d.ConnectionString, t.Name AS SourceTableName
	FROM tb_TaskProperties p
	INNER JOIN tb_Tasks k ON k.ID = p.TaskID
	LEFT JOIN tb_DataSources d ON p.Name IN ('SourceDataSourceID', 'DestinationDataSourceID') AND CAST(d.ID AS varchar) = p.Value
	LEFT JOIN tb_Tables t ON p.Name = 'SourceTableID' AND CAST(t.ID AS varchar) = p.Value;

INSERT INTO sys_Procedures (Name, Parameters, Body) VALUES ('CreateTaskHistory',
	'@taskID, @taskCalled, @executionStart, @executionEnd, @success, @errorDescription, @id',
	'INSERT INTO tb_TaskHistory (TaskID, TaskCalled, ExecutionStart, ExecutionEnd, Success, ErrorDescription)
		VALUES (@taskID, @taskCalled, @executionStart, @executionEnd, @success, @errorDescription);
	SELECT CAST(last_insert_rowid() AS int) AS id;');

INSERT INTO sys_Procedures (Name, Parameters, Body) VALUES ('GetTagByNameByDatasource',
	'@tagName, @datasourceName',
	'SELECT a.ID, a.Name, a.Description, a.DataTypeID
	FROM tb_Attributes a INNER JOIN tb_DataSources d ON d.ID = a.DataSourceID
	WHERE a.Name = @tagName AND d.Name = @datasourceName;');
