/*
 * Runs as a Windows service that, once a minute, reports a province's local station and metadata
 * tables to a web API and pulls back the tables the API marks as changed. The timer handler calls
 * SendVersions, which posts both tables as JSON to ApplySendVersions, reads nine sequence markers
 * from the reply, and for each marker that is not the text null awaits the matching Get...Changes
 * method. Each of those methods sends a GET with the province id and cuts the JSON reply into
 * records and fields with string splits and fixed field positions. It then passes the values to a
 * DataBase upsert method and logs the outcome. The base URL comes from settings in OnStart, one
 * file path comes from a registry value, and every step logs through WriteLogS to a dated text
 * file. Ticks never overlap, because the handler disables the timer until its whole pass has
 * finished.
 */
using Newtonsoft.Json;
using System;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DCS_Sender_WEBAPI
{
    /// <summary>
    /// Service class holding the state shared by every pass: the polling timer, the API base URL,
    /// the registry subkey path, and a DataBase reference that each sync method replaces with a
    /// newly constructed instance before use.
    /// </summary>
    public class DCS_Sender_WEBAPI : ServiceBase
    {
        /// <summary>
        /// Reassigned with a new DataBase in SendVersions and before every record's upsert, so each
        /// use sees a freshly constructed instance. The sync methods run one after another within a
        /// pass, so no other method swaps the field while a call is using it.
        /// </summary>
        public DataBase _databaseService;
        /// <summary>
        /// Created empty in InitializeComponent and disposed together with the service in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Only sets the service name through InitializeComponent. The timer, culture and URL are
        /// set up later in OnStart, so constructing the service touches no settings, network or
        /// database.
        /// </summary>
        public DCS_Sender_WEBAPI()
        {
            InitializeComponent();

        }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the thread that
        /// called OnStart. Its handler and interval are attached in OnStart.
        /// </summary>
        public System.Timers.Timer tmrPolling = new System.Timers.Timer();
        /// <summary>
        /// Base address for every HTTP call. It stays empty if reading the setting in OnStart
        /// fails; new Uri with an empty string then throws UriFormatException at the start of
        /// SendVersions, and the tick handler logs it.
        /// </summary>
        public string url = "";
        /// <summary>
        /// Subkey path under HKEY_LOCAL_MACHINE read by GetRegKey. Its value
        /// SynopConfigPathAutomatic names the file that writetoSynopConfigAutomatic overwrites.
        /// </summary>
        public string regAdd = @"Software\Lordabex\GPRS\Config";
        /// <summary>
        /// Returns quickly to the service controller. It only wires and starts the timer, sets the
        /// culture and reads the URL, leaving all network and database work to the first tick one
        /// minute later.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.tmrPolling.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrPolling_Tick);
            // 60000 ms means the first pass runs one minute after start. Each later pass starts
            // one minute after the previous one ends, because the handler re-enables the timer
            // only when it is done.
            this.tmrPolling.Interval = 60000;
            // Starting the timer before the culture and URL are set causes no race, because the
            // first Elapsed event cannot fire until the full interval has passed.
            this.tmrPolling.Start();

            // en-US is the base, so number parsing on threads using this culture expects a period
            // as the decimal separator. float.Parse in GetMonthlySensorMinMaxChanges reads values
            // such as 12.5 this way.
            System.Globalization.CultureInfo customCulture = new System.Globalization.CultureInfo("en-US");
            // A new DateTimeFormatInfo is culture-independent, so it replaces the en-US date
            // formats entirely. Only the separator and the patterns set below are chosen here.
            System.Globalization.DateTimeFormatInfo newDTFInfo = new System.Globalization.DateTimeFormatInfo();

            // The '/' in custom format strings, including the log timestamp in WriteLogS, is
            // rendered with this separator. With these patterns, the short date and long time
            // forms come out as yyyy/MM/dd and 24-hour HH:mm:ss.
            newDTFInfo.DateSeparator = "/";
            newDTFInfo.LongDatePattern = "yyyy/MMMM/dd";
            newDTFInfo.ShortDatePattern = "yyyy/MM/dd";
            newDTFInfo.LongTimePattern = "HH:mm:ss";
            newDTFInfo.ShortTimePattern = "HH:mm";

            customCulture.DateTimeFormat = newDTFInfo;

            // The Windows Forms Application.CurrentCulture setter changes the culture of the
            // calling thread only.
            Application.CurrentCulture = customCulture;

            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            // The default for other threads matters most here. The timer's Elapsed handler and the
            // continuations after each await run on thread-pool threads, which take
            // DefaultThreadCurrentCulture rather than the culture of the OnStart thread.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = customCulture;

            WriteLogS("DCS_Sender_WEBAPI Start version " + "21.08.21");
            // A failure while reading the setting is swallowed. The service therefore keeps
            // running with an empty url, and every tick fails and is logged, instead of the start
            // itself failing.
            try
            {
                // url is read only here, so a changed setting is picked up only at the next
                // service start.
                url = Properties.Settings.Default.URL.ToString();
                WriteLogS("url=" + url);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Returns the named value from a subkey of HKEY_LOCAL_MACHINE, or an empty string when the
        /// value is absent or any step throws. For example, a missing subkey makes OpenSubKey
        /// return null, the following GetValue call throws, and the catch turns that into an empty
        /// string. Callers can therefore call ToString on the result without a null check.
        /// </summary>
        public Object GetRegKey(String KeyAddress, String DataName)
        {
            Object tmp = null;
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                // The second argument opens the key for writing, so the process needs write access
                // to the key even though only a read follows. Without that access OpenSubKey
                // throws, and the method returns an empty string.
                RegistryKey skey = rk.OpenSubKey(KeyAddress, true);
                tmp = skey.GetValue(DataName);
                if (tmp == null)
                    tmp = "";
                skey.Close();
                rk.Close();
            }
            catch (Exception r)
            {
                tmp = "";
            }
            return tmp;
        }
        /// <summary>
        /// Fetches province changes for one province id and upserts each record. When an upsert
        /// returns 0, it also copies the Comments column of the first row of the local province
        /// table into the file named in the registry, if that file already exists. The reply is
        /// read by position: field 0 must hold ProvinceID, 1 ProvinceName, 3 ProvinceCode, 4
        /// ServerIP, 5 Comments and 6 DateModified. The task's result is null, and callers await it
        /// only for completion.
        /// </summary>
        public async Task<String> GetProvinceChanges(string pid)
        {
            // A new HttpClient is created and disposed for every call, so each sync method uses
            // its own client and handler and shares only the url field with the others.
            using (var client = new HttpClient())
            {

                // HttpClient resolves the relative request path against BaseAddress. The
                // configured URL needs a trailing slash for the method name to be appended;
                // without it, the name replaces the last path segment.
                client.BaseAddress = new Uri(url);
        
                // Any status other than 200 skips parsing without logging, and the method still
                // completes with null.
                HttpResponseMessage response = await client.GetAsync(string.Format("GetProvinceChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // GetAsync's default completion option buffers the whole body before the await
                    // returns, so .Result here waits on a read of content already in memory.
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    // Splitting on '}' gives one piece per object plus a trailing piece. A reply
                    // [{A},{B}] gives "[{A", ",{B" and "]", and the loop stops before the last
                    // piece, so two records are processed. An empty array [] gives one piece and
                    // no records.
                    string[] spl = txt.Result.Split('}');
              
                    // These locals live outside the loop. A record whose field at a given position
                    // lacks the expected key therefore keeps the previous record's value, or the
                    // empty string for the first record.
                    string ProvinceID = "";
                    string ProvinceName ="";
                    string ProvinceName_Farsi ="";
                    string ProvinceCode ="";
                    string ServerIP ="";
                    string Comments ="";
                    string DateModified ="";
                    for (int i = 0; i < spl.Length-1; i++)
                    {

                        // Fields are split on every comma, so the positions below count commas
                        // from the start of the piece. In the first piece, field 0 still carries
                        // the leading "[{", which does not affect the value after the colon.
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        if (splt[0].Contains("ProvinceID"))
                        {
                            // Splitting on ':' and taking element 1 isolates the value. The field
                            // [{"ProvinceID":12 splits into [{"ProvinceID" and 12, so ProvinceID
                            // becomes 12 once quotes are removed.
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            ProvinceID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("ProvinceName"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            ProvinceName = spltres[1].Replace("\"", "");
                        }

                        if (splt[3].Contains("ProvinceCode"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            ProvinceCode = spltres[1].Replace("\"", "");
                        }
                        if (splt[4].Contains("ServerIP"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            ServerIP = spltres[1].Replace("\"", "");
                        }

                        if (splt[5].Contains("Comments"))
                        {
                            // The count of 2 keeps any further colons inside the comment text.
                            // "Comments":"a:b" gives a:b rather than only a.
                            string[] spltres = splt[5].Split(new char[] { ':' }, 2);
                            Comments = spltres[1].Replace("\"", "");
                        }
                        if (splt[6].Contains("DateModified"))
                        {
                            // Splitting on the key name instead of ':' keeps the colons inside a
                            // time value, and only the quotes are removed afterwards.
                            // "DateModified":"10:30" splits into a lone quote and ":"10:30", which
                            // becomes :10:30, still led by the colon that followed the key.
                            string[] spltres = splt[6].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();
                        // long.Parse throws FormatException for an empty or non-numeric
                        // ProvinceID. That exception leaves this method, ends the rest of the pass
                        // in SendVersions, and is logged by the tick handler.
                        long res= _databaseService.UpdateOrInsertProvince( ProvinceName,  ProvinceCode,  long.Parse(ProvinceID), ServerIP,  Comments,  DateModified);
                        
                        // A return of 0 counts as success here and in every other upsert call in
                        // this class. Any other value is logged as a failure, and the loop moves
                        // on to the next record.
                        if (res == 0)
                        {
                            // The whole province table is read again after each successful upsert,
                            // and only its first row is used below.
                            DataTable tblp = _databaseService.GetProvince();
                            WriteLogS("UpdateOrInsertProvince Successfully " + ProvinceName);
                            // GetRegKey is called again for this log line, for the existence
                            // check, and inside writetoSynopConfigAutomatic, reopening the
                            // registry key each time. An unreadable value gives an empty path,
                            // File.Exists returns false for it, and nothing is written.
                            WriteLogS("writetoSynopConfigAutomatic path " + GetRegKey(regAdd, "SynopConfigPathAutomatic").ToString());
                            // The file is only overwritten, never created. If the configured path
                            // does not exist yet, the Comments text is not written anywhere.
                            if (File.Exists(GetRegKey(regAdd, "SynopConfigPathAutomatic").ToString()))
                            {
                                // An empty Comments value leaves the existing file untouched
                                // rather than truncating it.
                                if (tblp.Rows[0]["Comments"].ToString()!="")
                                {
                                    writetoSynopConfigAutomatic(tblp.Rows[0]["Comments"].ToString());
                                }
                            }
                        }
                        else
                        {
                            WriteLogS("UpdateOrInsertProvince can not do " + ProvinceName);
                        }
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Replaces the whole content of the file named by the registry value with cfg; the false
        /// argument selects overwrite rather than append. This StreamWriter constructor writes
        /// UTF-8 without a byte order mark. Any failure, such as an empty path or a locked file, is
        /// logged and not rethrown, so the caller's loop continues.
        /// </summary>
        public void writetoSynopConfigAutomatic(string cfg)
        {
            try
            {
                StreamWriter fileWriter = new StreamWriter(GetRegKey(regAdd, "SynopConfigPathAutomatic").ToString(), false);
                fileWriter.Write(cfg);
                fileWriter.Close();
            }
            catch (Exception ex)
            {
                WriteLogS("writetoSynopConfigAutomatic err " + ex.Message);
            }

        }
        /// <summary>
        /// Uses the same request-and-split scheme as GetProvinceChanges, for regions. Fields 0 to 3
        /// hold regionID, regionName, ProvinceName and DateModified. The upsert receives the region
        /// name, the DateModified text, the requested province id and the province name from the
        /// record.
        /// </summary>
        public async Task<String> GetRegionChanges(string pid)
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetRegionChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string RegionID = "";
                    string RegioneName = "";
                    string DateModified = "";
                    string ProvinceName = "";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        // Every piece after the first starts with the comma that separated two
                        // objects in the array. Removing it keeps the first field at index 0:
                        // ,{"regionID":3 becomes {"regionID":3.
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // String.Contains is case-sensitive, so the key must arrive spelled
                        // regionID with exactly this casing for its value to be taken.
                        if (splt[0].Contains("regionID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            RegionID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("regionName"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            RegioneName = spltres[1].Replace("\"", "");
                        }
   
                        if (splt[2].Contains("ProvinceName"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            ProvinceName = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("DateModified"))
                        {
                            string[] spltres = splt[3].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();
                        // The province id passed here is the requested pid, not a value read from
                        // the record.
                        long res = _databaseService.UpdateOrInsertRegion(RegioneName, DateModified, pid, ProvinceName);

                        if (res == 0)
                            WriteLogS("UpdateOrInsertRegion Successfully " + RegioneName);
                        else
                            WriteLogS("UpdateOrInsertRegion can not do " + RegioneName);
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Pulls station records with 21 fields at positions 0 to 20 and passes all of them as
        /// strings to UpdateOrInsertStation, so no value is converted to a number in this method.
        /// Each record's outcome is logged with its station name only.
        /// </summary>
        public async Task<String> GetStationChanges(string pid)
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetStationChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string StationID = "";
                    string WMOCode = "";
                    string IKAOCode = "";
                    string StationName = "";
                    string Password = "";
                    string DateModified = "";
                    string GPSLongitude = "";
                    string GPSLatitude = "";
                    string GPSHeight ="";
                    string IP ="";
                    string Port ="";
                    string StationTime = "";
                    string FK_TypeOfCommunicationID ="";
                    string FK_StationTypeID ="";
                    string Active ="";
                    string StationNamefarsi ="";
                    string category ="";
                    string StationStatus ="";
                    string LoggerModel ="";
                    string VendorName ="";
                    string RegionName ="";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // Each key test only confirms that the field at a fixed position mentions
                        // the expected name. The position, not the key, decides which variable the
                        // value fills.
                        if (splt[0].Contains("StationID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            StationID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("WMOCode"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            WMOCode = spltres[1].Replace("\"", "");
                        }

                        if (splt[2].Contains("IKAOCode"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            IKAOCode = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("StationName"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            StationName = spltres[1].Replace("\"", "");
                        }

                        if (splt[4].Contains("Password"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            Password = spltres[1].Replace("\"", "");
                        }

                        if (splt[5].Contains("GPSLongitude"))
                        {
                            string[] spltres = splt[5].Split(new char[] { ':' });
                            GPSLongitude = spltres[1].Replace("\"", "");
                        } 
                        if (splt[6].Contains("GPSLatitude"))
                        {
                            string[] spltres = splt[6].Split(new char[] { ':' });
                            GPSLatitude = spltres[1].Replace("\"", "");
                        } 
                        if (splt[7].Contains("GPSHeight"))
                        {
                            string[] spltres = splt[7].Split(new char[] { ':' });
                            GPSHeight = spltres[1].Replace("\"", "");
                        } 
                        if (splt[8].Contains("IP"))
                        {
                            string[] spltres = splt[8].Split(new char[] { ':' });
                            IP = spltres[1].Replace("\"", "");
                        } 
                        if (splt[9].Contains("Port"))
                        {
                            string[] spltres = splt[9].Split(new char[] { ':' });
                            Port = spltres[1].Replace("\"", "");
                        }

                        if (splt[10].Contains("RegionName"))
                        {
                            string[] spltres = splt[10].Split(new char[] { ':' });
                            RegionName = spltres[1].Replace("\"", "");
                        } 
                        if (splt[11].Contains("FK_TypeOfCommunicationID"))
                        {
                            string[] spltres = splt[11].Split(new char[] { ':' });
                            FK_TypeOfCommunicationID = spltres[1].Replace("\"", "");
                        }

                        // FK_StationTypeID is filled from the field at position 12, which must
                        // contain the key StationTypeName.
                        if (splt[12].Contains("StationTypeName"))
                        {
                            string[] spltres = splt[12].Split(new char[] { ':' });
                            FK_StationTypeID = spltres[1].Replace("\"", "");
                        }
                        if (splt[13].Contains("Active"))
                        {
                            string[] spltres = splt[13].Split(new char[] { ':' });
                            Active = spltres[1].Replace("\"", "");
                        }
                        if (splt[14].Contains("StationNamefarsi"))
                        {
                            string[] spltres = splt[14].Split(new char[] { ':' });
                            StationNamefarsi = spltres[1].Replace("\"", "");
                        }

                        if (splt[15].Contains("category"))
                        {
                            string[] spltres = splt[15].Split(new char[] { ':' });
                            category = spltres[1].Replace("\"", "");
                        }
                        if (splt[16].Contains("StationStatus"))
                        {
                            string[] spltres = splt[16].Split(new char[] { ':' });
                            StationStatus = spltres[1].Replace("\"", "");
                        }
                        if (splt[17].Contains("LoggerModel"))
                        {
                            string[] spltres = splt[17].Split(new char[] { ':' });
                            LoggerModel = spltres[1].Replace("\"", "");
                        }

                        if (splt[18].Contains("VendorName"))
                        {
                            string[] spltres = splt[18].Split(new char[] { ':' });
                            VendorName = spltres[1].Replace("\"", "");
                        }
                        if (splt[19].Contains("StationTime"))
                        {
                            string[] spltres = splt[19].Split(new char[] { ':' });
                            StationTime = spltres[1].Replace("\"", "");
                        }
                        if (splt[20].Contains("DateModified"))
                        {
                            // As in the other methods, DateModified keeps the leading colon left
                            // after splitting on the key name.
                            string[] spltres = splt[20].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();
                        // The 21 values are passed in the same order as their field positions 0 to
                        // 20, so adding a field means updating both the position list above and
                        // this call.
                        long res = _databaseService.UpdateOrInsertStation(StationID, WMOCode, IKAOCode, StationName,  Password,  GPSLongitude,  GPSLatitude,  GPSHeight,  IP,  Port,  RegionName,  FK_TypeOfCommunicationID,  FK_StationTypeID,  Active,  StationNamefarsi,  category,  StationStatus,  LoggerModel,  VendorName,  StationTime,  DateModified);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertStation Successfully " + StationName);
                        else
                            WriteLogS("UpdateOrInsertStation can not do " + StationName);
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Handles parameters for the province. Fields 0 to 5 are ParametersID, SensorAliasName,
        /// Unit, WMOCode, TypeOfCommunicationName and DateModified. Each record is written twice:
        /// first by UpdateOrInsertParameter, then by UpdateOrInsertJoin, which also takes the
        /// communication type name.
        /// </summary>
        public async Task<String> GetParameterChanges(string pid)
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetParameterChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string ParametersID = "";
                    string SensorAliasName = "";
                    string Unit ="";
                    string WMOCode ="";
                    string TypeOfCommunicationName = "";
                    string DateModified ="";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // Key names are matched with Contains, so the field at each position only
                        // has to include the name somewhere in its text.
                        if (splt[0].Contains("ParametersID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            ParametersID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("SensorAliasName"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            SensorAliasName = spltres[1].Replace("\"", "");
                        }

                        if (splt[2].Contains("Unit"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            Unit = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("WMOCode"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            WMOCode = spltres[1].Replace("\"", "");
                        }

                        if (splt[4].Contains("TypeOfCommunicationName"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            TypeOfCommunicationName = spltres[1].Replace("\"", "");
                        }
                       
                        if (splt[5].Contains("DateModified"))
                        {
                            string[] spltres = splt[5].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();
                        // The call takes WMOCode before Unit, the reverse of their field positions
                        // 3 and 2, and appends the requested pid last.
                        long res = _databaseService.UpdateOrInsertParameter( ParametersID,  SensorAliasName,  WMOCode,  Unit,  DateModified, pid);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertParameter Successfully " + SensorAliasName+WMOCode);
                        else
                            WriteLogS("UpdateOrInsertParameter can not do " + SensorAliasName + WMOCode);

                        // The join upsert runs whatever the parameter upsert returned, so a failed
                        // parameter write can still be followed by a join write for the same
                        // values.
                        long res2 = _databaseService.UpdateOrInsertJoin(ParametersID, SensorAliasName, WMOCode, Unit, DateModified, pid, TypeOfCommunicationName);
                        if (res2 == 0)
                            WriteLogS("UpdateOrInsertJoin Successfully " + SensorAliasName + WMOCode);
                        else
                            WriteLogS("UpdateOrInsertJoin can not do " + SensorAliasName + WMOCode);

                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Handles standard message times. Fields 0 to 9 are StandardMSGTimeID, SYNOP, METAR,
        /// METARHALF, CLIMAT, MINMAX, Time, FK_StationID, DateModified and WMOCode, with
        /// DateModified before WMOCode. Logs the pid on entry, and each outcome with the Time value
        /// and WMO code.
        /// </summary>
        public async Task<String> GetstandardMSGTimeChanges(string pid)
        {
            using (var client = new HttpClient())
            {
                WriteLogS("pid" + pid);
                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetstandardMSGTimeChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string StandardMSGTimeID = "";
                    string SYNOP = "";
                    string METAR = "";
                    string WMOCode = "";
                    string METARHALF = "";
                    string CLIMAT = "";
                    string MINMAX = "";
                    string Time = "";
                    string FK_StationID = "";
                    string DateModified = "";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // As in the other sync methods, a reply with fewer than ten
                        // comma-separated fields in a record makes the index below throw
                        // IndexOutOfRangeException, which ends the pass.
                        if (splt[0].Contains("StandardMSGTimeID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            StandardMSGTimeID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("SYNOP"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            SYNOP = spltres[1].Replace("\"", "");
                        }

                        // The METAR test at position 2 and the METARHALF test at position 3 do not
                        // compete, since each only checks its own fixed position.
                        if (splt[2].Contains("METAR"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            METAR = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("METARHALF"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            METARHALF = spltres[1].Replace("\"", "");
                        }

                        if (splt[4].Contains("CLIMAT"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            CLIMAT = spltres[1].Replace("\"", "");
                        }
                        if (splt[5].Contains("MINMAX"))
                        {
                            string[] spltres = splt[5].Split(new char[] { ':' });
                            MINMAX = spltres[1].Replace("\"", "");
                        }

                        if (splt[6].Contains("Time"))
                        {
                            string[] spltres = splt[6].Split(new char[] { ':' });
                            Time = spltres[1].Replace("\"", "");
                        }
                       
                        if (splt[7].Contains("FK_StationID"))
                        {
                            string[] spltres = splt[7].Split(new char[] { ':' });
                            FK_StationID = spltres[1].Replace("\"", "");
                        }
                        if (splt[8].Contains("DateModified"))
                        {
                            string[] spltres = splt[8].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }

                        if (splt[9].Contains("WMOCode"))
                        {
                            string[] spltres = splt[9].Split(new char[] { ':' });
                            WMOCode = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();
                        // Arguments follow the field order, except that WMOCode comes right after
                        // DateModified and the requested pid is appended last.
                        long res = _databaseService.UpdateOrInsertstandardMSGTime( StandardMSGTimeID, SYNOP, METAR, METARHALF, CLIMAT, MINMAX, Time, FK_StationID,  DateModified,WMOCode, pid);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertstandardMSGTime Successfully in Time "+Time+ WMOCode);
                        else
                            WriteLogS("UpdateOrInsertstandardMSGTime can not do in Time " + Time + WMOCode);

                       
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Handles per-sensor monthly limits. Position 0 is the record id; positions 1 to 24
        /// alternate minimum and maximum for months 01 to 12; positions 25 to 33 hold
        /// fk_ParameterID, MinVariablity, StandardDeviation, the two MaxVariablity values,
        /// QualityEnable, DateModified, WMOCode and SensorAliasName. Numeric fields are parsed to
        /// float and QualityEnable to bool before the upsert, and the whole parsed record is logged
        /// on one line first.
        /// </summary>
        public async Task<String> GetMonthlySensorMinMaxChanges(string pid)
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetMonthlySensorMinMaxChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string MonthlySensorMinMaxID = "";
                    // Each value starts at 0 and carries over to the next record when its field
                    // lacks the key. QualityEnable likewise starts as true.
                    float MonthlySensorMin01 = 0;
                    float MonthlySensorMax01 = 0;
                    float MonthlySensorMin02 = 0;
                    float MonthlySensorMax02 = 0;
                    float MonthlySensorMin03 = 0;
                    float MonthlySensorMax03 = 0;
                    float MonthlySensorMin04 = 0;
                    float MonthlySensorMax04 = 0;
                    float MonthlySensorMin05 = 0;
                    float MonthlySensorMax05 = 0;
                    float MonthlySensorMin06 = 0;
                    float MonthlySensorMax06 = 0;
                    float MonthlySensorMin07 = 0;
                    float MonthlySensorMax07 = 0;
                    float MonthlySensorMin08 = 0;
                    float MonthlySensorMax08 = 0;
                    float MonthlySensorMin09 = 0;
                    float MonthlySensorMax09 = 0;
                    float MonthlySensorMin10 = 0;
                    float MonthlySensorMax10 = 0;
                    float MonthlySensorMin11 = 0;
                    float MonthlySensorMax11 = 0;
                    float MonthlySensorMin12 = 0;
                    float MonthlySensorMax12 = 0;
                    string fk_ParameterID = "";
                    float MinVariablity = 0;
                    float StandardDeviation = 0;
                    float MaxVariablity_doubtful = 0;
                    float MaxVariablity_erroneous = 0;
                    bool QualityEnable =true;

                    string DateModified = "";
                    string WMOCode = "";
                    string SensorAliasName = "";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // Month n's minimum is at position 2n-1 and its maximum at 2n. Month 04
                        // reads its minimum from position 7 and its maximum from 8; month 12 reads
                        // from 23 and 24.
                        if (splt[0].Contains("MonthlySensorMinMaxID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            MonthlySensorMinMaxID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("MonthlySensorMin01"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            // float.Parse uses the current thread culture, which is the en-US
                            // based culture set in OnStart, so 12.5 parses as twelve and a half.
                            // It throws FormatException on an empty value or the text null, which
                            // ends the pass.
                            MonthlySensorMin01 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[2].Contains("MonthlySensorMax01"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            MonthlySensorMax01 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[3].Contains("MonthlySensorMin02"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            MonthlySensorMin02 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[4].Contains("MonthlySensorMax02"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            MonthlySensorMax02 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[5].Contains("MonthlySensorMin03"))
                        {
                            string[] spltres = splt[5].Split(new char[] { ':' });
                            MonthlySensorMin03 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[6].Contains("MonthlySensorMax03"))
                        {
                            string[] spltres = splt[6].Split(new char[] { ':' });
                            MonthlySensorMax03 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[7].Contains("MonthlySensorMin04"))
                        {
                            string[] spltres = splt[7].Split(new char[] { ':' });
                            MonthlySensorMin04 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[8].Contains("MonthlySensorMax04"))
                        {
                            string[] spltres = splt[8].Split(new char[] { ':' });
                            MonthlySensorMax04 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[9].Contains("MonthlySensorMin05"))
                        {
                            string[] spltres = splt[9].Split(new char[] { ':' });
                            MonthlySensorMin05 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[10].Contains("MonthlySensorMax05"))
                        {
                            string[] spltres = splt[10].Split(new char[] { ':' });
                            MonthlySensorMax05 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[11].Contains("MonthlySensorMin06"))
                        {
                            string[] spltres = splt[11].Split(new char[] { ':' });
                            MonthlySensorMin06 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[12].Contains("MonthlySensorMax06"))
                        {
                            string[] spltres = splt[12].Split(new char[] { ':' });
                            MonthlySensorMax06 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[13].Contains("MonthlySensorMin07"))
                        {
                            string[] spltres = splt[13].Split(new char[] { ':' });
                            MonthlySensorMin07 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[14].Contains("MonthlySensorMax07"))
                        {
                            string[] spltres = splt[14].Split(new char[] { ':' });
                            MonthlySensorMax07 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[15].Contains("MonthlySensorMin08"))
                        {
                            string[] spltres = splt[15].Split(new char[] { ':' });
                            MonthlySensorMin08 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[16].Contains("MonthlySensorMax08"))
                        {
                            string[] spltres = splt[16].Split(new char[] { ':' });
                            MonthlySensorMax08 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[17].Contains("MonthlySensorMin09"))
                        {
                            string[] spltres = splt[17].Split(new char[] { ':' });
                            MonthlySensorMin09 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[18].Contains("MonthlySensorMax09"))
                        {
                            string[] spltres = splt[18].Split(new char[] { ':' });
                            MonthlySensorMax09 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[19].Contains("MonthlySensorMin10"))
                        {
                            string[] spltres = splt[19].Split(new char[] { ':' });
                            MonthlySensorMin10 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[20].Contains("MonthlySensorMax10"))
                        {
                            string[] spltres = splt[20].Split(new char[] { ':' });
                            MonthlySensorMax10 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[21].Contains("MonthlySensorMin11"))
                        {
                            string[] spltres = splt[21].Split(new char[] { ':' });
                            MonthlySensorMin11 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[22].Contains("MonthlySensorMax11"))
                        {
                            string[] spltres = splt[22].Split(new char[] { ':' });
                            MonthlySensorMax11 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[23].Contains("MonthlySensorMin12"))
                        {
                            string[] spltres = splt[23].Split(new char[] { ':' });
                            MonthlySensorMin12 = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[24].Contains("MonthlySensorMax12"))
                        {
                            string[] spltres = splt[24].Split(new char[] { ':' });
                            MonthlySensorMax12 = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[25].Contains("fk_ParameterID"))
                        {
                            string[] spltres = splt[25].Split(new char[] { ':' });
                            fk_ParameterID = spltres[1].Replace("\"", "");
                        }

                        if (splt[26].Contains("MinVariablity"))
                        {
                            string[] spltres = splt[26].Split(new char[] { ':' });
                            MinVariablity = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[27].Contains("StandardDeviation"))
                        {
                            string[] spltres = splt[27].Split(new char[] { ':' });
                            StandardDeviation = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[28].Contains("MaxVariablity_doubtful"))
                        {
                            string[] spltres = splt[28].Split(new char[] { ':' });
                            MaxVariablity_doubtful = float.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[29].Contains("MaxVariablity_erroneous"))
                        {
                            string[] spltres = splt[29].Split(new char[] { ':' });
                            MaxVariablity_erroneous = float.Parse(spltres[1].Replace("\"", ""));
                        }

                        if (splt[30].Contains("QualityEnable"))
                        {
                            string[] spltres = splt[30].Split(new char[] { ':' });
                            // bool.Parse ignores case and surrounding whitespace, so a JSON true
                            // and "True" both give true. Any other text, including null, throws
                            // FormatException.
                            QualityEnable = bool.Parse(spltres[1].Replace("\"", ""));
                        }
                        if (splt[31].Contains("DateModified"))
                        {
                            string[] spltres = splt[31].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }

                        if (splt[32].Contains("WMOCode"))
                        {
                            string[] spltres = splt[32].Split(new char[] { ':' });
                            WMOCode = spltres[1].Replace("\"", "");
                        }
                        if (splt[33].Contains("SensorAliasName"))
                        {
                            string[] spltres = splt[33].Split(new char[] { ':' });
                            SensorAliasName = spltres[1].Replace("\"", "");
                        }
                       


    // Lists the 34 parsed values separated by spaces in field order, so a failing upsert can be
    // matched against exactly what was sent. The floats are formatted with the current culture.
    WriteLogS(
    MonthlySensorMinMaxID 
        +" "+ MonthlySensorMin01.ToString() 
        + " " +MonthlySensorMax01 .ToString()
        + " " +  MonthlySensorMin02.ToString() 
        + " " + MonthlySensorMax02 .ToString()
        + " " + MonthlySensorMin03.ToString() 
        + " " + MonthlySensorMax03 .ToString()
        + " " + MonthlySensorMin04.ToString() 
        + " " + MonthlySensorMax04 .ToString()
        + " " + MonthlySensorMin05.ToString() 
        + " " + MonthlySensorMax05 .ToString()
        + " " + MonthlySensorMin06.ToString() 
        + " " + MonthlySensorMax06 .ToString()
        + " " + MonthlySensorMin07.ToString() 
        + " " + MonthlySensorMax07 .ToString()
        + " " + MonthlySensorMin08.ToString() 
        + " " + MonthlySensorMax08 .ToString()
        + " " + MonthlySensorMin09.ToString() 
        + " " + MonthlySensorMax09 .ToString()
        + " " + MonthlySensorMin10.ToString() 
        + " " + MonthlySensorMax10 .ToString()
        + " " + MonthlySensorMin11.ToString() 
        + " " + MonthlySensorMax11 .ToString()
        + " " + MonthlySensorMin12.ToString() 
        + " " + MonthlySensorMax12.ToString() 
        + " " +fk_ParameterID 
        + " " + MinVariablity .ToString() 
        + " " + StandardDeviation.ToString() 
        + " " + MaxVariablity_doubtful .ToString() 
        + " "+ MaxVariablity_erroneous .ToString() 
        + " " +QualityEnable .ToString() 
        + " " + DateModified
        + " " + WMOCode 
        + " " + SensorAliasName);



                        _databaseService = new DataBase();
                        // pid goes first here, then the values in field order from the record id
                        // through SensorAliasName.
                        long res = _databaseService.UpdateOrInsertMonthlySensorMinMax( pid,  MonthlySensorMinMaxID,  MonthlySensorMin01, MonthlySensorMax01, MonthlySensorMin02, MonthlySensorMax02, MonthlySensorMin03, MonthlySensorMax03, MonthlySensorMin04, MonthlySensorMax04, MonthlySensorMin05, MonthlySensorMax05, MonthlySensorMin06, MonthlySensorMax06, MonthlySensorMin07, MonthlySensorMax07, MonthlySensorMin08, MonthlySensorMax08, MonthlySensorMin09, MonthlySensorMax09, MonthlySensorMin10, MonthlySensorMax10, MonthlySensorMin11, MonthlySensorMax11, MonthlySensorMin12, MonthlySensorMax12,  fk_ParameterID,  MinVariablity,  StandardDeviation,  MaxVariablity_doubtful,  MaxVariablity_erroneous,  QualityEnable,  DateModified,  WMOCode,  SensorAliasName);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertMonthlySensorMinMax Successfully " + SensorAliasName + WMOCode);
                        else
                            WriteLogS("UpdateOrInsertMonthlySensorMinMax can not do " + SensorAliasName + WMOCode);

                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Handles users for the province. Fields 0 to 15 map in order to UserID through WMOCode,
        /// with the FK_RoleID field read into Role. All sixteen values go to UpdateOrInsertUser as
        /// strings in that same order.
        /// </summary>
        public async Task<String> GetUserChanges(string pid)
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync(string.Format("GetUserChanges?ProvinceID={0}", pid));
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string UserID = "";
                    string LastName ="";
                    string FirstName ="";
                    string UserPassword ="";
                    string UserEmail ="";
                    string UserMobile ="";
                    string NationalCode ="";
                    string FK_StationID ="";
                    string UserName ="";
                    string Scope ="";
                    string Role ="";
                    string FK_ProvinceID ="";
                    string StationName ="";
                    string ProvinceName ="";
                    string DateModified ="";
                    string WMOCode ="";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // The first field must contain UserID; field positions continue in the
                        // order of the locals declared above.
                        if (splt[0].Contains("UserID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            UserID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("LastName"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            LastName = spltres[1].Replace("\"", "");
                        }

                        if (splt[2].Contains("FirstName"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            FirstName = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("UserPassword"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            UserPassword = spltres[1].Replace("\"", "");
                        }

                        if (splt[4].Contains("UserEmail"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            UserEmail = spltres[1].Replace("\"", "");
                        }
                        if (splt[5].Contains("UserMobile"))
                        {
                            string[] spltres = splt[5].Split(new char[] { ':' });
                            UserMobile = spltres[1].Replace("\"", "");
                        }

                        if (splt[6].Contains("NationalCode"))
                        {
                            string[] spltres = splt[6].Split(new char[] { ':' });
                            NationalCode = spltres[1].Replace("\"", "");
                        }
                        // Logged for every record before the write, whether or not the key was
                        // found. A record without it logs the previous record's NationalCode.
                        WriteLogS("NationalCode"+NationalCode);
                        if (splt[7].Contains("FK_StationID"))
                        {
                            string[] spltres = splt[7].Split(new char[] { ':' });
                            FK_StationID = spltres[1].Replace("\"", "");
                        }

                        if (splt[8].Contains("UserName"))
                        {
                            string[] spltres = splt[8].Split(new char[] { ':' });
                            UserName = spltres[1].Replace("\"", "");
                        }
                       
                        if (splt[9].Contains("Scope"))
                        {
                            string[] spltres = splt[9].Split(new char[] { ':' });
                            Scope = spltres[1].Replace("\"", "");
                        }
                        // Role is taken from the field keyed FK_RoleID at position 10.
                        if (splt[10].Contains("FK_RoleID"))
                        {
                            string[] spltres = splt[10].Split(new char[] { ':' });
                            Role = spltres[1].Replace("\"", "");
                        }
                       
                        if (splt[11].Contains("FK_ProvinceID"))
                        {
                            string[] spltres = splt[11].Split(new char[] { ':' });
                            FK_ProvinceID = spltres[1].Replace("\"", "");
                        }


                        if (splt[12].Contains("StationName"))
                        {
                            string[] spltres = splt[12].Split(new char[] { ':' });
                            StationName = spltres[1].Replace("\"", "");
                        }
                      

                        if (splt[13].Contains("ProvinceName"))
                        {
                            string[] spltres = splt[13].Split(new char[] { ':' });
                            ProvinceName = spltres[1].Replace("\"", "");
                        }
                        if (splt[14].Contains("DateModified"))
                        {
                            string[] spltres = splt[14].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }

                        if (splt[15].Contains("WMOCode"))
                        {
                            string[] spltres = splt[15].Split(new char[] { ':' });
                            WMOCode = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();

                        long res = _databaseService.UpdateOrInsertUser(UserID,LastName,FirstName,UserPassword,UserEmail,UserMobile,NationalCode,FK_StationID,UserName,Scope,Role,FK_ProvinceID,StationName,ProvinceName,DateModified,WMOCode);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertUser Successfully " + NationalCode+WMOCode);
                        else
                            WriteLogS("UpdateOrInsertUser can not do " + NationalCode + WMOCode);
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Roles are requested without a province id, so the same list is fetched whichever
        /// province this service serves. Fields 0 to 3 are RoleID, RoleName, Access and
        /// DateModified, and the upsert receives the name, the access text and DateModified.
        /// </summary>
        public async Task<String> GetRoleChanges()
        {
            using (var client = new HttpClient())
            {

                client.BaseAddress = new Uri(url);

                HttpResponseMessage response = await client.GetAsync("GetRoleChanges");
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Task<string> txt = response.Content.ReadAsStringAsync();
                    string[] spl = txt.Result.Split('}');

                    string RoleID = "";
                    string RoleName = "";
                    string Access = "";
                    string DateModified = "";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        if (spl[i].StartsWith(","))
                        {
                            spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                        }
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        // As in the other sync methods, the value is the text between the first
                        // and second colon of the field, with quotes removed.
                        if (splt[0].Contains("RoleID"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            RoleID = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("RoleName"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            RoleName = spltres[1].Replace("\"", "");
                        }

                        if (splt[2].Contains("Access"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            Access = spltres[1].Replace("\"", "");
                        }

                        if (splt[3].Contains("DateModified"))
                        {
                            string[] spltres = splt[3].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                            DateModified = spltres[1].Replace("\"", "");
                        }
                        _databaseService = new DataBase();

                        long res = _databaseService.UpdateOrInsertRole(RoleName, Access, DateModified);
                        if (res == 0)
                            WriteLogS("UpdateOrInsertRole Successfully " + RoleName);
                        else
                            WriteLogS("UpdateOrInsertRole can not do " + RoleName);
                    }

                }


                return null;
            }
        }
        /// <summary>
        /// Like GetRoleChanges, it sends no province id. It is the only sync method that wraps its
        /// work in try/catch, so a parse or network error here is logged as UpdateOrInsertProcedure
        /// err and does not reach SendVersions; errors in the other sync methods end the pass.
        /// Fields are 0 ProcedureID, 1 Procedure, 2 MSGType, 3 DateModified and 4 Result.
        /// </summary>
        public async Task<String> GetProcedureChanges()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = new Uri(url);

                    HttpResponseMessage response = await client.GetAsync("GetProcedureChanges");
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        Task<string> txt = response.Content.ReadAsStringAsync();
                        string[] spl = txt.Result.Split('}');

                        string ProcedureID = "";
                        string Procedure = "";
                        string Result = "";
                        string DateModified = "";
                        string MSGType = "";

                        for (int i = 0; i < spl.Length - 1; i++)
                        {
                            if (spl[i].StartsWith(","))
                            {
                                spl[i] = spl[i].Substring(1, spl[i].Length - 1);
                            }
                            string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                            // ProcedureID is parsed but the upsert below keys on the procedure
                            // text, message type, result and DateModified.
                            if (splt[0].Contains("ProcedureID"))
                            {
                                string[] spltres = splt[0].Split(new char[] { ':' });
                                ProcedureID = spltres[1].Replace("\"", "");
                            }
                            if (splt[1].Contains("Procedure"))
                            {
                                string[] spltres = splt[1].Split(new char[] { ':' });
                                Procedure = spltres[1].Replace("\"", "");
                            }
                            if (splt[2].Contains("MSGType"))
                            {
                                string[] spltres = splt[2].Split(new char[] { ':' });
                                MSGType = spltres[1].Replace("\"", "");
                            }
                            if (splt[3].Contains("DateModified"))
                            {
                                string[] spltres = splt[3].Split(new string[] { "DateModified" }, StringSplitOptions.None);
                                DateModified = spltres[1].Replace("\"", "");
                            }
                            if (splt[4].Contains("Result"))
                            {
                                string[] spltres = splt[4].Split(new char[] { ':' });
                                Result = spltres[1].Replace("\"", "");
                            }
                            _databaseService = new DataBase();

                            long res = _databaseService.UpdateOrInsertProcedure(Procedure, MSGType, Result, DateModified);
                            if (res == 0)
                                WriteLogS("UpdateOrInsertProcedure Successfully " + Procedure);
                            else
                                WriteLogS("UpdateOrInsertProcedure can not do " + Procedure);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLogS("UpdateOrInsertProcedure err " + ex.Message);
                }

            }
                // The null return sits outside the using block, so it is reached both after a
                // normal pass and after a caught exception.
                return null;
            
        }
        /// <summary>
        /// This is an async void event handler, so Elapsed returns to the timer at the first await.
        /// Disabling the timer first is what keeps a new tick from starting while SendVersions is
        /// still running. Exceptions from the pass are caught and logged, and the timer is
        /// re-enabled in either case, so one failed pass does not stop polling. The province id is
        /// read from application settings on every tick.
        /// </summary>
        private async void tmrPolling_Tick(object sender, EventArgs e)
        {
            tmrPolling.Enabled = false;
            WriteLogS("tmrPolling_Tick");
            try
            {
                await SendVersions(Properties.Settings.Default.Province.ToString());
            }
            catch (Exception ex)
            {
                WriteLogS("SendVersions err " + ex.Message);
            }
            // Setting Enabled back to true restarts the 60 s count, so the next pass begins one
            // minute after this one ends, however long it took.
            tmrPolling.Enabled = true;
        }

        /// <summary>
        /// Runs one sync pass for a province. It reads the station list and the latest metadata
        /// from the local database, posts them together as a VersionMetadata body to
        /// ApplySendVersions, and uses the reply to decide which tables to pull. Every branch
        /// returns null; a non-200 reply is only logged, and nothing is fetched.
        /// </summary>
        public async Task<String> SendVersions(string provinceid)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(url);

                _databaseService = new DataBase();
                // dtversion holds the result of GetStations_By_ProvinceID and is sent as
                // DCSVersionTable; dtstation holds GetLastMetaDataForUpdating and is sent as
                // DCSMetaDaraTable.
                DataTable dtversion = _databaseService.GetStations_By_ProvinceID(provinceid);
                DataTable dtstation = _databaseService.GetLastMetaDataForUpdating(provinceid);

                VersionMetadata _VersionMetadata = new VersionMetadata();
                _VersionMetadata.DCSMetaDaraTable = dtstation;
                _VersionMetadata.DCSVersionTable = dtversion;
                // These null checks only guard the row-count log lines; a null table is still
                // assigned to the body and posted.
                if (dtstation!=null)
                {
                    WriteLogS("dtstation..." + dtstation.Rows.Count.ToString());

                }
               
                if (dtversion != null)
                {
                    WriteLogS("dtversion..." + dtversion.Rows.Count.ToString());

                }

                // PostAsJsonAsync serializes the VersionMetadata object into the request body, and
                // the province id also travels in the query string.
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("ApplySendVersions?provinceid={0}", provinceid), _VersionMetadata);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Logged as soon as the status is 200, before the body is parsed or any table
                    // is fetched.
                    WriteLogS("SendVersions Successfully => " + response.StatusCode.ToString());
                    var r = new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(response), Encoding.UTF8)
                    };

                    r.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                    Task<string> txt = response.Content.ReadAsStringAsync();
                    // The reply is read as one object whose first nine fields are the sequence
                    // markers. For a single object {...}, the split gives the object text and an
                    // empty trailing piece, so the loop runs once.
                    string[] spl = txt.Result.Split('}');

                    // Each marker stays the empty string if its key is missing at its position. An
                    // empty string is not "null", so the matching table is then still fetched.
                    string provinceseq = "";
                    string regionseq ="";
                    string stationseq ="";
                    string parametrseq ="";
                    string standardMSGTimeseq ="";
                    string MonthlySensorMinMaxseq ="";
                    string userseq = "";
                    string roleseq ="";
                    string procedureseq ="";

                    for (int i = 0; i < spl.Length - 1; i++)
                    {
                        // Fields are taken by position 0 to 8 without stripping a leading comma,
                        // which fits a reply that is a single object.
                        string[] splt = spl[i].Split(new string[] { "," }, StringSplitOptions.None);
                        if (splt[0].Contains("provinceseq"))
                        {
                            string[] spltres = splt[0].Split(new char[] { ':' });
                            provinceseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[1].Contains("regionseq"))
                        {
                            string[] spltres = splt[1].Split(new char[] { ':' });
                            regionseq = spltres[1].Replace("\"", "");
                        }

                        if (splt[2].Contains("stationseq"))
                        {
                            string[] spltres = splt[2].Split(new char[] { ':' });
                            stationseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[3].Contains("parametrseq"))
                        {
                            string[] spltres = splt[3].Split(new char[] { ':' });
                            parametrseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[4].Contains("standardMSGTimeseq"))
                        {
                            string[] spltres = splt[4].Split(new char[] { ':' });
                            standardMSGTimeseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[5].Contains("MonthlySensorMinMaxseq"))
                        {
                            string[] spltres = splt[5].Split(new char[] { ':' });
                            MonthlySensorMinMaxseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[6].Contains("userseq"))
                        {
                            string[] spltres = splt[6].Split(new char[] { ':' });
                            userseq = spltres[1].Replace("\"", "");
                        }

                        if (splt[7].Contains("roleseq"))
                        {
                            string[] spltres = splt[7].Split(new char[] { ':' });
                            roleseq = spltres[1].Replace("\"", "");
                        }
                        if (splt[8].Contains("procedureseq"))
                        {
                            string[] spltres = splt[8].Split(new char[] { ':' });
                            procedureseq = spltres[1].Replace("\"", "");
                        }

                        // A JSON null arrives as the text null after the colon split, and only
                        // that text skips a table. Any other value triggers the fetch:
                        // "regionseq":7 gives 7, so GetRegionChanges runs. The fetches run one
                        // after another in this fixed order, each awaited before the next starts.
                        if (provinceseq.ToString() != "null")
                        {
                            await GetProvinceChanges(provinceid);

                        }
                        if (regionseq.ToString() != "null")
                        {
                            await GetRegionChanges(provinceid);

                        }
                        if (stationseq.ToString() != "null")
                        {
                            await GetStationChanges(provinceid);

                        }
                        if (parametrseq.ToString() != "null")
                        {
                            await GetParameterChanges(provinceid);

                        }
                        if (standardMSGTimeseq.ToString() != "null")
                        {
                           await GetstandardMSGTimeChanges(provinceid);

                        }
                        if (MonthlySensorMinMaxseq.ToString() != "null")
                        {
                            await GetMonthlySensorMinMaxChanges(provinceid);

                        }
                        if (userseq.ToString() != "null")
                        {
                            WriteLogS("userseq" + userseq.ToString());
                            await GetUserChanges(provinceid);

                        }
                        if (roleseq.ToString() != "null")
                        {
                            // Role and procedure fetches take no province id.
                            await GetRoleChanges();
                        }
                        if (procedureseq.ToString() != "null")
                        {
                            await GetProcedureChanges();
                        }

                    }

                    // Reached after every requested fetch in the loop has completed without
                    // throwing.
                    WriteLogS("result.StatusCode => " + response.StatusCode.ToString());
                    return null;
                }
                else
                {
                    WriteLogS("result.StatusCode => " + response.StatusCode.ToString());
                    return null;
                }

            }
        }
        /// <summary>
        /// Appends one timestamped line to a per-day file in a fixed directory, creating the
        /// directory if needed. The file name is the service name plus yyyyMMdd from local time, so
        /// a new file starts at local midnight. Any I/O failure is swallowed so logging never
        /// interrupts a pass, and the method always returns an empty string.
        /// </summary>
        public string WriteLogS(string log)
        {

            try
            {
                string path = @"c:\test\";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                // Only hours and minutes are written in the line timestamp, so lines written
                // within the same minute share one timestamp.
                File.AppendAllText(Path.Combine(path, "DCS_Sender_WEBAPI"  + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                   DateTime.Now.ToString("yyyy/MM/dd-HH:mm: ") + log + "\r\n");
            }
            catch (Exception r)
            {
            }
            return "";

        }
        /// <summary>
        /// Writes a stop line to the day's log.
        /// </summary>
        protected override void OnStop()
        {
            WriteLogS("DCS_Sender_WEBAPI Stop.");
        }
        /// <summary>
        /// Disposes the designer container when called with disposing true, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// ServiceName identifies this service to the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "DCS_Sender_WEBAPI";
        }
    }
}
