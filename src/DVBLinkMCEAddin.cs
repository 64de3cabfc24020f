using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// Serves as the entry point for the DVBLink Source Configuration extension to Media Center. 
    /// </summary>
    /// <remarks>
    /// <para>
    /// Media Center sees this service and instantiates it as configured. It makes use of several 
    /// entry points. Upon being instantiated the service is provided a dictionary of 
    /// configuration values in Initialize. The host of the service (MCE, eHome) also provides a 
    /// dictionary to the service in this method. The dictionary contains one member identifying 
    /// how the service was launched (e.g. from the Extensibility options).
    /// </para>
    /// <para>
    /// There are two possible categories: Command and Background. When the category is
    /// Background, the application is run in background mode.
    /// </para>
    /// </remarks>
    public class DVBLinkMCEAddin : IAddInModule, IAddInEntryPoint
    {
        #region Field Members

        private Application _app;
        private bool _isBackgroundMode = false;

        #endregion

        #region IAddInModule & IAddInEntryPoint Members
        /// <summary>
        /// Media Center calls this method to get the add-on ready for use.
        /// </summary>
        /// <param name="appInfo">Media Center passes the information about this application, mostly the ApplicationData.xml file information.</param>
        /// <param name="entryPointInfo">This dictionary will include the information that was added in the AddInDef, where is the category is determined.</param>
        public void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo)
        {
            // Throws if the host gives no Category entry; any category other than Background runs
            // in command mode.
            if (String.Compare((String)entryPointInfo["Category"], "Background", true) == 0)
            {
                _isBackgroundMode = true;
            }
        }

        /// <summary>
        /// Media Center calls this method to signal the establish of final termination of the add-on.
        /// </summary>
        public void Uninitialize()
        {
            // Launch may never have been called, so there may be no application to clean up.
            if (_app != null)
            {
                _app.CleanupSystem();
            }
        }

        /// <summary>
        /// To begin execution of the plugin service, Media Center calls Launch. 
        /// </summary>
        public void Launch(AddInHost host)
        {
            // The mode is captured in Initialize, which Media Center calls before Launch.
            _app = new Application(new HistoryOrientedPageSession(), host);

            _app.Run(_isBackgroundMode);
        }

        #endregion
    }
}
