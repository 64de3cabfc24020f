/*
 * Connects the add-in's menu pages to a separate server process over a named pipe. Menu clicks
 * arrive at MainDialog, OnPinCodeEntered and OnPinCodeEntering. Each of these builds an AddinData
 * command that ProcessCommandOnServer serializes, sends, and answers with the deserialized reply.
 * A reply either appears as a Media Center dialog or updates one of three message properties,
 * whose setters raise change notifications for bound pages. The session and properties given to
 * the constructor are reused for every page navigation, starting with the Sync page that Start
 * opens.
 */
using System;



using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;

using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter;


namespace DVBLinkChannelSync
{
    /// <summary>
    /// Exposed to MCML as a model item; the message properties below notify bound UI through
    /// FirePropertyChanged.
    /// </summary>
    public class ClientAddin : ModelItem
    {
        /// <summary>
        /// Supplies MediaCenterEnvironment for dialogs and the pipe-name suffix; when it is null,
        /// the private MediaCenterEnvironment property returns null.
        /// </summary>
        private AddInHost _host;
        /// <summary>
        /// Start checks the session for null, while the command handlers call GoToPage and BackPage
        /// on it directly.
        /// </summary>
        private HistoryOrientedPageSession _session;
        /// <summary>
        /// Passed unchanged to every GoToPage call, so all pages receive the same property set.
        /// </summary>
        private Dictionary<string, Object> _properties;
        /// <summary>
        /// These backing fields for the three change-notifying message properties stay null until
        /// the server reply or a handler sets them.
        /// </summary>
        private string _recSettings;
        private string _pincodeError;
        private string _parentalControl;

        public ClientAddin(HistoryOrientedPageSession session, AddInHost host, Dictionary<string, Object> properties)
        {
            _session = session;
            _host = host;
            _properties = properties;
        }

        public void Start()
        {
            if (_session != null)
            {
                // Opens the Sync page; with a null session nothing happens.
                _session.GoToPage("resx://DVBLinkChannelSync/DVBLinkChannelSync.Resources/Sync", _properties);
            }
        }

        #region Updaters
        /// <summary>
        /// Every getter in this region calls Localization.GetString on each read rather than
        /// caching. An unknown key or an unloaded language yields the text Unknown.
        /// </summary>
        public string AddinTitle
        {
            get
            {
                return Localization.GetString(Localization.IDS_ADDIN_TITLE);
            }
        }

