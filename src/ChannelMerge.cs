/*
 * Holds the channel records the sync works with. PhysicalChannelInfo is one channel as seen on one
 * device. DeviceInfo groups such records into five lists. LogicalChannelInfo gathers physical
 * records under one name, number, id and frequency. The types only carry data: identity values are
 * fixed by the constructors and read through read-only properties, while the lists stay public and
 * mutable.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.TV.Scheduling;

namespace DVBLinkChannelSync
{
    public class PhysicalChannelInfo
    {
        public string deviceName;
        public int deviceIndex;
        public string channelName;
        public int channelNum;
        public int channelSubNum;
        /// <summary>
        /// This is uint, but LogicalChannelInfo.Frequency is ulong, so copying a logical frequency
        /// into this field needs an explicit narrowing cast.
        /// </summary>
        public uint channelFreq;
        public Int64 channelId;
        public MCSetupProvider.ServiceType channelType;
    }

    public class DeviceInfo
    {
        private string _name;
        private int _number;

        public List<PhysicalChannelInfo> allChannels;
        public List<PhysicalChannelInfo> oldChannels;
        public List<PhysicalChannelInfo> changeChannels;
        public List<PhysicalChannelInfo> newChannels;
        public List<PhysicalChannelInfo> delChannels;

        /// <summary>
        /// Creates all five lists empty, so none of them is null after construction and callers can
        /// add to them without checks. Name and index cannot change after this.
        /// </summary>
        public DeviceInfo(string name, int devIndex)
        {
            _name = name;
            _number = devIndex;
            allChannels = new List<PhysicalChannelInfo>();
            oldChannels = new List<PhysicalChannelInfo>();
            changeChannels = new List<PhysicalChannelInfo>();
            newChannels = new List<PhysicalChannelInfo>();
            delChannels = new List<PhysicalChannelInfo>();
        }

        public string Name { get { return _name; } }
        public int Number { get { return _number; } }
    }

    public class LogicalChannelInfo
    {
        private string _channelName;
        private int _channelNum;
        private int _channelSubNum;
        private Int64 _channelId;
        private ulong _channelFreq;

        /// <summary>
        /// Public and mutable, unlike the identity values, which only the constructor sets.
        /// </summary>
        public List<PhysicalChannelInfo> physChannels;

        public LogicalChannelInfo(string name, Int64 id, ulong freq, int number, int subNumber)
        {
            _channelName = name;
            _channelNum = number;
            _channelSubNum = subNumber;
            _channelId = id;
            _channelFreq = freq;

            physChannels = new List<PhysicalChannelInfo>();
        }

        public string Name { get { return _channelName; } }
        public int Number { get { return _channelNum; } }
        public int SubNumber { get { return _channelSubNum; } }
        public Int64 ID { get { return _channelId; } }
        public ulong Frequency { get { return _channelFreq; } }
    }
}
