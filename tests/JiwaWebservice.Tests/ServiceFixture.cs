/*
 * Brings the service up once for the whole "service" test collection and gives tests helpers that
 * talk to it over HTTP. The constructor moves any existing settings database aside and starts
 * SqlServerStandIn on port 14330 with data from the stubs folder. It then runs
 * AppService.debugOnStart on a background thread and polls until the settings file exists and the
 * status endpoint answers. json sends through request, requires a 200 JSON answer and decompresses
 * the body through body. Dispose deletes the database the run created and moves the saved one
 * back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using JiwaWebservice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JiwaWebservice.Tests
{
    // Starts the service as its host does, from no settings database, and the SQL Server stand-in
    // with the sample Jiwa databases; leaves the settings database as it was before.
    public class ServiceFixture : IDisposable
    {
        public const string STAND_IN_HOST = "127.0.0.1,14330";
        /// <summary>
        /// Each poll loop below gives up after 100 tries of 200 ms, about 20 seconds. A false value
        /// here means the file never appeared in that time, not that the constructor threw.
        /// </summary>
        public readonly bool databaseCreated;
        private readonly string savedDatabase = ESDWebServiceSettings.LOCALDBFILEPATH + ".before-tests";

        public ServiceFixture()
        {
            // Moving the file away makes the service start with no settings database, so it has to
            // create one.
            if (File.Exists(ESDWebServiceSettings.LOCALDBFILEPATH)) File.Move(ESDWebServiceSettings.LOCALDBFILEPATH, savedDatabase);
            SqlServerStandIn.Program.start(14330, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SqlServerStandIn/data"));
            // The background thread lets the constructor go on polling, and it does not keep the
            // test process alive.
            new Thread(() => new AppService().debugOnStart(new string[0])) { IsBackground = true }.Start();
            for (int attempt = 0; attempt < 100 && !databaseCreated; attempt++)
            {
                Thread.Sleep(200);
                databaseCreated = File.Exists(ESDWebServiceSettings.LOCALDBFILEPATH);
            }
            // request returns null while nothing is listening, so this waits until the service
            // answers; the outcome is not checked.
            for (int attempt = 0; attempt < 100 && request("esd/getWebserviceStatus") == null; attempt++) Thread.Sleep(200);
        }

        public void Dispose()
        {
            // Removes the database the service created so the run leaves none of its own settings
            // behind.
            File.Delete(ESDWebServiceSettings.LOCALDBFILEPATH);
            if (File.Exists(savedDatabase)) File.Move(savedDatabase, ESDWebServiceSettings.LOCALDBFILEPATH);
        }

        // sends a request to the service, returning its response whatever its status, or null when nothing answers
        public static HttpWebResponse request(string path, string authorization = null, string cookie = null, string form = null, string contentType = "application/x-www-form-urlencoded")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ESDWebServiceSettings.WEBSERVICE_URL + ":" + ESDWebServiceSettings.WEBSERVICE_PORT + "/" + path);
            if (authorization != null) request.Headers[HttpRequestHeader.Authorization] = authorization;
            if (cookie != null) request.Headers[HttpRequestHeader.Cookie] = cookie;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = contentType;
                request.GetRequestStream().Write(body, 0, body.Length);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // A 4xx or 5xx answer raises WebException with the response attached, so callers
                // still see its status; with no connection at all, ex.Response is null.
                return (HttpWebResponse)ex.Response;
            }
        }

        // the body of a gzip response as text
        public static string body(HttpWebResponse response)
        {
            // The reader below always decompresses, so a response that is not gzip fails the test
            // here instead.
            Assert.Equal("gzip", response.Headers[HttpResponseHeader.ContentEncoding]);
            using (StreamReader reader = new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress)))
            {
                return reader.ReadToEnd();
            }
        }

        public static JObject json(string path, string authorization = null, string cookie = null, string form = null, string contentType = "application/x-www-form-urlencoded")
        {
            HttpWebResponse response = request(path, authorization, cookie, form, contentType);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("application/json", response.ContentType);
            return JObject.Parse(body(response));
        }

        public static string basicCredentials(string userName, string password)
        {
            // Gives the text used after "Basic " and as the session cookie value; for example,
            // admin and admin become YWRtaW46YWRtaW4=.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }
    }

    /// <summary>
    /// Every test class marked [Collection("service")] shares one ServiceFixture, so the service
    /// starts once and those classes do not run in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
