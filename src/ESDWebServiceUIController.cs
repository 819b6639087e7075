/*
 * Serves a browser-based management console for the web service: a login page, a settings page,
 * static asset files and a handler that saves submitted settings. The settings page and the save
 * handler read a cookie named by ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME, prefix its value
 * with "Basic " and pass it to ESDWebServiceSettings.checkRequestCredentials, so the cookie
 * carries the same credential text as a Basic Authorization header. Pages are built as HTML
 * strings, and current setting values are HTML-encoded into the input fields. The save handler
 * parses a URL-encoded form body, checks that the port is an integer and passes every field to
 * ESDWebServiceSettings.saveWebServiceSettings, which returns an ESDocument reporting the outcome.
 * All members are static and read or write WebOperationContext.Current, so they must run while a
 * WCF web request is being handled.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceModel.Web;
using System.Net;
using System.Web;
using System.ServiceModel;

using EcommerceStandardsDocuments;

namespace JiwaWebservice
{
    /**
     * 
     * This class is used to controller the HTML web page user interface of this service.
     * It serves HTML, CSS and JS content to the browser to render the UI, and also
     * server requests for data and statuses to and for the UI.
     * 
     */
    public class ESDWebServiceUIController
    {
        /**
         *
         * This function checks the cookies in the request to make sure the authentication
         * is present in all requests to the settings UI webpage or calls.
         * 
         */
        private static Boolean checkUserSessionAuthentication()
        {
            // If no cookie matches, this stays empty, and the credential check receives only the
            // "Basic " prefix.
            String base64EncodedUserCredentials = "";
            // The raw Cookie header holds every cookie in one string. It is null when the browser
            // sent no cookies, and then the request counts as unauthenticated without calling the
            // credential check.
            String cookieHeader = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Cookie];
            if (cookieHeader == null)
            {
                return false;
            }
            // Cookies in the header are separated by ';'. RemoveEmptyEntries drops the blank piece
            // that a trailing separator would otherwise produce.
            String[] cookies = cookieHeader.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String cookie in cookies)
            {
                // The name is matched case-insensitively as a prefix of the trimmed cookie, and
                // there must be at least one character after the name. If several cookies match,
                // the loop keeps the value of the last one.
                if (cookie.Trim().ToUpper().StartsWith(ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME.ToUpper()) && cookie.Trim().Length > ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME.Length)
                {
                    // Skips the name plus one more character, taken to be the '='. For a name of
                    // length 3, the trimmed cookie "xyz=abc" yields Substring(4) = "abc".
                    base64EncodedUserCredentials = cookie.Trim().Substring(ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME.Length+1).Trim();
                }
            }

            // The cookie value is handed on as the payload of a Basic authorization header, so the
            // settings class decides whether the session is valid.
            return ESDWebServiceSettings.checkRequestCredentials("Basic "+base64EncodedUserCredentials);
        }

        /**
         *
         * This function serves the user login webpage.
         *
         */
        public static Stream getUIWebPageLogin()
        {
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";
            // The UTF-8 charset declared here matches Encoding.UTF8, which turns the page string
            // into bytes below.
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentType] = "text/html;charset=UTF-8";

            // The form has no action attribute. The Login button calls
            // LORLEZO.jiwa_addon_connector.loginUser with the click event, so submission goes
            // through script. Asset links are relative to the page and carry a ?v query suffix.
            String content = @"
                <!DOCTYPE html>
                <html style=""height: 100%;"">
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.2""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.2""></script>
                        <script src=""assets/script.js?v=1.0.0.2""></script>
                        <link rel=""shortcut icon"" href=""assets/favicon.ico?v=1.0.0.2""/>
                    </head>
                    <body style=""height: 100%;"">
                        <div class=""container"">
                            <div class=""sub_container"">
                                <div><img src=""assets/lorlezo_icon_128.jpg?v=1.0.0.2""/></div>
                                <h1>LORLEZO.com<br/>Jiwa Addon Connector</h1>
                                <h2>Management Console</h2>
                            </div>
                            <div class=""sub_container"">
                                <form id=""login_form"">
                                    <label for=""user_name"" class=""uesr_name"">User Name</label>
                                    <input name=""user_name"" type=""text"">
 
                                    <label for=""password"" class=""password"">Password</label>
                                    <input name=""password"" type=""password"">

                                    <button id=""login_btn"" onclick=""LORLEZO.jiwa_addon_connector.loginUser(event);"">Login</button>
                                </form>
                                <div id=""login_message""></div>
                            </div>
                        </div>
                    </body>
                </html>
            ";

            // Returns the page bytes in a new MemoryStream positioned at the start, which the
            // framework reads as the response body.
            return new MemoryStream(Encoding.UTF8.GetBytes(content??""));
        }

        /**
         *
         * This function serves the user authenticated settings page that can update settings.
         *
         */
        public static Stream getUIWebPageSettings()
        {
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";
            // The response is HTML in both branches below; only the page content depends on the
            // session check.
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentType] = "text/html;charset=UTF-8";

            String content = "";
            // A request without a valid session still gets an HTML page, carrying an expiry
            // message, rather than an error response.
            if (checkUserSessionAuthentication())
            {
                // Each current setting is passed through HtmlEncode, so quotes or angle brackets
                // in a stored value cannot break out of the value attribute. The password inputs
                // are rendered with no value. The "Yes" option is marked selected only when
                // WEBSERVICE_REQUIRES_AUTHENTICATION is true; otherwise the browser shows the
                // first option, "No". The input name attributes are the keys that saveUISettings
                // reads from the posted body, so renaming one here means renaming it there too.
                content = @"
                <html>
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.2""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.2""></script>
                        <script src=""assets/script.js?v=1.0.0.2""></script>
                        <link rel=""shortcut icon"" href=""assets/favicon.ico?v=1.0.0.2""/>
                    </head>
                    <body>
                        <div id=""settings_container"" class=""container"">
                            <div class=""sub_container settings_sub_container"">
                                <div><img src=""assets/lorlezo_icon_128.jpg?v=1.0.0.2""/></div>
                                <h1>LORLEZO.com<br/>Jiwa Addon Connector</h1>
                                <h2>Settings</h2>
                                <div>Version: 1.0.0.2</div>
                                <br/>
                                <div><button id=""logout_btn"" onclick=""LORLEZO.jiwa_addon_connector.logoutUser();"">Logout</button></div>
                            </div>
                            <div class=""sub_container settings_sub_container"">
                                <form class=""settings_form"" id=""settings_form"">
                                    <h2>Connector Addon Web Service Settings</h2>
                                    <div class=""form_section_info_div"">Configure settings that control how the Jiwa Addon Connector's Windows service runs on the computer hosting it.</div>
                                    
                                    <label for=""host_url"">Host URL</label>
                                    <input name=""host_url"" id=""host_url"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_URL) + @"""/>

                                    <label for=""host_port"">Listen On Port Number</label>
                                    <input name=""host_port"" id=""host_port"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_PORT) + @"""/>

                                    <label for=""user_name"">User Name</label>
                                    <input name=""user_name"" id=""user_name"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_LOGIN_USER_NAME) + @"""/>

                                    <label for=""password"">Password</label>
                                    <input name=""password"" id=""password"" type=""password""/>

                                    <label for=""require_authentication"">Data Requests Require Authentication</label>
                                    <select name=""require_authentication"" id=""require_authentication"">
                                        <option value=""N"">No (Not Recommended)</option>
                                        <option value=""Y"" " + (ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION == true ? @" selected=""true""" : "") + @">Yes (Recommended)</option>
                                    </select>

                                    <label for=""log_date_format"">Log Date Format</label>
                                    <input name=""log_date_format"" id=""log_date_format"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + @"""/>

                                    <h2>Jiwa Microsoft SQL Server Database 1 Settings</h2>
                                    <div class=""form_section_info_div"">Configure settings that control how this Jiwa Addon Connector talks to the Jiwa's underlying Microsoft SQL Server database storing its data</div>

                                    <label for=""JiwaDB1Host"">MS SQL Server 1 Host/Address</label>
                                    <input name=""jiwa_db1_host"" id=""JiwaDB1Host"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB1_HOST) + @"""/>

                                    <label for=""JiwaDB1SchemaName"">MS SQL Server 1 Database Name</label>
                                    <input name=""jiwa_db1_schema_name"" id=""JiwaDB1SchemaName"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB1_SCHEMA_NAME) + @"""/>

                                    <label for=""JiwaDB1UserName"">MS SQL Server 1 User Name</label>
                                    <input name=""jiwa_db1_user_name"" id=""JiwaDB1UserName"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB1_USER_NAME) + @"""/>

                                    <label for=""JiwaDB1UserPW"">MS SQL Server 1 User Password</label>
                                    <input name=""jiwa_db1_user_pw"" id=""JiwaDB1UserPW"" type=""password""/>

                                    <h2>Jiwa Database 2 Settings (Optional)</h2>
                                    <div class=""form_section_info_div"">Configure settings that control how this Jiwa Addon Connector talks to a 2nd instance of Jiwa's underlying Microsoft SQL Server database storing its data. These settings are only required to be filled out if your organisation is running separate Jiwa company instance, otherwise leave fields empty.</div>

                                    <label for=""JiwaDB2Host"">MS SQL Server 2 Host/Address</label>
                                    <input name=""jiwa_db2_host"" id=""JiwaDB2Host"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB2_HOST) + @"""/>

                                    <label for=""JiwaDB2SchemaName"">MS SQL Server 2 Database Name</label>
                                    <input name=""jiwa_db2_schema_name"" id=""JiwaDB2SchemaName"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB2_SCHEMA_NAME) + @"""/>

                                    <label for=""JiwaDB2UserName"">MS SQL Server 2 User Name</label>
                                    <input name=""jiwa_db2_user_name"" id=""JiwaDB2UserName"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.JIWA_DB2_USER_NAME) + @"""/>

                                    <label for=""JiwaDB2UserPW"">MS SQL Server 2 User Password</label>
                                    <input name=""jiwa_db2_user_pw"" id=""JiwaDB2UserPW"" type=""password""/>

                                    <button id=""save_settings_btn"" onclick=""LORLEZO.jiwa_addon_connector.saveSettings(event);"">Save</button><br/>
                                    <div id=""save_message""></div>
                                </form>
                            </div>
                        </div>
                    </body>
                </html>
            ";
            }
            else
            {
                // Shown when the session cookie is missing or rejected; its button sends the
                // browser to /ui/login.
                content = @"
                <!DOCTYPE html>
                <html style=""height: 100%;"">
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.2""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.2""></script>
                        <script src=""assets/script.js?v=1.0.0.2""></script>
                    </head>
                    <body style=""height: 100%;"">
                        <div class=""container"">
                            <div class=""sub_container"">
                                <div id=""login_message"">Your session has expired or failed to be created, please login again.</div><br/>
                                <button onclick=""window.location='/ui/login';"">Go Back To Login</button>
                            </div>
                        </div>
                    </body>
                </html>
            ";
            }

            // Same response step as the login page: the chosen HTML string goes out as UTF-8 bytes
            // in a fresh MemoryStream.
            return new MemoryStream(Encoding.UTF8.GetBytes(content??""));
        }

        /**
         *
         * This function saves the settings into the settings database.
         *
         */
        public static ESDocument saveUISettings(Stream requestBody)
        {
            // The result starts as an error document with an unexpected-values status, so it
            // reports an error unless a later step replaces it.
            ESDocument result = new ESDocument((int)ESDocumentConstants.ESDDATATYPE.ESD_ERROR_MESSAGE, ESDWebServiceConstants.getESDocumentMessage((int)ESDocumentConstants.ESD_STATUS.ESD_XML_CONTAINS_UNEXPECTED_VALUES, (int)ESDocumentConstants.ESDDATATYPE.ESD_ERROR_MESSAGE));
          
            // Saving requires the same cookie-based session check as viewing the settings page.
            if (checkUserSessionAuthentication())
            {
                //Get the settings out of the request body.
                //==========================================
                String requestQueryString = new StreamReader(requestBody).ReadToEnd();
                // ParseQueryString URL-decodes the form body into key/value pairs. A key absent
                // from the body gives null from the indexer below.
                System.Collections.Specialized.NameValueCollection parameters = HttpUtility.ParseQueryString(requestQueryString);

                // Each value below is read by the input name used on the settings page. A field
                // the browser did not send stays null and is passed on to the save call as null.
                String host_url = parameters["host_url"];
                String host_port = parameters["host_port"];
                String user_name = parameters["user_name"];
                String password = parameters["password"];
                String require_authentication = parameters["require_authentication"];
                String log_date_format = parameters["log_date_format"];

                // The database 1 fields are read from the same parsed body; a password field sent
                // empty arrives as an empty string.
                String jiwaDb1Host = parameters["jiwa_db1_host"];
                String jiwaDb1SchemaName = parameters["jiwa_db1_schema_name"];
                String jiwaDb1UserName = parameters["jiwa_db1_user_name"];
                String jiwaDb1UserPassword = parameters["jiwa_db1_user_pw"];

                // The database 2 fields may be left empty on the page, which describes them as
                // optional; they are read exactly like the database 1 fields.
                String jiwaDb2Host = parameters["jiwa_db2_host"];
                String jiwaDb2SchemaName = parameters["jiwa_db2_schema_name"];
                String jiwaDb2UserName = parameters["jiwa_db2_user_name"];
                String jiwaDb2UserPassword = parameters["jiwa_db2_user_pw"];

                //Check format in the value if port.
                try { host_port = Convert.ToInt32(host_port).ToString(); }
                catch (Exception) 
                {
                    // Reached when Convert.ToInt32 throws on text that is not an integer or is
                    // outside Int32 range. Text it accepts is normalised, so " 080" becomes "80".
                    // A null port converts to 0 without throwing and is saved as "0".
                    result.resultStatus = (int)ESDocumentConstants.ESD_STATUS.ESD_UNABLE_TO_PROCESS_BECAUSE_INVALID_FIELD_VALUES;
                    result.message = "Unable to save settings becuase the listen On Port Number is not a valid number";
                    // Returning here means nothing is saved when the port is invalid.
                    return result; 
                }

                //Save the settings to the settings database.
                result = ESDWebServiceSettings.saveWebServiceSettings(
                             host_url,
                             host_port,
                             user_name,
                             password,
                             require_authentication,
                             log_date_format,
                             jiwaDb1Host,
                             jiwaDb1SchemaName,
                             jiwaDb1UserName,
                             jiwaDb1UserPassword,
                             jiwaDb2Host,
                             jiwaDb2SchemaName,
                             jiwaDb2UserName,
                             jiwaDb2UserPassword
                         );
            }
            else
            {
                // Overwrites the message of the initial error document and marks it unauthorised;
                // nothing is read from the request body in this case.
                result.message = "Unable to save settings because your session has expired. Login again before trying to save settings again.";
                result.resultStatus = (int)ESDocumentConstants.ESD_STATUS.ESD_UNAUTHORISED;
            }

            // Holds either the document returned by saveWebServiceSettings or one of the error
            // documents set above.
            return result;
        }

        /**
         *
         * This function serves the CSS, JS, and Image, and other static files to UI webpages.
         *
         */
        public static Stream getUIAssetFile(String fileName)
        {
            // The content type is chosen from the trimmed, lower-cased extension. For example,
            // "Styling.CSS " gives text/css, and any extension not listed falls back to
            // text/plain.
            String fileNameLC = fileName.Trim().ToLower();
            if      (fileNameLC.EndsWith(".css")) { WebOperationContext.Current.OutgoingResponse.ContentType = "text/css"; }
            else if (fileNameLC.EndsWith(".js"))  { WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript"; }
            else if (fileNameLC.EndsWith(".jpeg") || fileNameLC.EndsWith(".jpg")) { WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg"; }
            else if (fileNameLC.EndsWith(".png")) { WebOperationContext.Current.OutgoingResponse.ContentType = "image/png"; }
            else if (fileNameLC.EndsWith(".ico")) { WebOperationContext.Current.OutgoingResponse.ContentType = "image/x-icon"; }
            else                                  { WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain"; }
            
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";

            // "..", "//" and backslashes are removed from the requested name before it is appended
            // to the ui-assets folder under the application base directory. For example, "../x.js"
            // becomes "/x.js", giving ".../ui-assets//x.js".
            String assetFilePath = AppDomain.CurrentDomain.BaseDirectory+"/ui-assets/"+fileName.Replace("..","").Replace("//","").Replace("\\","");
            Stream fileResult;
            // Path.GetFullPath resolves the combined path, and the prefix comparison below serves
            // it only if it still lies under the resolved ui-assets folder.
            try
            {
                // Only a file inside the ui-assets folder is served.
                if (!Path.GetFullPath(assetFilePath).StartsWith(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/ui-assets/"))) { throw new EndpointNotFoundException(); }
                // The opened file stream is returned undisposed, because the framework reads it as
                // the response body.
                fileResult = File.OpenRead(assetFilePath);
            }
            catch (Exception)
            {
                // Any failure, including a missing file, an invalid path or a path outside
                // ui-assets, is turned into the same EndpointNotFoundException. Callers cannot
                // tell these cases apart.
                throw new EndpointNotFoundException();
            }

            // Reached only when the file opened successfully; the content type set above goes with
            // it.
            return fileResult;
        }
    }
}
