/*
 * Drives each job of the add-in end to end: a Harness builds an install with tuner sources, media
 * centre devices and guide files, and the tests start the service, open the add-in pages, then act
 * through the client's menu callbacks or send pipe commands with Harness.Send. Results are checked
 * in the dialogs and pages the harness records, in the device lineups and in the guide store.
 * Answers queued on h.Answers reply to confirmation prompts in order, and Harness.Until polls for
 * work the service does on its own. Every test that uses MainDialog calls OpenPages first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DVBLinkChannelSync;
using DVBLinkChannelSync.Example;
using Microsoft.MediaCenter.TV.Scanning;
using Xunit;
using Cmd = DVBLinkChannelSync.Constants.EExternalCommands;

namespace DVBLinkChannelSync.Tests
{
    /// <summary>One test a job, through the add-in as the media centre loads it.</summary>
    public class JobTests
    {
        [Fact]
        public void ServiceStartsInNormalModeWithTheLibraryLoaded()
        {
            using (Harness h = new Harness())
            {
                h.StartService();
                // With the library present, starting the service raises no dialog at all; compare
                // the error-mode test, where the only dialog names the missing library.
                Assert.Empty(h.Dialogs);
                AddinData reply = Harness.Send(Cmd.PARENTAL_IS_LOCK);
                Assert.Equal((ushort)Cmd.OK, reply.Command);
                Assert.Equal("Parental lock is off.", reply.Message);

                // A client that hangs up before its request ends only its own connection.
                Type client = typeof(AddinData).Assembly.GetType("System.IO.Pipes.NamedPipeClientStream");
                // The client type is looked up by name in AddinData's assembly and built by
                // reflection; it connects within the add-in's pipe timeout and is closed without
                // writing any request.
                object pipe = Activator.CreateInstance(client, Constants.DVBLINK_ADDIN_PIPE);
                client.GetMethod("Connect").Invoke(pipe, new object[] { Constants.DVBLINK_ADDIN_PIPE_TIMEOUT_MS });
                client.GetMethod("Close").Invoke(pipe, null);
                // A fresh request after that abandoned connection must still be served, so the
                // server's loop has to outlive a client that hangs up early.
                Assert.Equal((ushort)Cmd.OK, Harness.Send(Cmd.PARENTAL_IS_LOCK).Command);
            }
        }

        [Fact]
        public void ServiceWithoutTheLibraryRunsInErrorMode()
        {
            using (Harness h = new Harness())
            {
                // Installing with the install path's epg folder as the library folder leaves the
                // service without MCConfigProvider.dll, which puts it in error mode.
                string empty = Path.Combine(Harness.InstallPath, "epg");
                Program.Install(empty, Harness.Root);
                h.StartService();
                AddinData reply = Harness.Send(Cmd.SYNC);
                // The missing-library message is shown exactly once and is built from the library
                // folder followed by \MCConfigProvider.dll.
                Assert.Equal("Library " + empty + "\\MCConfigProvider.dll not found.", h.Dialogs.Single());
                Assert.Equal((ushort)Cmd.ERROR, reply.Command);
                Assert.Equal("The tuner server is not installed.", reply.Message);
                // In error mode other commands get the same not-installed reply, not just SYNC.
                Assert.Equal("The tuner server is not installed.", Harness.Send(Cmd.REC_IS_DEFAULT).Message);
            }
        }

        [Fact]
        public void CommandStartOpensTheSyncPage()
        {
            using (Harness h = new Harness())
            {
                // Opening the pages needs no running service: the Sync page comes first, and the
                // menu text is read from the language strings.
                h.OpenPages();
                Assert.Equal(new[] { "Sync" }, h.Pages);
                Assert.Equal("Synchronize channels", h.Client.SyncChannelsMenuName);
            }
        }

        [Fact]
        public void CommandStartWithoutLanguageFileSaysSo()
        {
            using (Harness h = new Harness())
            {
                // server.ini in the data folder serves as the language file here: without it no
                // page opens and the only dialog is the language error.
                File.Delete(Path.Combine(Program.DataFolder, "server.ini"));
                h.OpenPages();
                Assert.Empty(h.Pages);
                Assert.Equal(Constants.LANGUAGE_FILE_ERROR, h.Dialogs.Single());
            }
        }

        [Fact]
        public void SyncPutsTheServersChannelsIntoTheMediaCentre()
        {
            using (Harness h = new Harness())
            {
                h.StartService();
                h.OpenPages();
                h.Client.MainDialog("MainMenu", "Synchronize channels");
                // The result gives one line per tuner with its added count, each line ending in a
                // newline: Tuner 1 gets 2 channels and Tuner 2 gets 1.
                Assert.Equal("Channels added:\nTuner 1: 2\nTuner 2: 1\n", h.LastDialog);
                Assert.Equal(new[] { "Film One", "News 24" }, Harness.Device("Tuner 1").ScannedLineup.GetChannels().Select(c => c.CallSign).OrderBy(n => n));
                Assert.Single(Harness.Device("Tuner 2").ScannedLineup.GetChannels());
                // Synced channels also appear in the guide store as merged channels, found by
                // name.
                Assert.NotNull(Harness.GuideChannel("Film One"));

                // A second sync against an unchanged channel list adds nothing and says so.
                h.Client.MainDialog("MainMenu", "Synchronize channels");
                Assert.Equal("No channel changes found.", h.LastDialog);

                // Without channels.xml the sync reports the tuner server's sources as not running.
                File.Delete(Path.Combine(Harness.InstallPath, "channels.xml"));
                h.Client.MainDialog("MainMenu", "Synchronize channels");
                Assert.Equal("The tuner server's sources are not running.", h.LastDialog);
            }

            // A reply of several chunks with non-ASCII tuner names: the second name is one byte
            // off the first, so one of the chunk ends falls inside a character.
            string first = new string('\u00e9', 600), second = "x" + first;
            // The second argument lists one media centre device per source, named exactly as the
            // source, so both tuners find a device.
            using (Harness h = new Harness(Harness.Sources(Harness.Source(first, Harness.Channel("News 24", 11778000, 1, "news24")),
                Harness.Source(second, Harness.Channel("News 24", 11778000, 1, "news24"))), "device " + first + "\ndevice " + second))
            {
                h.StartService();
                h.OpenPages();
                h.Client.MainDialog("MainMenu", "Synchronize channels");
                // Both names, 600 and 601 characters long, must come back unchanged in the result
                // dialog.
                Assert.Equal("Channels added:\n" + first + ": 1\n" + second + ": 1\n", h.LastDialog);
            }
        }

        [Fact]
        public void ClearRemovesTheChannelsOnlyAfterYes()
        {
            using (Harness h = new Harness())
            {
                h.StartService();
                h.OpenPages();
                // Fills the lineups through the pipe command rather than the menu.
                Harness.Send(Cmd.SYNC);
                // Answering No to the Clear prompt must leave Tuner 1's two channels in place.
                h.Answers.Enqueue("No");
                h.Client.MainDialog("MainMenu", "Clear channels");
                Assert.Equal(2, Harness.Device("Tuner 1").ScannedLineup.GetChannels().Length);

                h.Answers.Enqueue("Yes");
                h.Client.MainDialog("MainMenu", "Clear channels");
                // Yes empties both tuners' lineups and also removes the merged guide channel.
                Assert.Equal("The tuner server's channels were removed.", h.LastDialog);
                Assert.Empty(Harness.Device("Tuner 1").ScannedLineup.GetChannels());
                Assert.Empty(Harness.Device("Tuner 2").ScannedLineup.GetChannels());
                Assert.Null(Harness.GuideChannel("News 24"));
            }
        }

        [Fact]
        public void RecordingSettingsShowSetAndResetTheDefaultRecorder()
        {
            using (Harness h = new Harness())
            {
                h.StartService();
                h.OpenPages();
                h.Client.MainDialog("MainMenu", "Recording settings");
                // Recording settings opens its own page on top of the Sync page.
                Assert.Equal("RecSettings", h.Pages.Last());
                Assert.Equal("Media Center is not the default recorder.", h.Client.RecSettingsMessage);

                h.Client.MainDialog("RecSettingsMenu", "Set as default recorder");
                Assert.Equal("Media Center is the default recorder.", h.Client.RecSettingsMessage);
                // Setting the default recorder leaves a default_recorder file in the install
                // folder.
                Assert.True(File.Exists(Path.Combine(Harness.InstallPath, "default_recorder")));

                h.Client.MainDialog("RecSettingsMenu", "Reset default recorder");
                Assert.Equal("Media Center is not the default recorder.", h.Client.RecSettingsMessage);
            }
        }

        [Fact]
        public void ParentalControlLocksAndUnlocksOnlyWithTheRightPin()
        {
            using (Harness h = new Harness())
            {
                h.StartService();
                h.OpenPages();
                h.Client.MainDialog("MainMenu", "Parental control");
                Assert.Equal("Parental lock is off.", h.Client.ParentalControlMessage);
                // Lock needs no PIN; only Unlock goes through the PIN page.
                h.Client.MainDialog("ParentalControlMenu", "Lock");
                Assert.Equal("Parental lock is on.", h.Client.ParentalControlMessage);

                h.Client.MainDialog("ParentalControlMenu", "Unlock");
                // A wrong PIN keeps the ParentalUnlock page open and shows an error message.
                h.Client.OnPinCodeEntered("0000", 4);
                Assert.Equal("Wrong PIN.", h.Client.ParentalPinCodeErrorMessage);
                Assert.Equal("ParentalUnlock", h.Pages.Last());
                // Starting to type again clears the old error to the empty string.
                h.Client.OnPinCodeEntering();
                Assert.Equal(string.Empty, h.Client.ParentalPinCodeErrorMessage);

                // The right PIN turns the lock off and returns to ParentalControl, so the page
                // history holds that page twice.
                h.Client.OnPinCodeEntered("1234", 4);
                Assert.Equal("Parental lock is off.", h.Client.ParentalControlMessage);
                Assert.Equal(new[] { "Sync", "ParentalControl", "ParentalUnlock", "ParentalControl" }, h.Pages);
            }
        }

        [Fact]
        public void BackgroundCheckSyncsAfterYes()
        {
            using (Harness h = new Harness(epgRequest: false))
            {
                // The answer must be queued before StartService, since the background check
                // prompts by itself without any menu action.
                h.Answers.Enqueue("Yes");
                h.StartService();
                // Until waits for both the change prompt and the sync result, which appear on the
                // service's own schedule.
                Harness.Until(() => h.Dialogs.Count == 2);
                Assert.Equal("The tuner server's channels changed. Update Media Center's channels now?", h.Dialogs[0]);
                Assert.Equal("Channels added:\nTuner 1: 2\nTuner 2: 1\n", h.Dialogs[1]);
                Assert.Equal(2, Harness.Device("Tuner 1").ScannedLineup.GetChannels().Length);
            }
        }

        [Fact]
        public void BackgroundCheckWaitsAfterLater()
        {
            using (Harness h = new Harness(epgRequest: false))
            {
                h.Answers.Enqueue("Later");
                h.StartService();
                Harness.Until(() => h.Dialogs.Count == 1);
                // The half-second pause gives any further prompt or sync time to show up; none
                // may, and the lineup stays empty.
                Thread.Sleep(500);
                Assert.Single(h.Dialogs);
                Assert.Empty(Harness.Device("Tuner 1").ScannedLineup.GetChannels());
            }
        }

        [Fact]
        public void GuideUpdateFillsTheJoinedChannels()
        {
            using (Harness h = new Harness(zone: "Asia/Tokyo"))
            {
                // This epg id file points the 12187000 channel, Film One, at a listings channel
                // instead of guide data of its own.
                Harness.Write("epg/12187000.id", "Listings A::Film One::mcepg");
                h.StartWithGuide();

                Microsoft.MediaCenter.Guide.MergedChannel news = Harness.GuideChannel("News 24");
                Assert.Equal(new[] { "Morning News", "World Report" }, news.PrimaryChannel.Service.ScheduleEntries.Select(e => e.Program.Title));
                Microsoft.MediaCenter.Guide.ScheduleEntry morning = news.PrimaryChannel.Service.ScheduleEntries.First();
                // Although the harness zone is Asia/Tokyo, the start time must equal the Unix
                // epoch plus NextHour seconds with no zone shift.
                Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(Harness.NextHour), morning.StartTime);
                Assert.Equal(5, morning.Program.HalfStars);
                Assert.Equal(1, news.Number);
                Microsoft.MediaCenter.Guide.MergedChannel film = Harness.GuideChannel("Film One");
                // Film One's primary channel is now the joined Listings A channel.
                Assert.Equal("Listings A", film.PrimaryChannel.Lineup.Name);
                Assert.Equal(7, film.Number);
            }
        }

        [Fact]
        public void EpgChannelListGoesToTheServerWhenAsked()
        {
            using (Harness h = new Harness())
            {
                string sent = Path.Combine(Harness.InstallPath, "epg_channels.xml");
                h.StartService();
                // The service answers the pending request by writing the listings channels as name
                // and id pairs, ids in the form lineup::channel::mcepg, and the request file is
                // gone afterwards.
                Harness.Until(() => File.Exists(sent));
                Assert.Contains("<channel><name>Sport Two</name><id>Listings A::Sport Two::mcepg</id></channel>", File.ReadAllText(sent));
                Assert.False(File.Exists(Path.Combine(Harness.InstallPath, "epg_channels_request")));
            }
        }

        [Fact]
        public void BackgroundScanOfTheTunerDevicesIsTurnedOff()
        {
            using (Harness h = new Harness())
            {
                // The harness creates the devices with SkipConversion; starting the service turns
                // periodic scanning to None on both tuners.
                Assert.Equal(InbandLoaderOptions.SkipConversion, Harness.Device("Tuner 1").ScanDeviceConfig.PeriodicScanOptions);
                h.StartService();
                Harness.Until(() => Harness.Device("Tuner 1").ScanDeviceConfig.PeriodicScanOptions == InbandLoaderOptions.None
                    && Harness.Device("Tuner 2").ScanDeviceConfig.PeriodicScanOptions == InbandLoaderOptions.None);
            }
        }

        [Fact]
        public void ServerQueriesAnswerFromTheStore()
        {
            using (Harness h = new Harness())
            {
                // Film One is joined to a listings channel so that the WMIS channel list has an id
                // to show.
                Harness.Write("epg/12187000.id", "Listings A::Film One::mcepg");
                h.StartWithGuide();

                Assert.Contains("<id>Listings A::Film One::mcepg</id>", Harness.Send(Cmd.WMIS_CHANNELS_GET_CMD).Message);
                // Keyword search matches program titles regardless of case, so "morning" finds
                // Morning News, and the channel comes back with its frequency as id.
                Assert.Equal("<dvblink_epg><channel><name>News 24</name><id>11778000</id></channel></dvblink_epg>",
                    Harness.Send(Cmd.CHANNELS_GET_BY_KEY_CMD, r => r.Keywords = "morning").Message);
                // Guide queries are keyed by frequency: 11778000 gives News 24's programs and
                // 12187000 gives Film One's.
                Assert.Equal(new[] { "Morning News", "World Report" }, Programs(Harness.Send(Cmd.CHANNEL_EPG_INFO_GET_CMD, r => r.Frequency = 11778000).Message));
                Assert.Equal(new[] { "Film Night" }, Programs(Harness.Send(Cmd.CHANNEL_EPG_INFO_GET_CMD, r => r.Frequency = 12187000).Message));
                // Frequency and keyword together narrow the list to one program; REPORT in
                // capitals still finds World Report.
                Assert.Equal(new[] { "World Report" }, Programs(Harness.Send(Cmd.CHANNEL_EPG_INFO_GET_BY_KEY_CMD, r => { r.Frequency = 11778000; r.Keywords = "REPORT"; }).Message));
                // No recording is set yet, so the list is an empty dvblink_epg element.
                Assert.Equal("<dvblink_epg />", Harness.Send(Cmd.RECORDINGS_GET_CMD).Message);
            }
        }

        [Fact]
        public void ServerRecordingCommandsScheduleAndCancel()
        {
            using (Harness h = new Harness(zone: "Asia/Tokyo"))
            {
                h.StartWithGuide();
                // Schedule entry ids are read from the guide reply so that the recording commands
                // name real entries.
                XmlDocument guide = Xml(Harness.Send(Cmd.CHANNEL_EPG_INFO_GET_CMD, r => r.Frequency = 11778000).Message);
                long first = long.Parse(guide.SelectSingleNode("//program[@name='Morning News']/schedule_entry_id").InnerText);
                long second = long.Parse(guide.SelectSingleNode("//program[@name='World Report']/schedule_entry_id").InnerText);

                Assert.Equal((ushort)Cmd.OK, Harness.Send(Cmd.CHANNEL_RECORDING_SET_CMD, r => { r.Frequency = 11778000; r.ScheduleEntryID = first; }).Command);
                // IsRecurring marks the second entry, which shows up as
                // schedule_entry_is_recurring_record in the list.
                Assert.Equal((ushort)Cmd.OK, Harness.Send(Cmd.CHANNEL_RECORDING_SET_CMD, r => { r.Frequency = 11778000; r.ScheduleEntryID = second; r.IsRecurring = true; }).Command);
                // A manual recording needs no guide entry: it brings its own frequency, title,
                // start time and duration.
                Assert.Equal((ushort)Cmd.OK, Harness.Send(Cmd.CHANNEL_MANUAL_RECORDING_SET_CMD, r => { r.Frequency = 11778000; r.Title = "Late show"; r.StartTime = 1893484800; r.Duration = 600; }).Command);
                XmlDocument recordings = Xml(Harness.Send(Cmd.RECORDINGS_GET_CMD).Message);
                // Recordings are listed in the order they were set.
                Assert.Equal(new[] { "Morning News", "World Report", "Late show" }, Programs(recordings.OuterXml));
                Assert.NotNull(recordings.SelectSingleNode("//program[@name='World Report']/schedule_entry_is_recurring_record"));
                // The manual recording reports its frequency as the channel id and its start time
                // unchanged.
                Assert.Equal("11778000", recordings.SelectSingleNode("//program[@name='Late show']/schedule_entry_channel_id").InnerText);
                Assert.Equal("1893484800", recordings.SelectSingleNode("//program[@name='Late show']/start_time").InnerText);

                // Reset takes only the schedule entry id and removes just that recording.
                Assert.Equal((ushort)Cmd.OK, Harness.Send(Cmd.CHANNEL_RECORDING_RESET_CMD, r => r.ScheduleEntryID = first).Command);
                Assert.Equal(new[] { "World Report", "Late show" }, Programs(Harness.Send(Cmd.RECORDINGS_GET_CMD).Message));
            }
        }

        [Fact]
        public void EveryMenuWithoutServiceShowsNoResponse()
        {
            using (Harness h = new Harness())
            {
                h.OpenPages();
                // No service is started; the queued Yes is for the Clear prompt, so that menu also
                // goes on to contact the service.
                h.Answers.Enqueue("Yes");
                foreach (string menu in new[] { "Clear channels", "Synchronize channels", "Recording settings", "Parental control" })
                    h.Client.MainDialog("MainMenu", menu);
                // Each of the four menus reports no response once, and none opens a page past
                // Sync.
                Assert.Equal(4, h.Dialogs.Count(d => d == "The tuner server add-in does not respond."));
                Assert.Equal(new[] { "Sync" }, h.Pages);
            }
        }

        /// <summary>
        /// Parses reply text into a document for XPath checks; text that is not XML throws and
        /// fails the test.
        /// </summary>
        private static XmlDocument Xml(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        /// <summary>
        /// Returns the name attribute of each program directly under the dvblink_epg root, in
        /// document order.
        /// </summary>
        private static string[] Programs(string xml)
        {
            return Xml(xml).SelectNodes("/dvblink_epg/program/@name").Cast<XmlNode>().Select(n => n.Value).ToArray();
        }
    }
}
