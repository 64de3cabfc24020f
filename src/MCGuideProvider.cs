/*
 * Connects channels identified by a frequency number to the Media Center guide store. A frequency
 * resolves either to a merged channel through GetDVBLinkMergedChannel, or straight to a Service
 * through GetChannelServiceUId. The public methods read and write the service's schedule entries
 * and programmes, create and cancel recording requests through the Scheduler, and swap a merged
 * channel's primary channel with a channel from a WMIS lineup. EPG writes pass through
 * UpdateScheduleEntry or CleanupDVBLinkServiceEPGData plus CreateScheduleEntry, then UpdateProgram
 * and SetProgramFields. EPG reads pass through CreateScheduleEntryInfo and SetProgramInfoFields,
 * with times exchanged as seconds since 1970-01-01. The recording and lookup methods swallow
 * exceptions and return false or null, while the EPG-write and channel-merge methods let them
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Pvr;
using Microsoft.MediaCenter.Store;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// Every instance works on the single MCDatabase instance and its object store. All reads and
    /// writes in this class go through those two handles, so instances hold no data of their own.
    /// </summary>
    internal class MCGuideProvider
    {
        /// <summary>
        /// Source of the lookups that turn a frequency into merged channel, service, lineup and
        /// programme identifiers.
        /// </summary>
        private MCDatabase _database;
        /// <summary>
        /// Store passed to every collection and Scheduler this class creates, so all of them see
        /// the same objects.
        /// </summary>
        private ObjectStore _objectStore;

        /// <summary>
        /// Creates a WDSHelper only to call NotifyIndexerItemsChanged, and disposes it at once
        /// through the using block.
        /// </summary>
        public static void StartIndexer()
        {
            using (WDSHelper helper = new WDSHelper())
                helper.NotifyIndexerItemsChanged();
        }

        /// <summary>
        /// Both fields are set here and never reassigned, so a provider built before the database
        /// is ready keeps whatever MCDatabase.Instance returned at that time.
        /// </summary>
        public MCGuideProvider()
        {
            _database = MCDatabase.Instance;
            _objectStore = _database.MCDataStore;
        }

        /// <summary>
        /// Walks every recording without tags and keeps those that have a request, whose request is
        /// not complete, whose requested programme will record, and whose state is Initializing,
        /// Recording or Scheduled. Each kept recording is matched to the caller's frequency list
        /// through the first UId of its channel. The result is built with CreateScheduleEntryInfo
        /// and tagged with that frequency. Returns null instead of a partial list if anything
        /// throws.
        /// </summary>
        public List<ScheduleEntryInfo> GetRecordings(List<long> channels)
        {
            List<ScheduleEntryInfo> result = new List<ScheduleEntryInfo>();
            try
            {
                using (Recordings recordings = new Recordings(_objectStore))
                    foreach (Recording item in recordings.HavingNoTags())
                        if (item.Request != null && !item.Request.Complete && item.RequestedProgram.WillRecord)
                            if (item.State == RecordingState.Initializing || item.State == RecordingState.Recording || item.State == RecordingState.Scheduled)
                            {
                                long frequency;
                                // The first UId's IdValue is read as the channel's frequency:
                                // "538000" parses to 538000. A value that does not parse leaves
                                // frequency at 0, so that recording is kept only if 0 is in the
                                // list.
                                long.TryParse(item.Channel.UIds.First.IdValue, out frequency);
                                if (channels.Contains(frequency))
                                {
                                    ScheduleEntryInfo entry = CreateScheduleEntryInfo(item.ScheduleEntry);
                                    // Overwrites the channel id with the frequency that matched,
                                    // so callers can key the entry by the number they passed in.
                                    entry.ChannelID = frequency.ToString();
                                    result.Add(entry);
                                }
                            }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Records an existing guide entry on the merged channel mapped to the frequency. Returns
        /// false when the entry id is unknown, when the frequency maps to -1 (no channel), when the
        /// merged channel is missing, or when any step throws. Returns true once UpdateAndSchedule
        /// has run. The Scheduler and ProgramContents collections are disposed when the method
        /// leaves.
        /// </summary>
        public bool SetRecording(long frequency, long scheduleId, bool isRecurring)
        {
            bool result = false;
            try
            {
                ScheduleEntry entry = _database.GetStoredObject<ScheduleEntry>(scheduleId);
                if (entry != null)
                {
                    long primaryChannelId = _database.GetDVBLinkMergedChannel((ulong)frequency);
                    if (primaryChannelId != -1)
                    {
                        MergedChannel primaryChannel = _database.GetStoredObject<MergedChannel>(primaryChannelId);
                        if (primaryChannel != null)
                        {
                            using (Scheduler scheduler = new Scheduler(_objectStore, ScheduleConflictSource.Guide))
                            {
                                using (ProgramContents programContents = new ProgramContents(_objectStore))
                                {
                                    // Runs before FindOrCreate, so the content objects for the
                                    // entry's programme already exist when the entry's own content
                                    // is looked up.
                                    programContents.EnsureAllCreated(entry.Program);
                                    ProgramContent programContent = programContents.FindOrCreate(entry);

                                    Request request = null;
                                    if (isRecurring)
                                    {
                                        RequestedProgram requestedProgram = null;
                                        if (programContent != null)
                                        {
                                            // Copied to a list so the loop reads a fixed snapshot
                                            // of the content's requested programmes.
                                            List<RequestedProgram> requestedPrograms = programContent.RequestedPrograms.ToList();
                                            foreach (RequestedProgram program in requestedPrograms)
                                            {
                                                // The first requested programme whose request is
                                                // still open is passed to the series request. When
                                                // none is open, a fresh series request is built from
                                                // the entry and channel alone.
                                                if (!program.Request.Complete)
                                                {
                                                    requestedProgram = program;
                                                    break;
                                                }
                                            }
                                        }

                                        if (requestedProgram != null)
                                            request = scheduler.CreateSeriesRequest(requestedProgram, entry, primaryChannel);
                                        else
                                            request = scheduler.CreateSeriesRequest(entry, primaryChannel);
                                    }
                                    else
                                        request = scheduler.CreateOneTimeRequest(entry, primaryChannel);

                                    // Links the request, new or series, to the programme content.
                                    // The closure below captures this object so that
                                    // NeedToSchedule runs inside the request's UpdateAndSchedule.
                                    RequestedProgram requestedProgramToSchedule =
                                        scheduler.RequestedPrograms.FindOrCreate(request, programContent);

                                    request.UpdateAndSchedule(() =>
                                    {
                                        requestedProgramToSchedule.NeedToSchedule();
                                    }, scheduler);
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Creates a manual recording from raw time values: startTime in seconds since 1970-01-01
        /// and duration in seconds. For example, startTime 3600 and duration 1800 give a 30 minute
        /// recording starting at 01:00 on that date. A null or empty title is replaced with the
        /// localized manual-recording string. Returns false when the frequency is not mapped or the
        /// merged channel is missing.
        /// </summary>
        public bool SetRecording(long frequency, string title, long startTime, int duration, bool isRecurring)
        {
            bool result = false;

            try
            {
                long primaryChannelId = _database.GetDVBLinkMergedChannel((ulong)frequency);
                if (primaryChannelId != -1)
                {
                    MergedChannel primaryChannel = _database.GetStoredObject<MergedChannel>(primaryChannelId);
                    if (primaryChannel != null)
                    {
                        using (Scheduler scheduler = new Scheduler(_objectStore, ScheduleConflictSource.Guide))
                        {
                            // The epoch value is already UTC, as the store keeps its times.
                            DateTime start = new DateTime(1970, 1, 1).Add(TimeSpan.FromSeconds(startTime));

                            if (string.IsNullOrEmpty(title))
                                title = Localization.GetString(Localization.IDS_MANUAL_RECORDING);

                            // duration is multiplied by the long TicksPerSecond, so the product is
                            // computed as long: 7200 seconds gives 72,000,000,000 ticks, which is
                            // two hours. The language passed is the current culture's LCID.
                            ManualRequest manualRequest = scheduler.CreateManualRequest(start,
                                new TimeSpan(duration * TimeSpan.TicksPerSecond),
                                primaryChannel,
                                title,
                                Localization.GetString(Localization.IDS_MANUAL_RECORDING_EXT),
                                string.Empty,
                                string.Empty,
                                System.Globalization.CultureInfo.CurrentCulture.LCID,
                                isRecurring);

                            // Read before scheduling so the closure calls NeedToSchedule on the
                            // requested programme the manual request was created with.
                            RequestedProgram requestedProgram = manualRequest.RequestedProgram;
                            manualRequest.UpdateAndSchedule(() =>
                            {
                                requestedProgram.NeedToSchedule();
                            }, scheduler);

                            result = true;
                        }
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Cancels the open requests attached to the entry's programme content. With isRecurring,
        /// only requests marked recurring are cancelled, as whole requests. Without it, every open
        /// requested programme is cancelled, and a recording in progress is stopped. Returns true
        /// whenever the entry and its content exist, even if nothing matched. Returns false when
        /// either is missing or a call throws.
        /// </summary>
        public bool ResetRecording(long scheduleId, bool isRecurring)
        {
            bool result = false;

            try
            {
                ScheduleEntry entry = _database.GetStoredObject<ScheduleEntry>(scheduleId);
                if (entry != null)
                {
                    ProgramContent content = entry.ProgramContent;
                    if (content != null)
                    {
                        // A snapshot is taken because the loop cancels items, which changes the
                        // request state the content reports.
                        List<RequestedProgram> requestedPrograms = content.RequestedPrograms.ToList();

                        foreach (RequestedProgram requestedProgram in requestedPrograms)
                        {
                            // Completed requests are skipped in both modes, so calling this twice
                            // on the same entry only acts on what is still open.
                            if (!requestedProgram.Request.Complete)
                            {
                                if (isRecurring)
                                {
                                    if (requestedProgram.Request.IsRecurring)
                                        requestedProgram.Request.Cancel(true);
                                }
                                else
                                {
                                    // The requested programme is cancelled whether or not it has
                                    // a scheduled recording yet.
                                    requestedProgram.Cancel(true, true);
                                    // Checked after the cancel. Only a recording in the Recording
                                    // state is stopped, through a short-lived PvrServiceSession; a
                                    // scheduled one is left to the cancel.
                                    if (requestedProgram.ScheduledRecording != null && requestedProgram.ScheduledRecording.State == RecordingState.Recording)
                                    {
                                        using (PvrServiceSession session = new PvrServiceSession())
                                            session.StopRecording(requestedProgram.ScheduledRecording);
                                    }
                                }
                            }
                        }

                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Splits the id on "::" and drops empty pieces, so "A::::B" yields two parts. The id is
        /// accepted when the part count equals MCE_EPG_CHANNEL_ID_PARTS and the third part equals
        /// MCE_EPG_SOURCE_NAME, ignoring case; the first two parts then become provider and
        /// channel. The out values stay empty on any mismatch, and any exception, such as a null
        /// id, gives false.
        /// </summary>
        public bool IsMCEPGChannelId(string epgChannelId, out string providerName, out string channelName)
        {
            bool result = false;
            providerName = string.Empty;
            channelName = string.Empty;

            try
            {
                string[] parts = epgChannelId.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == Constants.MCE_EPG_CHANNEL_ID_PARTS && string.Compare(Constants.MCE_EPG_SOURCE_NAME, parts[2], true) == 0)
                {
                    providerName = parts[0];
                    channelName = parts[1];

                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reads the EPG channel id stored in the Affiliate description of the service found for
        /// the frequency. Returns an empty string when the service UId has no target.
        /// SetEpgChannelId writes the same field.
        /// </summary>
        public string GetEpgChannelId(long frequency)
        {
            String epgChannelId = String.Empty;

            UId serviceId = _database.GetChannelServiceUId((ulong)frequency);
            if (serviceId.Target != null)
            {
                Service service = serviceId.Target as Service;
                epgChannelId = service.Affiliate.Description;
            }

            return epgChannelId;
        }

        /// <summary>
        /// Stores the id in the same Affiliate description that GetEpgChannelId reads.
        /// Affiliate.Update persists it; the service itself is not updated. Does nothing when the
        /// frequency has no service.
        /// </summary>
        public void SetEpgChannelId(long frequency, string epgChannelId)
        {
            UId serviceId = _database.GetChannelServiceUId((ulong)frequency);
            if (serviceId.Target != null)
            {
                Service service = serviceId.Target as Service;
                service.Affiliate.Description = epgChannelId;
                service.Affiliate.Update();
            }
        }

        /// <summary>
        /// Removes the whole guide of the service. ScheduleEndTime is reset first, and the private
        /// overload's final service.Update persists that reset together with the detached entries.
        /// </summary>
        public void CleanupDVBLinkServiceEPGData(long frequency)
        {
            UId serviceId = _database.GetChannelServiceUId((ulong)frequency);
            if (serviceId.Target != null)
            {
                Service service = serviceId.Target as Service;
                service.ScheduleEndTime = DateTime.MinValue;
                CleanupDVBLinkServiceEPGData(service, service.ScheduleEntries.ToList());
            }
        }

        /// <summary>
        /// Returns null when no service is found, and also when GetEPGData fails. Otherwise returns
        /// the service's entries from ten days ago onward.
        /// </summary>
        public List<ScheduleEntryInfo> GetServiceEPGInfo(long frequency)
        {
            List<ScheduleEntryInfo> entries = null;

            Service service = GetChannelService(frequency);
            if (service != null)
            {
                entries = GetEPGData(service);
            }

            return entries;
        }

        /// <summary>
        /// Same service lookup as GetServiceEPGInfo, but only entries whose programme title
        /// contains the keywords and that have not ended yet.
        /// </summary>
        public List<ScheduleEntryInfo> GetServiceEPGInfoByKey(long frequency, string keywords)
        {
            List<ScheduleEntryInfo> entries = null;

            Service service = GetChannelService(frequency);
            if (service != null)
            {
                entries = FindEPGDataByKey(service, keywords);
            }

            return entries;
        }

        /// <summary>
        /// First gathers the ids of every service that airs a not-yet-ended entry of a programme
        /// whose title contains the keywords. Then returns each caller frequency whose service is
        /// in that set, in the caller's order. Example: if the matches are on services 5 and 9, and
        /// frequencies 100 and 200 map to services 9 and 7, the result is just 100. Null on any
        /// exception.
        /// </summary>
        public List<long> GetDVBLinkChannelsByProgramKey(string keywords, List<long> channels)
        {
            List<long> result = new List<long>();
            List<long> services = new List<long>();
            DateTime now = DateTime.Now.ToUniversalTime();
            try
            {
                using (Programs programs = new Programs(_objectStore))
                {
                    foreach (Program program in programs.WithTitleContaining(keywords))
                    {
                        List<ScheduleEntry> entries = program.ScheduleEntries.ToList();
                        foreach (ScheduleEntry entry in entries)
                        {
                            // services is a plain list, so the Contains check is what keeps each
                            // service id in it only once.
                            if (!services.Contains(entry.Service.Id) && entry.EndTime > now)
                                services.Add(entry.Service.Id);
                        }
                    }

                    foreach (long channelFrequency in channels)
                    {
                        Service service = GetChannelService(channelFrequency);
                        if (service != null && services.Contains(service.Id))
                            result.Add(channelFrequency);
                    }
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Replaces the stored guide of one service with incoming programmes. First, entries that
        /// ended by the cutoff ten days back are removed. Then each newer programme is either
        /// updated in place or written as a new entry after clearing its time slot. Finally
        /// ScheduleEndTime is recomputed and the service saved. Nothing happens when the frequency
        /// has no service or the list is empty. Exceptions from the store are not caught here.
        /// </summary>
        public void SetDVBLinkServiceEPGData(long frequency, string epgChannelId, List<ProgramInfo> programs)
        {
            UId serviceId = _database.GetChannelServiceUId((ulong)frequency);
            if (serviceId.Target != null && programs.Count > 0)
            {
                Service service = serviceId.Target as Service;

                // Local time minus ten days, converted to UTC so it compares directly with the UTC
                // epoch-based start times built below.
                DateTime cutoff = DateTime.Now.Subtract(new TimeSpan(TimeSpan.TicksPerDay * 10)).ToUniversalTime();

                ScheduleEntry[] entries = service.GetScheduleEntriesBetween(DateTime.MinValue, cutoff);
                List<ScheduleEntry> delEntries = new List<ScheduleEntry>();
                // The EndTime check limits deletion to entries that had fully ended by the cutoff,
                // whatever the range query returned.
                foreach (ScheduleEntry entry in entries)
                {
                    if (entry.EndTime <= cutoff)
                        delEntries.Add(entry);
                }

                CleanupDVBLinkServiceEPGData(service, delEntries);

                foreach (ProgramInfo programItem in programs)
                {
                    DateTime startTime = new DateTime(1970, 1, 1).Add(TimeSpan.FromSeconds(programItem.StartTime));
                    // Because of short-circuit evaluation, programmes at or before the cutoff are
                    // skipped without touching the store. UpdateScheduleEntry returns true only
                    // when a programme with the same key and the same duration already exists. In
                    // that case only its fields are refreshed and no new entry is made.
                    if (startTime > cutoff && !UpdateScheduleEntry(service, programItem, epgChannelId))
                    {
                        DateTime endTime = startTime + TimeSpan.FromSeconds(programItem.Duration);
                        // Whatever the range query returns for the programme's slot is removed
                        // before the new entry is added. Example: start stays 20:00 but duration
                        // changes from 1800 to 3600. The update is refused, the old entry in 20:00
                        // to 21:00 is removed and its programme UId cleared, so
                        // CreateScheduleEntry finds an empty key and builds a new programme.
                        entries = service.GetScheduleEntriesBetween(startTime, endTime);
                        if (entries.Length > 0)
                            CleanupDVBLinkServiceEPGData(service, entries.ToList());

                        CreateScheduleEntry(service, programItem, epgChannelId);
                    }
                }

                // Reset first so a service left with no entries ends with MinValue. Otherwise it
                // takes the end time of the entry that Last() returns.
                service.ScheduleEndTime = DateTime.MinValue;
                if (!service.ScheduleEntries.Empty)
                {
                    ScheduleEntry entry = service.ScheduleEntries.Last();
                    if (entry != null)
                        service.ScheduleEndTime = entry.EndTime;
                }

                service.Update();
            }
        }

        /// <summary>
        /// Makes the WMIS channel found by provider lineup name and call sign the primary channel
        /// of the merged channel for this frequency. The previous primary is kept as a secondary.
        /// Nothing changes if any lookup fails. CleanupDVBLinkChannelWMIS performs the reverse
        /// swap.
        /// </summary>
        public void SetDVBLinkChannelWMIS(long frequency, string providerName, string channelName)
        {
            long wmisId;
            if (FindWMIS(providerName, channelName, out wmisId))
            {
                Channel serviceChannel = _database.GetStoredObject<Channel>(wmisId);
                if (serviceChannel != null)
                {
                    long primaryChannelId = _database.GetDVBLinkMergedChannel((ulong)frequency);
                    if (primaryChannelId != -1)
                    {
                        MergedChannel mergedChannel = _database.GetStoredObject<MergedChannel>(primaryChannelId);
                        if (mergedChannel != null)
                        {
                            // Saved before the assignment below overwrites it, so the old primary
                            // can be re-added as a secondary.
                            Channel primaryChannel = mergedChannel.PrimaryChannel;

                            mergedChannel.PrimaryChannel = serviceChannel;
                            mergedChannel.AddSecondaryChannel(primaryChannel);
                            // FullMerge runs after the primary and secondary are swapped. The
                            // merged channel and then its lineup are saved.
                            mergedChannel.FullMerge();
                            mergedChannel.Update();
                            mergedChannel.Lineup.Update();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Undoes SetDVBLinkChannelWMIS. This runs only when the merged channel has secondaries and
        /// either it or its primary is of type Ota. The first secondary is removed and made primary
        /// again, and its call sign is copied. Its number and subnumber fields are copied only when
        /// its Number is above 0, so a secondary numbered 0 leaves the current numbering in place.
        /// </summary>
        public void CleanupDVBLinkChannelWMIS(long frequency)
        {
            long primaryChannelId = _database.GetDVBLinkMergedChannel((ulong)frequency);
            if (primaryChannelId != -1)
            {
                MergedChannel mergedChannel = _database.GetStoredObject<MergedChannel>(primaryChannelId);
                if (mergedChannel != null && !mergedChannel.IsSecondaryChannelListEmpty())
                {
                    if (mergedChannel.ChannelType == ChannelType.Ota || mergedChannel.PrimaryChannel.ChannelType == ChannelType.Ota)
                    {
                        Channel secondaryChannel = mergedChannel.SecondaryChannels.First;
                        mergedChannel.RemoveSecondaryChannel(secondaryChannel);

                        mergedChannel.PrimaryChannel = secondaryChannel;
                        mergedChannel.CallSign = secondaryChannel.CallSign;
                        if (secondaryChannel.Number > 0)
                        {
                            mergedChannel.Number = secondaryChannel.Number;
                            mergedChannel.OriginalNumber = secondaryChannel.OriginalNumber;
                            mergedChannel.SubNumber = secondaryChannel.SubNumber;
                            mergedChannel.OriginalSubNumber = secondaryChannel.OriginalSubNumber;
                        }

                        mergedChannel.FullMerge();
                        mergedChannel.Update();
                        mergedChannel.Lineup.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same WMIS lookup as SetDVBLinkChannelWMIS and returns the found channel's
        /// number. channelNumber stays -1 and the result is false when the provider, the call sign
        /// or the stored channel is not found.
        /// </summary>
        public bool GetWMISChannelParam(string providerName, string channelName, out int channelNumber)
        {
            channelNumber = -1;
            long wmisId;
            if (FindWMIS(providerName, channelName, out wmisId))
            {
                Channel serviceChannel = _database.GetStoredObject<Channel>(wmisId);
                if (serviceChannel != null)
                {
                    channelNumber = serviceChannel.ChannelNumber.Number;
                    return true;
                }
            }

            return false;
        }

        // privates

        private void CleanupDVBLinkServiceEPGData(Service channelService, List<ScheduleEntry> entries)
        {
            // For each entry, clears every UId that points at its programme, so GetProgramUId
            // lookups no longer resolve to it. The entry is then detached from its service and
            // programme inside Update, and unlocked. The UIds are handled first because
            // entry.Program is set to null afterwards. The service is saved once at the end, even
            // for an empty list.
            foreach (ScheduleEntry entry in entries)
            {
                List<UId> uids = entry.Program.UIds.ToList();
                foreach (UId uid in uids)
                {
                    uid.Target = null;
                    uid.Update();
                }

                entry.Update(() =>
                {
                    entry.Service = null;
                    entry.Program = null;
                    entry.Unlock();
                });
            }

            channelService.Update();
        }

        /// <summary>
        /// A programme matches when its title contains the keywords. Only its entries on this
        /// service's id that end after the current UTC time are converted. Returns null instead of
        /// a partial list on any exception.
        /// </summary>
        private List<ScheduleEntryInfo> FindEPGDataByKey(Service channelService, string keywords)
        {
            List<ScheduleEntryInfo> entries = new List<ScheduleEntryInfo>();
            DateTime now = DateTime.Now.ToUniversalTime();
            try
            {
                using (Programs programs = new Programs(_objectStore))
                    foreach (Program program in programs.WithTitleContaining(keywords))
                    {
                        List<ScheduleEntry> scheduleEntries = program.ScheduleEntries.ToList();
                        foreach (ScheduleEntry entry in scheduleEntries)
                        {
                            if (entry.Service.Id == channelService.Id && entry.EndTime > now)
                                entries.Add(CreateScheduleEntryInfo(entry));
                        }
                    }

            }
            catch
            {
                entries = null;
            }

            return entries;
        }

        /// <summary>
        /// Searches every WMIS lineup whose name equals providerName, ignoring case. Within such a
        /// lineup it looks for a stored channel whose call sign equals channelName, also ignoring
        /// case. The first match wins and its id is returned. wmisId stays 0 and the result is
        /// false when nothing matches.
        /// </summary>
        private bool FindWMIS(string providerName, string channelName, out long wmisId)
        {
            wmisId = 0;
            List<long> channels;

            _database.GetWmisLineups(out channels);

            foreach (long lineupId in channels)
            {
                MCDatabase.LineupDescription desc;
                _database.GetLineupParams(lineupId, out desc);
                if (string.Compare(providerName, desc.Name, true) == 0)
                {
                    List<long> ids;
                    _database.GetLineupChannels(lineupId, out ids);
                    foreach (long id in ids)
                    {
                        Channel channel = _database.GetStoredObject<Channel>(id);
                        if (channel != null && string.Compare(channelName, channel.CallSign, true) == 0)
                        {
                            wmisId = id;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Programmes are keyed by service id, EPG channel id and the start time in seconds as a
        /// string. A programme and entry are created only when that key has no target, so a second
        /// call for the same key adds nothing. It still returns true; false means an exception was
        /// caught.
        /// </summary>
        private bool CreateScheduleEntry(Service service, ProgramInfo programItem, string epgChannelId)
        {
            bool result = true;
            try
            {
                UId uid = _database.GetProgramUId(service.Id, epgChannelId, programItem.StartTime.ToString());
                if (uid.Target == null)
                {
                    using (Programs programs = new Programs(_objectStore))
                    {
                        Program program = new Program();
                        // Added to the Programs collection before UpdateProgram sets its fields
                        // and roles, and before the key's UId is pointed at it.
                        programs.Add(program);
                        UpdateProgram(program, programItem);
                        uid.Target = program;
                        uid.Update();

                        using (ScheduleEntries entries = new ScheduleEntries(_objectStore))
                        {
                            // The epoch value is stored unconverted, in UTC as the store keeps its
                            // times and as the caller compared it.
                            DateTime startTime = new DateTime(1970, 1, 1).Add(TimeSpan.FromSeconds(programItem.StartTime));
                            // End is start plus Duration seconds, so the span passed to the entry
                            // is exactly Duration seconds. Example: 1800 gives 30 minutes.
                            DateTime endTime = startTime.AddSeconds(programItem.Duration);

                            ScheduleEntry entry = new ScheduleEntry(
                                program,
                                service,
                                startTime,
                                endTime - startTime,
                                1,
                                3);

                            entries.Add(entry);
                            // The HD, repeat and premiere flags are set on the entry after it is
                            // added, and saved by the Update that follows.
                            SetScheduleEntryFields(entry, programItem);
                            entry.Update();
                        }
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Looks up the programme under the same key CreateScheduleEntry uses. It is refreshed only
        /// when the incoming duration equals the duration in seconds of its first schedule entry.
        /// Example: 1800 against a 30 minute entry refreshes it, while 1801 does not. Only
        /// programme fields change on this path; the entry's flags are not rewritten. False covers
        /// no match, a different duration, and any exception.
        /// </summary>
        private bool UpdateScheduleEntry(Service service, ProgramInfo programItem, string epgChannelId)
        {
            bool result = false;

            try
            {
                // get program
                UId uid = _database.GetProgramUId(service.Id, epgChannelId, programItem.StartTime.ToString());
                if (uid.Target != null)
                {
                    Program program = uid.Target as Program;
                    if (programItem.Duration == program.ScheduleEntries.First.Duration.TotalSeconds)
                    {
                        UpdateProgram(program, programItem);
                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Anything not flagged as a movie is linked to a SeriesInfo found or created by its title
        /// and marked as a series. Movies keep whatever series link they had. The fields are then
        /// copied over and saved.
        /// </summary>
        private void UpdateProgram(Program program, ProgramInfo programInfo)
        {
            if (!programInfo.IsMovie)
            {
                using (SeriesInfos seriesInfos = new SeriesInfos(_objectStore))
                {
                    SeriesInfo seriesInfo = seriesInfos.FindOrCreateSeriesInfo(programInfo.Name, true);
                    program.Series = seriesInfo;
                    program.IsSeries = true;
                }
            }

            SetProgramFields(program, programInfo);
            program.Update();
        }

        /// <summary>
        /// Copies the guide fields onto the programme. Each people field is a "/"-separated list:
        /// "Ann / Bob" yields the names "Ann" and "Bob" after trimming. Every name gets a Person
        /// found or created by name, and a new role object of the matching kind linking it to this
        /// programme. Empty pieces are dropped, so an empty string creates no roles.
        /// </summary>
        private void SetProgramFields(Program program, ProgramInfo programItem)
        {
            program.Title = programItem.Name;
            program.Description = programItem.ShortDesc;
            program.EpisodeTitle = programItem.Subname;
            program.Actors = programItem.Actors;
            string[] people = programItem.Actors.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (people.Length > 0)
            {
                foreach (string item in people)
                {
                    using (People mcPeople = new People(_objectStore))
                    {
                        Person person = mcPeople.FindOrCreate(item.Trim());
                        ActorRole role = new ActorRole();
                        _objectStore.Add(role);
                        role.Person = person;
                        role.Program = program;
                        role.Update();
                    }
                }
            }

            program.Directors = programItem.Directors;
            string[] directors = programItem.Directors.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (directors.Length > 0)
            {
                foreach (string item in directors)
                {
                    using (People mcPeople = new People(_objectStore))
                    {
                        Person person = mcPeople.FindOrCreate(item.Trim());
                        DirectorRole role = new DirectorRole();
                        _objectStore.Add(role);
                        role.Person = person;
                        role.Program = program;
                        role.Update();
                    }
                }
            }

            program.GuestActors = programItem.Guests;
            string[] guests = programItem.Guests.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (guests.Length > 0)
            {
                foreach (string item in guests)
                {
                    using (People mcPeople = new People(_objectStore))
                    {
                        Person person = mcPeople.FindOrCreate(item.Trim());
                        GuestActorRole role = new GuestActorRole();
                        _objectStore.Add(role);
                        role.Person = person;
                        role.Program = program;
                        role.Update();
                    }
                }
            }

            program.Producers = programItem.Producers;
            string[] producers = programItem.Producers.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (producers.Length > 0)
            {
                foreach (string item in producers)
                {
                    using (People mcPeople = new People(_objectStore))
                    {
                        Person person = mcPeople.FindOrCreate(item.Trim());
                        ProducerRole role = new ProducerRole();
                        _objectStore.Add(role);
                        role.Person = person;
                        role.Program = program;
                        role.Update();
                    }
                }
            }

            program.Writers = programItem.Writers;
            string[] writers = programItem.Writers.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (writers.Length > 0)
            {
                foreach (string item in writers)
                {
                    using (People mcPeople = new People(_objectStore))
                    {
                        Person person = mcPeople.FindOrCreate(item.Trim());
                        WriterRole role = new WriterRole();
                        _objectStore.Add(role);
                        role.Person = person;
                        role.Program = program;
                        role.Update();
                    }
                }
            }

            // Keyword pieces are not trimmed, unlike names, so "news/ sport" gives "news" and "
            // sport". The Contains check keeps a keyword from being added twice to the programme.
            string[] keywords = programItem.Keywords.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (keywords.Length > 0)
            {
                using (Keywords mcKeywords = new Keywords(_objectStore))
                {
                    foreach (string item in keywords)
                    {
                        Keyword keyword = mcKeywords.FindOrCreate(item);
                        if (!program.Keywords.Contains(keyword))
                            program.Keywords.Add(keyword);
                    }
                }
            }

            program.Language = programItem.Language;
            // A new GuideImage is created and added to the store only for a non-empty image URL.
            // An empty URL leaves any existing image in place.
            if (!string.IsNullOrEmpty(programItem.Image))
            {
                program.GuideImage = new GuideImage();
                program.GuideImage.ImageUrl = programItem.Image;
                _objectStore.Add(program.GuideImage);
            }

            program.Year = programItem.Year;
            program.EpisodeNumber = programItem.EpisodeNum;
            program.SeasonNumber = programItem.SeasonNum;
            // Scaled to half stars, for example 7 of 10 gives 5 of 8. A max of 0 is treated as 1
            // to avoid dividing by zero.
            program.HalfStars = programItem.StarsNum * Constants.MCE_MAX_HALF_STARS / (programItem.StarsMaxNum != 0 ? programItem.StarsMaxNum : 1);
            program.IsAction = programItem.IsAction;
            program.HasAdult = programItem.IsAdult;
            program.IsComedy = programItem.IsComedy;
            program.IsDocumentary = programItem.IsDocumentary;
            program.IsDrama = programItem.IsDrama;
            program.IsEducational = programItem.IsEducational;
            program.IsHorror = programItem.IsHorror;
            program.IsKids = programItem.IsKids;
            program.IsMovie = programItem.IsMovie;
            program.IsMusic = programItem.IsMusic;
            program.IsNews = programItem.IsNews;
            program.IsReality = programItem.IsReality;
            program.IsRomance = programItem.IsRomance;
            program.IsSerial = programItem.IsSerial;
            program.IsScienceFiction = programItem.IsScifi;
            program.IsSoap = programItem.IsSoap;
            program.IsSpecial = programItem.IsSpecial;
            program.IsSports = programItem.IsSports;
            program.IsThriller = programItem.IsThriller;
        }

        /// <summary>
        /// These three flags belong to the schedule entry rather than the programme, since each
        /// airing can differ.
        /// </summary>
        private void SetScheduleEntryFields(ScheduleEntry entry, ProgramInfo programItem)
        {
            entry.IsHdtv = programItem.IsHdtv;
            entry.IsRepeatFlag = programItem.IsRepeat;
            entry.IsPremiere = programItem.IsPremiere;
        }

        /// <summary>
        /// Takes every entry from ten days before now, converted to UTC, with no upper bound. This
        /// is the same window SetDVBLinkServiceEPGData keeps. Returns null if any conversion
        /// throws.
        /// </summary>
        private List<ScheduleEntryInfo> GetEPGData(Service service)
        {
            List<ScheduleEntryInfo> entries = new List<ScheduleEntryInfo>();
            try
            {
                DateTime dtStart = DateTime.Now.Subtract(new TimeSpan(TimeSpan.TicksPerDay * 10)).ToUniversalTime();
                ScheduleEntry[] scheduleEntries = service.GetScheduleEntriesBetween(dtStart, DateTime.MaxValue);
                foreach (ScheduleEntry item in scheduleEntries)
                    entries.Add(CreateScheduleEntryInfo(item));
            }
            catch
            {
                entries = null;
            }

            return entries;
        }

        /// <summary>
        /// The ID is the store id of the entry, which SetRecording and ResetRecording accept back
        /// as scheduleId. IsRecord is set when any untagged recording of the programme content
        /// passes the same open and state checks as GetRecordings. IsRecurringRecord is set when
        /// any open request is recurring. Without programme content both flags keep their defaults.
        /// </summary>
        private ScheduleEntryInfo CreateScheduleEntryInfo(ScheduleEntry entry)
        {
            ScheduleEntryInfo result = new ScheduleEntryInfo();
            result.ID = entry.Id.ToString();
            if (entry.ProgramContent != null)
            {
                Recordings progRecordings = entry.ProgramContent.Recordings;
                if (progRecordings != null)
                    foreach (Recording recording in progRecordings.HavingNoTags())
                    {
                        if (!recording.Request.Complete && recording.RequestedProgram.WillRecord)
                            if (recording.State == RecordingState.Initializing || recording.State == RecordingState.Recording || recording.State == RecordingState.Scheduled)
                            {
                                result.IsRecord = true;
                            }
                    }

                List<RequestedProgram> requestedPrograms = entry.ProgramContent.RequestedPrograms.ToList();
                foreach (RequestedProgram requestedProgram in requestedPrograms)
                {
                    if (!requestedProgram.Request.Complete && requestedProgram.Request.IsRecurring)
                        result.IsRecurringRecord = true;
                }
            }

            SetProgramInfoFields(result, entry);

            return result;
        }

        /// <summary>
        /// The reverse of SetProgramFields and SetScheduleEntryFields. It fills the ProgramInfo
        /// held by the result from the programme and its schedule entry.
        /// </summary>
        private void SetProgramInfoFields(ScheduleEntryInfo entryItem, ScheduleEntry entry)
        {
            Program program = entry.Program;
            ProgramInfo programInfo = entryItem.ProgramInfo;

            // common fields
            TimeSpan tsStartTime = entry.StartTime.Subtract(new DateTime(1970, 1, 1));
            // Seconds since 1970-01-01, so an entry starting at 01:00 on that date gives 3600. The
            // duration cast to int drops any fractional second.
            programInfo.StartTime = (long)tsStartTime.TotalSeconds;
            programInfo.Duration = (int)entry.Duration.TotalSeconds;
            programInfo.Name = program.Title;
            programInfo.ShortDesc = program.Description;
            programInfo.Subname = program.EpisodeTitle;
            programInfo.Actors = program.Actors;
            programInfo.Directors = program.Directors;
            programInfo.Guests = program.GuestActors;
            programInfo.Producers = program.Producers;
            programInfo.Writers = program.Writers;
            foreach (Keyword keyword in program.Keywords)
                programInfo.Keywords += keyword.Word + "/";
            programInfo.Keywords = programInfo.Keywords.TrimEnd(new char[] { '/' });
            programInfo.Language = program.Language;
            if (program.GuideImage != null)
                programInfo.Image = program.GuideImage.ImageUrl;

            programInfo.Year = program.Year;
            programInfo.EpisodeNum = program.EpisodeNumber;
            programInfo.SeasonNum = program.SeasonNumber;
            programInfo.StarsNum = program.HalfStars * (programInfo.StarsMaxNum != 0 ? programInfo.StarsMaxNum : 1);
            programInfo.IsAction = program.IsAction;
            programInfo.IsAdult = program.HasAdult;
            programInfo.IsComedy = program.IsComedy;
            programInfo.IsDocumentary = program.IsDocumentary;
            programInfo.IsDrama = program.IsDrama;
            programInfo.IsEducational = program.IsEducational;
            programInfo.IsHorror = program.IsHorror;
            programInfo.IsKids = program.IsKids;
            programInfo.IsMovie = program.IsMovie;
            programInfo.IsMusic = program.IsMusic;
            programInfo.IsNews = program.IsNews;
            programInfo.IsReality = program.IsReality;
            programInfo.IsRomance = program.IsRomance;
            programInfo.IsSerial = program.IsSerial;
            programInfo.IsScifi = program.IsScienceFiction;
            programInfo.IsSoap = program.IsSoap;
            programInfo.IsSpecial = program.IsSpecial;
            programInfo.IsSports = program.IsSports;
            programInfo.IsThriller = program.IsThriller;
            programInfo.IsSeries = program.IsSeries;

            programInfo.IsHdtv = entry.IsHdtv;
            programInfo.IsPremiere = entry.IsPremiere;
            programInfo.IsRepeat = entry.IsRepeat;
        }

        /// <summary>
        /// Prefers the service of the merged channel's primary channel. It falls back to
        /// GetBestServiceWithSchedule when that service is null or has no schedule entry
        /// collection. Returns null when the frequency maps to -1 or the merged channel is missing.
        /// </summary>
        private Service GetChannelService(long frequency)
        {
            Service result = null;

            long channelId = MCDatabase.Instance.GetDVBLinkMergedChannel((ulong)frequency);
            if (channelId != -1)
            {
                MergedChannel mergedChannel = _database.GetStoredObject<MergedChannel>(channelId);
                if (mergedChannel != null)
                {
                    result = mergedChannel.PrimaryChannel.Service;
                    if (result == null || result.ScheduleEntries == null)
                        result = mergedChannel.GetBestServiceWithSchedule();
                }
            }

            return result;
        }
    }
}
