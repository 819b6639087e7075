/*
 * Checks start-up and the status endpoint against the shared running service. Tests that change
 * settings, in the settings table or in the static ESDWebServiceSettings fields, put them back in
 * finally so the rest of the collection sees the originals.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using JiwaWebservice;
using Xunit;

namespace JiwaWebservice.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void startCreatesTheSettingsDatabaseFromTheTemplateAndAnswersStatus()
        {
            Assert.True(service.databaseCreated);
            // The database created at start gives the login user name admin.
            Assert.Equal("admin", ESDWebServiceSettings.WEBSERVICE_LOGIN_USER_NAME);
            Assert.Equal(1, (int)ServiceFixture.json("esd/getWebserviceStatus")["resultStatus"]);
        }

        [Fact]
        public void startFailsWhenTheLogDateFormatIsInvalid()
        {
            string logDateFormat = ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT;
            storeLogDateFormat("Q");
            try
            {
                // A second start reads the stored format "Q" and must throw FormatException.
                Assert.Throws<FormatException>(() => new AppService().debugOnStart(new string[0]));
            }
            finally
            {
                storeLogDateFormat(logDateFormat);
                // Reloads the static settings from the restored row so later tests also see the
                // original format in memory.
                ESDWebServiceSettings.loadWebServiceSettings();
            }
        }

        private static void storeLogDateFormat(string format)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH))
            {
                connection.Open();
                // There is no WHERE clause, so every row of the settings table gets the format.
                SQLiteCommand command = new SQLiteCommand("UPDATE settings SET WebServiceLogDateFormat = ?", connection);
                command.Parameters.AddWithValue("@format", format);
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void statusRequiresTheRightCredentialsWhenAuthenticationIsRequired()
        {
            // This is switched on in memory only, and finally turns it off so the other tests are
            // not refused.
            ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION = true;
            try
            {
                // json asserts a 200 answer, so a refusal shows only as resultStatus 401, first
                // with no header and then with a wrong password.
                Assert.Equal(401, (int)ServiceFixture.json("esd/getWebserviceStatus")["resultStatus"]);
                Assert.Equal(401, (int)ServiceFixture.json("esd/getWebserviceStatus", "Basic " + ServiceFixture.basicCredentials("admin", "wrong"))["resultStatus"]);
                Assert.Equal(1, (int)ServiceFixture.json("esd/getWebserviceStatus", "Basic " + ServiceFixture.basicCredentials("admin", "admin"))["resultStatus"]);
            }
            finally
            {
                ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION = false;
            }
        }
    }
}
