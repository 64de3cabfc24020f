using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DVBLinkChannelSync;
using DVBLinkChannelSync.Example;
using Device = Microsoft.MediaCenter.Guide.Device;
using MergedChannel = Microsoft.MediaCenter.Guide.MergedChannel;
using MergedLineup = Microsoft.MediaCenter.Guide.MergedLineup;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.Store;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DVBLinkChannelSync.Tests
{
    /// <summary>
    /// One media centre and one installed tuner server per test: the start's own set-up, a fresh
    /// store, the tuner server's data files, and the add-in loaded as the media centre loads it.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public static readonly string Root = Program.RepositoryRoot();
        /// <summary>One install folder for the run: a native library, once loaded, stays bound to its folder.</summary>
        public static readonly string InstallPath = Path.Combine(Path.GetTempPath(), "tuner-server-tests");

        /// <summary>The start of the next hour, in seconds since 1970 UTC.</summary>
        public static readonly long NextHour = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 3600 * 3600 + 3600;

        /// <summary>Film One of the listings has a programme from the next hour on.</summary>
        public static readonly string Setup = "device Tuner 1\ndevice Tuner 2\nlineup Listings A\nchannel 7 Film One\nprogram " +
            NextHour + " 3600 Film Night\nchannel 9 Sport Two";

        public readonly AddInHost Host = new AddInHost();
        public readonly List<string> Dialogs = new List<string>();
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<string> Pages = new List<string>();
        public ClientAddin Client;
        private DVBLinkMCEAddin _service, _command;

        /// <summary>The local time zone the run began with.</summary>
        private static readonly string MachineZone = Environment.GetEnvironmentVariable("TZ");
        private readonly string _zone;

        public Harness(string channels = null, string setup = null, bool epgRequest = true, string zone = null)
        {
            _zone = zone;
            if (zone != null) LocalZone(zone);
            Util.DefaultObjectStore.Clear();
            Directory.CreateDirectory(Path.Combine(InstallPath, "epg"));
            foreach (string file in Directory.GetFiles(InstallPath, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".dll")))
                File.Delete(file);
            string library = Path.Combine(InstallPath, "MCConfigProvider.dll");
            if (!File.Exists(library)) File.Copy(Path.Combine(Root, "stubs", "TunerServer", "bin", "MCConfigProvider.dll"), library);
            Write("channels.xml", channels ?? Sources(Source("Tuner 1", Channel("News 24", 11778000, 1, "news24"), Channel("Film One", 12187000, -1, "Listings A::Film One::mcepg")),
                                                        Source("Tuner 2", Channel("News 24", 11778000, 1, "news24"))));
            Write("pin", "1234");
            if (epgRequest) Write("epg_channels_request", "");
            Program.Install(InstallPath, Root);
            Localization.LoadLanguage();
            Program.SetUp((setup ?? Setup).Split('\n'));
            Host.MediaCenterEnvironment.DialogHandler = (text, buttons) =>
            {
                lock (Dialogs)
                {
                    Dialogs.Add(text);
                    return Answers.Count > 0 ? Array.IndexOf(buttons, Answers.Dequeue()) : -1;
                }
            };
            HistoryOrientedPageSession.PageShown += OnPage;
        }

        public static string Sources(params string[] sources) { return "<sources>" + string.Concat(sources) + "</sources>"; }
        public static string Source(string name, params string[] channels) { return "<source Name=\"" + name + "\" SAT=\"Sat 1\">" + string.Concat(channels) + "</source>"; }

        public static string Channel(string name, uint frequency, int number, string epgId)
        {
            return "<channel><name>" + name + "</name><frequency>" + frequency + "</frequency><number>" + number +
                "</number><subnumber>0</subnumber><epgchannelid>" + epgId + "</epgchannelid></channel>";
        }

        /// <summary>A guide in the server's dvblink_epg XML, programmes an hour apart from the next hour on, rated 7 of 10.</summary>
        public static string Guide(params string[] titles)
        {
            return "<dvblink_epg>" + string.Concat(titles.Select((title, i) => "<program name=\"" + title + "\"><start_time>" + (NextHour + i * 3600) +
                "</start_time><duration>3600</duration><short_desc>About " + title + "</short_desc><stars_num>7</stars_num><starsmax_num>10</starsmax_num><hdtv/></program>")) + "</dvblink_epg>";
        }

        /// <summary>The process's local time zone, as on a machine set to it (null: the machine's own).</summary>
        private static void LocalZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            typeof(TimeZone).GetField("currentTimeZone", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static void Write(string name, string text) { File.WriteAllText(Path.Combine(InstallPath, name), text); }

        public static void Until(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>Loads the service and waits until its pipe is up, so that Dispose really stops it.</summary>
        public void StartService()
        {
            string pipe = Path.Combine(Path.GetTempPath(), "pipe-" + Constants.DVBLINK_ADDIN_PIPE);
            File.Delete(pipe);
            _service = Program.Load(Host, "Background");
            Until(() => File.Exists(pipe));
        }

        /// <summary>News 24 with two programmes, the service started, a sync sent and the guide update waited for.</summary>
        public void StartWithGuide()
        {
            Write("epg/11778000.id", "news24");
            Write("epg/11778000.xml", Guide("Morning News", "World Report"));
            StartService();
            int indexed = WDSHelper.Notifications;
            Send(Constants.EExternalCommands.SYNC);
            Until(() => WDSHelper.Notifications > indexed);
        }

        public void OpenPages()
        {
            _command = Program.Load(Host, "Command");
        }

        public string LastDialog { get { lock (Dialogs) { return Dialogs.LastOrDefault(); } } }

        /// <summary>A command as the tuner server sends it, through its pipe command.</summary>
        public static AddinData Send(Constants.EExternalCommands command, Action<AddinData> fields = null)
        {
            AddinData request = new AddinData();
            request.Command = (ushort)command;
            if (fields != null) fields(request);
            return TunerServer.PipeCommand.Send(request);
        }

        public static Device Device(string name) { return Util.DefaultObjectStore.All<Device>().First(d => d.Name == name); }

        public static MergedChannel GuideChannel(string callSign)
        {
            return Util.DefaultObjectStore.All<MergedLineup>()[0].GetGridChannels().Cast<MergedChannel>().FirstOrDefault(c => c.CallSign == callSign);
        }

        private void OnPage(HistoryOrientedPageSession session, string name, XmlDocument page, IDictionary<string, object> properties)
        {
            Pages.Add(name);
            Client = ((Application)properties["Application"]).ClientAddin;
        }

        public void Dispose()
        {
            HistoryOrientedPageSession.PageShown -= OnPage;
            if (_command != null) _command.Uninitialize();
            if (_zone != null) LocalZone(MachineZone);
            if (_service != null) Assert.True(Task.Run(() => _service.Uninitialize()).Wait(15000), "the service did not stop");
        }
    }
}
