/*
 * Holds the web service's configuration in static fields shared by the whole process, and keeps
 * them in step with a local SQLite settings table. loadWebServiceSettings reads the first table
 * row into the fields. saveWebServiceSettings updates the table and then calls
 * loadWebServiceSettings again, so the fields match what was stored, reporting the outcome as an
 * ESDocument. createWebServiceDatabase copies a template database file to the settings path.
 * checkRequestCredentials and getWebServiceJiwaHeaders only read the fields, so their results
 * depend on whether a load has already run.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.Common;
using EcommerceStandardsDocuments;

namespace JiwaWebservice
{
    public class ESDWebServiceSettings
    {
        /// <summary>
        /// These are defaults used until a load succeeds. The port is kept as text, and loading
        /// passes it through Convert.ToInt32, so a stored "08081" becomes "8081".
        /// </summary>
        public static string WEBSERVICE_PORT = "8081";
        public static string WEBSERVICE_URL = "http://localhost";
        public static readonly string WEBSERVICE_URL_DIRECTORY = "esd";
        public static readonly string WEBSERVICE_UI_URL_DIRECTORY = "ui";
        public const string WEB_SERVICE_COOKIE_NAME = "jiwaa";
        /// <summary>
        /// Replaced by the WebServiceLogDateFormat column on each successful load.
        /// </summary>
        public static string WEBSERVICE_DATE_LOG_FORMAT = "dd/MM/yyyy HH:mm:ss";

        /// <summary>
        /// Holds the host part of the remote service URL without its scheme. Loading splits the
        /// stored WebServiceJiwaURL between this field and WEB_SERVICE_JIWA_URL_PROTOCOL.
        /// </summary>
        public static string WEB_SERVICE_JIWA_URL_DOMAIN = "";
        public static string WEB_SERVICE_JIWA_URL_PROTOCOL = "https://";
        /// <summary>
        /// 1800 seconds is 30 minutes. No load or save in this class changes it.
        /// </summary>
        public static long WEB_SERVICE_JIWA_SESSION_TIMEOUT_SECONDS = 1800;


        /// <summary>
        /// Both files sit in the common application data folder. The template path is the source
        /// that createWebServiceDatabase copies from.
        /// </summary>
        public static readonly string LOCALDBFILEPATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/SyviRa/JiwaWebservice/app.db3";
        public static readonly string LOCALDBFILEPATH_TEMPLATE = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/SyviRa/JiwaWebservice/app-jiwa_template.db3";

        #region Private static Properties

        public static String WEBSERVICE_LOGIN_USER_NAME = "";
        /// <summary>
        /// Private, unlike the user name, so within this class it is only read by
        /// checkRequestCredentials.
        /// </summary>
        private static String WEBSERVICE_LOGIN_PASSWORD = "";
        /// <summary>
        /// Set on load only when the RequireAuthentication column is exactly "Y". Any other value,
        /// including "y", gives false.
        /// </summary>
        public static bool WEBSERVICE_REQUIRES_AUTHENTICATION = false;

        public static string WEB_SERVICE_JIWA_USER = "";
        public static string WEB_SERVICE_JIWA_PW = "";

        public static string JIWA_DB1_HOST = "";
        public static string JIWA_DB1_SCHEMA_NAME = "";
        public static string JIWA_DB1_USER_NAME = "";
        public static string JIWA_DB1_USER_PW = "";

        public static string JIWA_DB2_HOST = "";
        public static string JIWA_DB2_SCHEMA_NAME = "";
        public static string JIWA_DB2_USER_NAME = "";
        public static string JIWA_DB2_USER_PW = "";

        #endregion


        #region HTTP Request functions
        /// <summary>
        /// Rebuilds a full HTTP Basic header value from the loaded user name and password and
        /// compares the whole string ordinally, so the caller must pass the "Basic " prefix too.
        /// Example: user "a" and password "b" encode "a:b" to "YTpi", so only "Basic YTpi" matches.
        /// Before any load both fields are "", and the expected value is "Basic Og==".
        /// </summary>
        public static bool checkRequestCredentials(string encodedHTTPRequestCredentials)
        {

            return (("Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(WEBSERVICE_LOGIN_USER_NAME  + ":" +  WEBSERVICE_LOGIN_PASSWORD))) == encodedHTTPRequestCredentials);
        }


        /// <summary>
        /// Returns the three header lines as one string separated by a single "\n", not CRLF, with
        /// the action wrapped in double quotes, e.g. SOAPAction: "urn:x".
        /// </summary>
        public static string getWebServiceJiwaHeaders(string soapAction)
        {                
            String headers = "Accept-Encoding: gzip,deflate"
            + "\nContent-Type: text/xml;charset=UTF-8"
            + "\nSOAPAction: \"" + soapAction + "\"";

            return headers;
        }
        #endregion




        /// <summary>
        /// Returns true only when a row was read and every column converted. Any exception is
        /// written to the console and yields false. Fields assigned before the failing column keep
        /// their new values, and later ones keep the old values.
        /// </summary>
        public static bool loadWebServiceSettings()
        {
            bool loadedData = false;

            Console.WriteLine("Loading application settings from its database at: " + LOCALDBFILEPATH);
            try
            {
                SQLiteConnection connection = new SQLiteConnection("Data Source=" + LOCALDBFILEPATH);
                connection.Open();

                SQLiteDataReader dataReader = null;
                try
                {
                    SQLiteCommand command = new SQLiteCommand(connection);
                    command.CommandText = @"SELECT
                            WebServicePort,
                            WebServiceURL,
                            WebServiceUser,
                            WebServicePass,
                            RequireAuthentication,
                            WebServiceLogDateFormat,
                            WebServiceJiwaURL,
                            WebServiceJiwaUser,
                            WebServiceJiwaPW,
                            JiwaDB1Host,
                            JiwaDB1SchemaName,
					        JiwaDB1UserName,
					        JiwaDB1UserPW,
					        JiwaDB2Host,
					        JiwaDB2SchemaName,
					        JiwaDB2UserName,
					        JiwaDB2UserPW
                        FROM settings 
                        LIMIT 1";

                    dataReader = command.ExecuteReader();

                    if (dataReader.Read())
                    {
                        // Convert.ToInt32 throws on a DBNull or non-numeric port, which ends the
                        // load in the inner catch.
                        WEBSERVICE_PORT = Convert.ToInt32(dataReader["WebServicePort"]).ToString();
                        // Each (String) cast throws InvalidCastException when the column is NULL,
                        // so one NULL column stops all the assignments after it.
                        WEBSERVICE_URL = (String)dataReader["WebServiceURL"];
                        WEBSERVICE_LOGIN_USER_NAME = (String)dataReader["WebServiceUser"];
                        WEBSERVICE_LOGIN_PASSWORD = (String)dataReader["WebServicePass"];
                        WEBSERVICE_REQUIRES_AUTHENTICATION = (String)dataReader["RequireAuthentication"] == "Y";
                        WEBSERVICE_DATE_LOG_FORMAT = (String)dataReader["WebServiceLogDateFormat"];
                        WEB_SERVICE_JIWA_URL_DOMAIN = (String)dataReader["WebServiceJiwaURL"];
                        WEB_SERVICE_JIWA_USER = (String)dataReader["WebServiceJiwaUser"];
                        WEB_SERVICE_JIWA_PW = (String)dataReader["WebServiceJiwaPW"];
                        JIWA_DB1_HOST = (String)dataReader["JiwaDB1Host"];
                        JIWA_DB1_SCHEMA_NAME = (String)dataReader["JiwaDB1SchemaName"];
                        JIWA_DB1_USER_NAME = (String)dataReader["JiwaDB1UserName"];
                        JIWA_DB1_USER_PW = (String)dataReader["JiwaDB1UserPW"];
                        JIWA_DB2_HOST = (String)dataReader["JiwaDB2Host"];
                        JIWA_DB2_SCHEMA_NAME = (String)dataReader["JiwaDB2SchemaName"];
                        JIWA_DB2_USER_NAME = (String)dataReader["JiwaDB2UserName"];
                        JIWA_DB2_USER_PW = (String)dataReader["JiwaDB2UserPW"];

                        if (dataReader["WebServiceJiwaURL"].ToString().ToLower().StartsWith("http://"))
                        {
                            WEB_SERVICE_JIWA_URL_PROTOCOL = "http://";
                            WEB_SERVICE_JIWA_URL_DOMAIN = Regex.Replace(dataReader["WebServiceJiwaURL"].ToString(), "http://", "", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            WEB_SERVICE_JIWA_URL_PROTOCOL = "https://";
                            WEB_SERVICE_JIWA_URL_DOMAIN = Regex.Replace(dataReader["WebServiceJiwaURL"].ToString(), "https://", "", RegexOptions.IgnoreCase);
                        }

                        loadedData = true;
                    }
                    else
                    {
                        Console.WriteLine("Unable to find app settings data in database.");
                    }

                    dataReader.Close();
                }
                catch(Exception ex3)
                {
                    Console.WriteLine("Unable to load app settings from database. Error: " + ex3.Message);
                }
                finally 
                {
                    // A reader left open by an error would keep the database locked for later saves.
                    if (dataReader != null) { dataReader.Close(); }
                    connection.Close();
                }                
            }
            catch (Exception ex2)
            {
                Console.WriteLine("Unable to connect to and load app settings from database. Error: " + ex2.Message);
            }           

            return loadedData;
        }

        /// <summary>
        /// Starts from the default error document and rewrites its message and status for each
        /// outcome. Success needs exactly one updated row and a successful reload. A failure to
        /// open the connection is marked recoverable; SQL errors, any other row count, and a failed
        /// reload are unrecoverable. Arguments are stored as given with no format checks, and
        /// requireAuthentication must be "Y" for the reload to turn authentication on.
        /// </summary>
        public static ESDocument saveWebServiceSettings(String hostURL, string hostPort, string userName, string password, string requireAuthentication, string logDateFormat, string jiwaDB1Host, string jiwaDB1SchemaName, string jiwaDB1UserName, string jiwaDB1UserPW, string jiwaDB2Host, string jiwaDB2SchemaName, string jiwaDB2UserName, string jiwaDB2UserPW)
        {
            ESDocument esdDocument = new ESDocument(ESDConstants.ESD_STATUS_ERROR, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESDOCUMENT_MESSAGE_DEFAULT_ERROR, ESDConstants.ESD_STATUS_ERROR));
            int rowsAffected = 0;

            Console.WriteLine("Saving application settings from its database at: " + LOCALDBFILEPATH);
            try
            {
                SQLiteConnection connection = new SQLiteConnection("Data Source=" + LOCALDBFILEPATH);
                connection.Open();

                try
                {
                    SQLiteCommand command = new SQLiteCommand(connection);
                    // The "?" placeholders are bound by position in the order parameters are
                    // added, not by their names. The three password columns are appended only when a
                    // non-blank value is given, so a blank password leaves the stored one
                    // unchanged. The WebServiceJiwa columns are never written here. The statement
                    // has no WHERE clause and updates every row.
                    command.CommandText = @"UPDATE settings
                         SET WebServicePort = ?,
                            WebServiceURL = ?,
                            WebServiceUser = ?,
                            RequireAuthentication = ?,
                            WebServiceLogDateFormat = ?,
                            JiwaDB1Host = ?,
                            JiwaDB1SchemaName = ?,
					        JiwaDB1UserName = ?,
                            JiwaDB2Host = ?,
                            JiwaDB2SchemaName = ?,
					        JiwaDB2UserName = ?"
                    + (!String.IsNullOrWhiteSpace(password) ? ",WebServicePass =? " : "")
                    + (!String.IsNullOrWhiteSpace(jiwaDB1UserPW) ? ",JiwaDB1UserPW =? " : "")
                    + (!String.IsNullOrWhiteSpace(jiwaDB2UserPW) ? ",JiwaDB2UserPW =? " : "");

                    command.Parameters.AddWithValue("@param1", hostPort);
                    command.Parameters.AddWithValue("@param2", hostURL);
                    command.Parameters.AddWithValue("@param3", userName);
                    command.Parameters.AddWithValue("@param4", requireAuthentication);
                    command.Parameters.AddWithValue("@param5", logDateFormat);
                    command.Parameters.AddWithValue("@param6", jiwaDB1Host);
                    command.Parameters.AddWithValue("@param7", jiwaDB1SchemaName);
                    command.Parameters.AddWithValue("@param8", jiwaDB1UserName);
                    command.Parameters.AddWithValue("@param9", jiwaDB2Host);
                    command.Parameters.AddWithValue("@param10", jiwaDB2SchemaName);
                    command.Parameters.AddWithValue("@param11", jiwaDB2UserName);
                    // The parameter order must match the SQL above; the given passwords take the
                    // names from @param12 on.
                    int param = 12;
                    // Example: with password and jiwaDB2UserPW given but jiwaDB1UserPW blank, the
                    // SQL ends ",WebServicePass =? ,JiwaDB2UserPW =? ". The parameters become
                    // @param12 = password and @param13 = jiwaDB2UserPW, which line up by position.
                    if (!String.IsNullOrWhiteSpace(password)) { command.Parameters.AddWithValue("@param12", password); param++; }
                    if (!String.IsNullOrWhiteSpace(jiwaDB1UserPW)) { command.Parameters.AddWithValue("@param" + param.ToString(), jiwaDB1UserPW); param++; }
                    if (!String.IsNullOrWhiteSpace(jiwaDB2UserPW)) { command.Parameters.AddWithValue("@param" + param.ToString(), jiwaDB2UserPW); }

                    // Returns the number of rows the UPDATE changed. An empty table gives 0 and
                    // takes the else branch, so success requires the table to hold exactly one
                    // row.
                    rowsAffected = command.ExecuteNonQuery();

                    if (rowsAffected == 1)
                    {
                        // Closed before the reload, because loadWebServiceSettings opens its own
                        // connection to the same file. The finally block calls Close again.
                        connection.Close();

                        if (loadWebServiceSettings())
                        {
                            esdDocument.message = "Settings successfully updated.";
                            esdDocument.resultStatus = ESDConstants.ESD_STATUS_SUCCESS;
                        }
                        else
                        {
                            // The row is already written at this point, so this status reports a
                            // failed reload, not a lost save. The static fields may now mix old
                            // and new values until a later load succeeds.
                            esdDocument.message = "Settings have been updated, however unable to reload settings within the windows service. Restart service to have changes loaded.";
                            esdDocument.resultStatus = ESDConstants.ESD_STATUS_UNRECOVERABLE_ERROR;
                        }
                    }
                    else
                    {
                        // Reached when the table is empty, or when it holds more than one row and
                        // all of them were updated.
                        esdDocument.message = "Unable to save app settings in database. Unable to find settings to save.";
                        esdDocument.resultStatus = ESDConstants.ESD_STATUS_UNRECOVERABLE_ERROR;
                    }
                }
                catch (Exception ex3)
                {
                    esdDocument.message = "Unable to save app settings in database. Error: " + ex3.Message;
                    esdDocument.resultStatus = ESDConstants.ESD_STATUS_UNRECOVERABLE_ERROR;

                    Console.WriteLine(esdDocument.message);
                }
                finally
                {
                    connection.Close();
                }
            }
            catch (Exception ex2)
            {
                esdDocument.message = "Unable to connect to and save app settings in database. Error: " + ex2.Message;
                // Only failures from creating or opening the connection reach here, so they are
                // marked recoverable, unlike errors raised by the command itself.
                esdDocument.resultStatus = ESDConstants.ESD_STATUS_RECOVERABLE_ERROR;

                Console.WriteLine(esdDocument.message);
            }


            return esdDocument;
        }

        /// <summary>
        /// File.Copy is called without an overwrite flag, so it throws when the settings file
        /// already exists. An existing database is never replaced, and the method returns false. A
        /// missing template or target folder also returns false, and the exception is discarded.
        /// </summary>
        public static bool createWebServiceDatabase()
        {
            try
            {
                System.IO.File.Copy(LOCALDBFILEPATH_TEMPLATE, LOCALDBFILEPATH);
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
