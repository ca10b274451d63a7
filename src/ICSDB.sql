-- ICSDB, the DCS's local database, in PostgreSQL: the tables and one function for
-- each stored procedure that DataBase.cs calls, parameters named as its @names.
-- The SQL Server stand-in (stubs/SqlServer) runs each call as
-- SELECT * FROM <procedure>("<param>" => value, ...).

CREATE TABLE tblProvinces (
    ProvinceID bigint PRIMARY KEY,
    ProvinceName text,
    ProvinceCode text,
    ServerIP text,
    Comments text,
    DateModified timestamp
);

CREATE TABLE tblRegions (
    RegionID serial PRIMARY KEY,
    RegionName text NOT NULL UNIQUE,
    FK_ProvinceID bigint,
    ProvinceName text,
    DateModified timestamp
);

CREATE TABLE tblStations (
    WMOCode text PRIMARY KEY,
    StationID text,
    IKAOCode text,
    StationName text,
    Password text,
    GPSLongitude text,
    GPSLatitude text,
    GPSHeight text,
    IP text,
    Port text,
    RegionName text,
    FK_TypeOfCommunicationID text,
    StationTypeName text,
    Active text,
    StationNamefarsi text,
    category text,
    StationStatus text,
    LoggerModel text,
    VendorName text,
    StationTime text,
    DateModified timestamp
);

CREATE TABLE tblParameters (
    ParametersID serial PRIMARY KEY,
    SensorAliasName text NOT NULL UNIQUE,
    Unit text,
    DateModified timestamp
);

CREATE TABLE tblJoinSensorType_LoggerModule (
    JoinSensorType_LoggerModuleID serial PRIMARY KEY,
    WMOCode text NOT NULL,
    SensorAliasName text NOT NULL,
    FK_ParametersID text,
    Unit text,
    TypeOfCommunicationName text,
    DateModified timestamp,
    UNIQUE (WMOCode, SensorAliasName)
);

CREATE TABLE tblMonthlySensorMinMax (
    WMOCode text NOT NULL,
    SensorAliasName text NOT NULL,
    MonthlySensorMinMaxID text,
    MonthlySensorMin01 float8, MonthlySensorMax01 float8,
    MonthlySensorMin02 float8, MonthlySensorMax02 float8,
    MonthlySensorMin03 float8, MonthlySensorMax03 float8,
    MonthlySensorMin04 float8, MonthlySensorMax04 float8,
    MonthlySensorMin05 float8, MonthlySensorMax05 float8,
    MonthlySensorMin06 float8, MonthlySensorMax06 float8,
    MonthlySensorMin07 float8, MonthlySensorMax07 float8,
    MonthlySensorMin08 float8, MonthlySensorMax08 float8,
    MonthlySensorMin09 float8, MonthlySensorMax09 float8,
    MonthlySensorMin10 float8, MonthlySensorMax10 float8,
    MonthlySensorMin11 float8, MonthlySensorMax11 float8,
    MonthlySensorMin12 float8, MonthlySensorMax12 float8,
    fk_ParameterID text,
    MinVariablity float8,
    StandardDeviation float8,
    MaxVariablity_doubtful float8,
    MaxVariablity_erroneous float8,
    QualityEnable boolean,
    DateModified timestamp,
    PRIMARY KEY (WMOCode, SensorAliasName)
);

CREATE TABLE tblStandardMSGTime (
    WMOCode text NOT NULL,
    "time" text NOT NULL,
    StandardMSGTimeID text,
    SYNOP text,
    METAR text,
    METARHALF text,
    CLIMAT text,
    MINMAX text,
    FK_StationID text,
    DateModified timestamp,
    PRIMARY KEY (WMOCode, "time")
);

CREATE TABLE tblUsers (
    UserName text PRIMARY KEY,
    UserID text,
    LastName text,
    FirstName text,
    WMOCode text,
    UserPassword text,
    UserEmail text,
    UserMobile text,
    NationalCode text,
    FK_StationID text,
    Scope text,
    Role text,
    FK_ProvinceID text,
    StationName text,
    ProvinceName text,
    DateModified timestamp
);

