/*
 * Serves the HTTP operations of both endpoint contracts, with one controller object created per
 * request. Most operations follow the same path: log a start line to the console, build a status
 * document holding a default message, decide access with checkRequestCredentials, set the
 * document's message and resultStatus to success, not-authorized or failed-to-perform, log a
 * finish line, then turn the document into a JSON reply with serializeESDocument. The pricing
 * operation also loads pricing from a first database and, when a second host is configured, from a
 * second one. It merges the second set into the first under a "PG2-" group prefix. The page, asset
 * and settings-save operations hand their work to ESDWebServiceUIController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.IO;
using Newtonsoft.Json;
using EcommerceStandardsDocuments;

namespace JiwaWebservice
{
    /// <summary>
    /// PerCall makes a new instance for each request, so nothing set on one instance lives on to a
    /// later request; shared state is only what the static settings and constants classes hold.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ESDWebServiceController : IESDWebServiceEndPoints, IESDWebServiceUIEndPoints
    {

        public Message getWebserviceStatus()
        {

            // display initial console message
            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_INFORMATIVE, "");
            // The document starts with the status-code type and its message, so a reply always has
            // a message even if no branch below replaces it.
            ESDocument wsResponse = new ESDocument(ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE));
            // Any exception, including one from the credential check, ends in the
            // failed-to-perform status below rather than a faulted reply.
            try
            {
                // check request credentials
                if (checkRequestCredentials(false))
                {
                    wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS);
                    wsResponse.resultStatus = ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS;
                }
                else
                {
                    // The request reaches here when authentication is required and the
                    // Authorization header was missing or rejected.
                    wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED);
                    wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED;
                }
            }
            catch (Exception)
            {
                wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM);
                wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM;
            };

            // The finish line logs whichever message the branches above left in the document.
            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE, ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_FINISH, wsResponse.message);
            return serializeESDocument(wsResponse);
        }

        // check request is authorized to access the webservice provider
        private static bool checkRequestCredentials(bool forceAuthCheck)
        {
            // Starts false, so any failure to read the headers, including a thrown exception
            // swallowed below, denies access.
            bool requestAuthorized = false;

            // if authentication requirements has been set in the webservice settings OR 
            // a call to check the authentication has been made
            if (ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION || forceAuthCheck)
            {
                // Reading the current operation context can throw when no web request is in
                // progress; the empty catch leaves the result false.
                try
                {
                    IncomingWebRequestContext context = WebOperationContext.Current.IncomingRequest;
                    WebHeaderCollection headers = context.Headers;
                    // A request carrying no headers at all is treated as unauthorized without
                    // asking the settings class.
                    if (headers.HasKeys())
                    {
                        // Get returns null when the request has no Authorization header; that null
                        // goes to the settings check unchanged.
                        string authToken = headers.Get("Authorization");
                        requestAuthorized = ESDWebServiceSettings.checkRequestCredentials(authToken);

                    }
                }
                catch { }
            }
            else
            {
                // With authentication switched off in the settings and no forced check, every
                // request is let through.
                requestAuthorized = true;
            }
            return requestAuthorized;
        }
        
        // serialize an ESDocument instance into JSON and return it in the http response
        private Message serializeESDocument(ESDocument esDocument)
        {

            string jsonString = "";
            // The Content-Encoding header is set before serialization, so it is present on both
            // the normal and the fallback reply.
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = ESDWebServiceConstants.ESD_ENDPOINT_RESPONSE_COMPRESSION_GZIP;
            try
            {
                JsonSerializer serializer = new JsonSerializer();
                // Null properties are left out of the JSON, so unset fields of a document do not
                // appear as null values.
                serializer.NullValueHandling = NullValueHandling.Ignore;
                serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                StringWriter writer = new StringWriter();
                serializer.Serialize(writer, esDocument);
                jsonString = writer.ToString();
            }
            catch (Exception)
            {
                // If serialization throws, the reply body becomes the fixed failure JSON from the
                // constants class instead of a partial string.
                jsonString = ESDWebServiceConstants.ESD_ENDPOINT_FAILURE_JSON;
            }

            // The JSON text goes out as UTF-8 bytes in a raw message, so the JSON is not wrapped
            // in another serializer's format.
            return GZipMessageEncodingBindingElement.createRawResponseMessage(new UTF8Encoding().GetBytes(jsonString), ESDWebServiceConstants.ESD_ENDPOINT_CONTENT_TYPE_JSON);
        }

        // check UI login details
        public Message authenticateUILogin()
        {
            // Unlike the status check, this operation logs no start line and runs with no try
            // block around the credential check.
            ESDocument wsResponse = new ESDocument(ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT, ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE));

            // check request credentials
            if (checkRequestCredentials(true))
            {
                wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT, ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS);
                wsResponse.resultStatus = ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS;
            }
            else
            {
                wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT, ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED);
                wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED;
            }

            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT, ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_FINISH, wsResponse.message);
            return serializeESDocument(wsResponse);
        }

        /// <summary>
        /// Builds customer and product pricing from one or two databases and returns the records
        /// together with their price groups.
        /// </summary>
        public Message getProductAccountPricing()
        {

            // display initial console message
            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_INFORMATIVE, "");

            // define fields present in the export
            Dictionary<string, string> dataFields = new Dictionary<string, string>();

            // create result structure
            ESDocumentPrice wsResponse = new ESDocumentPrice(ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_DATA_TYPE_STATUS_CODE), new ESDRecordPrice[] { }, dataFields);
            // Starts true and is then set by each database load; false at the end means a load
            // returned false, and the whole request reports failure.
            bool jiwaDatabaseHasData = true;
            Dictionary<string, string[]> priceGroups = new Dictionary<string, string[]>();
            List<ESDRecordPrice> jiwaPricingRecords = new List<ESDRecordPrice>();
            // The second set of groups and records stays empty unless a second database is
            // configured and both database loads succeed.
            Dictionary<string, string[]> priceGroups2 = new Dictionary<string, string[]>();
            List<ESDRecordPrice> jiwaPricingRecords2 = new List<ESDRecordPrice>();
            // Prefixing the second database's group keys keeps them apart from the first's; for
            // example, group "A" from both databases ends up as "A" and "PG2-A".
            string instance2PricingGroupLabelPrefix = "PG2-";

            try
            {

                // check request credentials
                if (checkRequestCredentials(false))
                {

                    // system database 1
                    string jiwaDBHost = ESDWebServiceSettings.JIWA_DB1_HOST;
                    string jiwaDBSchemaName = ESDWebServiceSettings.JIWA_DB1_SCHEMA_NAME;
                    string jiwaDBUserName = ESDWebServiceSettings.JIWA_DB1_USER_NAME;
                    string jiwaDBPassword = ESDWebServiceSettings.JIWA_DB1_USER_PW;

                    // system database 2
                    bool jiwaSystemDatabase2Exists = !String.IsNullOrWhiteSpace(ESDWebServiceSettings.JIWA_DB2_HOST);
                    // The second database counts as configured only when its host setting is
                    // neither null nor whitespace; the other three settings are not checked.
                    string jiwaDBHost2 = ESDWebServiceSettings.JIWA_DB2_HOST;
                    string jiwaDBSchemaName2 = ESDWebServiceSettings.JIWA_DB2_SCHEMA_NAME;
                    string jiwaDBUserName2 = ESDWebServiceSettings.JIWA_DB2_USER_NAME;
                    string jiwaDBPassword2 = ESDWebServiceSettings.JIWA_DB2_USER_PW;


                    // data generators
                    JiwaPricingGenerator pricingGenerator = new JiwaPricingGenerator();
                    // Separate generator instances keep each database's loaded data apart until
                    // the merge step.
                    JiwaPricingGenerator pricingGenerator2 = new JiwaPricingGenerator();

                    // load data from system 1 primary jiwa instance
                    jiwaDatabaseHasData = pricingGenerator.loadDataFromDatabase(jiwaDBHost, jiwaDBSchemaName, jiwaDBUserName, jiwaDBPassword);
                    // When the first load returns false, generation and the whole second database
                    // are skipped and the request ends as failed-to-perform.
                    if (jiwaDatabaseHasData)
                    {
                        // generate pricing from primary jiwa instance
                        pricingGenerator.generateCustomerAccountProductPricingFromPricingRules(out priceGroups, out jiwaPricingRecords);
                    }

                    // load data from secondary jiwa instance if it exists
                    if (jiwaDatabaseHasData && jiwaSystemDatabase2Exists)
                    {
                        // output debug message
                        System.Console.WriteLine("Attempting to obtain data from 2nd Jiwa instance's database");

						// get data from 2nd data source
						jiwaDatabaseHasData = pricingGenerator2.loadDataFromDatabase(jiwaDBHost2, jiwaDBSchemaName2, jiwaDBUserName2, jiwaDBPassword2);
                    }

                    // generate pricing from secondary jiwa instance if it exists
                    if (jiwaDatabaseHasData && jiwaSystemDatabase2Exists)
                    {
                        // output debug message
                        System.Console.WriteLine("Attempting to generate pricing data 2nd Jiwa instance's dastabase");
                        // get data from secondary jiwa system
                        pricingGenerator2.generateCustomerAccountProductPricingFromPricingRules(out priceGroups2, out jiwaPricingRecords2);
                    }

                    // check retrieved successfully before merging
                    if (jiwaDatabaseHasData)
                    {
                        // merge pricing records
                        if (jiwaSystemDatabase2Exists)
                        {
                            // output debug message
                            System.Console.WriteLine("Merging pricing records from 2nd Jiwa instance's database");
                            // append prefix to pricing group labels of pricing data from 2nd jiwa system
                            // then merge with 1st jiwa system data
                            foreach (ESDRecordPrice aPricingRecord in jiwaPricingRecords2)
                            {
                                // check this record has a price group
                                if (aPricingRecord.keyPriceGroupID != null)
                                {
                                    // add prefix
                                    aPricingRecord.keyPriceGroupID = instance2PricingGroupLabelPrefix + aPricingRecord.keyPriceGroupID;
                                }
                                // append to primary jiwa instane
                                jiwaPricingRecords.Add(aPricingRecord);
                            }
                            // merge price groups from instance 2
                            foreach (string aPricingGroupKey in priceGroups2.Keys)
                            {
                                // The indexer overwrites instead of throwing, so a second-database
                                // key that collides with an existing first-database key replaces
                                // that entry.
                                priceGroups[instance2PricingGroupLabelPrefix + aPricingGroupKey] = priceGroups2[aPricingGroupKey];
                            }

                        }

                        System.Console.WriteLine(jiwaPricingRecords.Count + " Pricing Records are being exported.");
                        System.Console.WriteLine(priceGroups.Keys.Count + " Pricing Groups are being exported.");

                        // Record count and array come from the same merged list, so
                        // totalDataRecords always matches dataRecords.Length.
                        wsResponse.dataRecords = jiwaPricingRecords.ToArray();
                        wsResponse.totalDataRecords = jiwaPricingRecords.Count;
                        wsResponse.priceGroups = priceGroups;

                        wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS);
                        wsResponse.resultStatus = ESDWebServiceConstants.ESD_DATA_TYPE_SUCCESS;

                        // The field list is added only on the success path, after the document was
                        // built with this dictionary.
                        dataFields.Add("dataFields", "keyProductID,keyAccountID,keySellUnitID,keySellUnitID,keyPriceGroupID,price,quantity,referenceID,referenceType");
                    }
                    else
                    {
                        // Reached when a database load returned false; records from the first
                        // database are not sent even if they were generated.
                        wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM);
                        wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM;
                    }
                }
                else
                {
                    wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED);
                    wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_NOT_AUTHORIZED;
                }
            }
            catch (Exception)
            {
                // Any exception from loading, generating or merging ends here, and the records
                // gathered so far are not put in the reply.
                wsResponse.message = ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM);
                wsResponse.resultStatus = ESDWebServiceConstants.ESD_NETWORK_ERROR_FAILED_TO_PERFORM;
            };

            // display console message
            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE, ESDWebServiceConstants.ESD_NETWORK_CONSOLE_SERVICE_FINISH, wsResponse.message);

            return serializeESDocument(wsResponse);
        }

        /// <summary>
        /// The UI controller builds the result document from the request body, and this method only
        /// serializes it with the shared JSON path.
        /// </summary>
        public Message saveUISettings(Stream requestBody)
        {
            return serializeESDocument(ESDWebServiceUIController.saveUISettings(requestBody));

        }

        /// <summary>
        /// The page stream comes back from the UI controller unchanged, without the JSON
        /// serialization or credential check used by the data operations.
        /// </summary>
        public Stream getUIWebPageLogin()
        {
            return ESDWebServiceUIController.getUIWebPageLogin();
        }


        public Stream getUIWebPageSettings()
        {
            return ESDWebServiceUIController.getUIWebPageSettings();
        }

        /// <summary>
        /// The requested file name is passed as given to the UI controller, which decides which
        /// asset stream to return.
        /// </summary>
        public Stream getUIAssetFile(string fileName)
        {
            return ESDWebServiceUIController.getUIAssetFile(fileName);
        }
    }
}
