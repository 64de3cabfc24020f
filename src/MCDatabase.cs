/*
 * Wraps the Media Center object store for channel synchronization. It builds key strings for
 * satellites, transponders, services, merged channels, programs, affiliates and guide channels,
 * and resolves them with FindOrCreate, so repeated calls with the same parameters resolve to one
 * UId. It also writes and parses the DVBS:position:frequency:nid:tsid:sid text used for match
 * names and transport locator descriptions. Other members find the lineup of the first enabled
 * device group, list lineups and channels, and import or export MXF data. A single instance holds
 * the default store for every caller.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;

using Microsoft.MediaCenter.Pvr;
using Microsoft.MediaCenter.Store;
using Microsoft.MediaCenter.Store.MXF;
using Microsoft.MediaCenter.Satellites;
using Microsoft.MediaCenter.Tuners;
using Microsoft.MediaCenter.Guide;

namespace DVBLinkChannelSync
{
    internal sealed class MCDatabase
    {
        /// <summary>
        /// Created by the static initializer; the store reference is taken once and reused by every
        /// call.
        /// </summary>
        private static readonly MCDatabase _instance = new MCDatabase();
        private ObjectStore _objectStore;

        private MCDatabase()
        {
            _objectStore = Util.DefaultObjectStore;
        }

        public static MCDatabase Instance
        {
            get { return _instance; }
        }

        public ObjectStore MCDataStore
        {
            get { return _objectStore; }
        }

        /// <summary>
        /// For example, positionEast 192 gives !DvbsDataSet!DvbsSatellite[192].
        /// </summary>
        public UId GetSatelliteUId(long positionEast)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!DvbsDataSet!{0}", GetSatelliteUidString(positionEast))
              );
        }

        /// <summary>
        /// Merged-channel and service keys use the same frequency but different prefixes, so they
        /// resolve to different UIds.
        /// </summary>
        public UId GetDVBLinkMergedChannelUId(ulong frequency)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!DVBLinkMergedChannel!{0}", frequency)
              );
        }

        public UId GetChannelServiceUId(ulong frequency)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!DVBLinkService!{0}", frequency)
              );
        }

        /// <summary>
        /// dataTime is inserted as given, so one program keyed with differently formatted times
        /// gets different UIds.
        /// </summary>
        public UId GetProgramUId(long serviceId, string epgChannelId, string dataTime)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!MCProgram!{0}!{1}!{2}", serviceId, epgChannelId, dataTime)
              );
        }

        /// <summary>
        /// The transponder key is nested under the satellite key. For example, frequency 11494,
        /// position 192 and symbol rate 22000 give
        /// !DvbsDataSet!DvbsSatellite[192]!DvbsTransponder[11494,&lt;polarization name&gt;,22000].
        /// </summary>
        public UId GetTransponderUId(uint carrierFrequency, uint positionEast, uint symbolRate, DvbsPolarization polarization)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!DvbsDataSet!{0}!{1}",
                     GetSatelliteUidString(positionEast),
                     GetTransponderUIdString(carrierFrequency, symbolRate, polarization))
              );
        }

        /// <summary>
        /// Extends the transponder key with DvbsService[sid], so services on one transponder differ
        /// only in the last segment.
        /// </summary>
        public UId GetDvbsServiceUId(uint carrierFrequency, uint positionEast, int sid, uint symbolRate, DvbsPolarization polarization)
        {
            return _objectStore.UIds.FindOrCreate(
                 String.Format(CultureInfo.InvariantCulture, "!DvbsDataSet!{0}!{1}!{2}",
                     GetSatelliteUidString(positionEast),
                     GetTransponderUIdString(carrierFrequency, symbolRate, polarization),
                     GetDvbsServiceUIdString(sid))
              );
        }

        /// <summary>
        /// The name is lower-cased first, so affiliate names differing only in case share one UId.
        /// </summary>
        public UId GetAffiliateUId(string affiliateName)
        {
            return _objectStore.UIds.FindOrCreate(
                   String.Format(CultureInfo.InvariantCulture, "!Loaders!Glid!Affiliates!{0}",
                affiliateName.ToLower())
              );
        }

        /// <summary>
        /// Uses the lineup's own store rather than the cached one. Position is divided by 10 and
        /// printed with one decimal, and frequency is multiplied by 1000. For example, lineup GUID
        /// G, positionEast 192, nid 1, tsid 1107, sid 28006 and carrierFrequency 11494 give
        /// !Loaders!Glid!Channels for lineup G!1:1107:28006:Sat 19.2°E!11494000.
        /// </summary>
        public UId GetGlidChannelUId(long positionEast, ushort nid, ushort tsid, ushort sid, uint carrierFrequency, Lineup lineup)
        {
            return lineup.ObjectStore.UIds.FindOrCreate(
                   String.Format(CultureInfo.InvariantCulture, "!Loaders!Glid!Channels for lineup {0}!{1}:{2}:{3}:Sat {4:F1}°E!{5}",
                   lineup.StoredObjectGuid,
                   nid, tsid, sid, positionEast/10.0, carrierFrequency * 1000)
              );
        }

        /// <summary>
        /// The field order is position, frequency, nid, tsid, sid, which ParseChannelMatchName
        /// reads back; 192, 11494, 1, 1107 and 28006 give DVBS:192:11494:1:1107:28006.
        /// </summary>
        public string CreateChannelMatchName(long positionEast, ushort nid, ushort tsid, ushort sid, uint carrierFrequency)
        {
            return String.Format(CultureInfo.InvariantCulture, "DVBS:{0}:{1}:{2}:{3}:{4}",
                positionEast,
                carrierFrequency,
                nid, tsid, sid);
        }

        /// <summary>
        /// Returns false with all outputs zero when the pattern is absent; the match is unanchored,
        /// so text around it is ignored. Only digits are accepted, so a negative position never
        /// matches. A field above 65535 makes ushort.Parse throw out of this method.
        /// </summary>
        public bool ParseChannelMatchName(string matchName, out long positionEast, out ushort nid, out ushort tsid,
                                  out ushort sid, out uint carrierFrequency)
        {
            bool res = false;
            positionEast = 0;
            carrierFrequency = 0;
            nid = tsid = sid = 0;

            Match match = Regex.Match(matchName, @"DVBS:(?<POS_EAST>\d+):(?<FREQ>\d+):(?<NID>\d+):(?<TSID>\d+):(?<SID>\d+)");
            if (match.Success)
            {
                positionEast = long.Parse(match.Groups["POS_EAST"].Value);
                carrierFrequency = uint.Parse(match.Groups["FREQ"].Value);
                nid = ushort.Parse(match.Groups["NID"].Value);
                tsid = ushort.Parse(match.Groups["TSID"].Value);
                sid = ushort.Parse(match.Groups["SID"].Value);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Produces the same text as CreateChannelMatchName, and both parsers use the same pattern,
        /// so either parser reads either string.
        /// </summary>
        public string CreateTransportLocatorDescription(long positionEast, ushort nid, ushort tsid, ushort sid, uint carrierFrequency)
        {
            return String.Format(CultureInfo.InvariantCulture, "DVBS:{0}:{1}:{2}:{3}:{4}",
                positionEast,
                carrierFrequency,
                nid, tsid, sid);
        }

        public bool ParseTransportLocatorDescription(string descr_str, out long positionEast, out ushort nid, out ushort tsid,
                                                    out ushort sid, out uint carrierFrequency)
        {
            bool res = false;
            positionEast = 0;
            nid = tsid = sid = 0;
            carrierFrequency = 0;

            Match match = Regex.Match(descr_str, @"DVBS:(?<POS_EAST>\d+):(?<FREQ>\d+):(?<NID>\d+):(?<TSID>\d+):(?<SID>\d+)");
            if (match.Success)
            {
                positionEast = long.Parse(match.Groups["POS_EAST"].Value);
                carrierFrequency = uint.Parse(match.Groups["FREQ"].Value);
                nid = ushort.Parse(match.Groups["NID"].Value);
                tsid = ushort.Parse(match.Groups["TSID"].Value);
                sid = ushort.Parse(match.Groups["SID"].Value);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Keyed by satellite position alone, so each position maps to one low-noise-block UId.
        /// </summary>
        public String GetLowNoiseBlockUIdString(DvbsSatellite sat)
        {
            return String.Format(CultureInfo.InvariantCulture, "!DVBLinkLowNoiseBlock!{0}",sat.PositionEast);
        }

        public UId GetLowNoiseBlockUId(DvbsSatellite sat)
        {
            return _objectStore.UIds.FindOrCreate(GetLowNoiseBlockUIdString(sat));
        }

        /// <summary>
        /// Returns default(T), null for classes, when the id is unknown, the lookup throws, or the
        /// object is of another type. The cast goes through Object because an unconstrained T
        /// cannot be cast from StoredObject directly.
        /// </summary>
        public T GetStoredObject<T>(long objectId)
        {
            StoredObject obj = null;
            T res = default(T);

            try
            {
                obj = _objectStore[objectId];

                if (obj is T)
                {
                    res = (T)(Object)obj;
                }
            }
            catch (Exception)
            {
                res = default(T);
            }
            return res;
        }

        /// <summary>
        /// Returns the id of the object behind this frequency's merged-channel UId, but only if it
        /// is one of the main lineup's grid channels of an air, cable or Unknown type; otherwise it
        /// returns -1. FindOrCreate creates the UId if absent, in which case Target is null and the
        /// result is -1.
        /// </summary>
        public long GetDVBLinkMergedChannel(ulong frequency)
        {
            long res = -1;
            long curLineupId;

            UId uid = GetDVBLinkMergedChannelUId(frequency);
            if (uid.Target != null && GetMainLineup(out curLineupId))
            {
                MergedLineup curLineup = GetStoredObject<MergedLineup>(curLineupId);

                if (curLineup != null)
                {
                    List<long> grid_channel_ids = new List<long>();

                    List<Channel> gridChannels = curLineup.GetGridChannels();

                    foreach (Channel ch in gridChannels)
                    {
                        if (ch.ChannelType == ChannelType.AirAnalog
                        || ch.ChannelType == ChannelType.AirDigital
                        || ch.ChannelType == ChannelType.CableAnalog
                        || ch.ChannelType == ChannelType.CableDigital
                        || ch.ChannelType == ChannelType.Unknown)
                        {
                            grid_channel_ids.Add(ch.Id);
                        }
                    }

                    if (grid_channel_ids.Contains(uid.Target.Id))
                    {
                        res = uid.Target.Id;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Picks the first enabled device group in enumeration order. It returns false with
        /// lineupId 0 when no group is enabled or when that first enabled group has no lineup;
        /// later groups are not tried.
        /// </summary>
        public bool GetMainLineup(out long lineupId)
        {
            bool res = false;
            lineupId = 0;

            DeviceGroups devGroups = null;
            DeviceGroup curDevGroup = null;

            devGroups = new DeviceGroups(_objectStore);

            foreach (DeviceGroup grp in devGroups)
            {
                if (grp.IsEnabled)
                {
                    curDevGroup = grp;
                    break;
                }
            }

            if (curDevGroup != null && curDevGroup.Lineup != null)
            {
                lineupId = curDevGroup.Lineup.Id;
                res = true;
            }
            return res;
        }

        /// <summary>
        /// True when at least one region has a non-null Lineups collection, even an empty one. An
        /// exception returns false but keeps any ids already added.
        /// </summary>
        public bool GetWmisLineups(out List<long> lineupIds)
        {
            bool res = false;
            lineupIds = new List<long>();
            try
            {
                Regions regions = new Regions(_objectStore);
                foreach (Region reg in regions)
                {
                    if (reg.Lineups != null)
                    {
                        foreach (Lineup lup in reg.Lineups)
                        {
                            lineupIds.Add(lup.Id);
                        }
                        res = true;
                    }
                }
            }
            catch (Exception)
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Only the name is copied; lineupDesc is non-null even when the result is false.
        /// </summary>
        public bool GetLineupParams(long lineupId, out LineupDescription lineupDesc)
        {
            bool res = false;
            lineupDesc = new LineupDescription();

            try
            {
                Lineup lineup = GetStoredObject<Lineup>(lineupId);
                if (lineup != null)
                {
                    lineupDesc.Name = lineup.Name;
                    res = true;
                }
            }
            catch (Exception)
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Collects the ids of all the lineup's channels, not only the grid channels that
        /// GetDVBLinkMergedChannel filters.
        /// </summary>
        public bool GetLineupChannels(long lineupId, out List<long> channelIds)
        {
            bool res = false;
            channelIds = new List<long>();

            Lineup lineup = GetStoredObject<Lineup>(lineupId);
            if (lineup != null)
            {
                foreach (Channel chan in lineup.GetChannels())
                {
                    channelIds.Add(chan.Id);
                }
                res = true;
            }
            return res;
        }

        /// <summary>
        /// FileMode.Open throws on a missing file; that and any import error return false.
        /// </summary>
        public bool ImportMxf(string mxfPath)
        {
            bool res = true;
            try
            {
                using (FileStream fs = new FileStream(mxfPath, FileMode.Open))
                {
                    _objectStore.Import(fs, null);
                }
            }
            catch (Exception)
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Any error while creating the file or exporting returns false.
        /// </summary>
        public bool ExportMxf(string path)
        {
            bool res = true;
            try
            {
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(path))
                {
                    MxfExporter.Export(_objectStore, xmlWriter, true);
                    xmlWriter.Close();
                }
            }
            catch (Exception)
            {
                res = false;
            }

            return res;
        }

        private string GetDvbsServiceUIdString(int sid)
        {
            return String.Format(CultureInfo.InvariantCulture, "DvbsService[{0}]", sid);
        }

        private string GetSatelliteUidString(long positionEast)
        {
            return String.Format(CultureInfo.InvariantCulture, "DvbsSatellite[{0}]", positionEast);
        }

        /// <summary>
        /// The output order is frequency, polarization, symbol rate, which differs from the
        /// parameter order.
        /// </summary>
        private string GetTransponderUIdString(uint carrierFrequency, uint symbolRate, DvbsPolarization polarization)
        {
            return String.Format(CultureInfo.InvariantCulture, "DvbsTransponder[{0},{1},{2}]",
                     carrierFrequency, polarization, symbolRate);
        }

        /// <summary>
        /// Filled by GetLineupParams.
        /// </summary>
        public class LineupDescription
        {
            public string Name;
        }
    }
}
