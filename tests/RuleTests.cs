/*
 * Checks the rules under the jobs directly against MCConfigProvider, ChannelInfoProvider,
 * MCSetupProvider, MCDatabase and the AddinData serializer, without the pipe or the pages. Tests
 * that need files build a harness H and rewrite its channels.xml or epg files between calls, so
 * later calls see the new data. Provider and Sync turn a false return into a failed assertion
 * carrying LastErrorMessage. Channels are identified by frequency throughout: it names the epg
 * files and is the id in query replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DVBLinkChannelSync;
using Microsoft.MediaCenter.Guide;
using Xunit;
using H = DVBLinkChannelSync.Tests.Harness;

namespace DVBLinkChannelSync.Tests
{
    /// <summary>The rules the jobs rest on, through the service's own provider and helpers.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Initialize must succeed before any other provider call; its error text becomes the
        /// assertion message.
        /// </summary>
        private static MCConfigProvider Provider()
        {
            MCConfigProvider provider = new MCConfigProvider();
            Assert.True(provider.Initialize(), provider.LastErrorMessage);
            return provider;
        }

        /// <summary>
        /// Runs one sync and returns the added counts keyed by tuner name, handing back the deleted
        /// counts the same way.
        /// </summary>
        private static Dictionary<string, int> Sync(MCConfigProvider provider, out Dictionary<string, int> deleted)
        {
            Dictionary<string, int> added;
            Assert.True(provider.SynchronizeChannels(out added, out deleted), provider.LastErrorMessage);
            return added;
        }

        [Fact]
        public void SortFindsNewChangedAndDeletedChannelsAndNothingAfterASync()
        {
            using (new H(H.Sources(H.Source("Tuner 1", H.Channel("A", 11778500, 1, ""), H.Channel("B", 12187000, 2, ""), H.Channel("C", 12500000, 3, "")))))
            {
                MCConfigProvider provider = Provider();
                Dictionary<string, int> deleted;
                // Before any sync all three channels count as changes.
                Assert.Equal(3, provider.IsDVBLinkConfigurationChanged());
                Assert.Equal(3, Sync(provider, out deleted)["Tuner 1"]);
                Assert.Empty(deleted);
                Assert.Equal(0, provider.IsDVBLinkConfigurationChanged());

                // A is renamed A+ on the same frequency, B is dropped and D is new.
                H.Write("channels.xml", H.Sources(H.Source("Tuner 1", H.Channel("A+", 11778500, 1, ""), H.Channel("C", 12500000, 3, ""), H.Channel("D", 12600000, 4, ""))));
                // The rename, the removal and the addition make 3 changes.
                Assert.Equal(3, provider.IsDVBLinkConfigurationChanged());
                // Sync adds only D and deletes only B; A+ keeps its frequency, so it is updated in
                // place and counted in neither.
                Assert.Equal(1, Sync(provider, out deleted)["Tuner 1"]);
                Assert.Equal(1, deleted["Tuner 1"]);
                Assert.Equal(new[] { "A+", "C", "D" }, H.Device("Tuner 1").ScannedLineup.GetChannels().Select(c => c.CallSign).OrderBy(n => n));
                Assert.Equal(0, provider.IsDVBLinkConfigurationChanged());
                // The deleted channel is gone from the guide as well as from the lineup.
                Assert.Null(H.GuideChannel("B"));
            }
        }

        [Fact]
        public void ChannelOnTwoTunersGivesOneGuideChannel()
        {
            using (new H())
            {
                Dictionary<string, int> deleted;
                Sync(Provider(), out deleted);
                MergedChannel news = H.GuideChannel("News 24");
                // Film One and News 24 give two grid channels, not three, because News 24 on both
                // tuners merges into one.
                Assert.Equal(2, Microsoft.MediaCenter.Store.Util.DefaultObjectStore.All<MergedLineup>()[0].GetGridChannels().Count);
                // One tuner's copy becomes the primary channel and the other the secondary.
                Assert.Equal(new[] { "Tuner 1", "Tuner 2" }, new[] { news.PrimaryChannel }.Concat(news.SecondaryChannels).Select(c => c.Lineup.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void ChannelOnlyOnTheSecondTunerKeepsItsNameAndNumber()
        {
            // Delta News exists only on Tuner 2, at 11034000.
            using (new H(H.Sources(H.Source("Tuner 1", H.Channel("News 24", 11778000, 1, "")), H.Source("Tuner 2", H.Channel("Delta News", 11034000, 205, "delta")))))
            {
                MCConfigProvider provider = Provider();
                Dictionary<string, int> deleted;
                Sync(provider, out deleted);
                H.Write("epg/11034000.id", "delta");
                H.Write("epg/11034000.xml", H.Guide("Delta Evening"));
                // Guide data for a channel found only on the second tuner still loads, and the
                // search finds it by a lowercase word of its title.
                provider.UpdateEPGData(11034000);
                string xml;
                provider.GetChannelsByProgramKey("evening", out xml);
                Assert.Equal("<dvblink_epg><channel><name>Delta News</name><id>11034000</id></channel></dvblink_epg>", xml);

                // Renaming and renumbering to 206 on the same frequency, then
                // UpdateMergedChannelParam, carries the new number to the guide channel under its
                // new name.
                H.Write("channels.xml", H.Sources(H.Source("Tuner 1", H.Channel("News 24", 11778000, 1, "")), H.Source("Tuner 2", H.Channel("Delta News 24", 11034000, 206, "delta"))));
                Sync(provider, out deleted);
                provider.UpdateMergedChannelParam(11034000);
                Assert.Equal(206, H.GuideChannel("Delta News 24").Number);
            }
        }

        [Fact]
        public void SyncFailsWithoutDevicesOrChannels()
        {
            // The only media centre device is Other, so the sources find no device for their
            // tuners.
            using (new H(setup: "device Other"))
            {
                MCConfigProvider provider = Provider();
                Dictionary<string, int> added, deleted;
                Assert.False(provider.SynchronizeChannels(out added, out deleted));
                Assert.Equal("Media Center has no device for the tuner server's tuners.", provider.LastErrorMessage);

                // A source named Other now matches the device, but it has no channels, which fails
                // with its own message.
                H.Write("channels.xml", H.Sources(H.Source("Other")));
                Assert.False(provider.SynchronizeChannels(out added, out deleted));
                Assert.Equal("The tuner server has no channels.", provider.LastErrorMessage);
            }
        }

        [Fact]
        public void EpgIdSwitchesBetweenGuideDataAndListingsLink()
        {
            using (new H())
            {
                MCConfigProvider provider = Provider();
                Dictionary<string, int> deleted;
                Sync(provider, out deleted);
                MergedChannel news = H.GuideChannel("News 24");
                Channel tuned = news.PrimaryChannel;
                // A plain id with an xml file beside it makes the tuned channel carry that guide
                // data.
                H.Write("epg/11778000.id", "news24");
                H.Write("epg/11778000.xml", H.Guide("Morning News"));
                provider.UpdateEPGData(11778000);
                Assert.Equal("Morning News", tuned.Service.ScheduleEntries.Single().Program.Title);

                // An id of the form lineup::channel::mcepg instead makes the listings channel
                // primary and clears the tuned channel's schedule.
                H.Write("epg/11778000.id", "Listings A::Sport Two::mcepg");
                provider.UpdateEPGData(11778000);
                Assert.True(tuned.Service.ScheduleEntries.Empty);
                Assert.Equal("Sport Two", news.PrimaryChannel.CallSign);
                Assert.Equal("Listings A", news.PrimaryChannel.Lineup.Name);

                // Switching back makes the tuned channel primary again, of type Digital, and
                // reloads its schedule from the xml file still on disk.
                H.Write("epg/11778000.id", "news24");
                provider.UpdateEPGData(11778000);
                Assert.Equal("News 24", news.PrimaryChannel.CallSign);
                Assert.Equal(ChannelType.Digital, news.PrimaryChannel.ChannelType);
                Assert.Equal("Morning News", tuned.Service.ScheduleEntries.Single().Program.Title);
            }
        }

        [Fact]
        public void FrequencyGivesTheChannelIdsAndMatchNamesRoundTrip()
        {
            ushort onid, nid, tid, sid;
            // The assertion fixes the worked case: 12345678 yields 1234 for all four ids.
            MCSetupProvider.GetChannelParamsFromFreq(12345678, out onid, out nid, out tid, out sid);
            Assert.Equal(new ushort[] { 1234, 1234, 1234, 1234 }, new[] { onid, nid, tid, sid });

            MCDatabase database = MCDatabase.Instance;
            long position;
            uint carrier;
            // A match name built from position 1000, ids 1, 2, 3 and carrier 11778 parses back to
            // the same five values.
            Assert.True(database.ParseChannelMatchName(database.CreateChannelMatchName(1000, 1, 2, 3, 11778), out position, out nid, out tid, out sid, out carrier));
            Assert.Equal(new object[] { 1000L, (ushort)1, (ushort)2, (ushort)3, 11778u }, new object[] { position, nid, tid, sid, carrier });
            // This description does not parse, and the carrier output is 0 after the failure.
            Assert.False(database.ParseTransportLocatorDescription("DVBT:1:2:3:4:5", out position, out nid, out tid, out sid, out carrier));
            Assert.Equal(0u, carrier);
            // 70000 is above ushort's maximum of 65535, and the parse throws OverflowException
            // instead of returning false.
            Assert.Throws<OverflowException>(() => database.ParseChannelMatchName("DVBS:1:2:70000:3:4", out position, out nid, out tid, out sid, out carrier));
        }

        [Fact]
        public void ConfigurationParsingRetriesWithTheSizeTheLibraryAsksFor()
        {
            // 150 channels at 10000000 + i * 10000, so channel 149 sits at 11490000; each has a
            // null EPG id.
            string[] channels = Enumerable.Range(0, 150).Select(i => H.Channel("Channel " + i, (uint)(10000000 + i * 10000), i, null)).ToArray();
            // A second source with no channels follows the big one as source index 1.
            using (new H(H.Sources(H.Source("Big", channels), "<source Name=\"Empty\" SAT=\"S\"/>")))
            {
                // Guards the premise that the generated list is over 10 KiB.
                Assert.True(new FileInfo(Path.Combine(H.InstallPath, "channels.xml")).Length > 10 * 1024);
                ChannelInfoProvider info = new ChannelInfoProvider();
                // Init comes before ReadConfigData, and Term closes the provider at the end of the
                // test.
                Assert.True(info.Init());
                Assert.True(info.ReadConfigData());
                Assert.Equal(150, info.GetChannelCount(0));
                Assert.Equal(0, info.GetChannelCount(1));
                string name, epgId;
                info.GetChannelName(0, 149, out name);
                Assert.Equal("Channel 149", name);
                Assert.Equal(11490000, info.GetChannelFreq(0, 149));
                info.GetChannelEPGId(0, 0, out epgId);
                // A channel created with a null EPG id reads back as the empty string.
                Assert.Equal(string.Empty, epgId);

                // One non-numeric frequency makes the whole list invalid.
                H.Write("channels.xml", "<sources><source Name=\"T\"><channel><frequency>x</frequency></channel></source></sources>");
                Assert.False(info.ReadConfigData());
                Assert.Equal("The tuner server sent an invalid channel list.", info.ErrorMessage);
                // A missing channels.xml is reported as sources not running, a different message
                // from bad content.
                File.Delete(Path.Combine(H.InstallPath, "channels.xml"));
                Assert.False(info.ReadConfigData());
                Assert.Equal("The tuner server's sources are not running.", info.ErrorMessage);
                info.Term();
            }
        }

        [Fact]
        public void GuideParsingReadsFieldsAndFlags()
        {
            using (new H())
            {
                // The trailing newline in the id file is trimmed from the returned EPG id.
                H.Write("epg/5.id", "id5\n");
                H.Write("epg/5.xml", "<dvblink_epg><program name=\"Film\"><start_time>100</start_time><duration>x</duration><year>1999</year>" +
                    "<actors>A/B</actors><cat_movie>0</cat_movie></program><program><start_time>1</start_time></program></dvblink_epg>");
                ChannelInfoProvider info = new ChannelInfoProvider();
                Assert.True(info.Init());
                string epgId;
                List<ProgramInfo> programs;
                // From this guide a non-numeric duration reads as 0, the year becomes a number,
                // actors stay as text, a cat_movie element sets IsMovie even with value 0, and the
                // nameless second program is dropped.
                Assert.True(info.GetChannelEPGInformation(5, out epgId, out programs));
                Assert.Equal("id5", epgId);
                ProgramInfo film = programs.Single();
                Assert.Equal(new object[] { "Film", 100L, 0, 1999, "A/B", true, false }, new object[] { film.Name, film.StartTime, film.Duration, film.Year, film.Actors, film.IsMovie, film.IsHdtv });
                // Frequency 6 has no epg files, so the call returns false.
                Assert.False(info.GetChannelEPGInformation(6, out epgId, out programs));
                info.Term();
            }
        }

        [Fact]
        public void AddinDataRoundTripsThroughItsXmlWithTheByteOrderMark()
        {
            AddinData data = new AddinData();
            // CMD_CHECK_PIN_CODE carries the same value as PARENTAL_UNLOCK, as the round-trip
            // check shows.
            data.Command = AddinData.CMD_CHECK_PIN_CODE;
            data.Message = "Grüße <1234>";
            data.Frequency = 11778000;
            // The serialized string starts with a byte order mark, and the message's non-ASCII
            // letters and angle brackets survive the round trip.
            string xml = AddinDataMaker.SerializeObject(data);
            Assert.Equal('\uFEFF', xml[0]);
            AddinData back = (AddinData)AddinDataMaker.DeserializeObject(xml, typeof(AddinData));
            Assert.Equal(new object[] { (ushort)Constants.EExternalCommands.PARENTAL_UNLOCK, "Grüße <1234>", 11778000L },
                new object[] { back.Command, back.Message, back.Frequency });
            // A Command that is not a number makes deserialization return null rather than throw.
            Assert.Null(AddinDataMaker.DeserializeObject("<AddinData><Command>x</Command></AddinData>", typeof(AddinData)));
        }
    }
}
