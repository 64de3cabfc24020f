// Stand-in for the media centre's guide and tuning store (Microsoft.MediaCenter.Guide): lineups,
// channels, devices, services and programmes kept in memory, not the real guide database.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MediaCenter.Satellites;
using Microsoft.MediaCenter.Store;
using Microsoft.MediaCenter.TV.Scanning;
using Microsoft.MediaCenter.TV.Tuning;

namespace Microsoft.MediaCenter.Guide
{
    /// <summary>
    /// Keeps guide objects in memory and linked both ways: setting a ScheduleEntry's Program or
    /// Service moves the entry from the old owner's list to the new one's, and Service re-sorts its
    /// entries by start time on each attach. Lineup.AddChannel joins the lineup and the channel,
    /// adds the channel once and points the channel back at the lineup, while RemoveChannel clears
    /// that link only if it still points there. NotifyChannelRemoved walks every MergedChannel in
    /// Util.DefaultObjectStore, drops the channel from its secondaries, promotes the first
    /// secondary when the primary goes, and takes a merged channel left with no primary off its
    /// lineup. ProgramContents.FindOrCreate makes at most one ProgramContent per schedule entry and
    /// adds it to the store. Several constructor arguments are not kept here: MergedChannel's
    /// options, ScheduleEntry's part and parts, and DvbTuningInfo's format, networkId and
    /// tuneRequest.
    /// </summary>
    public enum ChannelType { Unknown = 0, AirAnalog, AirDigital, CableAnalog, CableDigital, Digital, Ota }

    public enum ChannelVisibility { Visible }

    public enum SerializationFormat { TuneRequest }

    public class Lineup : StoredObject
    {
        private readonly List<Channel> _channels = new List<Channel>();

        public Lineup() { }
        public Lineup(string name) { Name = name; }

        public string Name { get; set; }
        public Lineup PrimaryProvider { get; set; }
        public Lineup SecondaryProvider { get; set; }

        public Channel[] GetChannels() { lock (_channels) { return _channels.ToArray(); } }

        public void AddChannel(Channel channel)
        {
            Join();
            channel.Join();
            lock (_channels) { if (!_channels.Contains(channel)) _channels.Add(channel); }
            channel.Lineup = this;
        }

        public void RemoveChannel(Channel channel)
        {
            lock (_channels) { _channels.Remove(channel); }
            if (channel.Lineup == this) channel.Lineup = null;
        }

        /// <summary>Guide channels drop the removed channel; one left with none leaves its grid.</summary>
        public void NotifyChannelRemoved(Channel channel)
        {
            foreach (MergedChannel merged in Util.DefaultObjectStore.All<MergedChannel>())
            {
                merged.RemoveSecondaryChannel(channel);
                if (merged.PrimaryChannel == channel)
                {
                    merged.PrimaryChannel = merged.SecondaryChannels.First;
                    if (merged.PrimaryChannel != null) merged.RemoveSecondaryChannel(merged.PrimaryChannel);
                }
                if (merged.PrimaryChannel == null && merged.Lineup != null) merged.Lineup.RemoveChannel(merged);
            }
        }
    }

    /// <summary>The guide's lineup; its grid is its merged channels.</summary>
    public class MergedLineup : Lineup
    {
        public MergedLineup(string name) : base(name) { }

        public List<Channel> GetGridChannels() { return GetChannels().ToList(); }
        public void NotifyChannelAdded(Channel channel) { AddChannel(channel); }
        public void FullMerge(bool force) { Update(); }
    }

    public class ChannelNumber
    {
        public ChannelNumber(int number, int subNumber) { Number = number; SubNumber = subNumber; }
        public int Number { get; private set; }
        public int SubNumber { get; private set; }
    }

    public class Channel : StoredObject
    {
        private readonly StoredList<TuningInfo> _tuningInfos = new StoredList<TuningInfo>();

