/*
 * Reads and writes a SQL Server database whose connection string comes from the ICSDB application
 * setting. Each database method opens its own connection, runs one stored procedure and disposes
 * the connection, so the methods share no state and need no call order. The writes are of two
 * kinds. Measured samples are inserted row by row, and a row that already exists is updated
 * instead. Station metadata is sent through a family of upsert methods that clean text arguments
 * the same way. Reads hand back a DataTable, or null when there are no rows or the call fails.
 * Failures never propagate: they become return codes or null, and most are written by WriteLogS to
 * a daily text file.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;  
using System.Security.Principal;
using System.IO;
namespace DCS_Sender_WEBAPI
{
    /// <summary>
    /// The class has no fields. Each call reads the connection string again and opens a new
    /// connection in a using block, so the connection is disposed on the error paths as well. Calls
    /// cannot affect one another through the object.
    /// </summary>
    public class DataBase
    {
        /// <summary>
        /// Writes every usable row of tblSamplings for the station given by wmocode and returns how
        /// many rows reached the database. A failed insert whose message mentions a duplicate key
        /// is retried as an update. Other results are codes: -1 after any other failure recorded in
        /// strError, -2 when the update itself throws, and -3 when the connection or the table
        /// cannot be used at all. The -1 and -2 codes overwrite the running count rather than
        /// ending the loop, so later rows still run and add to whatever value is current.
        /// </summary>
        async public Task<Int64> insert_into_tblSamplings(System.Data.DataTable tblSamplings ,string wmocode)
        {
            
            // Declared outside the loop, so a message recorded for one row is still present when
            // later rows reach the second try. Only the duplicate-key branch clears it.
            string strError = "";
            // Counts rows accepted by either procedure. A row is counted once, whether it was
            // inserted or updated after a duplicate.
            Int64 lngRet = 0;
            // Read before the try, so a failure here reaches the caller instead of becoming -3.
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    // One connection serves the whole table. Each row's command is awaited before
                    // the next row starts, so only one command uses the connection at a time.
                    cn.Open();
                    // Example with three rows: the first inserts, the second hits a duplicate key
                    // and is updated, and the third has an empty SensorValue. lngRet goes 1, then
                    // 2, then stays 2, and 2 is returned. An empty table skips the loop and
                    // returns 0.
                    for (int i = 0; i < tblSamplings.Rows.Count; i++)
                    {
                      
                        // Keeps a failure to the current row. An unparsable SampleDateTime or
                        // SensorValue, a missing column or a database error becomes a message in
                        // strError instead of leaving the loop.
                        try
                        {
                            // A row whose SensorValue is DBNull, or whose text is empty, is
                            // skipped without a database call or a count, and strError is left as
                            // it was.
                            if (!Convert.IsDBNull(tblSamplings.Rows[i]["SensorValue"]) && tblSamplings.Rows[i]["SensorValue"].ToString() != "")
                            {
                                using (SqlCommand cmd = new SqlCommand())
                                {
                                    cmd.Parameters.Clear();
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.Connection = cn;
                                    cmd.CommandText = "usp_tblSamplings_Insert_For_Center";
                                    cmd.Parameters.AddWithValue("@WMOCode", wmocode);
                                    cmd.Parameters.AddWithValue("@SampleDateTime", Convert.ToDateTime(tblSamplings.Rows[i]["SampleDateTime"]));
                                    cmd.Parameters.AddWithValue("@Value", Convert.ToDouble(tblSamplings.Rows[i]["SensorValue"]));
                                    cmd.Parameters.AddWithValue("@FK_JoinSensorType_LoggerModuleID", tblSamplings.Rows[i]["FK_JoinSensorType_LoggerModuleID"].ToString());
                                    // The insert always sends the text 0 for this log reference.
                                    cmd.Parameters.AddWithValue("@FK_SendAndReceiveLogID","0");
                                    await cmd.ExecuteNonQueryAsync();
                                    // Counted only after the awaited call has finished without
                                    // throwing.
                                    lngRet = lngRet + 1;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message text is kept; the exception type and SQL error
                            // number are dropped, which is why the next block decides by text.
                            strError = ex.Message;
                        }
                        try
                        {
                            // SQL Server's messages for primary-key and unique-index violations
                            // contain the phrase duplicate key. Matching on it turns a row that is
                            // already stored into an update, and every other message falls to the
                            // -1 branch.
                            if (strError.Contains("duplicate key"))
                            {
                                // Cleared first, so a duplicate on this row leaves no message
                                // behind for the next row's check, even if the update below
                                // throws.
                                strError = "";
                                using (SqlCommand cmd = new SqlCommand())
                                {
                                    cmd.Parameters.Clear();
                                    cmd.Connection = cn;
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.Parameters.AddWithValue("@WMOCode", wmocode);
                                    cmd.Parameters.AddWithValue("@SampleDateTime", Convert.ToDateTime(tblSamplings.Rows[i]["SampleDateTime"]));
                                    cmd.Parameters.AddWithValue("@Value", Convert.ToDouble(tblSamplings.Rows[i]["SensorValue"]));
                                    cmd.Parameters.AddWithValue("@FK_JoinSensorType_LoggerModuleID", tblSamplings.Rows[i]["FK_JoinSensorType_LoggerModuleID"].ToString());
                                    // The update sends its own fixed log-reference text rather
                                    // than the insert's 0. Both are passed as strings.
                                    cmd.Parameters.AddWithValue("@FK_SendAndReceiveLogID", "6776600000000000000");
                                    // The same row values as the failed insert go to the update
                                    // procedure, so the stored sample for that key takes the new
                                    // value.
                                    cmd.CommandText = "usp_tblSamplings_Update_Center";
                                    await cmd.ExecuteNonQueryAsync();
                                    lngRet = lngRet + 1;
                                }
                            }
                            else if( strError != "")
                                lngRet = -1;
                        }
                        catch (Exception ex)
                        {
                            // Reached when the update, or re-reading the row's values for it,
                            // throws.
                            lngRet = -2;
                        }
                        
                    }
                    
                }
                return lngRet;
            }
            catch (Exception ex)
            {
                // Reached when the connection string is malformed, the connection cannot open, or
                // tblSamplings is null and reading Rows throws. The log line starts with the
                // insert procedure's name.
                WriteLogS("usp_tblSamplings_Insert_For_Center" + ex.Message);
                return -3;
            }
        }


        /// <summary>
        /// Returns every row from the province-list procedure, which takes no parameters. It
        /// returns null both when there are no rows and when anything throws. No exception is
        /// logged here, so a null alone does not tell the caller which case happened.
        /// </summary>
        public DataTable GetProvince()
        {
            string connectionString  = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblProvinces_SelectAll_msg", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        // Because of this check, an empty result gives null rather than an empty
                        // DataTable. Callers of this and every reader method below must test for
                        // null before using Rows.
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            // Load reads the reader to its end and builds its columns from the
                            // result schema, so the column names are exactly those the procedure
                            // returns.
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends one province record to an upsert procedure, which decides inside the database
        /// whether to insert or update. Returns 0 once the procedure has run and 1 after any
        /// exception, which is logged. A null text argument throws at its Replace call, so it also
        /// yields 1 without the procedure running.
        /// </summary>
        public System.Int64 UpdateOrInsertProvince(string provincename,string provincecode, Int64 provinceid,string ServerIP,string Comments,string DateModified)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblProvinces_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", provinceid);
                        // Every backslash is removed from text arguments before sending, so an
                        // escaped quote written as backslash-quote arrives as a plain quote. A
                        // backslash meant as data is removed in the same way.
                        cmd.Parameters.AddWithValue("@ProvinceName", provincename.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@ProvinceCode", provincecode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@ServerIP", ServerIP.Replace("\\", ""));
                        // Comments is cleaned in two ordered steps. First, each six-character
                        // sequence of two backslashes, r, two backslashes and n becomes a real
                        // carriage return and line feed; then the remaining backslashes are
                        // stripped. For example, a\\r\\nb becomes a, CR LF, b; doing the steps in
                        // the other order would give arnb.
                        cmd.Parameters.AddWithValue("@Comments", Comments.Replace("\\\\r\\\\n", "\r\n").Replace("\\", ""));
                        // The raw Comments value, before cleanup, is written to the log on every
                        // call.
                        WriteLogS("Comments" + Comments);
                        // Any occurrence of the text null, not only an exact match, makes the
                        // current local server time the modification date.
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else {
                            // Otherwise the value is sent as text after three steps. The
                            // three-character sequence backslash-colon-backslash is deleted, colon
                            // included; other backslashes are stripped; and every T becomes a
                            // space. So yyyy-MM-ddTHH:mm:ss arrives as yyyy-MM-dd HH:mm:ss, and
                            // the procedure's own conversion parses it. Every upsert method below
                            // handles DateModified this same way.
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        
                        // The affected-row count is discarded, so 0 is returned even when the
                        // procedure changed nothing.
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblProvinces_Update_or_Insert_web" + ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends one region with its province id and province name to the region upsert procedure.
        /// Unlike the province method, the id arrives as text and has its backslashes stripped.
        /// Returns 0 after the procedure runs and 1 after a logged exception.
        /// </summary>
        public System.Int64 UpdateOrInsertRegion(string Regionname,  string DateModified,string pid,string ProvinceName)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblRegions_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", pid.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@RegionName", Regionname.Replace("\\", ""));
                        // Logged before cleanup, so the log shows ProvinceName as received.
                        WriteLogS("ProvinceName" + ProvinceName);
                        cmd.Parameters.AddWithValue("@ProvinceName", ProvinceName.Replace("\\", ""));
                     
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblRegions_Update_or_Insert_web" + ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends one station record of twenty-one text fields to the station upsert procedure.
        /// Coordinates, port, active flag and the communication type id all travel as text, so any
        /// parsing into numbers happens on the server. A null in any argument stops at its Replace
        /// call and returns 1 before the procedure is called.
        /// </summary>
        public System.Int64 UpdateOrInsertStation(string StationID,	string WMOCode,	string IKAOCode,string StationName,string Password,	string GPSLongitude,	string GPSLatitude,
    string GPSHeight,string IP,	string Port, string RegionName,	string FK_TypeOfCommunicationID,	string StationTypeName,	string Active,	string StationNamefarsi,string category,	
    string StationStatus,	string LoggerModel,	string VendorName,	string StationTime,	string DateModified)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblStations_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Parameters of a stored-procedure command are bound by name, so their
                        // order here does not matter. Each name must match the procedure's
                        // declaration exactly.
                        cmd.Parameters.AddWithValue("@StationID", StationID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@IKAOCode", IKAOCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationName", StationName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Password", Password.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@GPSLongitude", GPSLongitude.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@GPSLatitude", GPSLatitude.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@GPSHeight", GPSHeight.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@IP", IP.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Port", Port.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@FK_TypeOfCommunicationID", FK_TypeOfCommunicationID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationTypeName", StationTypeName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Active", Active.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationNamefarsi", StationNamefarsi.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@category", category.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationStatus", StationStatus.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@LoggerModel", LoggerModel.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@VendorName", VendorName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@RegionName", RegionName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationTime", StationTime.Replace("\\", ""));
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblStations_Update_or_Insert_web"+ ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends a sensor parameter (alias name, station code and unit) together with a province id
        /// to the parameter upsert procedure. The pid value is passed exactly as given, without
        /// stripping. Returns 0 or 1 as the other upserts do.
        /// </summary>
        public System.Int64 UpdateOrInsertParameter(string ParametersID,string SensorAliasName, string WMOCode,string Unit,string DateModified,string pid)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblParameters_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", pid);
                        cmd.Parameters.AddWithValue("@SensorAliasName", SensorAliasName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Unit", Unit.Replace("\\", ""));

                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblParameters_Update_or_Insert_web"+ ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Like the parameter upsert, but it also sends ParametersID and the communication type
        /// name to the join upsert procedure, all stripped of backslashes except pid.
        /// </summary>
        public System.Int64 UpdateOrInsertJoin(string ParametersID, string SensorAliasName, string WMOCode, string Unit, string DateModified, string pid,string TypeOfCommunicationName)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblJoin_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", pid);
                        cmd.Parameters.AddWithValue("@ParametersID", ParametersID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@SensorAliasName", SensorAliasName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Unit", Unit.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@TypeOfCommunicationName", TypeOfCommunicationName.Replace("\\", ""));
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblJoin_Update_or_Insert_web" + ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends one station sensor's twelve monthly minimum and maximum bounds, the variability
        /// and deviation thresholds, and the quality flag to an upsert procedure. The numeric
        /// arguments are turned into text before sending, so the server does the conversion back to
        /// numbers.
        /// </summary>
        public System.Int64 UpdateOrInsertMonthlySensorMinMax(string pid, string MonthlySensorMinMaxID, float MonthlySensorMin01, float MonthlySensorMax01, float MonthlySensorMin02,
float MonthlySensorMax02, float MonthlySensorMin03, float MonthlySensorMax03, float MonthlySensorMin04, float MonthlySensorMax04, float MonthlySensorMin05, float MonthlySensorMax05, float MonthlySensorMin06,
float MonthlySensorMax06,float MonthlySensorMin07,float MonthlySensorMax07, float MonthlySensorMin08, float MonthlySensorMax08, float MonthlySensorMin09, float MonthlySensorMax09, float MonthlySensorMin10,
float MonthlySensorMax10, float MonthlySensorMin11,float MonthlySensorMax11, float MonthlySensorMin12, float MonthlySensorMax12,
string fk_ParameterID,float MinVariablity,float StandardDeviation,float MaxVariablity_doubtful,float MaxVariablity_erroneous,bool QualityEnable, string DateModified, string WMOCode, string SensorAliasName)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblMonthlySensorMinMax_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", pid);
                        cmd.Parameters.AddWithValue("@MonthlySensorMinMaxID", MonthlySensorMinMaxID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@SensorAliasName", SensorAliasName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                        // float.ToString() uses the current culture and default formatting. For
                        // example, 12.5 becomes 12,5 on a machine whose decimal separator is a
                        // comma. Stripping backslashes from a number's text leaves it unchanged.
                        cmd.Parameters.AddWithValue("@MonthlySensorMin01", MonthlySensorMin01.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax01", MonthlySensorMax01.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin02", MonthlySensorMin02.ToString().Replace("\\", ""));
      
                        cmd.Parameters.AddWithValue("@MonthlySensorMax02", MonthlySensorMax02.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin03", MonthlySensorMin03.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax03", MonthlySensorMax03.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin04", MonthlySensorMin04.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax04", MonthlySensorMax04.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin05", MonthlySensorMin05.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax05", MonthlySensorMax05.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin06", MonthlySensorMin06.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax06", MonthlySensorMax06.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin07", MonthlySensorMin07.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax07", MonthlySensorMax07.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin08", MonthlySensorMin08.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax08", MonthlySensorMax08.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin09", MonthlySensorMin09.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax09", MonthlySensorMax09.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin10", MonthlySensorMin10.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax10", MonthlySensorMax10.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin11", MonthlySensorMin11.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax11", MonthlySensorMax11.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMin12", MonthlySensorMin12.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MonthlySensorMax12", MonthlySensorMax12.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@fk_ParameterID", fk_ParameterID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MinVariablity", MinVariablity.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StandardDeviation", StandardDeviation.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MaxVariablity_doubtful", MaxVariablity_doubtful.ToString().Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MaxVariablity_erroneous", MaxVariablity_erroneous.ToString().Replace("\\", ""));
                        // A bool's ToString gives the text True or False, so the flag reaches the
                        // procedure as one of those two words.
                        cmd.Parameters.AddWithValue("@QualityEnable", QualityEnable.ToString().Replace("\\", ""));

                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                // This log line adds err after the procedure name, unlike the other upsert
                // methods.
                WriteLogS("usp_tblMonthlySensorMinMax_Update_or_Insert_web err "+ ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends one station's message timing row to its upsert procedure. The SYNOP, METAR,
        /// METARHALF, CLIMAT and MINMAX fields, Time and the station id are sent as stripped text,
        /// and pid is sent unchanged.
        /// </summary>
        public System.Int64 UpdateOrInsertstandardMSGTime(string StandardMSGTimeID,string SYNOP, string METAR, string METARHALF, string CLIMAT,string MINMAX, string Time, string FK_StationID,  string DateModified,string WMOCode,string pid)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblStandardMSGTime_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ProvinceID", pid);
                        cmd.Parameters.AddWithValue("@StandardMSGTimeID", StandardMSGTimeID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@SYNOP", SYNOP.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                       
                        cmd.Parameters.AddWithValue("@METAR", METAR.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@METARHALF", METARHALF.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@CLIMAT", CLIMAT.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MINMAX", MINMAX.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Time", Time.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@FK_StationID", FK_StationID.Replace("\\", ""));
                        // Both values are appended with no separator between them, so a station id
                        // of 12 and a code of 345 log as sid,wmo12345.
                        WriteLogS("sid,wmo" + FK_StationID + WMOCode);
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblStandardMSGTime_Update_or_Insert_web"+ ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends one user record to the user upsert procedure. Every field is stripped of
        /// backslashes except UserID, which is sent unchanged. The password is passed on as the
        /// text it arrived as.
        /// </summary>
        public System.Int64 UpdateOrInsertUser(string UserID, string LastName, string FirstName, string UserPassword,string UserEmail
      , string UserMobile, string NationalCode,string FK_StationID, string UserName, string Scope, string Role, string FK_ProvinceID
, string StationName, string ProvinceName, string DateModified,string WMOCode)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblUsers_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@UserID",UserID);
                        cmd.Parameters.AddWithValue("@LastName", LastName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@FirstName", FirstName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@WMOCode", WMOCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@UserPassword", UserPassword.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@UserEmail", UserEmail.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@UserMobile", UserMobile.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@NationalCode", NationalCode.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@FK_StationID", FK_StationID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@UserName", UserName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Scope", Scope.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Role", Role.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@FK_ProvinceID", FK_ProvinceID.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@StationName", StationName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@ProvinceName", ProvinceName.Replace("\\", ""));
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblUsers_Update_or_Insert_web"+ ex.Message);
                return 1;
            }
        }
        /// <summary>
        /// Sends a role name and its access text to the role upsert procedure. Returns 0 after it
        /// runs and 1 after a logged exception.
        /// </summary>
        public System.Int64 UpdateOrInsertRole(string RoleName, string Access, string DateModified)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblRoles_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@RoleName", RoleName.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Access", Access.Replace("\\", ""));
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblRoles_Update_or_Insert_web" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Sends a procedure name, message type and result text to the procedure-table upsert. The
        /// codes and logging match the other upserts.
        /// </summary>
        public System.Int64 UpdateOrInsertProcedure(string Procedure, string MSGType, string Result, string DateModified)
        {
            try
            {
                string connectionString = Properties.Settings.Default.ICSDB.ToString();
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblProcedure_Update_or_Insert_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Procedure", Procedure.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@MSGType", MSGType.Replace("\\", ""));
                        cmd.Parameters.AddWithValue("@Result", Result.Replace("\\", ""));
                        if (DateModified.Contains("null"))
                        {
                            cmd.Parameters.AddWithValue("@DateModified", System.DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DateModified", DateModified.Replace("\\:\\", "").Replace("\\", "").Replace("T", " "));
                        }
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        return 0;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblProcedure_Update_or_Insert_web" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns the rows the metadata procedure gives for one province id, passed as text. It
        /// returns null when there are no rows, or after a logged exception.
        /// </summary>
        public DataTable GetLastMetaDataForUpdating(string Provinceid)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            // Writes the fixed word ICSDB to the log on every call, before any connection is
            // tried.
            WriteLogS("ICSDB");
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_GetLastMetaDataForUpdating2", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Provinceid",Provinceid);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_GetLastMetaDataForUpdating2"+ ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the sensor rows of the station with the given code. It returns null on no rows,
        /// or after a logged exception.
        /// </summary>
        public DataTable GetSensors(string wmoCode)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_GetSensorsOfStation", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode", wmoCode);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_GetSensorsOfStation" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the station rows the versions procedure gives for one station code. It returns
        /// null on no rows, or after a logged exception.
        /// </summary>
        public DataTable GettblStations_ByWMOCode_Versions(string wmoCode)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblStations_ByWMOCode_Versions", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode", wmoCode);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblStations_ByWMOCode_Versions" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the report rows that the reports procedure selects for one station, counting
        /// back from now. It returns null on no rows, or after a logged exception.
        /// </summary>
        public DataTable GettblReports_ByWMOCode(string wmoCode)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblReports_Select_Today_Web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode",wmoCode);
                        // The reference time is the local server clock at the moment of the call.
                        cmd.Parameters.AddWithValue("@Today", System.DateTime.Now);
                        // This try guards only reading and formatting the setting. That exception
                        // happens before AddWithValue runs, so @DaysAgo is added once in either
                        // path: as the setting's text, or as the integer 1.
                        try
                        {
                            cmd.Parameters.AddWithValue("@DaysAgo", Properties.Settings.Default.SENDREPORTDAYSAGO.ToString());
                        }
                        catch(Exception ex)
                        {
                            cmd.Parameters.AddWithValue("@DaysAgo", 1);
                        }
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblReports_Select_Today_Web" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads DataName from the subkey KeyAddress under HKEY_LOCAL_MACHINE and returns it with
        /// its registry type (string, integer, byte array and so on), so callers must cast. A
        /// missing value gives an empty string. A missing key makes OpenSubKey return null, so
        /// GetValue throws and the result is also an empty string. The result is never null.
        /// </summary>
        public object GetRegKey(string KeyAddress, string DataName)
        {
            object tempVal = null;
            try
            {
                RegistryKey tempReg = Registry.LocalMachine;

                // Passing true opens the key for writing, so the process needs write permission on
                // it even to read. Without that permission the call throws and the method returns
                // an empty string.
                RegistryKey key = tempReg.OpenSubKey(KeyAddress, true);
                tempVal = key.GetValue(DataName);
                if (tempVal == null)
                    tempVal = "";
                key.Close();
                tempReg.Close();
            }
            catch (Exception ex)
            {
                tempVal = "";
            }
            return tempVal;
        }
        /// <summary>
        /// Returns the samples of one station from lastDT up to the current local time. It returns
        /// null on no rows, or after a logged exception.
        /// </summary>
        public DataTable usp_tblSamplings_DateTime_web(string wmoCode,string lastDT)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblSamplings_DateTime_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode",wmoCode);
                        // Turns the shape produced by GetLastLogDateTime, yyyy-MM-ddTHH:mm:ssZ,
                        // into yyyy-MM-dd HH:mm:ss. The Z is simply removed, so no time-zone
                        // conversion takes place.
                        cmd.Parameters.AddWithValue("@StartDateTime", lastDT.Replace("T", " ").Replace("Z",""));
                        cmd.Parameters.AddWithValue("@EndDateTime", System.DateTime.Now);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblSamplings_DateTime_web"+ ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Records whether one report was passed on, and returns 1 once the procedure has run or 0
        /// after a logged exception. These codes are the reverse of the upsert methods' 0 for
        /// success and 1 for failure.
        /// </summary>
        public Int64 tblReports_Update_Sendingtoswitch_web(decimal ReportID,string result)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblReports_Update_Sendingtoswitch_web", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ReportID",ReportID);
                        // Only the exact, case-sensitive text OK gives true. ERROR, any other text
                        // such as ok, and null all give false, and null throws nothing here.
                        if (result == "ERROR")
                        {
                            cmd.Parameters.AddWithValue("@result", false);
                        }
                        else if (result == "OK")
                        {
                            cmd.Parameters.AddWithValue("@result", true);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@result", false);
                        }
                        cmd.ExecuteNonQuery();
                        return 1;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblReports_Update_Sendingtoswitch_web"+ ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Returns the station's known sensors from a procedure whose name says it leaves out NA
        /// entries. It returns null on no rows or on any exception, and nothing is logged.
        /// </summary>
        public DataTable GetLastSensors(string wmoCode)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_GetKnownSensorsOfStation__WithOutNA", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode", wmoCode);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the station rows for the given code from the procedure used for the web feed. It
        /// returns null on no rows, or after a logged exception.
        /// </summary>
        public DataTable GettblStations_ByWMOCode_ForWeb(string wmoCode)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_tblStations_ByWMOCode_ForWeb", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode",wmoCode);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_tblStations_ByWMOCode_ForWeb"+ ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the scalar from the procedure for the given station code as text in the shape
        /// yyyy-MM-ddTHH:mm:ssZ, or null. Only the query is awaited; the connection opens
        /// synchronously, so the caller's thread waits while it connects.
        /// </summary>
        async public Task<string> GetLastLogDateTime(string wmoCode)
        {

            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_GetFirstSampleDateTimebyWMOCode", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@WMOCode", wmoCode);
                        object result = await cmd.ExecuteScalarAsync();
                        // An empty result gives null here. A row whose value is database NULL
                        // arrives as DBNull instead, so the cast below throws, and the exception
                        // is logged and null returned. Either way the caller gets null.
                        if (result != null)
                        {
                            // T and Z are not date format specifiers, so they are copied as
                            // literal text. The value keeps whatever time the database returned
                            // and is not converted to UTC. usp_tblSamplings_DateTime_web strips
                            // these same two letters back out.
                            return ((DateTime)result).ToString("yyyy-MM-ddTHH:mm:ssZ");
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_GetFirstSampleDateTimebyWMOCode"+ ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the stations of one province, with the id passed as text. It returns null on no
        /// rows, or after a logged exception.
        /// </summary>
        public DataTable GetStations_By_ProvinceID(string provinceid)
        {
            string connectionString = Properties.Settings.Default.ICSDB.ToString();
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand("usp_GetStations_By_ProvinceID", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The parameter name is spelled as shown and must match the procedure's
                        // declaration exactly, or the call fails and null is returned.
                        cmd.Parameters.AddWithValue("@ProviceID", provinceid);
                        System.Data.SqlClient.SqlDataReader myDataReader;
                        myDataReader = cmd.ExecuteReader();
                        if (myDataReader.HasRows)
                        {
                            DataTable table = new DataTable();
                            table.Load(myDataReader);
                            return table;
                        }
                        else
                            return null;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogS("usp_GetStations_By_ProvinceID"+ ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Appends one line to a daily log file named DCS_Sender_WEBAPI followed by yyyyMMdd and
        /// .txt in c:\test, creating the folder and the file if they are missing. Every error is
        /// swallowed and the result is always an empty string, so logging never affects the caller.
        /// </summary>
        public string WriteLogS(string log)
        {
            try
            {
                string path = "c:\\test\\";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Each line starts with the local time as yyyy/MM/dd-HH:mm: and ends with CR LF.
                // In this format the slash and colon are the current culture's date and time
                // separators, not fixed characters.
                File.AppendAllText(Path.Combine(path, "DCS_Sender_WEBAPI" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), DateTime.Now.ToString("yyyy/MM/dd-HH:mm: ") + log + "\r\n");
            }
            catch (Exception ex)
            {
            }
            return "";
        }
    }
}
