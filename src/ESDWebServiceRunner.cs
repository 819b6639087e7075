using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace JiwaWebservice
{
    public class ESDWebServiceRunner
    {
        /// <summary>
        /// Starts the web service and blocks on console input while it listens. Every error is
        /// caught here, reported with a timestamp and followed by the same wait, so callers never
        /// see a startup exception.
        /// </summary>
        public static void startApp()
        {
            System.Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " Creating ESD Web Service");
            ServiceHost webServiceHost = null;
            try
            {
                // check for existing database file first. if not found attempt to create a new one
                if (!File.Exists(ESDWebServiceSettings.LOCALDBFILEPATH))
                {
                    // The database file must exist before settings are loaded, because the
                    // settings are read from it. A missing file is created once, and a failed
                    // create aborts startup.
                    System.Console.WriteLine("Database doesn't exist, creating database");
                    if (ESDWebServiceSettings.createWebServiceDatabase())
                    {
                        System.Console.WriteLine("Database has been created");
                    }
                    else
                    {
                        throw new Exception("Aborting startup since application database could not be found or read from.");
                    }
                }

                // check the webservicec settings has been loaded form the database
                if (!ESDWebServiceSettings.loadWebServiceSettings())
                {
                    throw new Exception("Aborting startup since application settings could not be loaded.");
                }

                // get the endpoint URI to provide the service instance - this will overrite a specified url attributes
                Uri baseAddress = new Uri(ESDWebServiceSettings.WEBSERVICE_URL + ":" + ESDWebServiceSettings.WEBSERVICE_PORT);
                Type serviceType = typeof(JiwaWebservice.ESDWebServiceController);
                Type serviceTypeUI = typeof(JiwaWebservice.ESDWebServiceUIController);

                // The URL is joined to the port with a colon, so the configured URL must carry no
                // port and no trailing slash. Both endpoints hang off this base address under
                // their own directories.
                webServiceHost = new ServiceHost(serviceType, new Uri[] { baseAddress });

                // Each endpoint gets its own binding from getWebserviceBinding, so no binding
                // element is shared between them.
                webServiceHost
                    .AddServiceEndpoint(typeof(IESDWebServiceEndPoints), getWebserviceBinding(), ESDWebServiceSettings.WEBSERVICE_URL_DIRECTORY)
                    .Behaviors.Add(new WebHttpBehavior());

                webServiceHost
                    .AddServiceEndpoint(typeof(IESDWebServiceUIEndPoints), getWebserviceBinding(), ESDWebServiceSettings.WEBSERVICE_UI_URL_DIRECTORY)
                    .Behaviors.Add(new WebHttpBehavior());


                // setup the middleware interpreter for the service network request
                ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
                smb.HttpGetEnabled = true;
                // Metadata over HTTP GET is switched on. ServiceHost adds a
                // ServiceBehaviorAttribute for the controller type, which is why the cast lookup
                // below finds one to raise MaxItemsInObjectGraph on.
                webServiceHost.Description.Behaviors.Add(smb);
                ((ServiceBehaviorAttribute)webServiceHost.Description.Behaviors[typeof(ServiceBehaviorAttribute)]).MaxItemsInObjectGraph =999999999;
                // open the service
                webServiceHost.Open();
                
                System.Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " ESD Web Service initialised and listing for HTTP requests on " + ESDWebServiceSettings.WEBSERVICE_URL + ":" + ESDWebServiceSettings.WEBSERVICE_PORT + "/" + ESDWebServiceSettings.WEBSERVICE_URL_DIRECTORY);
                // wait for an input to quit and close service
                System.Console.WriteLine("Press enter key to quit");
                System.Console.ReadLine();
            }
            catch (Exception hostErr)
            {
                // Abort is used, not Close, because Close throws on a host left in the Faulted
                // state.
                if (webServiceHost != null) { webServiceHost.Abort(); }
                webServiceHost = null;
                System.Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " ESD Web Service could not be started due to an error: " + hostErr.Message);
                // wait for an input to quit and close service
                System.Console.WriteLine("Press enter key to quit");
                System.Console.ReadLine();
            }
        }

        // creates a web service binding object that supports 2147483647 message sizes
        private static Binding getWebserviceBinding()
        {
            // create a basic http binding
            WebHttpBinding wsBinding = new System.ServiceModel.WebHttpBinding();
            // Int32.MaxValue is 2147483647, about 2 GiB, so neither message size nor the reader
            // quotas below limit requests in practice.
            wsBinding.MaxReceivedMessageSize = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
            wsBinding.MaxBufferSize = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
            wsBinding.MaxBufferPoolSize = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
            wsBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            wsBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            wsBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            wsBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
            wsBinding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;

            // convert to custom binding to cusomise message size etc
            CustomBinding customwsBinding = new CustomBinding(wsBinding);
            // The WebHttpBinding is copied into a CustomBinding so its encoder element can be
            // swapped. The loop replaces elements by index, so the binding's element order is
            // kept.
            for (int i = 0; i < customwsBinding.Elements.Count; i++)
            {
                if (customwsBinding.Elements[i] is WebMessageEncodingBindingElement)
                {
                    WebMessageEncodingBindingElement webMEBE = ((WebMessageEncodingBindingElement)customwsBinding.Elements[i]);
                    // The mapper and quota are set on the inner encoder before it is wrapped, so
                    // the GZip element receives an already configured encoder.
                    webMEBE.ContentTypeMapper = new WebServiceContentTypeMapper();
                    webMEBE.ReaderQuotas.MaxStringContentLength = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
                    customwsBinding.Elements[i] = new GZipMessageEncodingBindingElement(webMEBE); // custom binding
                }
                else if (customwsBinding.Elements[i] is TransportBindingElement)
                {
                    ((TransportBindingElement)customwsBinding.Elements[i]).MaxReceivedMessageSize = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
                    ((TransportBindingElement)customwsBinding.Elements[i]).MaxBufferPoolSize = Int32.MaxValue; // MAX BIG-ENDIAN INT SIZE
                }
            }
            return customwsBinding;
        }
        
    }

    // need a class to describe the way incoming messages are handeled. the minimum viable implementation
    // requires a raw message format for all possible content types
    public class WebServiceContentTypeMapper : WebContentTypeMapper
    {
        /// <summary>
        /// Matching is by prefix after trimming and lower-casing, so "Text/Plain; charset=utf-8" is
        /// Raw too. Plain-text, XML and form bodies are read as raw streams. Every other type,
        /// including JSON and unknown ones, is parsed as JSON.
        /// </summary>
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            if (contentType.Trim().ToLower().StartsWith("text/plain"))
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("text/xml"))
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("application/xml"))
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("application/x-www-form-urlencoded"))
            {
                return WebContentFormat.Raw;
            }
            else
            {
                return WebContentFormat.Json;
            }
        }
    }
}