        public string CallSign { get; set; }
        public string MatchName { get; set; }
        public int Number { get; set; }
        public int SubNumber { get; set; }
        public int OriginalNumber { get; set; }
        public int OriginalSubNumber { get; set; }
        public long UniqueId { get; set; }
        public ChannelType ChannelType { get; set; }
        public ChannelVisibility Visibility { get; set; }
        public GuideImage LogoImage { get; set; }
        public Service Service { get; set; }
        public Lineup Lineup { get; internal set; }
        public StoredList<TuningInfo> TuningInfos { get { return _tuningInfos; } }
        public ChannelNumber ChannelNumber { get { return new ChannelNumber(Number, SubNumber); } }
    }

    public class MergedChannel : Channel
    {
        private readonly StoredList<Channel> _secondary = new StoredList<Channel>();

        public MergedChannel(MergedLineup lineup, Channel primary, List<Channel> secondaries, object options)
        {
            Lineup = lineup;
            PrimaryChannel = primary;
            AddSecondaryChannels(secondaries);
        }

        public Channel PrimaryChannel { get; set; }
        public StoredList<Channel> SecondaryChannels { get { return _secondary; } }

        public void AddSecondaryChannel(Channel channel)
        {
            if (channel != PrimaryChannel) _secondary.Add(channel);
        }

        public void AddSecondaryChannels(List<Channel> channels)
        {
            foreach (Channel channel in channels) AddSecondaryChannel(channel);
        }

        public void RemoveSecondaryChannel(Channel channel) { _secondary.Remove(channel); }
        public bool IsSecondaryChannelListEmpty() { return _secondary.Empty; }

        /// <summary>The guide channel takes the primary's service.</summary>
        public void FullMerge()
        {
            if (PrimaryChannel != null) Service = PrimaryChannel.Service;
        }

        /// <summary>The first service, primary first, that has schedule entries; else the primary's.</summary>
        public Service GetBestServiceWithSchedule()
        {
            foreach (Channel channel in new[] { PrimaryChannel }.Concat(_secondary))
                if (channel != null && channel.Service != null && !channel.Service.ScheduleEntries.Empty)
                    return channel.Service;
            return PrimaryChannel == null ? null : PrimaryChannel.Service;
        }
    }

    public class GuideImage : StoredObject
    {
        public string ImageUrl { get; set; }
    }

    public class Affiliate : StoredObject
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class Service : StoredObject
    {
        private readonly StoredList<ScheduleEntry> _entries = new StoredList<ScheduleEntry>();

        public Service(string name, string callSign) { Name = name; CallSign = callSign; }

        public string Name { get; set; }
        public string CallSign { get; set; }
        public Affiliate Affiliate { get; set; }
        public GuideImage LogoImage { get; set; }
        public DateTime ScheduleEndTime { get; set; }

        /// <summary>In start order.</summary>
        public StoredList<ScheduleEntry> ScheduleEntries { get { return _entries; } }

        /// <summary>The entries that overlap the span.</summary>
        public ScheduleEntry[] GetScheduleEntriesBetween(DateTime start, DateTime end)
        {
            return _entries.Where(e => e.StartTime < end && e.EndTime > start).ToArray();
        }

        internal void Attach(ScheduleEntry entry)
        {
            _entries.Add(entry);
            _entries.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
        }
    }

    public class SeriesInfo : StoredObject
    {
        public string Title { get; set; }
    }

    public class SeriesInfos : StoredObjects<SeriesInfo>
    {
        public SeriesInfos(ObjectStore store) : base(store) { }

        public SeriesInfo FindOrCreateSeriesInfo(string title, bool create)
        {
            return create ? FindOrCreate(s => s.Title == title, () => new SeriesInfo { Title = title }) : this.FirstOrDefault(s => s.Title == title);
        }
    }

    public class Keyword : StoredObject
    {
        public string Word { get; set; }
    }

    public class Keywords : StoredObjects<Keyword>
    {
        public Keywords(ObjectStore store) : base(store) { }

        public Keyword FindOrCreate(string word)
        {
            return FindOrCreate(k => k.Word == word, () => new Keyword { Word = word });
        }
    }

    public class Person : StoredObject
    {
        public string Name { get; set; }
    }

    public class People : StoredObjects<Person>
    {
        public People(ObjectStore store) : base(store) { }

        public Person FindOrCreate(string name)
        {
            return FindOrCreate(p => p.Name == name, () => new Person { Name = name });
        }
    }

