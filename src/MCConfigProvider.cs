/*
 * Links the tuner server's channel list to the media centre's devices and guide. Initialize starts
 * the ChannelInfoProvider, CleanupSystem ends it, and most public methods call ReadConfigData
 * first so they work on the server's current tuners and channels. SynchronizeChannels relies on
 * SortChannels to split each tuner's server channels into new, changed, unchanged and deleted
 * against its device. It then writes the device channels and groups them into guide channels keyed
 * by frequency. The guide methods work per frequency on the same channels, and the reply helpers
 * at the end build the XML the server queries return. Every failure path stores its message in
 * _lastError for LastErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// Joins the tuner server's channels and guide (ChannelInfoProvider) to the media centre's
    /// devices, guide channels and recordings (MCSetupProvider, MCGuideProvider, MCDatabase).
    /// </summary>
    internal class MCConfigProvider
    {
        /// <summary>
        /// Holds the server side; after ReadConfigData its tuners and channels are read by position
        /// (tuner index, channel index) or by frequency.
        /// </summary>
        private ChannelInfoProvider _channelInfo;
        private MCSetupProvider _setupProvider;
        private MCGuideProvider _guideProvider;
        private MCDatabase _database;
        /// <summary>
        /// Set only on failure paths and never cleared after a success, so LastErrorMessage can
        /// still show a message from an earlier failed call.
        /// </summary>
        private string _lastError;

        public MCConfigProvider()
        {
            _channelInfo = new ChannelInfoProvider();
            _setupProvider = new MCSetupProvider();
            _guideProvider = new MCGuideProvider();
            _database = MCDatabase.Instance;
            _lastError = string.Empty;
        }

        public string LastErrorMessage
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Returns the provider's Init result; on false it copies the provider's ErrorMessage so
        /// LastErrorMessage explains the failure.
        /// </summary>
        public bool Initialize()
        {
            bool result = _channelInfo.Init();
            if (false == result)
            {
                _lastError = _channelInfo.ErrorMessage;
            }
            return result;
        }

        /// <summary>
        /// Pairs with Initialize: ends the provider with Term.
        /// </summary>
        public void CleanupSystem()
        {
            _channelInfo.Term();
        }

        #region Background scan

        /// <summary>
        /// True when any media-centre device of the server's tuners still scans in the background.
        /// </summary>
        public bool IsEPGBackgroundScanEnabled()
        {
            foreach (long deviceId in GetTunerDevices())
            {
                // A device counts as scanning when its period differs from
                // EPG_DISABLE_BACKGROUND_SCAN; with no matching devices the loop never runs and
                // the result is false.
                if (Constants.EPG_DISABLE_BACKGROUND_SCAN != _setupProvider.GetBackgroundScanPeriod(deviceId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the same period to each device found by GetTunerDevices; tuners with no
        /// media-centre device of their name are skipped.
        /// </summary>
        public void SetEPGScanProperties(int period)
        {
            foreach (long deviceId in GetTunerDevices())
            {
                _setupProvider.UpdateDeviceScanProperties(deviceId, period);
            }
        }

        #endregion

        #region Listings channels

        /// <summary>
        /// Sends the listings channels only when the server asks for them; true when sent.
        /// </summary>
        public bool SendEPGChannelDataToServer()
        {
            bool result = false;

            // Nothing is built or sent unless the server reports it needs the listings channels;
            // then the result is false.
            if (true == _channelInfo.EPGChannelInfoRequired())
            {
                string xmlChannels;
                GetWMISChannelsAsXML(out xmlChannels);
                // The native side takes a zero-terminated string.
                result = _channelInfo.SendEPGChannelInfo(Encoding.UTF8.GetBytes(xmlChannels + '\0'));
            }

            return result;
        }

        /// <summary>
        /// Builds one channel element per listings channel, its id formatted from
        /// MCE_EPG_CHANNEL_ID with the lineup name, channel name and MCE_EPG_SOURCE_NAME; with no
        /// lineups the reply holds only the root element.
        /// </summary>
        public void GetWMISChannelsAsXML(out string xmlChannels)
        {
            XmlDocument doc = CreateReply();
            List<long> lineupIds;

            _database.GetWmisLineups(out lineupIds);
            foreach (long lineupId in lineupIds)
            {
                MCDatabase.LineupDescription lineup;
                List<long> channelIds;

                // A lineup whose parameters or channel list cannot be read is skipped as a whole;
                // a channel whose parameters cannot be read is skipped alone.
                if (_database.GetLineupParams(lineupId, out lineup) && _database.GetLineupChannels(lineupId, out channelIds))
                {
                    foreach (long channelId in channelIds)
                    {
                        MCSetupProvider.GenericChannelDesc channel;
                        if (_setupProvider.GetChannelParams(channelId, out channel))
                        {
                            AddChannel(doc, channel.name, String.Format(Constants.MCE_EPG_CHANNEL_ID,
                                lineup.Name, channel.name, Constants.MCE_EPG_SOURCE_NAME));
                        }
                    }
                }
            }

            xmlChannels = doc.OuterXml;
        }

        #endregion

        #region Guide update

        /// <summary>
        /// The server's channel keys (frequencies) that have a guide channel. The list is always
        /// assigned, empty when the configuration cannot be read.
        /// </summary>
        public bool GetDVBLinkMergedChannels(out List<long> channels)
        {
            // Assigned before any return, so callers such as GetChannelsByProgramKey can use the
            // list even when this returns false.
            channels = new List<long>();

            if (false == _channelInfo.ReadConfigData())
            {
                _lastError = _channelInfo.ErrorMessage;
                return false;
            }

            for (int tuner = 0; tuner < _channelInfo.GetTunerCount(); tuner++)
            {
                for (int channel = 0; channel < _channelInfo.GetChannelCount(tuner); channel++)
                {
                    // The value is reduced to a uint, so it is never negative, the same conversion
                    // SortChannels uses for the frequencies it stores.
                    long frequency = (uint)_channelInfo.GetChannelFreq(tuner, channel);
                    // Contains keeps a frequency carried by several tuners in the list only once;
                    // -1 from the database means no guide channel exists for that frequency, so it
                    // is left out.
                    if (!channels.Contains(frequency) && -1 != _database.GetDVBLinkMergedChannel((ulong)frequency))
                    {
                        channels.Add(frequency);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A changed epg id first undoes what the old one did (listings link or guide data); an
        /// mcepg id then links the guide channel to that listings channel, any other id with
        /// programmes writes them.
        /// </summary>
        public void UpdateEPGData(long frequency)
        {
            string epgId;
            List<ProgramInfo> programs;

            // When the server has no guide information for the frequency, nothing stored is
            // touched.
            if (false == _channelInfo.GetChannelEPGInformation(frequency, out epgId, out programs))
            {
                return;
            }

            // An empty id is replaced by EPG_SOURCE_IS_EMPTY, so "no source" is stored and
            // compared like any other id.
            if (epgId == string.Empty)
            {
                epgId = Constants.EPG_SOURCE_IS_EMPTY;
            }

            string providerName, channelName;
            string storedId = _guideProvider.GetEpgChannelId(frequency);
            // Example: stored "X" and server "X" leaves changed false, so an mcepg id does nothing
            // (the link already exists) while any other id still rewrites the programmes when the
            // server sent some.
            bool changed = (storedId != epgId);

            if (changed)
            {
                // The old id decides what to undo: a listings link is removed for an mcepg id,
                // guide data for any other id.
                if (_guideProvider.IsMCEPGChannelId(storedId, out providerName, out channelName))
                {
                    _guideProvider.CleanupDVBLinkChannelWMIS(frequency);
                }
                else
                {
                    _guideProvider.CleanupDVBLinkServiceEPGData(frequency);
                }
                // Stored only after the old id's cleanup, so the next call compares against the
                // new id.
                _guideProvider.SetEpgChannelId(frequency, epgId);
            }

            // The out values are set again here from the new id, replacing those the stored id
            // produced above.
            if (_guideProvider.IsMCEPGChannelId(epgId, out providerName, out channelName))
            {
                if (changed)
                {
                    _guideProvider.SetDVBLinkChannelWMIS(frequency, providerName, channelName);
                }
            }
            else if (programs.Count > 0)
            {
                _guideProvider.SetDVBLinkServiceEPGData(frequency, epgId, programs);
            }
        }

        /// <summary>
        /// Name and number from the server; with no number there and an mcepg id, the listings
        /// channel's number.
        /// </summary>
        public void UpdateMergedChannelParam(long frequency)
        {
            string name, epgId;
            int number, subNumber;

            // When the server has no parameters for the frequency, the guide channel is left
            // unchanged.
            if (_channelInfo.GetChannelParam(frequency, out name, out number, out subNumber, out epgId))
            {
                string providerName, channelName;
                // Only a number equal to DVBLINK_DEFAULT_CHANNEL_NUMBER, meaning the server set
                // none, is replaced from the listings channel, and only for an mcepg id.
                if (Constants.DVBLINK_DEFAULT_CHANNEL_NUMBER == number &&
                    _guideProvider.IsMCEPGChannelId(epgId, out providerName, out channelName))
                {
                    // Overwrites number with the listings channel's number; the call's result is
                    // not checked.
                    _guideProvider.GetWMISChannelParam(providerName, channelName, out number);
                }
                _setupProvider.SetMergedChannelParams(frequency, name, number, subNumber);
            }
        }

        #endregion

        #region Channel synchronization

        /// <summary>
        /// The number of channels that differ between the server's tuners and their devices; 0
        /// when they agree, negative when the configuration cannot be read.
        /// </summary>
        public int IsDVBLinkConfigurationChanged()
        {
            // Returns -1 here, which callers can tell apart from 0 (no changes).
            if (false == _channelInfo.ReadConfigData())
            {
                _lastError = _channelInfo.ErrorMessage;
                return -1;
            }

            int changes = 0;
            List<long> deviceIds;
            // A tuner with no matching device has no device channels, so all its server channels
            // count as new; a tuner with three channels and no device adds 3.
            foreach (DeviceInfo device in SortChannels(out deviceIds))
            {
                // Unchanged channels (oldChannels) are not counted.
                changes += device.newChannels.Count + device.changeChannels.Count + device.delChannels.Count;
            }
            return changes;
        }

        public bool SynchronizeChannels(out Dictionary<string, int> addedChannels, out Dictionary<string, int> deletedChannels)
        {
            // Both dictionaries are assigned first, so they are empty rather than unset on every
            // false return.
            addedChannels = new Dictionary<string, int>();
            deletedChannels = new Dictionary<string, int>();

            if (false == _channelInfo.ReadConfigData())
            {
                _lastError = _channelInfo.ErrorMessage;
                return false;
            }

            List<long> deviceIds;
            List<DeviceInfo> devices = SortChannels(out deviceIds);

            int channelCount = 0;
            foreach (DeviceInfo device in devices)
            {
                channelCount += device.allChannels.Count;
            }
            // A server with no channels on any tuner stops here, before any device is touched.
            if (0 == channelCount)
            {
                _lastError = Localization.GetString(Localization.IDS_DVBLINK_CHANNELS_NOT_AVAILABLE_MSG);
                return false;
            }
            // SortChannels gives 0 for a tuner with no device; when no tuner has one there is
            // nothing to write to.
            if (!deviceIds.Exists(id => id != 0))
            {
                _lastError = Localization.GetString(Localization.IDS_MCE_DEVICES_NOT_FOUND);
                return false;
            }

            // Guide channels by frequency, each over the device channels of every tuner.
            SortedDictionary<uint, LogicalChannelInfo> guideChannels = new SortedDictionary<uint, LogicalChannelInfo>();

            // devices and deviceIds are filled together in SortChannels, so index i refers to the
            // same tuner in both.
            for (int i = 0; i < devices.Count; i++)
            {
                DeviceInfo device = devices[i];
                long deviceId = deviceIds[i];
                // A tuner without a device is skipped entirely: its channels neither go to a
                // device nor join a guide channel.
                if (0 == deviceId)
                {
                    continue;
                }

                string satelliteName;
                long satelliteId;
                _channelInfo.GetSatelliteName(device.Number, out satelliteName);
                // A failure returns at once; channels already written for earlier tuners in this
                // loop stay written.
                if (!_setupProvider.CreateSatellite(satelliteName, out satelliteId) || !_setupProvider.ActivateSatellite(satelliteId))
                {
                    _lastError = Localization.GetString(Localization.IDS_DVBLINK_SATELLITE_CREATE_ERROR_MSG);
                    return false;
                }

                // Changed channels go through AddChannel like new ones. AddChannel writes
                // channelId into the object, and that object is also in allChannels, so the guide
                // step below sees the new id.
                List<PhysicalChannelInfo> toAdd = new List<PhysicalChannelInfo>(device.newChannels);
                toAdd.AddRange(device.changeChannels);
                foreach (PhysicalChannelInfo channel in toAdd)
                {
                    ushort onid, nid, tid, sid;
                    // The network, transport and service ids are derived from the frequency key
                    // rather than read from the server.
                    MCSetupProvider.GetChannelParamsFromFreq(channel.channelFreq, out onid, out nid, out tid, out sid);
                    _setupProvider.AddChannel(channel.channelName, deviceId, satelliteId, channel.channelFreq, channel.channelNum,
                        channel.channelSubNum, tid, nid, onid, sid, channel.channelType, out channel.channelId);
                }

                // These are the device's own channels that no server channel matched, so their ids
                // come from the device's list.
                foreach (PhysicalChannelInfo channel in device.delChannels)
                {
                    _setupProvider.DeleteChannel(deviceId, channel.channelId);
                }

                foreach (PhysicalChannelInfo channel in device.allChannels)
                {
                    LogicalChannelInfo guideChannel;
                    // Channels on several tuners with the same frequency share one guide channel;
                    // its name and numbers come from the first tuner in order. Example: tuners 0
                    // and 1 both carry 11778000, giving one guide channel with two physical
                    // channels.
                    if (!guideChannels.TryGetValue(channel.channelFreq, out guideChannel))
                    {
                        guideChannel = new LogicalChannelInfo(channel.channelName, Constants.NEW_DVBLINK_CHANNEL_ID,
                            channel.channelFreq, channel.channelNum, channel.channelSubNum);
                        guideChannels[channel.channelFreq] = guideChannel;
                    }
                    // A channel still at id 0 (AddChannel gave none) creates or joins the guide
                    // channel but is not linked to it.
                    if (0 != channel.channelId)
                    {
                        guideChannel.physChannels.Add(channel);
                    }
                }

                // Counts are reported per device name, and only when non-zero.
                if (device.newChannels.Count > 0)
                {
                    addedChannels[device.Name] = device.newChannels.Count;
                }
                if (device.delChannels.Count > 0)
                {
                    deletedChannels[device.Name] = device.delChannels.Count;
                }
            }

            // The sorted dictionary hands guide channels over in ascending frequency.
            foreach (LogicalChannelInfo guideChannel in guideChannels.Values)
            {
                List<long> channelIds = guideChannel.physChannels.ConvertAll(channel => channel.channelId);
                long mergedChannelId = _database.GetDVBLinkMergedChannel(guideChannel.Frequency);

                // -1 means the database has no guide channel for this frequency, so one is
                // created; otherwise the device channels are added to the existing one.
                if (-1 == mergedChannelId)
                {
                    _setupProvider.AddNewGuideChannel(guideChannel.Frequency, guideChannel.Number, guideChannel.SubNumber,
                        guideChannel.Name, channelIds);
                }
                else
                {
                    _setupProvider.AddChannelToGuide(mergedChannelId, channelIds);
                }
            }

            // Runs after the guide step, for every tuner that has a device.
            foreach (long deviceId in deviceIds)
            {
                if (0 != deviceId)
                {
                    _setupProvider.CleanupDeviceScanConfig(deviceId);
                    _setupProvider.SubscribeDeviceToWmisLineups(deviceId);
                }
            }

            return true;
        }

        /// <summary>
        /// Every channel of the server's tuners leaves its device.
        /// </summary>
        public bool DeleteChannels()
        {
            // Reads fresh so GetTunerDevices below works on the current tuners; it reads again
            // only when none are loaded.
            if (false == _channelInfo.ReadConfigData())
            {
                _lastError = _channelInfo.ErrorMessage;
                return false;
            }

            foreach (long deviceId in GetTunerDevices())
            {
                List<long> channelIds;
                _setupProvider.GetDeviceChannels(deviceId, out channelIds);
                foreach (long channelId in channelIds)
                {
                    _setupProvider.DeleteChannel(deviceId, channelId);
                }
                // Runs even when the device had no channels to delete.
                _setupProvider.CleanupDeviceScanConfig(deviceId);
            }

            return true;
        }

        /// <summary>
        /// One DeviceInfo per tuner, its server channels sorted against the channels of its
        /// device into old, changed, new and deleted; deviceIds holds each tuner's device, 0 for
        /// none. Frequencies compare as the media centre keeps them, rounded down to kHz.
        /// </summary>
        private List<DeviceInfo> SortChannels(out List<long> deviceIds)
        {
            // Rounding example: a server frequency of 11778500 becomes 11778000 and matches a
            // device channel stored at 11778000.
            List<DeviceInfo> devices = new List<DeviceInfo>();
            deviceIds = new List<long>();

            for (int tuner = 0; tuner < _channelInfo.GetTunerCount(); tuner++)
            {
                string tunerName;
                long deviceId;
                _channelInfo.GetTunerName(tuner, out tunerName);
                DeviceInfo device = new DeviceInfo(tunerName, tuner);

                List<PhysicalChannelInfo> deviceChannels = new List<PhysicalChannelInfo>();
                List<long> channelIds;
                // Both the device lookup by tuner name and its channel list must succeed;
                // otherwise deviceId is 0 and, with no device channels, every server channel
                // counts as new.
                if (_setupProvider.FindDevice(tunerName, out deviceId) && _setupProvider.GetDeviceChannels(deviceId, out channelIds))
                {
                    foreach (long channelId in channelIds)
                    {
                        MCSetupProvider.SatChannelDesc desc;
                        // A device channel whose satellite parameters cannot be read takes no
                        // part: it is neither matched nor deleted.
                        if (_setupProvider.GetSatChannelParams(channelId, out desc))
                        {
                            PhysicalChannelInfo channel = new PhysicalChannelInfo();
                            channel.deviceName = tunerName;
                            channel.deviceIndex = tuner;
                            channel.channelId = channelId;
                            channel.channelName = desc.name;
                            channel.channelNum = desc.number;
                            channel.channelSubNum = desc.subnumber;
                            channel.channelFreq = desc.frequency;
                            deviceChannels.Add(channel);
                        }
                    }
                }
                else
                {
                    deviceId = 0;
                }

                for (int index = 0; index < _channelInfo.GetChannelCount(tuner); index++)
                {
                    PhysicalChannelInfo channel = new PhysicalChannelInfo();
                    channel.deviceName = tunerName;
                    channel.deviceIndex = tuner;
                    _channelInfo.GetChannelName(tuner, index, out channel.channelName);
                    channel.channelNum = _channelInfo.GetChannelNumber(tuner, index);
                    channel.channelSubNum = _channelInfo.GetChannelSubnumber(tuner, index);
                    channel.channelFreq = (uint)_channelInfo.GetChannelFreq(tuner, index);
                    channel.channelType = (MCSetupProvider.ServiceType)_channelInfo.GetChannelType(tuner, index);
                    device.allChannels.Add(channel);

                    // Only the server side is rounded down to whole kHz by integer division; the
                    // device's frequency is compared exactly as stored.
                    PhysicalChannelInfo known = deviceChannels.Find(c => c.channelFreq == channel.channelFreq / 1000 * 1000);
                    if (null == known)
                    {
                        device.newChannels.Add(channel);
                        continue;
                    }

                    // Removing the match lets each device channel match at most one server
                    // channel; a second server channel that rounds to the same value becomes new.
                    deviceChannels.Remove(known);
                    // The device's id is carried over so that SynchronizeChannels can link the
                    // channel to its guide channel.
                    channel.channelId = known.channelId;
                    // Only name, number and sub-number decide "changed"; the channel type is not
                    // compared.
                    if (known.channelName == channel.channelName && known.channelNum == channel.channelNum &&
                        known.channelSubNum == channel.channelSubNum)
                    {
                        device.oldChannels.Add(channel);
                    }
                    else
                    {
                        device.changeChannels.Add(channel);
                    }
                }

                // Device channels left unmatched are no longer on the server and become deletions.
                device.delChannels.AddRange(deviceChannels);
                devices.Add(device);
                // Added in step with devices, keeping the two lists index-aligned.
                deviceIds.Add(deviceId);
            }

            return devices;
        }

        /// <summary>
        /// The media-centre devices named like the server's tuners.
        /// </summary>
        private List<long> GetTunerDevices()
        {
            List<long> deviceIds = new List<long>();

            // Reads the configuration only when no tuners are loaded, so otherwise it works on the
            // data from the last read.
            if (0 == _channelInfo.GetTunerCount())
            {
                _channelInfo.ReadConfigData();
            }

            for (int tuner = 0; tuner < _channelInfo.GetTunerCount(); tuner++)
            {
                string tunerName;
                long deviceId;
                _channelInfo.GetTunerName(tuner, out tunerName);
                // Tuners without a device are left out, so the result can be shorter than the
                // tuner count and is not aligned with tuner indexes.
                if (_setupProvider.FindDevice(tunerName, out deviceId))
                {
                    deviceIds.Add(deviceId);
                }
            }

            return deviceIds;
        }

        #endregion

        #region Recorder and parental control

        /// <summary>
        /// This and the parental-lock methods below pass straight to the tuner server and never set
        /// LastErrorMessage.
        /// </summary>
        public bool SetDefaultRecorder(bool reset)
        {
            return _channelInfo.SetDefaultRecorder(reset);
        }

        public bool IsDefaultRecorder()
        {
            return _channelInfo.CheckIsDefaultRecorder();
        }

        public bool IsParentalLockEnabled()
        {
            return _channelInfo.IsParentalLockEnabled();
        }

        public bool EnableParentalLock()
        {
            return _channelInfo.EnableParentalLock();
        }

        public bool DisableParentalLock(string pinCode)
        {
            return _channelInfo.DisableParentalLock(pinCode);
        }

        #endregion

        #region Server queries and recordings

        public void GetChannelsByProgramKey(string keywords, out string xmlChannels)
        {
            List<long> channels;
            // The result is ignored; on a failed read the list is empty, so the search covers no
            // channels.
            GetDVBLinkMergedChannels(out channels);

            XmlDocument doc = CreateReply();
            // Unlike the listings reply, each channel's id here is its frequency written as a
            // decimal number.
            foreach (long frequency in _guideProvider.GetDVBLinkChannelsByProgramKey(keywords, channels))
            {
                string name, epgId;
                int number, subNumber;
                // The result is not checked, so the name written is whatever the call left in
                // name.
                _channelInfo.GetChannelParam(frequency, out name, out number, out subNumber, out epgId);
                AddChannel(doc, name, frequency.ToString());
            }
            xmlChannels = doc.OuterXml;
        }

        public void GetChannelEPGData(long frequency, out string xmlPrograms)
        {
            xmlPrograms = CreatePrograms(_guideProvider.GetServiceEPGInfo(frequency));
        }

        public void GetChannelEPGDataByKey(long frequency, string keywords, out string xmlPrograms)
        {
            xmlPrograms = CreatePrograms(_guideProvider.GetServiceEPGInfoByKey(frequency, keywords));
        }

        /// <summary>
        /// Only recordings on frequencies that have a guide channel are listed.
        /// </summary>
        public void GetRecordingsSchedule(out string xmlRecordings)
        {
            List<long> channels;
            GetDVBLinkMergedChannels(out channels);
            xmlRecordings = CreatePrograms(_guideProvider.GetRecordings(channels));
        }

        public bool SetRecording(long frequency, long scheduleId, bool isRecurring)
        {
            return _guideProvider.SetRecording(frequency, scheduleId, isRecurring);
        }

        public bool SetRecording(long frequency, string title, long startTime, int duration, bool isRecurring)
        {
            return _guideProvider.SetRecording(frequency, title, startTime, duration, isRecurring);
        }

        public bool ResetRecording(long scheduleId, bool isRecurring)
        {
            return _guideProvider.ResetRecording(scheduleId, isRecurring);
        }

        #endregion

        #region Reply XML

        /// <summary>
        /// Every reply has the EPG_ROOT_NODE element as root; channels or programmes are appended
        /// under it.
        /// </summary>
        private static XmlDocument CreateReply()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement(ProgramInfo.EPG_ROOT_NODE));
            return doc;
        }

        private static void AddChannel(XmlDocument doc, string name, string id)
        {
            XmlElement channel = doc.CreateElement(ProgramInfo.EPG_CHANNEL);
            AddValue(channel, ProgramInfo.EPG_CHANNEL_NAME, name);
            AddValue(channel, ProgramInfo.EPG_CHANNEL_ID, id);
            doc.DocumentElement.AppendChild(channel);
        }

        /// <summary>
        /// Programs as ChannelInfoProvider.ParseEPGInfo reads them: a name attribute, a child
        /// element per field, flag elements only when set. A null list (a failed lookup) throws.
        /// </summary>
        private static string CreatePrograms(List<ScheduleEntryInfo> entries)
        {
            // An empty list yields a document holding only the root element.
            XmlDocument doc = CreateReply();
            foreach (ScheduleEntryInfo entry in entries)
            {
                ProgramInfo info = entry.ProgramInfo;
                XmlElement program = doc.CreateElement(ProgramInfo.EPG_PROGRAM);
                // The name is the one field written as an attribute; every other field is a child
                // element.
                program.SetAttribute(ProgramInfo.EPG_PROGRAM_NAME, info.Name);

                AddValue(program, ScheduleEntryInfo.EPG_SCHEDULE_ENTRY_ID, entry.ID);
                AddFlag(program, ScheduleEntryInfo.EPG_SCHEDULE_ENTRY_IS_RECORD, entry.IsRecord);
                AddFlag(program, ScheduleEntryInfo.EPG_SCHEDULE_ENTRY_IS_RECURRING_RECORD, entry.IsRecurringRecord);
                AddValue(program, ScheduleEntryInfo.EPG_SCHEDULE_ENTRY_CHANNEL_ID, entry.ChannelID);
                AddValue(program, ProgramInfo.EPG_PROGRAM_SHORT_DESC, info.ShortDesc);
                AddValue(program, ProgramInfo.EPG_PROGRAM_START_TIME, info.StartTime.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_DURATION, info.Duration.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_SUBNAME, info.Subname);
                AddValue(program, ProgramInfo.EPG_PROGRAM_LANGUAGE, info.Language);
                AddValue(program, ProgramInfo.EPG_PROGRAM_ACTORS, info.Actors);
                AddValue(program, ProgramInfo.EPG_PROGRAM_DIRECTORS, info.Directors);
                AddValue(program, ProgramInfo.EPG_PROGRAM_WRITERS, info.Writers);
                AddValue(program, ProgramInfo.EPG_PROGRAM_PRODUCERS, info.Producers);
                AddValue(program, ProgramInfo.EPG_PROGRAM_GUESTS, info.Guests);
                AddValue(program, ProgramInfo.EPG_PROGRAM_CATEGORIES, info.Keywords);
                AddValue(program, ProgramInfo.EPG_PROGRAM_IMAGE, info.Image);
                // Numbers are written with ToString, so a zero value still produces an element
                // with "0".
                AddValue(program, ProgramInfo.EPG_PROGRAM_YEAR, info.Year.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_EPISODE_NUM, info.EpisodeNum.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_SEASON_NUM, info.SeasonNum.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_STARS_NUM, info.StarsNum.ToString());
                AddValue(program, ProgramInfo.EPG_PROGRAM_STARSMAX_NUM, info.StarsMaxNum.ToString());
                AddFlag(program, ProgramInfo.EPG_PROGRAM_HDTV, info.IsHdtv);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_PREMIERE, info.IsPremiere);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_REPEAT, info.IsRepeat);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_ACTION, info.IsAction);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_COMEDY, info.IsComedy);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_DOCUMENTARY, info.IsDocumentary);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_DRAMA, info.IsDrama);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_EDUCATIONAL, info.IsEducational);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_HORROR, info.IsHorror);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_KIDS, info.IsKids);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_MOVIE, info.IsMovie);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_MUSIC, info.IsMusic);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_NEWS, info.IsNews);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_REALITY, info.IsReality);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_ROMANCE, info.IsRomance);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_SCIFI, info.IsScifi);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_SERIAL, info.IsSerial);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_SOAP, info.IsSoap);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_SPECIAL, info.IsSpecial);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_SPORTS, info.IsSports);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_THRILLER, info.IsThriller);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_CAT_ADULT, info.IsAdult);
                AddFlag(program, ProgramInfo.EPG_PROGRAM_IS_SERIES, info.IsSeries);

                doc.DocumentElement.AppendChild(program);
            }
            return doc.OuterXml;
        }

        private static void AddValue(XmlElement parent, string name, string value)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            // A null value becomes empty text, so the element is always present.
            element.InnerText = value ?? string.Empty;
            parent.AppendChild(element);
        }

        private static void AddFlag(XmlElement parent, string name, bool isSet)
        {
            // A false flag adds no element at all; only the presence of the element marks it as
            // set.
            if (isSet)
            {
                parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            }
        }

        #endregion
    }
}
