// Stand-in for the media centre's satellite, tuning and scanning types (Microsoft.MediaCenter.Satellites,
// .TV.Tuning, .TV.Scanning): plain stored data, no tuner behind them.
using System;
using Microsoft.MediaCenter.Store;
using Microsoft.MediaCenter.TV.Tuning;

namespace Microsoft.MediaCenter.Satellites
{
    public enum DvbsPolarization { Horizontal, Vertical }

    public enum DvbsServiceType { Television, Radio }

    public class DvbsSatellite : StoredObject
    {
        private readonly StoredList<DvbsTransponder> _transponders = new StoredList<DvbsTransponder>();

        public DvbsSatellite(uint positionEast, string name) { PositionEast = positionEast; Name = name; }

        public uint PositionEast { get; private set; }
        public string Name { get; set; }
        public bool Exclude { get; set; }
        public StoredList<DvbsTransponder> Transponders { get { return _transponders; } }
    }

    public class DvbsSatellites : StoredObjects<DvbsSatellite>
    {
        public DvbsSatellites(ObjectStore store) : base(store) { }
    }

    public class DvbsDataSet : StoredObject
    {
        private readonly StoredList<DvbsSatellite> _satellites = new StoredList<DvbsSatellite>();
        public StoredList<DvbsSatellite> AllSatellites { get { return _satellites; } }
    }

    public class DvbsDataSets : StoredObjects<DvbsDataSet>
    {
        public DvbsDataSets(ObjectStore store) : base(store) { }
    }

    public class DvbsModulation
    {
        public DvbsModulation(uint carrierFrequency, DvbsPolarization polarization, uint symbolRate)
        {
            CarrierFrequency = carrierFrequency;
            Polarization = polarization;
            SymbolRate = symbolRate;
        }

        public uint CarrierFrequency { get; private set; }
        public DvbsPolarization Polarization { get; private set; }
        public uint SymbolRate { get; private set; }

        public Locator GetLocator(LowNoiseBlock lnb)
        {
            return new DVBSLocator(CarrierFrequency, Polarization, SymbolRate, lnb.Satellite.PositionEast);
        }
    }

    public class DvbsTransponder : StoredObject
    {
        private readonly StoredList<DvbsService> _services;

        public DvbsTransponder(DvbsModulation modulation, ushort transportStreamId, ushort originalNetworkId, ushort networkId)
        {
            Modulation = modulation;
            TransportStreamId = transportStreamId;
            NetworkId = networkId;
            _services = new StoredList<DvbsService>(service => service.Transponder = this);
        }

        public DvbsModulation Modulation { get; private set; }
        public ushort TransportStreamId { get; private set; }
        public ushort NetworkId { get; private set; }
        public StoredList<DvbsService> Services { get { return _services; } }
    }

    public class DvbsService : StoredObject
    {
        public DvbsService(string name, ushort serviceId, DvbsServiceType serviceType, bool isEncrypted)
        {
            Name = name;
            ServiceId = serviceId;
            ServiceType = serviceType;
        }

        public string Name { get; set; }
        public ushort ServiceId { get; private set; }
        public DvbsServiceType ServiceType { get; set; }
        public DvbsTransponder Transponder { get; internal set; }

        public DVBTuneRequest GetTuneRequest(DVBSTuningSpace tuningSpace)
        {
            return new DVBTuneRequest(ServiceId);
        }
    }

    public class LowNoiseBlock : StoredObject
    {
        public LowNoiseBlock(int index, DvbsSatellite satellite) { Satellite = satellite; }
        public DvbsSatellite Satellite { get; private set; }
    }
}

namespace Microsoft.MediaCenter.TV.Tuning
{
    [Serializable]
    public class TuningSpace { }

    [Serializable]
    public class DVBSTuningSpace : TuningSpace { }

    [Serializable]
    public class Locator { }

    [Serializable]
    public class DVBSLocator : Locator
    {
        public DVBSLocator(uint carrierFrequency, Satellites.DvbsPolarization polarization, uint symbolRate, uint orbitalPosition)
        {
            CarrierFrequency = carrierFrequency;
            Polarization = polarization;
            SymbolRate = symbolRate;
            OrbitalPosition = orbitalPosition;
        }

        public uint CarrierFrequency { get; private set; }
        public Satellites.DvbsPolarization Polarization { get; private set; }
        public uint SymbolRate { get; private set; }
        public uint OrbitalPosition { get; private set; }
    }

    [Serializable]
    public class TuneRequest
    {
        public Locator Locator { get; set; }
    }

    [Serializable]
    public class DVBTuneRequest : TuneRequest
    {
        public DVBTuneRequest(int serviceId) { ServiceId = serviceId; }
        public int ServiceId { get; private set; }
    }
}

namespace Microsoft.MediaCenter.TV.Scanning
{
    using Microsoft.MediaCenter.Store;
    using Microsoft.MediaCenter.TV.Tuning;

    [Flags]
    public enum InbandLoaderOptions { None = 0, SkipConversion = 1, SetDirty = 2 }

    public enum ScanMergePolicy { Replace, Additive }

    public enum ScanMode { Everything, CableFreqBand }

    public class TransportLocator : StoredObject
    {
        public TransportLocator(Locator locator, string description, string scanKey)
        {
            Locator = locator;
            Description = description;
        }

        public Locator Locator { get; private set; }
        public string Description { get; private set; }
    }
}

// Namespaces that src/ imports without using a type from them.
namespace Microsoft.MediaCenter.Tuners { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
namespace Microsoft.MediaCenter.TV { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
namespace Microsoft.MediaCenter.TV.Channels { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
namespace Microsoft.MediaCenter.TV.Scheduling { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