CREATE TABLE tblRoles (
    RoleName text PRIMARY KEY,
    Access text,
    DateModified timestamp
);

CREATE TABLE tblProcedure (
    Procedure text PRIMARY KEY,
    MSGType text,
    Result text,
    DateModified timestamp
);

CREATE TABLE tblSamplings (
    SamplingID bigserial PRIMARY KEY,
    WMOCode text NOT NULL,
    SampleDateTime timestamp NOT NULL,
    Value float8,
    FK_JoinSensorType_LoggerModuleID bigint NOT NULL,
    FK_SendAndReceiveLogID bigint,
    UNIQUE (WMOCode, SampleDateTime, FK_JoinSensorType_LoggerModuleID)
);

CREATE TABLE tblReports (
    ReportID bigserial PRIMARY KEY,
    WMOCode text NOT NULL,
    ReportDateTime timestamp NOT NULL,
    MSGType text,
    Report text,
    SendingToSwitch boolean NOT NULL DEFAULT false
);

-- Metadata from the centre: update the row with the key, else insert it.

CREATE FUNCTION usp_tblProvinces_Update_or_Insert_web(ProvinceID bigint, ProvinceName text, ProvinceCode text,
    ServerIP text, Comments text, DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblProvinces (ProvinceID, ProvinceName, ProvinceCode, ServerIP, Comments, DateModified)
    VALUES (ProvinceID, ProvinceName, ProvinceCode, ServerIP, Comments, DateModified)
    ON CONFLICT (ProvinceID) DO UPDATE SET ProvinceName = EXCLUDED.ProvinceName, ProvinceCode = EXCLUDED.ProvinceCode,
        ServerIP = EXCLUDED.ServerIP, Comments = EXCLUDED.Comments, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblRegions_Update_or_Insert_web(ProvinceID bigint, RegionName text, ProvinceName text,
    DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblRegions (RegionName, FK_ProvinceID, ProvinceName, DateModified)
    VALUES (RegionName, ProvinceID, ProvinceName, DateModified)
    ON CONFLICT (RegionName) DO UPDATE SET FK_ProvinceID = EXCLUDED.FK_ProvinceID,
        ProvinceName = EXCLUDED.ProvinceName, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblStations_Update_or_Insert_web(StationID text, WMOCode text, IKAOCode text, StationName text,
    Password text, GPSLongitude text, GPSLatitude text, GPSHeight text, IP text, Port text,
    FK_TypeOfCommunicationID text, StationTypeName text, Active text, StationNamefarsi text, category text,
    StationStatus text, LoggerModel text, VendorName text, RegionName text, StationTime text,
    DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblStations (WMOCode, StationID, IKAOCode, StationName, Password, GPSLongitude, GPSLatitude,
        GPSHeight, IP, Port, RegionName, FK_TypeOfCommunicationID, StationTypeName, Active, StationNamefarsi,
        category, StationStatus, LoggerModel, VendorName, StationTime, DateModified)
    VALUES (WMOCode, StationID, IKAOCode, StationName, Password, GPSLongitude, GPSLatitude,
        GPSHeight, IP, Port, RegionName, FK_TypeOfCommunicationID, StationTypeName, Active, StationNamefarsi,
        category, StationStatus, LoggerModel, VendorName, StationTime, DateModified)
    ON CONFLICT (WMOCode) DO UPDATE SET StationID = EXCLUDED.StationID, IKAOCode = EXCLUDED.IKAOCode,
        StationName = EXCLUDED.StationName, Password = EXCLUDED.Password, GPSLongitude = EXCLUDED.GPSLongitude,
        GPSLatitude = EXCLUDED.GPSLatitude, GPSHeight = EXCLUDED.GPSHeight, IP = EXCLUDED.IP, Port = EXCLUDED.Port,
        RegionName = EXCLUDED.RegionName, FK_TypeOfCommunicationID = EXCLUDED.FK_TypeOfCommunicationID,
        StationTypeName = EXCLUDED.StationTypeName, Active = EXCLUDED.Active,
        StationNamefarsi = EXCLUDED.StationNamefarsi, category = EXCLUDED.category,
        StationStatus = EXCLUDED.StationStatus, LoggerModel = EXCLUDED.LoggerModel,
        VendorName = EXCLUDED.VendorName, StationTime = EXCLUDED.StationTime, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblParameters_Update_or_Insert_web(ProvinceID text, SensorAliasName text, WMOCode text,
    Unit text, DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblParameters (SensorAliasName, Unit, DateModified) VALUES (SensorAliasName, Unit, DateModified)
    ON CONFLICT (SensorAliasName) DO UPDATE SET Unit = EXCLUDED.Unit, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblJoin_Update_or_Insert_web(ProvinceID text, ParametersID text, SensorAliasName text,
    WMOCode text, Unit text, TypeOfCommunicationName text, DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblJoinSensorType_LoggerModule (WMOCode, SensorAliasName, FK_ParametersID, Unit,
        TypeOfCommunicationName, DateModified)
    VALUES (WMOCode, SensorAliasName, ParametersID, Unit, TypeOfCommunicationName, DateModified)
    ON CONFLICT (WMOCode, SensorAliasName) DO UPDATE SET FK_ParametersID = EXCLUDED.FK_ParametersID,
        Unit = EXCLUDED.Unit, TypeOfCommunicationName = EXCLUDED.TypeOfCommunicationName,
        DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblMonthlySensorMinMax_Update_or_Insert_web(ProvinceID text, MonthlySensorMinMaxID text,
    SensorAliasName text, WMOCode text,
    MonthlySensorMin01 float8, MonthlySensorMax01 float8, MonthlySensorMin02 float8, MonthlySensorMax02 float8,
    MonthlySensorMin03 float8, MonthlySensorMax03 float8, MonthlySensorMin04 float8, MonthlySensorMax04 float8,
    MonthlySensorMin05 float8, MonthlySensorMax05 float8, MonthlySensorMin06 float8, MonthlySensorMax06 float8,
    MonthlySensorMin07 float8, MonthlySensorMax07 float8, MonthlySensorMin08 float8, MonthlySensorMax08 float8,
    MonthlySensorMin09 float8, MonthlySensorMax09 float8, MonthlySensorMin10 float8, MonthlySensorMax10 float8,
    MonthlySensorMin11 float8, MonthlySensorMax11 float8, MonthlySensorMin12 float8, MonthlySensorMax12 float8,
    fk_ParameterID text, MinVariablity float8, StandardDeviation float8, MaxVariablity_doubtful float8,
    MaxVariablity_erroneous float8, QualityEnable boolean, DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblMonthlySensorMinMax VALUES (WMOCode, SensorAliasName, MonthlySensorMinMaxID,
        MonthlySensorMin01, MonthlySensorMax01, MonthlySensorMin02, MonthlySensorMax02,
        MonthlySensorMin03, MonthlySensorMax03, MonthlySensorMin04, MonthlySensorMax04,
        MonthlySensorMin05, MonthlySensorMax05, MonthlySensorMin06, MonthlySensorMax06,
        MonthlySensorMin07, MonthlySensorMax07, MonthlySensorMin08, MonthlySensorMax08,
        MonthlySensorMin09, MonthlySensorMax09, MonthlySensorMin10, MonthlySensorMax10,
        MonthlySensorMin11, MonthlySensorMax11, MonthlySensorMin12, MonthlySensorMax12,
        fk_ParameterID, MinVariablity, StandardDeviation, MaxVariablity_doubtful, MaxVariablity_erroneous,
        QualityEnable, DateModified)
    ON CONFLICT (WMOCode, SensorAliasName) DO UPDATE SET MonthlySensorMinMaxID = EXCLUDED.MonthlySensorMinMaxID,
        MonthlySensorMin01 = EXCLUDED.MonthlySensorMin01, MonthlySensorMax01 = EXCLUDED.MonthlySensorMax01,
        MonthlySensorMin02 = EXCLUDED.MonthlySensorMin02, MonthlySensorMax02 = EXCLUDED.MonthlySensorMax02,
        MonthlySensorMin03 = EXCLUDED.MonthlySensorMin03, MonthlySensorMax03 = EXCLUDED.MonthlySensorMax03,
        MonthlySensorMin04 = EXCLUDED.MonthlySensorMin04, MonthlySensorMax04 = EXCLUDED.MonthlySensorMax04,
        MonthlySensorMin05 = EXCLUDED.MonthlySensorMin05, MonthlySensorMax05 = EXCLUDED.MonthlySensorMax05,
        MonthlySensorMin06 = EXCLUDED.MonthlySensorMin06, MonthlySensorMax06 = EXCLUDED.MonthlySensorMax06,
        MonthlySensorMin07 = EXCLUDED.MonthlySensorMin07, MonthlySensorMax07 = EXCLUDED.MonthlySensorMax07,
        MonthlySensorMin08 = EXCLUDED.MonthlySensorMin08, MonthlySensorMax08 = EXCLUDED.MonthlySensorMax08,
        MonthlySensorMin09 = EXCLUDED.MonthlySensorMin09, MonthlySensorMax09 = EXCLUDED.MonthlySensorMax09,
        MonthlySensorMin10 = EXCLUDED.MonthlySensorMin10, MonthlySensorMax10 = EXCLUDED.MonthlySensorMax10,
        MonthlySensorMin11 = EXCLUDED.MonthlySensorMin11, MonthlySensorMax11 = EXCLUDED.MonthlySensorMax11,
        MonthlySensorMin12 = EXCLUDED.MonthlySensorMin12, MonthlySensorMax12 = EXCLUDED.MonthlySensorMax12,
        fk_ParameterID = EXCLUDED.fk_ParameterID, MinVariablity = EXCLUDED.MinVariablity,
        StandardDeviation = EXCLUDED.StandardDeviation, MaxVariablity_doubtful = EXCLUDED.MaxVariablity_doubtful,
        MaxVariablity_erroneous = EXCLUDED.MaxVariablity_erroneous, QualityEnable = EXCLUDED.QualityEnable,
        DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblStandardMSGTime_Update_or_Insert_web(ProvinceID text, StandardMSGTimeID text, SYNOP text,
    WMOCode text, METAR text, METARHALF text, CLIMAT text, MINMAX text, "time" text, FK_StationID text,
    DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblStandardMSGTime (WMOCode, "time", StandardMSGTimeID, SYNOP, METAR, METARHALF, CLIMAT, MINMAX,
        FK_StationID, DateModified)
    VALUES (WMOCode, "time", StandardMSGTimeID, SYNOP, METAR, METARHALF, CLIMAT, MINMAX, FK_StationID, DateModified)
    ON CONFLICT (WMOCode, "time") DO UPDATE SET StandardMSGTimeID = EXCLUDED.StandardMSGTimeID,
        SYNOP = EXCLUDED.SYNOP, METAR = EXCLUDED.METAR, METARHALF = EXCLUDED.METARHALF, CLIMAT = EXCLUDED.CLIMAT,
        MINMAX = EXCLUDED.MINMAX, FK_StationID = EXCLUDED.FK_StationID, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblUsers_Update_or_Insert_web(UserID text, LastName text, FirstName text, WMOCode text,
    UserPassword text, UserEmail text, UserMobile text, NationalCode text, FK_StationID text, UserName text,
    Scope text, Role text, FK_ProvinceID text, StationName text, ProvinceName text,
    DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblUsers (UserName, UserID, LastName, FirstName, WMOCode, UserPassword, UserEmail, UserMobile,
        NationalCode, FK_StationID, Scope, Role, FK_ProvinceID, StationName, ProvinceName, DateModified)
    VALUES (UserName, UserID, LastName, FirstName, WMOCode, UserPassword, UserEmail, UserMobile,
        NationalCode, FK_StationID, Scope, Role, FK_ProvinceID, StationName, ProvinceName, DateModified)
    ON CONFLICT (UserName) DO UPDATE SET UserID = EXCLUDED.UserID, LastName = EXCLUDED.LastName,
        FirstName = EXCLUDED.FirstName, WMOCode = EXCLUDED.WMOCode, UserPassword = EXCLUDED.UserPassword,
        UserEmail = EXCLUDED.UserEmail, UserMobile = EXCLUDED.UserMobile, NationalCode = EXCLUDED.NationalCode,
        FK_StationID = EXCLUDED.FK_StationID, Scope = EXCLUDED.Scope, Role = EXCLUDED.Role,
        FK_ProvinceID = EXCLUDED.FK_ProvinceID, StationName = EXCLUDED.StationName,
        ProvinceName = EXCLUDED.ProvinceName, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblRoles_Update_or_Insert_web(RoleName text, Access text, DateModified timestamp)
    RETURNS void AS $$
    INSERT INTO tblRoles (RoleName, Access, DateModified) VALUES (RoleName, Access, DateModified)
    ON CONFLICT (RoleName) DO UPDATE SET Access = EXCLUDED.Access, DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblProcedure_Update_or_Insert_web(Procedure text, MSGType text, Result text,
    DateModified timestamp) RETURNS void AS $$
    INSERT INTO tblProcedure (Procedure, MSGType, Result, DateModified) VALUES (Procedure, MSGType, Result, DateModified)
    ON CONFLICT (Procedure) DO UPDATE SET MSGType = EXCLUDED.MSGType, Result = EXCLUDED.Result,
        DateModified = EXCLUDED.DateModified
$$ LANGUAGE sql;

-- Reads. In a SQL function a column hides a parameter of the same name, so the
-- bodies below name their parameters by position.

CREATE FUNCTION usp_tblProvinces_SelectAll_msg() RETURNS SETOF tblProvinces AS $$
    SELECT * FROM tblProvinces ORDER BY ProvinceID
$$ LANGUAGE sql;

CREATE FUNCTION usp_GetStations_By_ProvinceID(ProviceID bigint) RETURNS SETOF tblStations AS $$
    SELECT s.* FROM tblStations s JOIN tblRegions r ON r.RegionName = s.RegionName
    WHERE r.FK_ProvinceID = $1 ORDER BY s.WMOCode
$$ LANGUAGE sql;

-- The newest DateModified of each metadata table, of that province where the table has one.
CREATE FUNCTION usp_GetLastMetaDataForUpdating2(Provinceid bigint) RETURNS TABLE ("provinceseq" timestamp,
    "regionseq" timestamp, "stationseq" timestamp, "parametrseq" timestamp, "standardMSGTimeseq" timestamp,
    "MonthlySensorMinMaxseq" timestamp, "userseq" timestamp, "roleseq" timestamp, "procedureseq" timestamp) AS $$
    SELECT (SELECT max(DateModified) FROM tblProvinces WHERE ProvinceID = $1),
        (SELECT max(DateModified) FROM tblRegions WHERE FK_ProvinceID = $1),
        (SELECT max(s.DateModified) FROM tblStations s JOIN tblRegions r ON r.RegionName = s.RegionName
            WHERE r.FK_ProvinceID = $1),
        (SELECT max(DateModified) FROM tblParameters),
        (SELECT max(DateModified) FROM tblStandardMSGTime),
        (SELECT max(DateModified) FROM tblMonthlySensorMinMax),
        (SELECT max(DateModified) FROM tblUsers WHERE FK_ProvinceID = $1::text),
        (SELECT max(DateModified) FROM tblRoles),
        (SELECT max(DateModified) FROM tblProcedure)
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblStations_ByWMOCode_Versions(WMOCode text) RETURNS SETOF tblStations AS $$
    SELECT * FROM tblStations WHERE WMOCode = $1
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblStations_ByWMOCode_ForWeb(WMOCode text) RETURNS SETOF tblStations AS $$
    SELECT * FROM tblStations WHERE WMOCode = $1
$$ LANGUAGE sql;

CREATE FUNCTION usp_GetSensorsOfStation(WMOCode text) RETURNS TABLE (FK_JoinSensorType_LoggerModuleID int,
    SensorAliasName text, Unit text) AS $$
    SELECT JoinSensorType_LoggerModuleID, SensorAliasName, Unit FROM tblJoinSensorType_LoggerModule
    WHERE WMOCode = $1 ORDER BY JoinSensorType_LoggerModuleID
$$ LANGUAGE sql;

CREATE FUNCTION usp_GetKnownSensorsOfStation__WithOutNA(WMOCode text) RETURNS TABLE (
    FK_JoinSensorType_LoggerModuleID int, SensorAliasName text, Unit text) AS $$
    SELECT JoinSensorType_LoggerModuleID, SensorAliasName, Unit FROM tblJoinSensorType_LoggerModule
    WHERE WMOCode = $1 AND SensorAliasName <> 'NA' ORDER BY JoinSensorType_LoggerModuleID
$$ LANGUAGE sql;

-- Samplings: a repeat of station, time and sensor fails on the unique key with
-- "duplicate key value ...", and the caller then updates the row instead.

CREATE FUNCTION usp_tblSamplings_Insert_For_Center(WMOCode text, SampleDateTime timestamp, Value float8,
    FK_JoinSensorType_LoggerModuleID bigint, FK_SendAndReceiveLogID bigint) RETURNS void AS $$
    INSERT INTO tblSamplings (WMOCode, SampleDateTime, Value, FK_JoinSensorType_LoggerModuleID, FK_SendAndReceiveLogID)
    VALUES (WMOCode, SampleDateTime, Value, FK_JoinSensorType_LoggerModuleID, FK_SendAndReceiveLogID)
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblSamplings_Update_Center(WMOCode text, SampleDateTime timestamp, Value float8,
    FK_JoinSensorType_LoggerModuleID bigint, FK_SendAndReceiveLogID bigint) RETURNS void AS $$
    UPDATE tblSamplings SET Value = $3, FK_SendAndReceiveLogID = $5
    WHERE WMOCode = $1 AND SampleDateTime = $2 AND FK_JoinSensorType_LoggerModuleID = $4
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblSamplings_DateTime_web(WMOCode text, StartDateTime timestamp, EndDateTime timestamp)
    RETURNS SETOF tblSamplings AS $$
    SELECT * FROM tblSamplings WHERE WMOCode = $1 AND SampleDateTime BETWEEN $2 AND $3
    ORDER BY SampleDateTime, FK_JoinSensorType_LoggerModuleID
$$ LANGUAGE sql;

CREATE FUNCTION usp_GetFirstSampleDateTimebyWMOCode(WMOCode text) RETURNS timestamp AS $$
    SELECT max(SampleDateTime) FROM tblSamplings WHERE WMOCode = $1
$$ LANGUAGE sql;

-- Reports of the last @DaysAgo days not yet sent to the switch, and marking them.

CREATE FUNCTION usp_tblReports_Select_Today_Web(WMOCode text, Today timestamp, DaysAgo int)
    RETURNS SETOF tblReports AS $$
    SELECT * FROM tblReports WHERE WMOCode = $1 AND ReportDateTime BETWEEN $2 - $3 * interval '1 day' AND $2
        AND NOT SendingToSwitch ORDER BY ReportDateTime
$$ LANGUAGE sql;

CREATE FUNCTION usp_tblReports_Update_Sendingtoswitch_web(ReportID numeric, result boolean) RETURNS void AS $$
    UPDATE tblReports SET SendingToSwitch = $2 WHERE ReportID = $1
$$ LANGUAGE sql;
