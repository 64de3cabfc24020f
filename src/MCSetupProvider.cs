/*
 * Mirrors an external satellite channel list into the Media Center object store, which it reaches
 * through MCDatabase. It finds, creates and excludes satellites, builds per-device satellite
 * channels, and groups them into merged guide channels. AddChannel drives a chain of private
 * builders (CreateChannelService with CreateAffiliate, then CreateTransponder, CreateDvbsService
 * and CreateChannel). Each builder first looks up a UId key and reuses its target, so a repeated
 * sync updates objects instead of duplicating them. Transponders and DVB-S services are keyed with
 * a fixed symbol rate and polarization, and channel match names encode satellite position,
 * network, transport stream, service and carrier, which the read-back methods parse again. Methods
 * with a try block store exception text in _lastError and return false, while the others let
 * exceptions propagate.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;


using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Microsoft.MediaCenter.TV.Tuning;
using Microsoft.MediaCenter.TV.Scanning;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.Store;
using Microsoft.MediaCenter.Store.Search;

using Microsoft.MediaCenter.Store.BrowsingIndex;

using Microsoft.MediaCenter.TV.Channels;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Satellites;
using Microsoft.MediaCenter.TV;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// Every method works through the one MCDatabase and ObjectStore captured by the constructor;
    /// the only other mutable state is the last error text.
    /// </summary>
    public class MCSetupProvider
    {
        // symbol rate in MCE is always this value (grrr...)
        const uint _dvblinkSymbolRate = 20000;
        // polarization is always horizontal
        const DvbsPolarization _dvblinkPolarization = DvbsPolarization.Horizontal;


        /// <summary>
        /// Holds the text of the most recent failure recorded by any method. It is null until the
        /// first failure and is never cleared on success, so a caller should read it only right
        /// after a method returns false.
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                return _lastError;
            }
        }

        /// <summary>
        /// Both fields are filled here and never reassigned, so every later call goes to the same
        /// database instance and store.
        /// </summary>
        public MCSetupProvider()
        {
            _database = MCDatabase.Instance;
            _objectStore = _database.MCDataStore;
        }


        /// <summary>
        /// Derives all four ids from the same value by integer division by 10000, truncated to 16
        /// bits. For example, 11778000 gives 1177 for each id. Values of 655360000 and above wrap
        /// modulo 65536. GetMergedChannelParams and CleanupDeviceScanConfig compare stored ids
        /// against these results as a consistency check.
        /// </summary>
        public static void GetChannelParamsFromFreq(uint dvblink_freq, out ushort onid, out ushort nid, out ushort tid, out ushort sid)
        {
            onid = (ushort)(dvblink_freq / 10000);
            nid = (ushort)(dvblink_freq / 10000);
            tid = (ushort)(dvblink_freq / 10000);
            sid = (ushort)(dvblink_freq / 10000);
        }

        /// <summary>
        /// Filled by GetSatChannelParams. The frequency field is in the units AddChannel receives
        /// (the parsed carrier times 1000), and onid is a copy of nid because the match name does
        /// not carry it separately.
        /// </summary>
        public class SatChannelDesc
        {
            public long channelId;
            public string name;
            public int number;
            public int subnumber;
            public long deviceId;
            public long satelliteId;
            public long lineupId;
            public uint frequency;
            public UInt16 tsid;
            public UInt16 nid;
            public UInt16 onid;
            public UInt16 sid;
            public long serviceId;
        };

        /// <summary>
        /// Filled by GetMergedChannelParams and GetChannelParams; only the former ever sets
        /// channelFreq, so it stays 0 for plain channels.
        /// </summary>
        public class GenericChannelDesc
        {
            public long channelId;
            public long channelFreq;
            public string name;
            public int number;
            public int subnumber;
            public long lineupId;
        };

        /// <summary>
        /// Filled by GetDeviceParams; lineupId is 0 when the device has no scanned lineup.
        /// </summary>
        public class DeviceDescription
        {
            public string Name;
            public long lineupId;
        }

        /// <summary>
        /// CreateDvbsService maps Tv to DvbsServiceType.Television and every other value to Radio.
        /// </summary>
        public enum ServiceType
        {
            //
            // Summary:
            //     A television service.
            Tv = 0,
            //
            // Summary:
            //     A radio service.
            Radio = 1
        }


        /// <summary>
        /// Clears the Exclude flag that DeleteSatellite sets; the satellite object itself is never
        /// removed from the store by either method.
        /// </summary>
        public bool ActivateSatellite(long satelliteId)
        {
            bool result = false;
            DvbsSatellite satellite = null;
            try
            {
                satellite = (_database.GetStoredObject<DvbsSatellite>(satelliteId));
                if (satellite != null)
                {
                    satellite.Exclude = false;
                    satellite.Update();
                    result = true;
                }
                else
                {
                    this._lastError = "Satellite id " + satelliteId + " was not found in database";
                }
            }
            catch (System.Exception x)
            {
                this._lastError = x.ToString();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Scans every stored satellite and returns the first whose name matches case-insensitively
        /// in the current culture. Not finding one returns false without touching _lastError, so
        /// the error text can only come from an exception.
        /// </summary>
        public bool FindSatellite(string name, out long satelliteId)
        {
            bool result = false;
            DvbsSatellites satellites = null;
            satelliteId = 0;
            try
            {
                satellites = new DvbsSatellites(_objectStore);
                foreach (DvbsSatellite satellite in satellites)
                {
                    if (satellite.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        satelliteId = satellite.Id;
                        result = true;
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
            }

            return result;
        }

        public bool CreateSatellite(string name, out long satelliteId)
        {
            bool result = false;
            satelliteId = 0;

            // A satellite with the same name is reused, which makes repeated calls with one name
            // return the same id.
            if (FindSatellite(name, out satelliteId))
            {
                return true;
            }

            try
            {
                DvbsSatellite satellite;
                DvbsSatellites sats = new DvbsSatellites(_objectStore);

                // The dictionary serves as a set of occupied PositionEast values. The first free
                // slot on a grid starting at 1000 with steps of 10 is taken. For example, existing
                // 1000 and 1010 give 1020. A position off the grid such as 1005 never blocks a
                // slot.
                Dictionary<uint, bool> assignedPositions = new Dictionary<uint, bool>();
                foreach (DvbsSatellite sat in sats)
                {
                    assignedPositions[sat.PositionEast] = true;
                }

                uint orbitalpos = 1000;
                while (assignedPositions.ContainsKey(orbitalpos))
                {
                    orbitalpos += 10;
                }

                satellite = new DvbsSatellite(orbitalpos, name);
                satellite.Name = name;
                satellite.Exclude = false;

                DvbsDataSets datasets = new DvbsDataSets(_objectStore);
                // The new satellite joins the first data set's AllSatellites; both the data set
                // and the satellite are then persisted.
                datasets.First.AllSatellites.Add(satellite);

                datasets.First.Update();
                satellite.Update();

                // The UId keyed by orbital position is pointed at the satellite only when the
                // database returns one; a null UId just skips this step.
                UId uid = _database.GetSatelliteUId(orbitalpos);
                if (uid != null)
                {
                    uid.Target = satellite;
                    uid.Update();
                }

                satelliteId = satellite.Id;

                result = true;
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
            }

            return result;
        }

        /// <summary>
        /// Ids that do not resolve to a Channel are dropped silently. If the merged channel is not
        /// found, nothing is changed at all. Otherwise the channels become secondaries and
        /// FullMerge runs before the merged channel is saved.
        /// </summary>
        public void AddChannelToGuide(long mergedchannelId, List<long> channelsToAdd)
        {
            List<Channel> merge = new List<Channel>();
            foreach (long channelId in channelsToAdd)
            {
                Channel ch = _database.GetStoredObject<Channel>(channelId);
                if (ch != null)
                {
                    merge.Add(ch);
                }
            }

            MergedChannel mergedChannel;
            mergedChannel = _database.GetStoredObject<MergedChannel>(mergedchannelId);
            if (mergedChannel != null)
            {
                mergedChannel.AddSecondaryChannels(merge);
                mergedChannel.FullMerge();
                mergedChannel.Update();
            }
        }

        /// <summary>
        /// The first id that resolves becomes the primary channel and the rest become secondaries.
        /// An empty or fully unresolvable list does nothing. The number and subnumber are applied
        /// only when channelNumber is above 0; otherwise whatever MergedChannel assigns by default
        /// is kept.
        /// </summary>
        public void AddNewGuideChannel(ulong frequency, int channelNumber, int channelSubNumber, string channelName, List<long> channelsToAdd)
        {
            List<Channel> merge = new List<Channel>();
            foreach (long channelId in channelsToAdd)
            {
                Channel ch = _database.GetStoredObject<Channel>(channelId);
                if (ch != null)
                {
                    merge.Add(ch);
                }
            }

            if (merge.Count > 0)
            {
                Channel primaryChannel = merge[0];
                merge.RemoveAt(0);

                long lineupId = 0;
                if (_database.GetMainLineup(out lineupId))
                {
                    MergedLineup merged = _database.GetStoredObject<MergedLineup>(lineupId);
                    if (merged != null)
                    {
                        MergedChannel mergedChannel = new MergedChannel(merged, primaryChannel, merge, null);
                        mergedChannel.CallSign = channelName;
                        if (channelNumber > 0)
                        {
                            mergedChannel.Number = channelNumber;
                            mergedChannel.OriginalNumber = channelNumber;
                            mergedChannel.SubNumber = channelSubNumber;
                            mergedChannel.OriginalSubNumber = channelSubNumber;
                        }
                        mergedChannel.Update();

                        merged.NotifyChannelAdded(mergedChannel);

                        // This UId, keyed by the frequency argument, is how SetMergedChannelParams
                        // finds the merged channel again, so the same frequency must be passed
                        // there.
                        UId uid = _database.GetDVBLinkMergedChannelUId(frequency);

                        uid.Target = mergedChannel;
                        uid.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Builds or reuses, in order, a channel service keyed by the full frequency, a transponder
        /// and a DVB-S service keyed by frequency/1000, and finally the channel. For example,
        /// 11778000 becomes 11778. A step that fails stops the chain with false but records no
        /// message. Objects created by earlier steps stay in the store.
        /// </summary>
        public bool AddChannel(string channelName, long deviceId, long satelliteId, uint frequency, int number, int channelSubNumber, UInt16 tsid, UInt16 nid, UInt16 onid, UInt16 sid, ServiceType serviceType, out long channelId)
        {
            bool result = false;
            uint channelfreq= frequency / 1000;
            Device device = null;
            channelId = 0;

            try
            {
                device = (_database.GetStoredObject<Device>(deviceId));
                if (device != null)
                {
                    Lineup lineup = device.ScannedLineup;
                    if (lineup != null)
                    {
                        long service_id;
                        if (CreateChannelService(channelName,frequency, out service_id))
                        {
                            Service service = _database.GetStoredObject<Service>(service_id);
                            if (service != null)
                            {
                                long transponder_id;
                                if (CreateTransponder(satelliteId,tsid,onid,nid,channelfreq,out transponder_id))
                                {
                                    DvbsTransponder transponder = _database.GetStoredObject<DvbsTransponder>(transponder_id);

                                    if( transponder != null)
                                    {
                                        long dvbsservice_id;
                                        if (CreateDvbsService(satelliteId,transponder_id,channelfreq,serviceType,sid, channelName, out dvbsservice_id))
                                        {
                                            DvbsService dvbsservice = _database.GetStoredObject<DvbsService>(dvbsservice_id);
                                            if (dvbsservice != null)
                                            {
                                                // CreateTransponder has already confirmed the
                                                // satellite exists; CreateChannel needs the object
                                                // itself for its PositionEast and LNB.
                                                DvbsSatellite satellite = _database.GetStoredObject<DvbsSatellite>(satelliteId); 
                                                if( CreateChannel(device,satellite,lineup,service,transponder,dvbsservice, channelName,number,channelSubNumber,out channelId))
                                                {
                                                    result = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
            }

            return result;

        }

        /// <summary>
        /// All fields start at zero or empty so a false result still yields a usable descriptor.
        /// The result is true only when the channel exists, its first TuningInfo has a device, and
        /// its match name parses.
        /// </summary>
        public bool GetSatChannelParams(long channelId, out SatChannelDesc channelDescriptor)
        {
            bool result = false;


            channelDescriptor = new SatChannelDesc();
            channelDescriptor.channelId = channelId;
            channelDescriptor.name = string.Empty;
            channelDescriptor.number = 0;
            channelDescriptor.subnumber = 0;
            channelDescriptor.deviceId = 0;
            channelDescriptor.lineupId = 0;
            channelDescriptor.serviceId = 0;
            channelDescriptor.frequency = 0;
            channelDescriptor.tsid =0;
            channelDescriptor.nid =0;
            channelDescriptor.onid =0;
            channelDescriptor.sid = 0;
            channelDescriptor.satelliteId = 0;


            try
            {
                Channel chan = _database.GetStoredObject<Channel>(channelId);
                if (chan != null)
                {
                    channelDescriptor.name = chan.CallSign;
                    channelDescriptor.number = chan.Number;
                    channelDescriptor.subnumber = chan.SubNumber;

                    if (chan.Lineup != null)
                        channelDescriptor.lineupId = chan.Lineup.Id;

                    if (chan.Service != null)
                        channelDescriptor.serviceId = chan.Service.Id;
                    

                    // Only the first tuning info is examined; other devices that tune this channel
                    // are not reported.
                    TuningInfo tuningInfo = chan.TuningInfos.First;
                    if ((tuningInfo != null) && (tuningInfo.Device != null))
                    {
                        Device device = tuningInfo.Device;
                        channelDescriptor.deviceId = device.Id;

                        long mergedFreqBand;
                        // The parse yields the values in the order CreateChannelMatchName took
                        // them: position, then network id, transport stream id, service id and
                        // carrier.
                        if (_database.ParseChannelMatchName(chan.MatchName, out mergedFreqBand, 
                            out channelDescriptor.nid, 
                            out channelDescriptor.tsid, 
                            out channelDescriptor.sid, 
                            out channelDescriptor.frequency))
                        {
                            // The parsed carrier is multiplied back to AddChannel's units; for
                            // example, 11778 becomes 11778000.
                            channelDescriptor.frequency = channelDescriptor.frequency * 1000;
                            channelDescriptor.onid = channelDescriptor.nid;


                            // looking for satellite
                            DvbsSatellites satellites = new DvbsSatellites(_objectStore);
                            // The satellite is identified by matching its PositionEast to the
                            // position stored in the match name. With no match, satelliteId stays
                            // 0 but the result is still true.
                            foreach( DvbsSatellite satellite in satellites)
                            {
                                if( satellite.PositionEast == mergedFreqBand)
                                {
                                    channelDescriptor.satelliteId = satellite.Id;
                                    break;
                                }
                            }

                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Accepts only objects whose exact type is MergedChannel; a plain Channel or a subclass
        /// returns false. A blank call sign falls back to the service's call sign.
        /// </summary>
        public bool GetMergedChannelParams(long channelId, out GenericChannelDesc channelDescriptor)
        {    
            bool result = false;

            channelDescriptor = new GenericChannelDesc();
            channelDescriptor.channelId = channelId;
            channelDescriptor.channelFreq = 0;
            channelDescriptor.name = string.Empty;
            channelDescriptor.number = 0;
            channelDescriptor.lineupId = 0;
            channelDescriptor.subnumber = 0;

            Channel chan = _database.GetStoredObject<Channel>(channelId);
            if (chan != null)
            {
                if (chan.GetType() == typeof(MergedChannel))
                {
                    channelDescriptor.name = chan.CallSign;
                    if (channelDescriptor.name.Trim().Length == 0)
                    {
                        if (chan.Service != null)
                            channelDescriptor.name = chan.Service.CallSign;
                    }

                    channelDescriptor.number = chan.Number;
                    channelDescriptor.subnumber = chan.SubNumber;

                    if (chan.Lineup != null)
                        channelDescriptor.lineupId = chan.Lineup.Id;

                    Int64 ttFreqBand;
                    UInt16 ttFreq;
                    UInt16 ttTSID;
                    UInt16 ttSID;
                    uint ttSR;


                    // The parse result is ignored; channelFreq is set only if the fifth value is
                    // non-zero and the three ids pass the check below.
                    _database.ParseChannelMatchName(chan.MatchName, out ttFreqBand, out ttFreq, out ttTSID,out ttSID,out ttSR);
                    if (ttSR != 0)
                    {
                       // verify checksum
                        UInt16 dvblink_onid;
                        UInt16 dvblink_nid;
                        UInt16 dvblink_tid;
                        UInt16 dvblink_sid;

                        // The check requires the parsed network, transport stream and service ids
                        // all to equal the fifth value multiplied by 1000 and divided by 10000.
                        // For example, 11778 expects 1177 for each id. Any mismatch leaves
                        // channelFreq at 0 while the result is still true.
                        GetChannelParamsFromFreq(ttSR * 1000, out dvblink_onid, out dvblink_nid, out dvblink_tid, out dvblink_sid);

                        if ((ttFreq == dvblink_nid) && (ttTSID == dvblink_tid) && (ttSID == dvblink_sid))
                        {
                            channelDescriptor.channelFreq = ttSR;
                        }
                    }

                    result = true;
                }
            }


            return result;
        }

        /// <summary>
        /// Finds the merged channel through the same frequency-keyed UId that AddNewGuideChannel
        /// registered. Nothing changes when the main lineup or the target is missing. As when
        /// creating, the numbers are overwritten only for a positive channelNumber, and the main
        /// lineup is saved after the channel.
        /// </summary>
        public void SetMergedChannelParams(long frequency, string channelName, int channelNumber, int channelSubNumber)
        {
            long lineupId;
            if (_database.GetMainLineup(out lineupId))
            {
                MergedLineup mainLineup = _database.GetStoredObject<MergedLineup>(lineupId);
                if (mainLineup != null)
                {
                    UId channelUID = _database.GetDVBLinkMergedChannelUId((ulong)frequency);

                    if (channelUID.Target != null)
                    {
                        MergedChannel chan = channelUID.Target as MergedChannel;
                        chan.CallSign = channelName;
                        if (channelNumber > 0)
                        {
                            chan.Number = channelNumber;
                            chan.OriginalNumber = channelNumber;
                            chan.SubNumber = channelSubNumber;
                            chan.OriginalSubNumber = channelSubNumber;
                        }
                        chan.Update();

                        mainLineup.Update();
                    }
                }
            }
        }


        /// <summary>
        /// Reads only call sign, numbers and lineup; no tuning data is parsed, so channelFreq keeps
        /// its default of 0.
        /// </summary>
        public bool GetChannelParams(long channelId, out GenericChannelDesc channelDescriptor)
        {
            bool result = false;

            channelDescriptor = new GenericChannelDesc();
            channelDescriptor.channelId = channelId;
            channelDescriptor.name = string.Empty;
            channelDescriptor.number = 0;
            channelDescriptor.subnumber = 0;
            channelDescriptor.lineupId = 0;

            Channel chan = _database.GetStoredObject<Channel>(channelId);
            if (chan != null)
            {
                channelDescriptor.name = chan.CallSign;
                channelDescriptor.number = chan.Number;
                channelDescriptor.subnumber = chan.SubNumber;

                if (chan.Lineup != null)
                    channelDescriptor.lineupId = chan.Lineup.Id;

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Keeps only transport locators whose description parses and whose network, transport
        /// stream and service ids all equal carrier*1000/10000. Locators that do not parse are
        /// dropped too.
        /// </summary>
        public void CleanupDeviceScanConfig(long deviceId)
        {
            Device device = _database.GetStoredObject<Device>(deviceId);
            if (device != null)
            {
                List<TransportLocator> transLoclist = new List<TransportLocator>();

                int countTransportLocators = 0;
                foreach (TransportLocator transportLocator in device.ScanDeviceConfig.TransportLocators)
                {

                    long deviceidOfLocator;
                    UInt16 nid;
                    UInt16 tsid;
                    UInt16 serviceId;
                    uint carrier;

                    if (_database.ParseTransportLocatorDescription(transportLocator.Description, out deviceidOfLocator, out nid, out tsid, out serviceId, out carrier))
                    {
                        UInt16 dvblink_onid;
                        UInt16 dvblink_nid;
                        UInt16 dvblink_tid;
                        UInt16 dvblink_sid;
                        GetChannelParamsFromFreq(carrier * 1000, out dvblink_onid, out dvblink_nid, out dvblink_tid, out dvblink_sid);

                        if ((nid == dvblink_nid) &&
                            (tsid == dvblink_tid) && 
                            (serviceId == dvblink_sid))
                        {
                            transLoclist.Add(transportLocator);
                        }
                    }
                    // Every locator is counted, parsed or not, so the comparison below detects any
                    // dropped entry. For example, with 3 locators of which 2 pass, the list is
                    // cleared and the 2 are re-added.
                    countTransportLocators++;
                }

                // The configuration is rewritten and saved only when something was filtered out,
                // so an already clean device is left untouched.
                if (transLoclist.Count != countTransportLocators)
                {
                    // cleanup scan device transport locator list
                    device.ScanDeviceConfig.TransportLocators.Clear();

                    foreach (TransportLocator transportLocator in transLoclist)
                    {
                        device.ScanDeviceConfig.TransportLocators.Add(transportLocator);
                    }
                    device.ScanDeviceConfig.Update();
                    device.Update();
                }
            }
        }

        public int GetBackgroundScanPeriod(long deviceId)
        {
            // No period means the device is missing or periodic scanning is turned off.
            int period = Constants.EPG_DISABLE_BACKGROUND_SCAN;

            Device device = _database.GetStoredObject<Device>(deviceId);
            if (device != null)
            {
                // Periodic options of None are what UpdateDeviceScanProperties sets for a period
                // of 0 or less, so this mirrors that method.
                if (device.ScanDeviceConfig.PeriodicScanOptions != InbandLoaderOptions.None)
                {
                    period = device.ScanDeviceConfig.PeriodicScanIntervalSeconds;
                }
            }

            return period;
        }



        /// <summary>
        /// Both branches set an additive merge policy and keep parasitic and user-run scans on. A
        /// positive period enables periodic scanning at that interval in CableFreqBand mode. Zero
        /// or negative turns periodic scanning off, uses Everything mode, and stores 180*24*3600 =
        /// 15,552,000 seconds as the interval.
        /// </summary>
        public void UpdateDeviceScanProperties(long deviceId, int scan_period_seconds)
        {
            Device device = _database.GetStoredObject<Device>(deviceId);
            if (device != null)
            {
                device.ScanDeviceConfig.ScanMergePolicy = ScanMergePolicy.Additive;
                if (scan_period_seconds > 0)
                {
                    device.ScanDeviceConfig.ParasiticScanOptions = InbandLoaderOptions.SkipConversion | InbandLoaderOptions.SetDirty;
                    device.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.SkipConversion | InbandLoaderOptions.SetDirty;
                    device.ScanDeviceConfig.UserRunScanOptions = InbandLoaderOptions.SkipConversion | InbandLoaderOptions.SetDirty;
                    device.ScanDeviceConfig.PeriodicScanIntervalSeconds = scan_period_seconds;
                    device.ScanDeviceConfig.ScanMode = ScanMode.CableFreqBand;

                }
                else
                {
                    device.ScanDeviceConfig.ParasiticScanOptions = InbandLoaderOptions.SkipConversion | InbandLoaderOptions.SetDirty;
                    device.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.None;
                    device.ScanDeviceConfig.UserRunScanOptions = InbandLoaderOptions.SkipConversion | InbandLoaderOptions.SetDirty;
                    device.ScanDeviceConfig.PeriodicScanIntervalSeconds = 180 * 24 * 3600;
                    device.ScanDeviceConfig.ScanMode = ScanMode.Everything;
                }
                device.ScanDeviceConfig.Update();
                device.Update();
            }
        }



        /// <summary>
        /// Removes the channel only from this device's scanned lineup and raises the removal
        /// notice; the Channel object stays in the store. Membership in that lineup is not checked
        /// first.
        /// </summary>
        public bool DeleteChannel(long deviceId, long channelId)
        {
            bool result = false;
            try
            {
                Device device = (_database.GetStoredObject<Device>(deviceId));
                if (device != null)
                {
                    Channel channel = (_database.GetStoredObject<Channel>(channelId));
                    if (channel != null)
                    {
                        Lineup lineup = device.ScannedLineup;
                        if (lineup != null)
                        {
                            lineup.RemoveChannel(channel);
                            lineup.NotifyChannelRemoved(channel);
                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// A channel is listed once if any of its tuning infos belongs to the device; the break
        /// stops duplicates. A lineup with no such channels gives an empty list and true.
        /// </summary>
        public bool GetDeviceChannels(long deviceId, out List<long> channelIds)
        {
            bool result = false;

            channelIds = new List<long>();

            try
            {
                Device device = (_database.GetStoredObject<Device>(deviceId));
                if (device != null)
                {
                    Lineup lineup = device.ScannedLineup;
                    if (lineup != null)
                    {
                        foreach (Channel chan in lineup.GetChannels())
                        {
                            if (chan.TuningInfos != null)
                            {
                                foreach (TuningInfo tuningInfo in chan.TuningInfos)
                                {
                                    if (tuningInfo.Device.Id == deviceId)
                                    {
                                        channelIds.Add(chan.Id);
                                        break;
                                    }
                                }    
                            }
                        }
                        result = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only sets Exclude, which ActivateSatellite reverses. Transponders and services stay
        /// attached. There is no try block, so store exceptions reach the caller.
        /// </summary>
        public bool DeleteSatellite(long satelliteId)
        {
            bool result = false;
            DvbsSatellite satellite = (_database.GetStoredObject<DvbsSatellite>(satelliteId));
            if (satellite != null)
            {
                satellite.Exclude = true;
                satellite.Update();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Devices in disabled groups are skipped. The first case-insensitive name match wins, and
        /// breakloop carries the inner break out to the outer loop.
        /// </summary>
        public bool FindDevice(string name, out long deviceId)
        {
            bool result = false;
            bool breakloop = false;
            DeviceGroups devicegroups = null;
            deviceId = 0;
            try
            {
                devicegroups = new DeviceGroups(_objectStore);

                foreach (DeviceGroup devicegroup in devicegroups)
                {
                    if (devicegroup.IsEnabled)
                    {
                        foreach (Device device in devicegroup.Devices)
                        {
                            if (device.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            {
                                deviceId = device.Id;
                                result = true;
                                breakloop = true;
                                break;
                            }
                        }
                    }

                    if (breakloop)
                    {
                        break;
                    }
                }

            }

            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                result = false;
            }


            return result;
        }

        /// <summary>
        /// deviceDesc is always non-null, even when false is returned with empty fields.
        /// </summary>
        public bool GetDeviceParams(long deviceId, out DeviceDescription deviceDesc)
        {
            deviceDesc = new DeviceDescription();
            try
            {

                Device device = (_database.GetStoredObject<Device>(deviceId));
                if (device == null)
                {
                    this._lastError = "Device id " + deviceId + " was not found in database";
                    return false;
                }

                deviceDesc.Name = device.Name;
                deviceDesc.lineupId = (device.ScannedLineup == null) ? 0 : device.ScannedLineup.Id;
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                return false;
            }


            return true;
        }

        /// <summary>
        /// On failure, name is empty and excluded is true, so a missing satellite reads as
        /// excluded.
        /// </summary>
        public bool GetSatelliteParams(long satelliteId, out string name, out bool excluded)
        {
            DvbsSatellite satellite = null;
            name = string.Empty;
            excluded = true;
            try
            {
                satellite = (_database.GetStoredObject<DvbsSatellite>(satelliteId));
                if (satellite == null)
                {
                    this._lastError = "Satellite id " + satelliteId + " was not found in database";
                    return false;
                }
                name = satellite.Name;
                excluded = satellite.Exclude;
            }
            catch (System.Exception e)
            {
                this._lastError = e.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each lineup from GetWmisLineups is subscribed in turn, and every call ends with its own
        /// FullMerge of the main lineup.
        /// </summary>
        public void SubscribeDeviceToWmisLineups(long deviceId)
        {
            List<long> lineupIds;
            this._database.GetWmisLineups(out lineupIds);
            foreach (long lineupId in lineupIds)
            {
                this.SubscribeDeviceToLineup(deviceId, lineupId);
            }
        }

        /// <summary>
        /// The bytes go into DvbTuningInfo with SerializationFormat.TuneRequest, next to the live
        /// tune request object.
        /// </summary>
        private static byte[] SerializeTuneRequest(TuneRequest tuneRequest)
        {
            byte[] result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memoryStream, tuneRequest);
                result = memoryStream.ToArray();
            }
            return result;
        }

 

        /// <summary>
        /// The UId is keyed by satellite position, network id, transport stream id, service id,
        /// carrier and lineup. If it already has a target, that channel is renamed, renumbered,
        /// given the service, and re-added to the lineup if detached, while its tuning info and LNB
        /// are left alone. Otherwise a new channel with tuning info and a scan locator is built.
        /// Returns true in both cases.
        /// </summary>
        private bool CreateChannel(Device device,DvbsSatellite satellite, Lineup lineup,Service service, DvbsTransponder transponder, 
            DvbsService dvbsService,string channelName, int channelNumber, int channelSubNumber,out long channelId)
        {
            // get the channel UID
            channelId = 0;

            UId channelUID = _database.GetGlidChannelUId(
                (long)satellite.PositionEast, 
                (UInt16)transponder.NetworkId, 
                (UInt16)transponder.TransportStreamId, 
                (UInt16)dvbsService.ServiceId,
                transponder.Modulation.CarrierFrequency,
                lineup);

            // check if this channel was created already. reuse it if yes
            if (channelUID.Target != null)
            {
                Channel chan = (Channel)channelUID.Target;
                channelId = chan.Id;

                chan.CallSign = channelName;
                chan.Number = channelNumber;
                chan.OriginalNumber = channelNumber;
                chan.SubNumber = channelSubNumber;
                chan.OriginalSubNumber = channelSubNumber;
                chan.Service = service;
                chan.Update();

                if (chan.Lineup == null) // not in lineup, add
                {
                    lineup.AddChannel(chan);
                }
            }
            else
            {
                // need to create new

                // Let's associate a LNB with every satellite
                LowNoiseBlock device_lnb = device.LowNoiseBlocks.WithUId(_database.GetLowNoiseBlockUIdString(satellite));
                // The device's LNB for this satellite is looked up by UId string. When absent, a
                // store-wide LNB registered under the satellite's UId is reused, or created and
                // registered under lock. Either way it is then attached to the device, so devices
                // that share a satellite share its LNB.
                if (device_lnb == null)
                    {
                        UId lnbUid = _database.GetLowNoiseBlockUId(satellite);
                        if (lnbUid.Target == null)
                        {
                            device_lnb = new LowNoiseBlock(0, satellite);
                            _objectStore.Add(device_lnb);

                            lnbUid.Lock();
                            lnbUid.Target = device_lnb;
                            lnbUid.Update();
                            lnbUid.Unlock();
                        }
                        else
                        {
                            device_lnb = (LowNoiseBlock)lnbUid.Target;
                        }

                        device.LowNoiseBlocks.Add(device_lnb);
                    }


                    // now create tune_request. we use tuning params from dvbs service
                    DVBTuneRequest tuneRequest = dvbsService.GetTuneRequest((DVBSTuningSpace)device.DeviceType.TuningSpace);
                    tuneRequest.Locator = (DVBSLocator)transponder.Modulation.GetLocator(device_lnb);

                    DvbTuningInfo tuninginfo = new DvbTuningInfo(
                        device,
                        SerializationFormat.TuneRequest,
                        SerializeTuneRequest(tuneRequest),
                        (int)transponder.NetworkId,
                        tuneRequest);

                    tuninginfo.IsEncrypted = false; // so far we have no encryption
                    tuninginfo.IsSuggestedBlocked = false;
                    tuninginfo.IsSubscribed = true;

                    // intialize channel
                    Channel newchannel = new Channel();
                    // The channel is added to the store before its fields are set so that it has
                    // an Id; UniqueId below copies that Id.
                    _objectStore.Add(newchannel);

                    // CallSign is channelname
                    newchannel.CallSign = channelName;

                    // and matchname is encoded dvblink parameters
                    newchannel.MatchName = _database.CreateChannelMatchName((long)satellite.PositionEast, 
                        (UInt16)transponder.NetworkId,
                        (UInt16)transponder.TransportStreamId,
                        (UInt16)dvbsService.ServiceId,
                        transponder.Modulation.CarrierFrequency);
                    newchannel.ChannelType = ChannelType.Digital;
                    newchannel.Visibility = ChannelVisibility.Visible;
                    newchannel.Number = channelNumber;
                    newchannel.OriginalNumber = channelNumber;
                    newchannel.SubNumber = channelSubNumber;
                    newchannel.OriginalSubNumber = channelSubNumber;

                    // The logo and service come from the service built by CreateChannelService, so
                    // channels sharing that service also share its logo.
                    newchannel.LogoImage = service.LogoImage;
                    newchannel.Service = service;

                    newchannel.TuningInfos.Clear();
                    newchannel.TuningInfos.Add(tuninginfo);
                    newchannel.UniqueId = newchannel.Id;
                    newchannel.Update();


                    // associate UID with channel
                    channelUID.Target = newchannel;
                    channelUID.Update();


                    // create scan device's transport locator and add it to the device scan config
                    DVBSLocator dvbsLocator = (DVBSLocator)transponder.Modulation.GetLocator(device_lnb);

                    // The description is built from the same five values as the match name;
                    // CleanupDeviceScanConfig parses it later to decide whether to keep the
                    // locator.
                    TransportLocator transportlocator = new TransportLocator(
                        dvbsLocator,
                        _database.CreateTransportLocatorDescription(
                                    (long)(satellite.PositionEast),
                                    (UInt16)transponder.NetworkId,
                                    (UInt16)transponder.TransportStreamId,
                                    (UInt16)dvbsService.ServiceId,
                                    transponder.Modulation.CarrierFrequency),
                    "00000000004294967296");

                    device.ScanDeviceConfig.TransportLocators.Add(transportlocator);

                    // add channel to lineup
                    lineup.AddChannel(newchannel);
                    channelId = newchannel.Id;
                }
            return true;
        }

        /// <summary>
        /// The UId is keyed by carrier, satellite position, service id and the fixed symbol rate
        /// and polarization. An existing service is renamed and retyped, and is attached to the
        /// transponder only if it has none. A new service is attached when the transponder is
        /// found. Returns false only when the satellite is missing.
        /// </summary>
        private bool CreateDvbsService(long satelliteId, long transponderId,UInt32 carrierFrequency, ServiceType serviceType, UInt16 sid, string dvbsserviceName, out long dvbsserviceId)
        {
            bool result = false;

            dvbsserviceId = 0;
            DvbsServiceType dvbsservicetype = (serviceType == ServiceType.Tv) ? DvbsServiceType.Television : DvbsServiceType.Radio;

            DvbsSatellite satellite = _database.GetStoredObject<DvbsSatellite>(satelliteId); 
            if (satellite != null)
            {
                UId dvbsServiceUID = _database.GetDvbsServiceUId(carrierFrequency, satellite.PositionEast, sid, _dvblinkSymbolRate, _dvblinkPolarization);
                if (dvbsServiceUID.Target != null)
                {
                    dvbsserviceId = dvbsServiceUID.Target.Id;
                    DvbsService dvbsservice = (DvbsService)dvbsServiceUID.Target;
                    dvbsservice.Name = dvbsserviceName;
                    dvbsservice.ServiceType = dvbsservicetype;
                    dvbsservice.Update();

                    // if dvbs service is not attached to this transponder - attach one. That ensures we will delete "leftover" dvbs services
                    if (dvbsservice.Transponder == null)
                    {
                        DvbsTransponder trans = _database.GetStoredObject<DvbsTransponder>(transponderId); 
                        if (trans != null)
                        {
                            trans.Services.Add(dvbsservice);
                            trans.Update();
                        }
                    }
                }
                else
                {
                    DvbsService dvbsservice = new DvbsService(dvbsserviceName,sid,dvbsservicetype,false);

                    DvbsTransponder trans = _database.GetStoredObject<DvbsTransponder>(transponderId); 
                    if (trans != null)
                    {
                        trans.Services.Add(dvbsservice);
                        trans.Update();
                    }

                    dvbsServiceUID.Target = dvbsservice;
                    dvbsServiceUID.Update();

                    dvbsserviceId = dvbsservice.Id;
                }

                result = true;
            }
            return result;

        }


        /// <summary>
        /// The UId is keyed by the full frequency, unlike the frequency/1000 used for transponders.
        /// An existing service keeps its name, but its affiliate description is reset. A new
        /// service uses channelName for both constructor arguments and gets an affiliate from
        /// CreateAffiliate. Always returns true.
        /// </summary>
        private bool CreateChannelService(string channelName,ulong frequency, out long serviceId)
        {     
            serviceId = 0;
            UId serviceUId = _database.GetChannelServiceUId(frequency);

            if (serviceUId.Target != null)
            {
                Service service = serviceUId.Target as Service;
                service.Affiliate.Description = Constants.EPG_SOURCE_IS_EMPTY;
                service.Affiliate.Update();
                serviceId = serviceUId.Target.Id;
            }
            else
            {
                Service service = new Service(channelName, channelName);
                _objectStore.Add(service);

                serviceUId.Target = service;
                serviceUId.Update();

                long affiliateId = 0;
                if (CreateAffiliate(channelName,out affiliateId))
                {
                    Affiliate affiliate = _database.GetStoredObject<Affiliate>(affiliateId);
                    if (affiliate != null)
                    {
                        service.Affiliate = affiliate;
                        service.Update();
                    }
                }
                serviceId = service.Id;
            }

            return true;
        }

        /// <summary>
        /// The affiliate is keyed by channel name, so channels with the same name share one. Both
        /// branches set the description to EPG_SOURCE_IS_EMPTY. Always returns true.
        /// </summary>
        private bool CreateAffiliate(string channelName, out long affiliateId )
        {
            UId affiliateUId = _database.GetAffiliateUId(channelName);

            Affiliate affiliate = affiliateUId.Target as Affiliate;
            if (affiliate != null)
            {
                affiliate.Description = Constants.EPG_SOURCE_IS_EMPTY;
                affiliateId = affiliate.Id;
            }
            else
            {
                affiliate = new Affiliate();
                affiliate.Description = Constants.EPG_SOURCE_IS_EMPTY;
                affiliate.Name = channelName;
                _objectStore.Add(affiliate);

                affiliateUId.Target = affiliate;
                affiliateUId.Update();

                affiliateId = affiliate.Id;
            }


            return true;
        }

        /// <summary>
        /// The key is carrier, satellite position, symbol rate and polarization. The tsid, onid and
        /// nid are applied only when creating, so an existing transponder keeps its ids even if
        /// different ones are passed. Returns false only when the satellite is missing.
        /// </summary>
        private bool CreateTransponder(long satelliteId, UInt16 tsid, UInt16 onid, UInt16 nid, uint carrierFrequency, out long transponderId)
        {
            bool result = false;

            transponderId = 0;

            DvbsSatellite satellite = _database.GetStoredObject<DvbsSatellite>(satelliteId); 
            if (satellite != null)
            {
                UId transponderUID = _database.GetTransponderUId(carrierFrequency, satellite.PositionEast, _dvblinkSymbolRate, _dvblinkPolarization);
                if (transponderUID.Target != null)
                {
                    transponderId = transponderUID.Target.Id;
                }
                else
                {
                    DvbsModulation modulation = new DvbsModulation(carrierFrequency, _dvblinkPolarization, _dvblinkSymbolRate);

                    DvbsTransponder transponder = new DvbsTransponder(modulation,tsid,onid,nid);

                    satellite.Transponders.Add(transponder);
 
                    transponderUID.Target = transponder;
                    transponderUID.Update();

                    transponderId = transponder.Id;
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Does nothing unless the main merged lineup, the device and the lineup are all found. It
        /// subscribes the device and sets the main lineup as primary provider of each of the
        /// device's subscribed lineups and as secondary provider of its scanned lineup. It then
        /// saves the device and runs FullMerge(false) on the main lineup.
        /// </summary>
        private void SubscribeDeviceToLineup(long deviceId, long lineupId)
        {
            long main_lineup_id;
            if (this._database.GetMainLineup(out main_lineup_id))
            {
                MergedLineup mainLineup = this._database.GetStoredObject<MergedLineup>(main_lineup_id);
                if (mainLineup != null)
                {
                    Device device = this._database.GetStoredObject<Device>(deviceId);
                    if (device != null)
                    {
                        Lineup fixedLineup = this._database.GetStoredObject<Lineup>(lineupId);
                        if (fixedLineup != null)
                        {

                            device.SubscribeToWmisLineup(fixedLineup);
                            device.Update();

                            if (mainLineup != null)
                            {
                                if (device.WmisLineups != null)
                                {
                                    foreach (Lineup wmisLineup in device.WmisLineups)
                                    {
                                        // The provider change is made inside the lineup's Update
                                        // callback rather than by assigning and saving separately.
                                        wmisLineup.Update(delegate
                                        {
                                            wmisLineup.PrimaryProvider = mainLineup;
                                        });
                                    }
                                }
                                if (device.ScannedLineup != null)
                                {
                                    device.ScannedLineup.Update(delegate
                                    {
                                        device.ScannedLineup.SecondaryProvider = mainLineup;
                                    });
                                }
                                device.Update();
                                mainLineup.FullMerge(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Written by catch blocks and by the not-found paths that set a message; read only through
        /// LastErrorMessage.
        /// </summary>
        private string _lastError;

        private MCDatabase _database;
        private ObjectStore _objectStore;
    }
}