        public string SyncChannelsMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_SYNC_CHANNELS_MENU_NAME);
            }
        }

        public string RecSettingsMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_REC_SETTINGS_MENU_NAME);
            }
        }

        public string ParentalControlMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_CONTROL_MENU_NAME);
            }
        }

        public string ClearChannelsMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_CLEAR_CHANNELS_MENU_NAME);
            }
        }

        public string RecSettingsTitle
        {
            get
            {
                // The menu label is reused as the page title, upper-cased with the current
                // culture.
                return Localization.GetString(Localization.IDS_REC_SETTINGS_MENU_NAME).ToUpper();
            }
        }

        public string RecSettingsMessage
        {
            set
            {
                // Because of the equality check, setting the same text again raises no change
                // notification.
                if (_recSettings != value)
                {
                    _recSettings = value;
                    FirePropertyChanged("RecSettingsMessage");
                }
            }
            get
            {
                return _recSettings;
            }
        }

        public string RecSetDefaultMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_REC_SET_DEFAULT_MENU_NAME);
            }
        }

        public string RecResetMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_REC_RESET_MENU_NAME);
            }
        }

        public string ParentalControlTitle
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_CONTROL_MENU_NAME).ToUpper();
            }
        }

        public string ParentalControlMessage
        {
            set
            {
                if (_parentalControl != value)
                {
                    _parentalControl = value;
                    FirePropertyChanged("ParentalControlMessage");
                }
            }
            get
            {
                return _parentalControl;
            }
        }

        public string ParentalLockMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_LOCK_MENU_NAME);
            }
        }

        public string ParentalUnlockMenuName
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_UNLOCK_MENU_NAME);
            }
        }

        public string ParentalPinCodeTitle
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_PINCODE_TITLE_MSG).ToUpper();
            }
        }

        public string ParentalPinCodeMessage
        {
            get
            {
                return Localization.GetString(Localization.IDS_PARENTAL_PINCODE_MSG);
            }
        }

        public string ParentalPinCodeErrorMessage
        {
            set
            {
                if (_pincodeError != value)
                {
                    _pincodeError = value;
                    FirePropertyChanged("ParentalPinCodeErrorMessage");
                }
            }
            get
            {
                return _pincodeError;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Routes a click by the menu it came from (strClickedText) and the item's label
        /// (strCommand). Labels are compared with the localized strings, so a command matches only
        /// when the page passes exactly the text GetString returns for that item. Any other
        /// combination does nothing.
        /// </summary>
        public void MainDialog(string strClickedText, string strCommand)
        {
            if (strClickedText == "MainMenu")
            {
                if (Localization.GetString(Localization.IDS_SYNC_CHANNELS_MENU_NAME) == strCommand)
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_SYNC_CHANNELS;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    // Sync and clear show whatever text the server returns, success or not, and an
                    // empty reply message shows no dialog. A false result means
                    // ProcessCommandOnServer has already shown its own dialog.
                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        if (addinDataResult.Message != String.Empty)
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message, "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
                else if (Localization.GetString(Localization.IDS_CLEAR_CHANNELS_MENU_NAME) == strCommand)
                {
                    // Clearing asks for confirmation first; any result other than Yes sends
                    // nothing to the server.
                    DialogResult result = MediaCenterEnvironment.Dialog(Localization.GetString(Localization.IDS_DVBLINK_BEFORE_REMOVE_CHANNELS_MSG),
                           "", DialogButtons.No | DialogButtons.Yes, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                    if (result == DialogResult.Yes)
                    {
                        AddinData addinData = new AddinData();
                        addinData.Command = AddinData.CMD_CLEAR_CHANNELS;
                        addinData.Message = strCommand;
                        AddinData addinDataResult = null;
                        if (ProcessCommandOnServer(addinData, out addinDataResult))
                        {
                            if (addinDataResult.Message != String.Empty)
                            {
                                MediaCenterEnvironment.Dialog(addinDataResult.Message, "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                            }
                        }
                    }
                }
                else if (Localization.GetString(Localization.IDS_REC_SETTINGS_MENU_NAME) == strCommand)
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_GET_REC_SETTINGS;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        // Unlike sync and clear, this branch checks the reply's Command for
                        // CMD_ERROR_SUCCESS. Success stores the text and opens RecSettings;
                        // anything else shows the text as a dialog and stays on the menu.
                        if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                        {
                            // The reply text is stored, with its change notification, before the
                            // RecSettings page is opened.
                            RecSettingsMessage = addinDataResult.Message;
                            _session.GoToPage("resx://DVBLinkChannelSync/DVBLinkChannelSync.Resources/RecSettings", _properties);
                        }
                        else
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message,
                           "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
                else if (Localization.GetString(Localization.IDS_PARENTAL_CONTROL_MENU_NAME) == strCommand)
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_PARENTAL_SETTINGS;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        // On success the parental status text is set before the ParentalControl
                        // page opens; on failure the reply is shown in a dialog.
                        if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                        {
                            ParentalControlMessage = addinDataResult.Message;
                            _session.GoToPage("resx://DVBLinkChannelSync/DVBLinkChannelSync.Resources/ParentalControl", _properties);
                        }
                        else
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message,
                           "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
            }
            else if (strClickedText == "RecSettingsMenu")
            {
                if (strCommand == Localization.GetString(Localization.IDS_REC_SET_DEFAULT_MENU_NAME))
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_SET_REC_AS_DEFAULT;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        // Stays on the current page and only refreshes RecSettingsMessage, whose
                        // notification updates any bound text.
                        if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                        {
                            RecSettingsMessage = addinDataResult.Message;
                        }
                        else
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message,
                           "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
                else if (strCommand == Localization.GetString(Localization.IDS_REC_RESET_MENU_NAME))
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_RESET_REC_DEFAULT;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                        {
                            RecSettingsMessage = addinDataResult.Message;
                        }
                        else
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message,
                           "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
            }
            else if (strClickedText == "ParentalControlMenu")
            {
                // The parental menu compares labels the same way as the main menu; lock goes to
                // the server, while unlock only navigates.
                if (strCommand == Localization.GetString(Localization.IDS_PARENTAL_LOCK_MENU_NAME))
                {
                    AddinData addinData = new AddinData();
                    addinData.Command = AddinData.CMD_SET_PARENTAL_LOCK;
                    addinData.Message = strCommand;
                    AddinData addinDataResult = null;

                    if (ProcessCommandOnServer(addinData, out addinDataResult))
                    {
                        if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                        {
                            ParentalControlMessage = addinDataResult.Message;
                        }
                        else
                        {
                            MediaCenterEnvironment.Dialog(addinDataResult.Message,
                           "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                        }
                    }
                }
                else if (strCommand == Localization.GetString(Localization.IDS_PARENTAL_UNLOCK_MENU_NAME))
                {
                    // No server call here: an error left from a previous attempt is cleared before
                    // the unlock page opens.
                    ParentalPinCodeErrorMessage = String.Empty;
                    _session.GoToPage("resx://DVBLinkChannelSync/DVBLinkChannelSync.Resources/ParentalUnlock", _properties);
                }
            }
        }

        /// <summary>
        /// Sends the entered PIN as the message of a CMD_CHECK_PIN_CODE request. On success the
        /// parental status text is updated and BackPage returns to the previous page. If the server
        /// rejects the PIN, the reply text becomes ParentalPinCodeErrorMessage and the current page
        /// stays open.
        /// </summary>
        public void OnPinCodeEntered(string strPinCode, int pinCodeLength)
        {
            AddinData addinData = new AddinData();
            addinData.Command = AddinData.CMD_CHECK_PIN_CODE;
            addinData.Message = strPinCode;
            AddinData addinDataResult = null;

            if (ProcessCommandOnServer(addinData, out addinDataResult))
            {
                if (addinDataResult.Command == AddinData.CMD_ERROR_SUCCESS)
                {
                    ParentalControlMessage = addinDataResult.Message;
                    _session.BackPage();
                }
                else
                {
                    ParentalPinCodeErrorMessage = addinDataResult.Message;
                }
            }
        }

        /// <summary>
        /// Clears the error text while the user types, so an earlier rejection does not stay next
        /// to a new entry.
        /// </summary>
        public void OnPinCodeEntering()
        {
            ParentalPinCodeErrorMessage = String.Empty;
        }

        #endregion

        /// <summary>
        /// Returns null when no host was given.
        /// </summary>
        private Microsoft.MediaCenter.MediaCenterEnvironment MediaCenterEnvironment
        {
            get
            {
                if (_host == null) { return null; }
                return _host.MediaCenterEnvironment;
            }
        }

        /// <summary>
        /// Sends one request and reads one reply over a named pipe. Returns true only when a
        /// non-null AddinData was deserialized. Every failure, including a connect timeout, an I/O
        /// error or an unparseable reply, shows the not-responding dialog and returns false.
        /// Callers read resultData only after a true result.
        /// </summary>
        private bool ProcessCommandOnServer(AddinData pipeData, out AddinData resultData)
        {
            bool res = false;
            NamedPipeClientStream pipeStream = null;
            // Set first because an out parameter must be assigned on every path, including when
            // Connect throws.
            resultData = new AddinData();

            try
            {
                // The pipe name is a fixed prefix plus a suffix that Application.GetPostfix
                // computes from the host.
                pipeStream = new NamedPipeClientStream(Constants.DVBLINK_ADDIN_PIPE + Application.GetPostfix(_host));
                // Waits up to the pipe timeout for the server before throwing TimeoutException.
                pipeStream.Connect(Constants.DVBLINK_ADDIN_PIPE_TIMEOUT_MS);
                // Message read mode can only be set on a connected pipe, so it must follow
                // Connect. It is what lets IsMessageComplete mark the end of the server's reply.
                pipeStream.ReadMode = PipeTransmissionMode.Message;

                // The request is serialized to a string, encoded as UTF-8 and written as one
                // message; Flush pushes it out before the blocking reads begin.
                byte[] arr = AddinDataMaker.StringToUTF8ByteArray(AddinDataMaker.SerializeObject(pipeData));
                pipeStream.Write(arr, 0, arr.Length);
                pipeStream.Flush();

                MemoryStream reply = new MemoryStream();
                do
                {
                    // Only the bytes read are kept, and the whole reply is decoded once, so a
                    // UTF-8 character split across chunks stays whole.
                    arr = new byte[1024];
                    // Read returns the count actually filled, which may be under 1024; for
                    // instance, a 2500-byte reply could arrive as 1024, 1024 and 452.
                    reply.Write(arr, 0, pipeStream.Read(arr, 0, arr.Length));
                }
                while (!pipeStream.IsMessageComplete);
                string resultData_str = AddinDataMaker.UTF8ByteArrayToString(reply.ToArray());

                // Strips any trailing NUL characters before deserializing.
                resultData_str = resultData_str.TrimEnd(new char[] { '\0' });

                resultData = AddinDataMaker.DeserializeObject(resultData_str, typeof(AddinData)) as AddinData;

                if (resultData == null)
                {
                    // A reply that deserializes to null is treated like a pipe failure by jumping
                    // to the shared catch.
                    throw new Exception();
                }

                res = true;
            }
            catch (Exception)
            {
                // One dialog covers every kind of failure, and the exception itself is discarded.
                MediaCenterEnvironment.Dialog(Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG), "",
                    DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
                res = false;
            }
            finally
            {
                if (pipeStream != null)
                {
                    // Runs on success and failure alike, so the pipe is closed before the call
                    // returns.
                    pipeStream.Close();
                }
            }

            return res;
        }
    }
}