    public class Role : StoredObject
    {
        public Person Person { get; set; }
        public Program Program { get; set; }
    }

    public class ActorRole : Role { }
    public class DirectorRole : Role { }
    public class GuestActorRole : Role { }
    public class ProducerRole : Role { }
    public class WriterRole : Role { }

    public class Program : StoredObject
    {
        private readonly StoredList<ScheduleEntry> _entries = new StoredList<ScheduleEntry>();
        private readonly StoredList<Keyword> _keywords = new StoredList<Keyword>();

        public string Title { get; set; }
        public string Description { get; set; }
        public string EpisodeTitle { get; set; }
        public string Actors { get; set; }
        public string Directors { get; set; }
        public string GuestActors { get; set; }
        public string Producers { get; set; }
        public string Writers { get; set; }
        public string Language { get; set; }
        public GuideImage GuideImage { get; set; }
        public SeriesInfo Series { get; set; }
        public bool IsSeries { get; set; }
        public int Year { get; set; }
        public int EpisodeNumber { get; set; }
        public int SeasonNumber { get; set; }
        public int HalfStars { get; set; }
        public bool IsAction { get; set; }
        public bool HasAdult { get; set; }
        public bool IsComedy { get; set; }
        public bool IsDocumentary { get; set; }
        public bool IsDrama { get; set; }
        public bool IsEducational { get; set; }
        public bool IsHorror { get; set; }
        public bool IsKids { get; set; }
        public bool IsMovie { get; set; }
        public bool IsMusic { get; set; }
        public bool IsNews { get; set; }
        public bool IsReality { get; set; }
        public bool IsRomance { get; set; }
        public bool IsSerial { get; set; }
        public bool IsScienceFiction { get; set; }
        public bool IsSoap { get; set; }
        public bool IsSpecial { get; set; }
        public bool IsSports { get; set; }
        public bool IsThriller { get; set; }
        public StoredList<Keyword> Keywords { get { return _keywords; } }
        public StoredList<ScheduleEntry> ScheduleEntries { get { return _entries; } }
    }

    public class Programs : StoredObjects<Program>
    {
        public Programs(ObjectStore store) : base(store) { }

        public void Add(Program program) { Store.Add(program); }

