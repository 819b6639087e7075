using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.ServiceModel.Web;

namespace JiwaWebservice
{
    public class AppService : ServiceBase
    {
        WebServiceHost webServiceHost;
        ServiceHost internalHost;

        /// <summary>
        /// Runs as the Windows service named below. The name must match the one the service is
        /// installed under, and InitializeComponent sets the same value.
        /// </summary>
        public AppService()
        {
            // Set the service name
			this.ServiceName = "LorlezoJiwaAddonConnector";

			// Set the event log to the application events
			EventLog.Log = "Application";

			// Enable all the power, session, pause, shutdown and stop features of the service.
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.CanStop = true;
		}

		/// <summary>
		/// Under the service control manager UserInteractive is false, so the service is run. From
		/// a console the web service starts directly in this process, without the service wrapper.
		/// </summary>
		static void Main()
        {
			// check if we are in user interactive mode or in service mode
			if (!Environment.UserInteractive)
			{
				// Run the service
				ServiceBase.Run(new AppService());
			}
			else
			{
				ESDWebServiceRunner.startApp();
			}			
		}

		public static void mainEntry()
		{
			// run the service
			ServiceBase.Run(new AppService());

		}

		// we call this to debug in console
		public void debugOnStart(string[] args)
		{
			// This exposes the protected OnStart so a console host can drive the same start path
			// as the service.
			this.OnStart(args);
		}

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

        }

        protected override void OnStart(string[] args)
		{
			// Perform the base OnStart first.
			base.OnStart(args);

			try
			{
				// Startup the webservice
				ESDWebServiceRunner.startApp();
			}
			catch (Exception startErr)
			{
				// The start fails and says why, rather than reporting a service that serves nothing.
				Console.WriteLine("ESD Web Service could not be started due to an error: " + startErr.Message);
				throw;
			}
        }
        
        /// <summary>
        /// Hosts are closed before the base stop. Each is checked for null because either may never
        /// have been opened.
        /// </summary>
        protected override void OnStop()
        {

            if (webServiceHost != null)
            {
                webServiceHost.Close();
            }

            if (internalHost != null)
            {
                internalHost.Close();
            }

			base.OnStop();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnContinue()
        {
			base.OnContinue();
        }

        protected override void OnShutdown()
        {
			base.OnShutdown();
        }

        protected override void OnCustomCommand(int command)
        {
			base.OnCustomCommand(command);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
			return base.OnPowerEvent(powerStatus);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
			base.OnSessionChange(changeDescription);
        }

        private void InitializeComponent()
        {
            // 
            // AppService
            // 
            this.ServiceName = "LorlezoJiwaAddonConnector";

        }
    }
}
