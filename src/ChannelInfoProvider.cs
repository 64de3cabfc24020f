/*
 * Wraps a native DVBLink configuration library. Init finds its install folder in the registry and
 * loads the DLL, after which the P/Invoke wrappers can reach its exports. ReadConfigData pulls the
 * channel configuration as UTF-8 XML, and ParseDeviceInfo with ParseSourceInfo turn it into a list
 * of devices, each holding its channels, kept in _dvblinkDevices. The Get* accessors then read
 * that list by device and channel position, turning index errors into ErrorMessage text and
 * returning defaults. GetChannelEPGInformation fetches per-channel programme XML that ParseEPGInfo
 * turns into ProgramInfo objects, and the other methods pass recorder, EPG-data and parental-lock
 * calls to the DLL, reducing each int result to a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Store;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// Provides the DVBLink channel configuration and EPG information.
    /// </summary>
    internal class ChannelInfoProvider
    {
        #region DLL imports

        /// <summary>
        /// Chosen by GetDVBLinkRegistryPath: a 64-bit process names the Wow6432Node path directly,
        /// while a 32-bit process uses the plain path, which Windows redirects to the same 32-bit
        /// view on 64-bit systems, so both read the same install entry.
        /// </summary>
        private const string RKEY_DVB_LINK_X64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\TorteTix\DVBLink2\";
        private const string RKEY_DVB_LINK_X86 = @"HKEY_LOCAL_MACHINE\SOFTWARE\TorteTix\DVBLink2\";
        /// <summary>
        /// Value under that key holding the install folder; Init appends the DLL file name to it.
        /// </summary>
        private const string RKEY_DVB_LINK_VALUE_INSTALL_PATH = "Install Path";
        /// <summary>
        /// Used both as the DllImport target and as the file name Init loads by full path; because
        /// the imports name only the file, they bind to the module Init already loaded, so Init
        /// must succeed before any native wrapper runs.
        /// </summary>
        private const string MC_CONFIG_PROVIDER_DLL_NAME = @"MCConfigProvider.dll";

        /// <summary>
        /// Every export returns an int; the wrappers count only a positive result as success, and
        /// the two buffer-filling calls also read a negative one as a cue to retry with a larger
        /// buffer.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int IsEPGChannelDataNeeded();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int SendEPGChannelData(byte[] services);

        /// <summary>
        /// ReadConfigData reads buf_size back after a negative result and sizes its second buffer
        /// from it.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int GetChannelConfiguration(byte[] config_string, ref int buf_size);

        /// <summary>
        /// Same size-query pattern for two buffers at once: GetChannelEPGInformation first passes
        /// null buffers with zero lengths and allocates from the lengths written back.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int GetChannelEPGInformation(int channelId, byte[] epgIdBuf, ref int epgIdBufLen, byte[] epgInfoBuf, ref int epgInfoBufLen);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int SetDefaultRecorder(int reset);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int IsDefaultRecorder();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int IsChildProtectionEnabled();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int EnableChildProtection();

        /// <summary>
        /// DisableParentalLock passes a NUL-terminated UTF-16 string here as raw bytes; the CharSet
        /// setting doesn't change how a byte array is marshaled.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern int DisableChildProtection(byte[] lockCode);

        /// <summary>
        /// Used by Init to load the DLL from its install folder and by Term to release it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string sName);

        [DllImport("kernel32.dll")]
        private static extern int FreeLibrary(IntPtr h);

        /// <summary>
        /// Picks the key by pointer size: IntPtr.Size is 8 only in a 64-bit process.
        /// </summary>
        public static string GetDVBLinkRegistryPath()
        {
            string path = null;
            if (IntPtr.Size == 8)
            {
                path = RKEY_DVB_LINK_X64;
            }
            else
            {
                path = RKEY_DVB_LINK_X86;
            }
            return path;
        }

        #endregion DLL imports

        #region Structs

        /// <summary>
        /// Represents the DVBLink channel information
        /// </summary>
        private struct DVBLinkChannelInfo
        {
            /// <summary>
            /// Parsed with UInt32.Parse, so a negative, empty or non-numeric frequency throws and
            /// aborts the whole configuration parse; GetChannelParam matches on this value.
            /// </summary>
            public UInt32 channelFreq;              // The channel frequency
            public string channelName;              // The channel name
            public Int32 channelNum;                // The channel number
            public Int32 channelSubNum;             // The channel Sub-number
            /// <summary>
            /// Filled from an epgchannelid element; stays null when the channel has none, and
            /// GetChannelEPGId and GetChannelParam pass that null on.
            /// </summary>
            public String epgid;
        }

        /// <summary>
        /// Represents a tuner/sattelite information
        /// </summary>
        private struct DVBLinkDeviceInfo
        {
            public string deviceName;               // The device name
            public string satelliteName;            // The satellite name
            /// <summary>
            /// Channels in document order; the position in this list is the channel index the Get*
            /// accessors take.
            /// </summary>
            public List<DVBLinkChannelInfo> channels;   // The channels array
        }

        #endregion Structs

        #region Class members

        /// <summary>
        /// One entry per source element, in document order; the index is the tuner or satellite
        /// position the accessors take. ParseDeviceInfo clears it on each call.
        /// </summary>
        List<DVBLinkDeviceInfo> _dvblinkDevices;                // The array of devices and channels

        // The descriptive status
        private string _errorMsg;
        /// <summary>
        /// Module handle from LoadLibrary; IntPtr.Zero means this object hasn't loaded the library.
        /// </summary>
        private IntPtr _hLib;

        #endregion Class members

        #region Getters/Setters

        /// <summary>
        /// Gets the last error message
        /// </summary>
        public string ErrorMessage
        {
            // Holds the text of the most recent failure; successful calls never clear it, so the
            // value may be left over from an earlier call.
            get { return _errorMsg; }
        }

        #endregion

        #region Private Methods

        #region XML parsing

        /// <summary>
        /// Gets the value of the current node
        /// </summary>
        /// <param name="dvblinkXmlReader">XML reader object</param>
        /// <param name="value">The result string</param>
        /// <returns></returns>
        private bool GetElementValue(ref XmlTextReader dvblinkXmlReader, out string value)
        {
            // Starting on an element's start tag, reads forward to the first end tag, keeping the
            // last text node seen; an empty element such as <number/> yields "" without moving the
            // reader.
            value = "";
            if (!dvblinkXmlReader.IsEmptyElement)
            {
                while (dvblinkXmlReader.Read())
                {
                    if (dvblinkXmlReader.NodeType == XmlNodeType.Text)
                        value = dvblinkXmlReader.Value;

                    // Stopping on the end tag leaves the reader there, so the caller's next Read
                    // moves past this element; a nested child element would end the scan at its
                    // own end tag.
                    if (dvblinkXmlReader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
            // Always returns true; callers ignore the result.
            return true;
        }

        /// <summary>
        /// Parses source description stored in XML
        /// </summary>
        /// <param name="dvblinkXmlReader">XML reader object</param>
        /// <returns></returns>
        private bool ParseSourceInfo(ref XmlTextReader dvblinkXmlReader)
        {
            DVBLinkDeviceInfo deviceInfo = new DVBLinkDeviceInfo();
            deviceInfo.channels = new List<DVBLinkChannelInfo>();

            // try to read source name and tune type
            deviceInfo.deviceName = dvblinkXmlReader.GetAttribute("Name");
            // Missing attributes give null names, which GetTunerName and GetSatelliteName return
            // as they are.
            deviceInfo.satelliteName = dvblinkXmlReader.GetAttribute("SAT");

            // A self-closing source has no end tag to wait for, so it is stored now with an empty
            // channel list.
            if (dvblinkXmlReader.IsEmptyElement)
            {
                _dvblinkDevices.Add(deviceInfo);
                return true;
            }

            while (dvblinkXmlReader.Read())
            {
                // Each channel's own end tag is consumed by the inner loop, so the first end tag
                // seen here belongs to the source itself; the device is added only at that point.
                if (dvblinkXmlReader.NodeType == XmlNodeType.EndElement)
                {
                    _dvblinkDevices.Add(deviceInfo);
                    break;
                }
                else if (dvblinkXmlReader.NodeType == XmlNodeType.Element && dvblinkXmlReader.Name.ToLower().Equals("channel"))
                {
                    DVBLinkChannelInfo channelInfo = new DVBLinkChannelInfo();
                    string str = "";
                    bool end_reached = false;
                    // Reads the channel's children; each GetElementValue call consumes a child up
                    // to its end tag, so the next EndElement this switch sees is the channel's end
                    // tag.
                    while (!end_reached && dvblinkXmlReader.Read())
                    {
                        switch (dvblinkXmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // EPG_PROGRAM_NAME is "name", shared with the EPG tag set; names
                                // are lowercased before comparing, so <Name> and <NAME> both
                                // match.
                                if (dvblinkXmlReader.Name.ToLower().Equals(EPG_PROGRAM_NAME))
                                    GetElementValue(ref dvblinkXmlReader, out channelInfo.channelName);
                                else if (dvblinkXmlReader.Name.ToLower().Equals("frequency"))
                                {
                                    GetElementValue(ref dvblinkXmlReader, out str);
                                    // Example: <frequency>11766</frequency> sets channelFreq to
                                    // 11766; empty or non-numeric text throws FormatException,
                                    // caught in ParseDeviceInfo.
                                    channelInfo.channelFreq = UInt32.Parse(str);
                                }
                                else if (dvblinkXmlReader.Name.ToLower().Equals("number"))
                                {
                                    GetElementValue(ref dvblinkXmlReader, out str);
                                    channelInfo.channelNum = Int32.Parse(str);
                                }
                                else if (dvblinkXmlReader.Name.ToLower().Equals("subnumber"))
                                {
                                    GetElementValue(ref dvblinkXmlReader, out str);
                                    channelInfo.channelSubNum = Int32.Parse(str);
                                }
                                else if (dvblinkXmlReader.Name.ToLower().Equals("epgchannelid"))
                                {
                                    GetElementValue(ref dvblinkXmlReader, out channelInfo.epgid);
                                }
                                else
                                    GetElementValue(ref dvblinkXmlReader, out str);
                                break;

                            case XmlNodeType.EndElement:
                                // The channel is stored even if some children were absent, leaving
                                // those fields at 0 or null.
                                deviceInfo.channels.Add(channelInfo);
                                end_reached = true;
                                break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses the device description stored in XML
        /// </summary>
        /// <param name="xmlDescription">XML description string</param>
        /// <returns></returns>
        private bool ParseDeviceInfo(string xmlDescription)
        {
            bool ret = true;
            // Clearing first makes each call replace the previous configuration; on a parse error,
            // devices read before the failure stay in the list.
            _dvblinkDevices.Clear();
            try
            {
                StringReader sr = new StringReader(xmlDescription);
                XmlTextReader dvblinkXmlReader = new XmlTextReader(sr);
                // A null resolver stops the reader from fetching external entities or DTDs the
                // text refers to.
                dvblinkXmlReader.XmlResolver = null;

                // Drops whitespace-only nodes between tags, so indentation in the XML never
                // reaches the loops below.
                dvblinkXmlReader.WhitespaceHandling = WhitespaceHandling.None;
                while (dvblinkXmlReader.Read())
                {
                    // Element names are matched case-insensitively; nodes before the sources
                    // element are skipped.
                    if (dvblinkXmlReader.NodeType == XmlNodeType.Element && dvblinkXmlReader.Name.ToLower() == "sources")
                    {
                        while (dvblinkXmlReader.Read())
                        {
                            // When every child is a source element, ParseSourceInfo has consumed
                            // their end tags, so the first end tag met here is the sources end
                            // tag; closing the reader then makes the outer Read return false, so
                            // trailing NUL characters from ReadConfigData's fixed-size buffer are
                            // never parsed.
                            if (dvblinkXmlReader.NodeType == XmlNodeType.EndElement)
                            {
                                dvblinkXmlReader.Close();
                                break;
                            }

                            if (dvblinkXmlReader.NodeType == XmlNodeType.Element && dvblinkXmlReader.Name.ToLower().Equals("source"))
                            {
                                ParseSourceInfo(ref dvblinkXmlReader);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a numeric Parse failure inside a channel, lands here
                // and becomes a localized invalid-response message.
                _errorMsg = Localization.GetString(Localization.IDS_DVBLINK_INVALID_RESPONSE_MSG);
                ret = false;
            }
            return ret;
        }

		/// <summary>
		/// Turns one channel's EPG XML into ProgramInfo objects; it never returns null, and any
		/// exception ends parsing quietly with the programs collected so far.
		/// </summary>
		private List<ProgramInfo> ParseEPGInfo(string xmlDescription)
		{
			List<ProgramInfo> programs = new List<ProgramInfo>();

			try
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(xmlDescription);
				// Selects the root element named dvblink_epg; if the root has another name the
				// result is null, the next line throws into the empty catch, and an empty list is
				// returned.
				XmlNode epgRootNode = doc.SelectSingleNode(EPG_DVBLINK);

				if (epgRootNode.HasChildNodes)
				{
					// Each direct child of the root is treated as one programme, whatever its
					// element name.
					foreach (XmlNode programNode in epgRootNode.ChildNodes)
					{
						var programInfo = new ProgramInfo();

						// Programmes without a name attribute are skipped entirely rather than
						// added with an empty name.
						XmlNode name = programNode.Attributes.GetNamedItem(EPG_PROGRAM_NAME);
						if (name != null)
						{
							programInfo.Name = name.InnerText;

							if (programNode.HasChildNodes)
							{
								foreach (XmlNode val in programNode.ChildNodes)
								{
									// Tags are compared ignoring case; an unknown tag is ignored,
									// and if a tag repeats, the later one wins.
									if (string.Compare(val.Name, EPG_PROGRAM_SHORT_DESC, true) == 0)
									{
										programInfo.ShortDesc = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_START_TIME, true) == 0)
									{
										long startTime = 0;
										// TryParse leaves 0 on failure, so bad text gives
										// StartTime 0 instead of aborting; the other numeric
										// fields below behave the same way.
										long.TryParse(val.InnerText, out startTime);
										programInfo.StartTime = startTime;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_DURATION, true) == 0)
									{
										int duration = 0;
										int.TryParse(val.InnerText, out duration);
										programInfo.Duration = duration;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_SUBNAME, true) == 0)
									{
										programInfo.Subname = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_LANGUAGE, true) == 0)
									{
										programInfo.Language = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_ACTORS, true) == 0)
									{
										programInfo.Actors = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_DIRECTORS, true) == 0)
									{
										programInfo.Directors = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_WRITERS, true) == 0)
									{
										programInfo.Writers = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_PRODUCERS, true) == 0)
									{
										programInfo.Producers = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_GUESTS, true) == 0)
									{
										programInfo.Guests = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CATEGORIES, true) == 0)
									{
										// The categories text is stored as Keywords.
										programInfo.Keywords = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_IMAGE, true) == 0)
									{
										programInfo.Image = val.InnerText;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_YEAR, true) == 0)
									{
										int year = 0;
										int.TryParse(val.InnerText, out year);
										programInfo.Year = year;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_EPISODE_NUM, true) == 0)
									{
										int episodeNum = 0;
										int.TryParse(val.InnerText, out episodeNum);
										programInfo.EpisodeNum = episodeNum;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_SEASON_NUM, true) == 0)
									{
										int seasonNum = 0;
										int.TryParse(val.InnerText, out seasonNum);
										programInfo.SeasonNum = seasonNum;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_STARS_NUM, true) == 0)
									{
										int starsNum = 0;
										int.TryParse(val.InnerText, out starsNum);
										programInfo.StarsNum = starsNum;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_STARSMAX_NUM, true) == 0)
									{
										int starsMaxNum = 0;
										int.TryParse(val.InnerText, out starsMaxNum);
										programInfo.StarsMaxNum = starsMaxNum;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_HDTV, true) == 0)
									{
										// Flag tags count by presence alone: <hdtv/> and
										// <hdtv>0</hdtv> both set IsHdtv, and a missing tag leaves
										// the flag untouched.
										programInfo.IsHdtv = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_PREMIERE, true) == 0)
									{
										programInfo.IsPremiere = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_REPEAT, true) == 0)
									{
										programInfo.IsRepeat = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_ACTION, true) == 0)
									{
										programInfo.IsAction = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_COMEDY, true) == 0)
									{
										programInfo.IsComedy = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_DOCUMENTARY, true) == 0)
									{
										programInfo.IsDocumentary = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_DRAMA, true) == 0)
									{
										programInfo.IsDrama = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_EDUCATIONAL, true) == 0)
									{
										programInfo.IsEducational = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_HORROR, true) == 0)
									{
										programInfo.IsHorror = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_KIDS, true) == 0)
									{
										programInfo.IsKids = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_MOVIE, true) == 0)
									{
										programInfo.IsMovie = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_MUSIC, true) == 0)
									{
										programInfo.IsMusic = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_NEWS, true) == 0)
									{
										programInfo.IsNews = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_REALITY, true) == 0)
									{
										programInfo.IsReality = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_ROMANCE, true) == 0)
									{
										programInfo.IsRomance = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_SCIFI, true) == 0)
									{
										programInfo.IsScifi = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_SERIAL, true) == 0)
									{
										programInfo.IsSerial = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_SOAP, true) == 0)
									{
										programInfo.IsSoap = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_SPECIAL, true) == 0)
									{
										programInfo.IsSpecial = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_SPORTS, true) == 0)
									{
										programInfo.IsSports = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_THRILLER, true) == 0)
									{
										programInfo.IsThriller = true;
									}
									else if (string.Compare(val.Name, EPG_PROGRAM_CAT_ADULT, true) == 0)
									{
										programInfo.IsAdult = true;
									}
								}
							}
							// Added only after all its children are read, so the list keeps
							// document order.
							programs.Add(programInfo);
						}
					}
				}
			}
			catch {}
			return programs;
		}

		#region EPG XML tags
		/// <summary>
		/// Tag and attribute names for the EPG XML, matched case-insensitively in ParseEPGInfo;
		/// EPG_PROGRAM_NAME is the programme attribute there and also the channel name element in
		/// ParseSourceInfo.
		/// </summary>
		private const string EPG_DVBLINK = "dvblink_epg";
		private const string EPG_PROGRAM = "program";
		private const string EPG_PROGRAM_NAME = "name";
		private const string EPG_PROGRAM_SHORT_DESC = "short_desc";
		private const string EPG_PROGRAM_START_TIME = "start_time";
		private const string EPG_PROGRAM_DURATION = "duration";
		private const string EPG_PROGRAM_SUBNAME = "subname";
		private const string EPG_PROGRAM_LANGUAGE = "language";
		private const string EPG_PROGRAM_ACTORS = "actors";
		private const string EPG_PROGRAM_DIRECTORS = "directors";
		private const string EPG_PROGRAM_WRITERS = "writers";
		private const string EPG_PROGRAM_PRODUCERS = "producers";
		private const string EPG_PROGRAM_GUESTS = "guests";
		private const string EPG_PROGRAM_CATEGORIES = "categories";
		private const string EPG_PROGRAM_IMAGE = "image";
		private const string EPG_PROGRAM_YEAR = "year";
		private const string EPG_PROGRAM_EPISODE_NUM = "episode_num";
		private const string EPG_PROGRAM_SEASON_NUM = "season_num";
		private const string EPG_PROGRAM_STARS_NUM = "stars_num";
		private const string EPG_PROGRAM_STARSMAX_NUM = "starsmax_num";
		private const string EPG_PROGRAM_HDTV = "hdtv";
		private const string EPG_PROGRAM_PREMIERE = "premiere";
		private const string EPG_PROGRAM_REPEAT = "repeat";
		private const string EPG_PROGRAM_CAT_ACTION = "cat_action";
		private const string EPG_PROGRAM_CAT_COMEDY = "cat_comedy";
		private const string EPG_PROGRAM_CAT_DOCUMENTARY = "cat_documentary";
		private const string EPG_PROGRAM_CAT_DRAMA = "cat_drama";
		private const string EPG_PROGRAM_CAT_EDUCATIONAL = "cat_educational";
		private const string EPG_PROGRAM_CAT_HORROR = "cat_horror";
		private const string EPG_PROGRAM_CAT_KIDS = "cat_kids";
		private const string EPG_PROGRAM_CAT_MOVIE = "cat_movie";
		private const string EPG_PROGRAM_CAT_MUSIC = "cat_music";
		private const string EPG_PROGRAM_CAT_NEWS = "cat_news";
		private const string EPG_PROGRAM_CAT_REALITY = "cat_reality";
		private const string EPG_PROGRAM_CAT_ROMANCE = "cat_romance";
		private const string EPG_PROGRAM_CAT_SCIFI = "cat_scifi";
		private const string EPG_PROGRAM_CAT_SERIAL = "cat_serial";
		private const string EPG_PROGRAM_CAT_SOAP = "cat_soap";
		private const string EPG_PROGRAM_CAT_SPECIAL = "cat_special";
		private const string EPG_PROGRAM_CAT_SPORTS = "cat_sports";
		private const string EPG_PROGRAM_CAT_THRILLER = "cat_thriller";
		private const string EPG_PROGRAM_CAT_ADULT = "cat_adult";
		#endregion
		#endregion XML parsing

        #endregion Private methods

        #region Public Methods

		/// <summary>
		/// Constructor
		/// </summary>
		public ChannelInfoProvider()
		{
			// The list must exist before ReadConfigData, which clears and fills it; accessors
			// called before then find it empty and return their defaults.
			_dvblinkDevices = new List<DVBLinkDeviceInfo>();
			_hLib = IntPtr.Zero;
		}

		/// <summary>
		/// Loads the channel provider library
		/// </summary>
		/// <returns>True, if inited successfully</returns>
		public bool Init()
		{
			bool ret = false;
			try
			{
				// Registry.GetValue returns null when the key is missing, and here also when the
				// value is, while the cast throws if the value isn't a string, which the catch
				// reports with the exception text.
				string path = (string)Microsoft.Win32.Registry.GetValue(GetDVBLinkRegistryPath(), RKEY_DVB_LINK_VALUE_INSTALL_PATH, null);
				if ((path == null) || (path.Length == 0))
				{
					_errorMsg = Localization.GetString(Localization.IDS_DVBLINK_KEY_NOT_FOUND_MSG);
					ret = false;
					return ret;
				}

				// Example: an install path C:\Apps becomes C:\Apps\MCConfigProvider.dll; a path
				// already ending in a backslash isn't given a second one.
				if (path.EndsWith("\\") == false)
				{
					path += "\\";
				}
				path += MC_CONFIG_PROVIDER_DLL_NAME;

				// Checking first separates a missing file from a load failure, each with its own
				// message.
				if (File.Exists(path) == false)
				{
					_errorMsg = string.Format(Localization.GetString(Localization.IDS_DVBLINK_LIB_NOT_FOUND_MSG), path);
					ret = false;
					return ret;
				}
				// Loading by full path makes this module the one the DllImport declarations bind
				// to later.
				_hLib = LoadLibrary(path);
				if (_hLib != IntPtr.Zero)
				{
					ret = true;
				}
				else
				{
					_errorMsg = string.Format(Localization.GetString(Localization.IDS_DVBLINK_LIB_LOAD_FAILED_MSG), path);
					ret = false;
				}
			}
			catch (Exception ex)
			{
				// Frees the handle if the failure came after LoadLibrary succeeded.
				if (_hLib != IntPtr.Zero)
					FreeLibrary(_hLib);
				_errorMsg = ex.ToString();
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Unloads the channel provider library
		/// </summary>
		public void Term()
		{
			// Frees the handle from a successful Init; does nothing when Init never loaded the
			// library.
			if (_hLib != IntPtr.Zero)
				FreeLibrary(_hLib);
		}

        /// <summary>
        /// Reads the existing channel configuration
        /// </summary>
        /// <returns></returns>
        public bool ReadConfigData()
        {
            bool ret = false;
			try
			{
				// Starts with a 10240-byte buffer; a negative result is treated as too small, and
				// the second call uses the size written back into buf_size. Example: if 15000
				// comes back, a 15000-byte buffer is allocated and the call repeated once.
				int buf_size = 10 * 1024;
				var buf = new byte[buf_size];
				int code = GetChannelConfiguration(buf, ref buf_size);
				if (code < 0)
				{
					buf = new byte[buf_size];
					code = GetChannelConfiguration(buf, ref buf_size);
				}

				// Only a positive code counts as success; zero, or a negative code after the
				// retry, is reported as the sources not running.
				if (code > 0)
				{
					// The whole buffer is decoded, so unused tail bytes become NUL characters
					// after the XML; ParseDeviceInfo stops at the sources end tag before reaching
					// them.
					var chan_config = Encoding.UTF8.GetString(buf);
					ret = ParseDeviceInfo(chan_config);
				}
				else
				{
					_errorMsg = Localization.GetString(Localization.IDS_DVBLINK_SOURCES_NOT_RUNING_MSG);
					ret = false;
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.ToString();
				ret = false;
			}
			return ret;
		}

        /// <summary>
        /// Gets the satellite name
        /// </summary>
        /// <param name="sat_name">The satellite name</param>
        /// <returns></returns>
        public Int32 GetSatelliteName(Int32 nTuner, out string sat_name)
        {
            sat_name = null;
            try
            {
                // The index is the position of the source in the configuration XML; an
                // out-of-range index is caught, leaving sat_name null, yet the method still
                // returns 1, so callers must test the out value.
                sat_name = _dvblinkDevices[nTuner].satelliteName;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return 1;
        }

        /// <summary>
        /// Gets the channel count in the specified tuner
        /// </summary>
        /// <param name="nSatOrder"></param>
        /// <returns></returns>
        public Int32 GetChannelCount(Int32 nSatOrder)
        {
            Int32 ret = 0;
            try
            {
                // Returns 0 for an unknown tuner index, the same as for a tuner with no channels.
                ret = _dvblinkDevices[nSatOrder].channels.Count;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Gets the specified channel name
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <param name="channel_name">The channel name</param>
        /// <returns></returns>
        public Int32 GetChannelName(Int32 nSatOrder, Int32 intChOrder, out string channel_name)
        {
            channel_name = null;
            try
            {
                // As with the other name getters, a bad index leaves null and the return value is
                // still 1.
                channel_name = _dvblinkDevices[nSatOrder].channels[intChOrder].channelName;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return 1;
        }

        /// <summary>
        /// Gets the specified channel frequency
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <returns></returns>
        public Int32 GetChannelFreq(Int32 nSatOrder, Int32 intChOrder)
        {
            Int32 ret = 0;

            try
            {
                // The unsigned frequency is cast to Int32; in the default unchecked context a
                // value above Int32.MaxValue wraps negative, e.g. 3000000000 becomes -1294967296.
                ret = (Int32)_dvblinkDevices[nSatOrder].channels[intChOrder].channelFreq;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Gets the channel type
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <returns></returns>
        public Int32 GetChannelType(Int32 nSatOrder, Int32 intChOrder)
        {
            // Ignores its arguments and always reports type 0.
            return 0;
        }
        /// <summary>
        /// Gets the specified channel number
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <returns></returns>
        public Int32 GetChannelNumber(Int32 nSatOrder, Int32 intChOrder)
        {
            // Starts at -1 so a bad index can be told apart from a real channel number 0.
            Int32 ret = -1;
            try
            {
                ret = _dvblinkDevices[nSatOrder].channels[intChOrder].channelNum;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return ret;
        }
        /// <summary>
        /// Gets the specified channel EPG id
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <returns></returns>
        public void GetChannelEPGId(Int32 nSatOrder, Int32 intChOrder, out String epgid)
        {
            // "" marks a bad index, while a channel parsed without an epgchannelid element yields
            // null.
            epgid = "";
            try
            {
                epgid = _dvblinkDevices[nSatOrder].channels[intChOrder].epgid;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
        }

        /// <summary>
        /// Gets the specified channel subnumber
        /// </summary>
        /// <param name="nSatOrder">The tuner order</param>
        /// <param name="intChOrder">The channel order</param>
        /// <returns></returns>
        public Int32 GetChannelSubnumber(Int32 nSatOrder, Int32 intChOrder)
        {
            // A bad index gives 0, which can't be told apart from a real subnumber 0 except
            // through ErrorMessage.
            Int32 ret = 0;

            try
            {
                ret = _dvblinkDevices[nSatOrder].channels[intChOrder].channelSubNum;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Gets the tuner count
        /// </summary>
        /// <returns></returns>
        public Int32 GetTunerCount()
        {
            Int32 ret = 0;

            try
            {
                // Number of parsed source elements; valid indexes for the other accessors run from
                // 0 to this count minus one.
                ret = _dvblinkDevices.Count;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Gets the specified tuner name
        /// </summary>
        /// <param name="nTuner">The tuner order</param>
        /// <param name="tuner_name">The tuner name</param>
        /// <returns></returns>
        public Int32 GetTunerName(Int32 nTuner, out string tuner_name)
        {
            tuner_name = null;
            try
            {
                // A bad index leaves tuner_name null while the method still returns 1.
                tuner_name = _dvblinkDevices[nTuner].deviceName;
            }
            catch (Exception err)
            {
                _errorMsg = err.ToString();
            }
            return 1;
        }

		/// <summary>
		/// Gets the EPG information for the specified channel
		/// </summary>
		/// <param name="channelId">The DvbLink internal channel identifier</param>
		/// <param name="epgId">The EPG identifier</param>
		/// <param name="programs ">The programs</param>
		/// <returns>True, if get successfully</returns>
		public bool GetChannelEPGInformation(long channelId, out string epgId, out List<ProgramInfo> programs)
		{
			bool ret = false;
			epgId = string.Empty;
			programs = null;
			try
			{
				// The first call passes null buffers with zero lengths; a negative code is taken
				// to mean the needed sizes were written back through the two ref lengths.
				int epgIdBufLen = 0;
				int epgInfoBufLen = 0;
				// The five-argument call binds to the native import, not to this three-argument
				// method; the cast keeps only the low 32 bits of channelId.
				int code = GetChannelEPGInformation((int)channelId, null, ref epgIdBufLen, null, ref epgInfoBufLen);
				// If the first call returns zero or a positive code, no EPG is read and the method
				// returns false with programs null.
				if (code < 0)
				{
					var epgIdBuf = new byte[epgIdBufLen];
					var epgInfoBuf = new byte[epgInfoBufLen];
					code = GetChannelEPGInformation((int)channelId, epgIdBuf, ref epgIdBufLen, epgInfoBuf, ref epgInfoBufLen);
					if (code > 0)
					{
						epgId = AddinDataMaker.UTF8ByteArrayToString(epgIdBuf);
						var epgInfo = AddinDataMaker.UTF8ByteArrayToString(epgInfoBuf);

						// Trimming removes any NUL characters left at the end of the buffers after
						// decoding.
						epgId = epgId.TrimEnd('\0');
						epgInfo = epgInfo.TrimEnd('\0');

						// programs stays null unless this line runs; ParseEPGInfo itself returns
						// an empty list rather than null on bad XML.
						programs = ParseEPGInfo(epgInfo);
						ret = true;
					}
				}
			}
			catch (Exception)
			{
				// Unlike ReadConfigData, failures here leave ErrorMessage unchanged.
				ret = false;
			}
			return ret;
		}

        /// <summary>
        /// Gets DVBLink parameters for the specified channel frequency
        /// </summary>
        /// <param name="frequency">Channel frequency in Hz</param>
        /// <param name="channelName">Readed channel name</param>
        /// <param name="channelNumber">Readed channel number</param>
        /// <param name="channelSubnumber">Readed channel subnumber</param>
        /// <param name="epgId">Readed channel EPG id</param>
        /// <returns>True, if operation successfully end</returns>
        public bool GetChannelParam(long frequency, out string channelName, out Int32 channelNumber, out Int32 channelSubnumber, out String epgId)
        {
            bool ret = false;
            // Defaults returned when nothing matches: empty name, number -1, subnumber 0, empty
            // EPG id.
            channelName = String.Empty;
            channelNumber = -1;
            channelSubnumber = 0;
            epgId = String.Empty;

            try
            {
                // Searches every channel of every device in list order and stops at the first
                // frequency match, so a frequency present on two tuners resolves to the earlier
                // one.
                foreach (var ch in _dvblinkDevices.SelectMany(dev => dev.channels))
                {
                    // channelFreq widens to long for the comparison, so no value is truncated; a
                    // negative frequency never matches.
                    if (ch.channelFreq == frequency)
                    {
                        channelName = ch.channelName;
                        channelNumber = ch.channelNum;
                        channelSubnumber = ch.channelSubNum;
                        // May be null if the matched channel had no epgchannelid element.
                        epgId = ch.epgid;
                        ret = true;
                        break;
                    }
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

		/// <summary>
		/// Checks whether DVBLink need to get EPG channels information
		/// </summary>
		/// <returns>True, if yes</returns>
		public bool EPGChannelInfoRequired()
		{
			// This and SendEPGChannelInfo have no try/catch, so a missing native library or export
			// reaches the caller as an exception, unlike the wrappers below.
			int ret = IsEPGChannelDataNeeded();
			return (ret > 0);
		}

		/// <summary>
		/// Sends EPG channels information to DVBLink
		/// </summary>
		/// <param name="services">EPG channel information structure</param>
		/// <returns>True, if sent successfully</returns>
		public bool SendEPGChannelInfo(byte[] services)
		{
			int ret = SendEPGChannelData(services);
			return (ret > 0);
		}

		/// <summary>
		/// Tries set the default recorder
		/// </summary>
		/// <param name="reset">True, if we need remove default recorder</param>
		/// <returns>False, if an error occurred</returns>
		public bool SetDefaultRecorder(bool reset)
		{
			bool ret = false;
			try
			{
				// The int argument makes this call bind to the native SetDefaultRecorder(int)
				// rather than to this bool overload; true becomes 1, false 0.
				ret = SetDefaultRecorder(reset ? 1 : 0) > 0;
			}
			catch
			{
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Checks whether the current provider was set to be DVBLink
		/// </summary>
		/// <returns>False, if an error occurred</returns>
		public bool CheckIsDefaultRecorder()
		{
			bool ret = false;
			try
			{
				// Any exception, such as a missing export, reads as not being the default.
				ret = IsDefaultRecorder() > 0;
			}
			catch
			{
				ret = false;
			}
			return ret;
		}
		
		/// <summary>
		/// Checks whether parental lock is enabled in DVBLink
		/// </summary>
		/// <returns>True, if enabled</returns>
		public bool IsParentalLockEnabled()
		{
			bool ret = false;
			try
			{
				// An exception also reads as disabled, so false doesn't by itself prove protection
				// is off.
				ret = IsChildProtectionEnabled() > 0;
			}
			catch
			{
				ret = false;
			}
			return ret;
		}
	/// <summary>
		/// Enables parental lock in DVBLink
		/// </summary>
		/// <returns>True, if enabled successfully</returns>
		public bool EnableParentalLock()
		{
			bool ret = false;
			try
			{
				// Only a positive native result counts as enabled; exceptions become false.
				ret = EnableChildProtection() > 0;
			}
			catch
			{
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Disables parental lock in DVBLink
		/// </summary>
		/// <param name="lockCode">The parental lock code</param>
		/// <returns>True, if disabled successfully</returns>
		public bool DisableParentalLock(string lockCode)
		{
			// The initial true is always overwritten, either by the native result or by the catch.
			bool ret = true;
			try
			{
				// Appending one NUL char and encoding as UTF-16 gives a buffer ending in two zero
				// bytes; for example "1234" becomes 10 bytes, and a null code becomes just the
				// terminator.
				lockCode += '\0'; // must be zero-terminated
				byte[] bytedata = Encoding.Unicode.GetBytes(lockCode);
				ret = DisableChildProtection(bytedata) > 0;
			}
			catch
			{
				ret = false;
			}
			return ret;
		}

        #endregion Public methods
	}
}