        public IEnumerable<Program> WithTitleContaining(string text)
        {
            return this.Where(p => p.Title != null && p.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }

    public class ScheduleEntry : StoredObject
    {
        private Program _program;
        private Service _service;
        private ProgramContent _content;

        public ScheduleEntry(Program program, Service service, DateTime startTime, TimeSpan duration, int part, int parts)
        {
            StartTime = startTime;
            Duration = duration;
            Program = program;
            Service = service;
        }

        public DateTime StartTime { get; private set; }
        public TimeSpan Duration { get; private set; }
        public DateTime EndTime { get { return StartTime + Duration; } }
        public bool IsHdtv { get; set; }
        public bool IsPremiere { get; set; }
        public bool IsRepeatFlag { get; set; }
        public bool IsRepeat { get { return IsRepeatFlag; } }

        public Program Program
        {
            get { return _program; }
            set
            {
                if (_program != null) _program.ScheduleEntries.Remove(this);
                _program = value;
                if (value != null) value.ScheduleEntries.Add(this);
            }
        }

        public Service Service
        {
            get { return _service; }
            set
            {
                if (_service != null) _service.ScheduleEntries.Remove(this);
                _service = value;
                if (value != null) value.Attach(this);
            }
        }

        public ProgramContent ProgramContent
        {
            get { return _content; }
            internal set { _content = value; }
        }
    }

    public class ScheduleEntries : StoredObjects<ScheduleEntry>
    {
        public ScheduleEntries(ObjectStore store) : base(store) { }
        public void Add(ScheduleEntry entry) { Store.Add(entry); }
    }

    /// <summary>What can be recorded of one schedule entry, with its requests and recordings.</summary>
    public class ProgramContent : StoredObject
    {
        private readonly StoredList<Pvr.RequestedProgram> _requested = new StoredList<Pvr.RequestedProgram>();

        internal ProgramContent(ScheduleEntry entry) { ScheduleEntry = entry; }

        public ScheduleEntry ScheduleEntry { get; private set; }
        public StoredList<Pvr.RequestedProgram> RequestedPrograms { get { return _requested; } }
        public Pvr.Recordings Recordings { get { return new Pvr.Recordings(() => Util.DefaultObjectStore.All<Pvr.Recording>().Where(r => r.RequestedProgram.Content == this)); } }
    }

    public class ProgramContents : StoredObjects<ProgramContent>
    {
        public ProgramContents(ObjectStore store) : base(store) { }

        public void EnsureAllCreated(Program program)
        {
            foreach (ScheduleEntry entry in program.ScheduleEntries) FindOrCreate(entry);
        }

        public ProgramContent FindOrCreate(ScheduleEntry entry)
        {
            if (entry.ProgramContent == null)
            {
                entry.ProgramContent = new ProgramContent(entry);
                Store.Add(entry.ProgramContent);
            }
            return entry.ProgramContent;
        }
    }

    public class Region : StoredObject
    {
        private readonly StoredList<Lineup> _lineups = new StoredList<Lineup>();
        public StoredList<Lineup> Lineups { get { return _lineups; } }
    }

    public class Regions : StoredObjects<Region>
    {
        public Regions(ObjectStore store) : base(store) { }
    }

    public class DeviceType
    {
        public TuningSpace TuningSpace { get; set; }
    }

    public class ScanDeviceConfig : StoredObject
    {
        private readonly StoredList<TransportLocator> _locators = new StoredList<TransportLocator>();

        public StoredList<TransportLocator> TransportLocators { get { return _locators; } }
        public ScanMergePolicy ScanMergePolicy { get; set; }
        public ScanMode ScanMode { get; set; }
        public InbandLoaderOptions ParasiticScanOptions { get; set; }
        public InbandLoaderOptions PeriodicScanOptions { get; set; }
        public InbandLoaderOptions UserRunScanOptions { get; set; }
        public int PeriodicScanIntervalSeconds { get; set; }
    }

    public class Device : StoredObject
    {
        private readonly StoredList<LowNoiseBlock> _lnbs = new StoredList<LowNoiseBlock>();
        private readonly StoredList<Lineup> _wmisLineups = new StoredList<Lineup>();
        private readonly ScanDeviceConfig _scanConfig = new ScanDeviceConfig();

        public Device(string name, DeviceType deviceType, Lineup scannedLineup)
        {
            Name = name;
            DeviceType = deviceType;
            ScannedLineup = scannedLineup;
        }

        public string Name { get; set; }
        public DeviceType DeviceType { get; private set; }
        public Lineup ScannedLineup { get; private set; }
        public StoredList<LowNoiseBlock> LowNoiseBlocks { get { return _lnbs; } }
        public ScanDeviceConfig ScanDeviceConfig { get { return _scanConfig; } }
        public StoredList<Lineup> WmisLineups { get { return _wmisLineups; } }

        public void SubscribeToWmisLineup(Lineup lineup) { _wmisLineups.Add(lineup); }
    }

    public class DeviceGroup : StoredObject
    {
        private readonly StoredList<Device> _devices = new StoredList<Device>();

        public DeviceGroup(MergedLineup lineup) { Lineup = lineup; }

        public bool IsEnabled { get; set; }
        public MergedLineup Lineup { get; private set; }
        public StoredList<Device> Devices { get { return _devices; } }
    }

    public class DeviceGroups : StoredObjects<DeviceGroup>
    {
        public DeviceGroups(ObjectStore store) : base(store) { }
    }

    public class TuningInfo : StoredObject
    {
        public Device Device { get; protected set; }
    }

    public class DvbTuningInfo : TuningInfo
    {
        public DvbTuningInfo(Device device, SerializationFormat format, byte[] tuneRequestData, int networkId, TuneRequest tuneRequest)
        {
            Device = device;
            TuneRequestData = tuneRequestData;
        }

        public byte[] TuneRequestData { get; private set; }
        public bool IsEncrypted { get; set; }
        public bool IsSuggestedBlocked { get; set; }
        public bool IsSubscribed { get; set; }
    }
}
