/*
 * Loads a language XML file chosen by the server's settings and serves UI strings from it by key.
 * LoadLanguage finds the file through GetLanguageFilePath and keeps it in a static document.
 * GetString then looks up language/GENERAL/<key> and returns that element's value attribute.
 * Failures are absorbed: LoadLanguage returns false, and GetString returns the text Unknown, which
 * is also its result before any successful load.
 */
using System;
using System.Xml;

namespace DVBLinkChannelSync
{
    public static class Localization
    {
        /// <summary>
        /// Each key equals the element name looked up under language/GENERAL, so a new key needs a
        /// matching element in the loaded language file, or GetString returns Unknown for it.
        /// </summary>
        public const string IDS_ADDIN_TITLE = "IDS_ADDIN_TITLE";
        public const string IDS_YES_BUTTON = "IDS_YES_BUTTON";
        public const string IDS_LATER_BUTTON = "IDS_LATER_BUTTON";

        public const string IDS_MCE_USED_AS_DEFAULT_RECORDER_MSG = "IDS_MCE_USED_AS_DEFAULT_RECORDER_MSG";
        public const string IDS_MCE_NOT_USED_AS_DEFAULT_RECORDER_MSG = "IDS_MCE_NOT_USED_AS_DEFAULT_RECORDER_MSG";
        public const string IDS_DVBLINK_WINDOW_MODE_MSG = "IDS_DVBLINK_WINDOW_MODE_MSG";
        public const string IDS_DVBLINK_BEFORE_REMOVE_CHANNELS_MSG = "IDS_DVBLINK_BEFORE_REMOVE_CHANNELS_MSG";
        public const string IDS_DVBLINK_AFTER_REMOVE_CHANNELS_MSG = "IDS_DVBLINK_AFTER_REMOVE_CHANNELS_MSG";
        public const string IDS_DVBLINK_NOT_INSTALLED_MSG = "IDS_DVBLINK_NOT_INSTALLED_MSG";
        public const string IDS_DVBLINK_NOT_RESPONSE_MSG = "IDS_DVBLINK_NOT_RESPONSE_MSG";
        public const string IDS_DVBLINK_DETECTED_CHANGES_MSG = "IDS_DVBLINK_DETECTED_CHANGES_MSG";
        public const string IDS_DVBLINK_NOT_DETECTED_CHANGES_MSG = "IDS_DVBLINK_NOT_DETECTED_CHANGES_MSG";
        public const string IDS_DVBLINK_CHANNELS_FOR_TUNER = "IDS_DVBLINK_CHANNELS_FOR_TUNER";
        public const string IDS_DVBLINK_ADDED_CHANNELS_MSG = "IDS_DVBLINK_ADDED_CHANNELS_MSG";
        public const string IDS_DVBLINK_DELETED_CHANNELS_MSG = "IDS_DVBLINK_DELETED_CHANNELS_MSG";
        public const string IDS_METHOD_NOT_IMPLEMENTED_MSG = "IDS_METHOD_NOT_IMPLEMENTED_MSG";
        public const string IDS_DVBLINK_INVALID_RESPONSE_MSG = "IDS_DVBLINK_INVALID_RESPONSE_MSG";
        public const string IDS_DVBLINK_KEY_NOT_FOUND_MSG = "IDS_DVBLINK_KEY_NOT_FOUND_MSG";
        public const string IDS_DVBLINK_LIB_NOT_FOUND_MSG = "IDS_DVBLINK_LIB_NOT_FOUND_MSG";
        public const string IDS_DVBLINK_LIB_LOAD_FAILED_MSG = "IDS_DVBLINK_LIB_LOAD_FAILED_MSG";
        public const string IDS_DVBLINK_SOURCES_NOT_RUNING_MSG = "IDS_DVBLINK_SOURCES_NOT_RUNING_MSG";
        public const string IDS_DVBLINK_CHANNELS_NOT_AVAILABLE_MSG = "IDS_DVBLINK_CHANNELS_NOT_AVAILABLE_MSG";
        public const string IDS_DVBLINK_SATELLITE_CREATE_ERROR_MSG = "IDS_DVBLINK_SATELLITE_CREATE_ERROR_MSG";
        public const string IDS_MCE_DEVICES_NOT_FOUND = "IDS_MCE_DEVICES_NOT_FOUND";

