/*
 * Exercises the service's browser settings pages: the login check, the settings page behind a
 * session cookie, saving the settings form and serving static assets. Saved values are checked in
 * two places: the SQLite settings table, read directly, and the static ESDWebServiceSettings
 * fields. The save test restores the original values in finally.
 */
using System.Data.SQLite;
using System.Net;
using JiwaWebservice;
using Xunit;

namespace JiwaWebservice.Tests
{
    [Collection("service")]
    public class UITests
    {
        /// <summary>
        /// The cookie value is the Base64 of admin:admin, under the cookie name the service reads.
        /// </summary>
        private static readonly string SESSION_COOKIE = ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME + "=" + ServiceFixture.basicCredentials("admin", "admin");

        /// <summary>
        /// The fixture is accepted but not kept, because every helper used here is static.
        /// </summary>
        public UITests(ServiceFixture service) { }

        /// <summary>
        /// Builds a URL-encoded body with every settings field. Only the port, log date format,
        /// first database host and password vary, and the rest are sent empty. The date format is
        /// encoded, so "yyyy-MM-dd HH:mm" goes out as yyyy-MM-dd+HH%3Amm.
        /// </summary>
        private static string settingsForm(string port, string logDateFormat, string db1Host, string password = "")
        {
            return "host_url=http%3A%2F%2Flocalhost&host_port=" + port + "&user_name=admin&password=" + password + "&require_authentication=N&log_date_format=" + WebUtility.UrlEncode(logDateFormat)
                + "&jiwa_db1_host=" + db1Host + "&jiwa_db1_schema_name=&jiwa_db1_user_name=&jiwa_db1_user_pw=&jiwa_db2_host=&jiwa_db2_schema_name=&jiwa_db2_user_name=&jiwa_db2_user_pw=";
        }

        private static string storedSetting(string column)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH))
            {
                connection.Open();
                // ExecuteScalar returns the first column of the first row, so this reads the
                // setting from the table's first row.
                return (string)new SQLiteCommand("SELECT " + column + " FROM settings", connection).ExecuteScalar();
            }
        }

        [Fact]
        public void loginCheckAcceptsOnlyTheSettingsLogin()
        {
            // Each call answers 200 with JSON, and only resultStatus tells acceptance (1) from
            // refusal (401).
            Assert.Equal(1, (int)ServiceFixture.json("ui/authenticateUILogin", "Basic " + ServiceFixture.basicCredentials("admin", "admin"))["resultStatus"]);
            Assert.Equal(401, (int)ServiceFixture.json("ui/authenticateUILogin", "Basic " + ServiceFixture.basicCredentials("admin", "wrong"))["resultStatus"]);
            Assert.Equal(401, (int)ServiceFixture.json("ui/authenticateUILogin", "Basic " + ServiceFixture.basicCredentials("", ""))["resultStatus"]);
        }

        [Fact]
        public void settingsPageNeedsTheSessionCookie()
        {
            string page = ServiceFixture.body(ServiceFixture.request("ui/settings", cookie: SESSION_COOKIE));
            Assert.Contains("id=\"settings_form\"", page);
            // The page shows the current log date format as an input value, taken from the
            // settings in memory.
            Assert.Contains("value=\"" + ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT + "\"", page);
            // Without the cookie the answer is still gzip-compressed and says the session has
            // expired.
            Assert.Contains("Your session has expired", ServiceFixture.body(ServiceFixture.request("ui/settings")));
        }

        [Fact]
        public void saveStoresAValidFormAndRefusesABadPort()
        {
            string logDateFormat = ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT;
            try
            {
                // A valid save updates both the stored row and the in-memory settings, which
                // JIWA_DB1_HOST shows.
                Assert.Equal("Settings successfully updated.", (string)ServiceFixture.json("ui/saveUISettings", cookie: SESSION_COOKIE, form: settingsForm("8081", "yyyy-MM-dd HH:mm", "sqlhost1"))["message"]);
                Assert.Equal("yyyy-MM-dd HH:mm", storedSetting("WebServiceLogDateFormat"));
                Assert.Equal("sqlhost1", ESDWebServiceSettings.JIWA_DB1_HOST);

                // A non-numeric port is refused with a message naming the Port Number field, and
                // nothing from that form is stored, so the host stays sqlhost1.
                Assert.Contains("Port Number", (string)ServiceFixture.json("ui/saveUISettings", cookie: SESSION_COOKIE, form: settingsForm("abc", "dd", "sqlhost2"))["message"]);
                Assert.Equal("sqlhost1", storedSetting("JiwaDB1Host"));

                // a new login password is stored, and a text body with a charset is read as a form too
                Assert.Equal("Settings successfully updated.", (string)ServiceFixture.json("ui/saveUISettings", cookie: SESSION_COOKIE, form: settingsForm("8081", "yyyy-MM-dd HH:mm", "sqlhost1", "changed"), contentType: "text/plain; charset=UTF-8")["message"]);
                Assert.Equal("changed", storedSetting("WebServicePass"));
                // The cookie is built from the new password, showing it is accepted, and this save
                // sets the password back to admin.
                Assert.Equal(1, (int)ServiceFixture.json("ui/saveUISettings", cookie: ESDWebServiceSettings.WEB_SERVICE_COOKIE_NAME + "=" + ServiceFixture.basicCredentials("admin", "changed"), form: settingsForm("8081", logDateFormat, "", "admin"))["resultStatus"]);
            }
            finally
            {
                // Restores the original log date format and an empty first database host, using
                // the admin session cookie.
                ServiceFixture.json("ui/saveUISettings", cookie: SESSION_COOKIE, form: settingsForm("8081", logDateFormat, ""));
            }
        }

        [Fact]
        public void assetsAreServedFromUIAssets()
        {
            HttpWebResponse response = ServiceFixture.request("ui/assets/styling.css");
            // The type is text/css, and body asserts that the content is gzip-compressed like
            // every other answer.
            Assert.Equal("text/css", response.ContentType);
            Assert.Contains(".sub_container", ServiceFixture.body(response));
            // A missing file answers 404, and request returns that response instead of throwing.
            Assert.Equal(HttpStatusCode.NotFound, ServiceFixture.request("ui/assets/missing.css").StatusCode);
            // a name that leads out of ui-assets, here to the config file beside it
            Assert.Equal(HttpStatusCode.NotFound, ServiceFixture.request("ui/assets/.%255C.%252FJiwaWebservice.exe.config").StatusCode);
        }
    }
}