        public const string IDS_SYNC_CHANNELS_MENU_NAME = "IDS_SYNC_CHANNELS_MENU_NAME";
        public const string IDS_CLEAR_CHANNELS_MENU_NAME = "IDS_CLEAR_CHANNELS_MENU_NAME";
        public const string IDS_REC_SETTINGS_MENU_NAME = "IDS_REC_SETTINGS_MENU_NAME";
        public const string IDS_REC_SET_DEFAULT_MENU_NAME = "IDS_REC_SET_DEFAULT_MENU_NAME";
        public const string IDS_REC_RESET_MENU_NAME = "IDS_REC_RESET_MENU_NAME";
        public const string IDS_PARENTAL_CONTROL_MENU_NAME = "IDS_PARENTAL_CONTROL_MENU_NAME";
        public const string IDS_PARENTAL_LOCK_MENU_NAME = "IDS_PARENTAL_LOCK_MENU_NAME";
        public const string IDS_PARENTAL_UNLOCK_MENU_NAME = "IDS_PARENTAL_UNLOCK_MENU_NAME";
        public const string IDS_PARENTAL_LOCK_IS_ENABLED_MSG = "IDS_PARENTAL_LOCK_IS_ENABLED_MSG";
        public const string IDS_PARENTAL_LOCK_IS_DISABLED_MSG = "IDS_PARENTAL_LOCK_IS_DISABLED_MSG";
        public const string IDS_PARENTAL_PINCODE_TITLE_MSG = "IDS_PARENTAL_PINCODE_TITLE_MSG";
        public const string IDS_PARENTAL_PINCODE_MSG = "IDS_PARENTAL_PINCODE_MSG";
        public const string IDS_PARENTAL_PINCODE_ERROR_MSG = "IDS_PARENTAL_PINCODE_ERROR_MSG";

        public const string IDS_MANUAL_RECORDING = "IDS_MANUAL_RECORDING";
        public const string IDS_MANUAL_RECORDING_EXT = "IDS_MANUAL_RECORDING_EXT";

        /// <summary>
        /// Shared by all callers; stays null until the first successful LoadLanguage.
        /// </summary>
        private static XmlDocument _xmlDocument;
        /// <summary>
        /// Returns false when the path cannot be built or the file fails to load or parse; the
        /// exception is discarded.
        /// </summary>
        public static bool LoadLanguage()
        {
            bool res = false;
            try
            {
                string lang_path = GetLanguageFilePath();

                // An empty path means the settings could not be read; throwing sends that case to
                // the same false result as a load failure.
                if (lang_path == String.Empty)
                {
                    throw new Exception();
                }

                // Loaded aside first, so a failed load keeps the previous document.
                XmlDocument document = new XmlDocument();
                document.Load(lang_path);
                _xmlDocument = document;

                res = true;
            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// The key is used as an XPath relative to language/GENERAL; for example, IDS_ADDIN_TITLE
        /// selects language/GENERAL/IDS_ADDIN_TITLE and returns its value attribute. A missing
        /// element or attribute makes GetAttribute throw, and that is caught here as Unknown, as is
        /// a null document.
        /// </summary>
        public static string GetString(string xpath)
        {
            string res = "Unknown";
            try
            {
                XmlNode nodeLanguage = _xmlDocument.SelectSingleNode("language/GENERAL");
                res = GetAttribute(ref nodeLanguage, xpath, "value");
            }
            catch
            {
                res = "Unknown";
            }
            return res;
        }

        /// <summary>
        /// Reads server.ini as XML under CommonApplicationData\TorteTix\DVBLink2. The path is that
        /// folder, then addin_language_path, a backslash and the language value. Any read failure
        /// returns String.Empty.
        /// </summary>
        private static string GetLanguageFilePath()
        {
            string res = String.Empty;
            try
            {
                string sDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                sDataPath += @"\DVBLogic\DVBLink2\";
                string configFile = sDataPath + Constants.SETTINGS_FILE_NAME;
                XmlDocument server_settings = new XmlDocument();
                // The settings file is parsed as XML with a server_settings root; a missing file,
                // root or child element throws and yields String.Empty.
                server_settings.Load(configFile);
                XmlNode nodeSettins = server_settings.SelectSingleNode("server_settings");
                // sDataPath already ends in a backslash. With addin_language_path lang and
                // language en.xml, the result is the data folder followed by lang\en.xml.
                res = sDataPath + GetValue(ref nodeSettins, "addin_language_path") + @"\" + GetValue(ref nodeSettins, "language");
            }
            catch
            {
                res = String.Empty;
            }
            return res;
        }

        /// <summary>
        /// Throws when the node, the child or the attribute is missing; both callers rely on their
        /// own catch.
        /// </summary>
        private static string GetAttribute(ref XmlNode xmlNode, string xpath, string attributeName)
        {
            XmlNode res = xmlNode.SelectSingleNode(xpath);
            return res.Attributes.GetNamedItem(attributeName).InnerText;
        }

        /// <summary>
        /// Returns the child's full text content; a missing child throws, handled by the caller's
        /// catch.
        /// </summary>
        private static string GetValue(ref XmlNode xmlNode, string xpath)
        {
            XmlNode res = xmlNode.SelectSingleNode(xpath);

            return res.InnerText;
        }
    }
}
