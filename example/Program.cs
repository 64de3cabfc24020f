// The start: does the media centre's part and no more. It installs the tuner server's settings
// (registry, server.ini, language file), sets up the media centre's state from a setup file, loads
// the add-in as a background service and as a command, shows its pages and dialogs on the console
// and hands typed choices to the page model as the views do.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.Satellites;
using Microsoft.MediaCenter.Store;
using Microsoft.MediaCenter.TV.Scanning;
using Microsoft.MediaCenter.TV.Tuning;

namespace DVBLinkChannelSync.Example
{
    public static class Program
    {
        public const string DataFolder = "/usr/share/DVBLogic/DVBLink2";

        private static readonly object _console = new object();
        private static readonly object _print = new object();
        private static ClientAddin _client;
        private static XmlDocument _page;
        private static string _pageName;
        private static HistoryOrientedPageSession _session;
        /// <summary>True while the main loop waits for the next typed line.</summary>
        private static volatile bool _mainLoopReads;
        /// <summary>Where the main loop hands the next typed line while a dialog waits for it.</summary>
        private static BlockingCollection<string> _pendingDialog;

        public static int Main(string[] args)
        {
            string root = RepositoryRoot();
            Install(Path.Combine(root, "stubs", "TunerServer", "bin"), root);
            SetUp(File.ReadAllLines(args.Length > 0 ? args[0] : Path.Combine(root, "example", "setup.txt")));

            AddInHost host = new AddInHost();
            host.MediaCenterEnvironment.DialogHandler = AnswerDialog;
            HistoryOrientedPageSession.PageShown += ShowPage;

            DVBLinkMCEAddin service = Load(host, "Background");
            DVBLinkMCEAddin command = Load(host, "Command");

            string line;
            _mainLoopReads = true;
            while ((line = ReadLine()) != null && line != "quit")
            {
                BlockingCollection<string> pending = Interlocked.Exchange(ref _pendingDialog, null);
                if (pending != null) pending.Add(line);
                else
                {
                    _mainLoopReads = false;
                    Choose(line.Trim());
                    _mainLoopReads = true;
                }
            }
            _mainLoopReads = false;
            BlockingCollection<string> unanswered = Interlocked.Exchange(ref _pendingDialog, null);
            if (unanswered != null) unanswered.Add(null);

            command.Uninitialize();
            service.Uninitialize();
            return 0;
        }

        /// <summary>Initializes an add-in with the category and launches it: a background one on its own thread.</summary>
        public static DVBLinkMCEAddin Load(AddInHost host, string category)
        {
            DVBLinkMCEAddin addin = new DVBLinkMCEAddin();
            addin.Initialize(new Dictionary<string, object>(), new Dictionary<string, object> { { "Category", category } });
            if (category == "Background")
                new Thread(() => addin.Launch(host)) { IsBackground = true }.Start();
            else
                addin.Launch(host);
            return addin;
        }

        /// <summary>
        /// What the tuner server's installer leaves: its Install Path in the registry, and its
        /// server.ini and the add-in's language file where the add-in looks for them.
        /// </summary>
        public static void Install(string installPath, string root)
        {
            foreach (string key in new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\TorteTix\DVBLink2", @"HKEY_LOCAL_MACHINE\SOFTWARE\TorteTix\DVBLink2" })
                Microsoft.Win32.Registry.SetValue(key, "Install Path", installPath);
            Directory.CreateDirectory(Path.Combine(DataFolder, "language"));
            File.Copy(Path.Combine(root, "stubs", "TunerServer", "server.ini"), Path.Combine(DataFolder, "server.ini"), true);
            File.Copy(Path.Combine(root, "src", "language", "English.xml"), Path.Combine(DataFolder, "language", "English.xml"), true);
        }

        /// <summary>
        /// The media centre's state from the setup lines: an enabled device group with the main
        /// lineup, a satellite data set, the tuner devices (scanning in the background, as a new
        /// device does) and the listings lineups with their channels, each with its service and
        /// the programmes of the listings download.
        /// </summary>
        public static void SetUp(IEnumerable<string> lines)
        {
            ObjectStore store = Util.DefaultObjectStore;
            MergedLineup mainLineup = new MergedLineup("Main lineup");
            store.Add(mainLineup);
            DeviceGroup group = new DeviceGroup(mainLineup) { IsEnabled = true };
            store.Add(group);
            store.Add(new DvbsDataSet());
            Region region = new Region();
            store.Add(region);
            Lineup lineup = null;
            Service service = null;

            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] words = line.Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                switch (words[0])
                {
                    case "device":
                        Lineup scanned = new Lineup(rest);
                        store.Add(scanned);
                        Device device = new Device(rest, new DeviceType { TuningSpace = new DVBSTuningSpace() }, scanned);
                        device.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.SkipConversion;
                        device.ScanDeviceConfig.PeriodicScanIntervalSeconds = 3600;
                        group.Devices.Add(device);
                        break;
                    case "lineup":
                        lineup = new Lineup(rest);
                        region.Lineups.Add(lineup);
                        break;
                    case "channel":
                        string[] channel = rest.Split(new[] { ' ' }, 2);
                        service = new Service(channel[1], channel[1]);
                        store.Add(service);
                        lineup.AddChannel(new Channel { Number = int.Parse(channel[0]), CallSign = channel[1], ChannelType = ChannelType.Ota, Service = service });
                        break;
                    case "program":
                        string[] program = rest.Split(new[] { ' ' }, 3);
                        Microsoft.MediaCenter.Guide.Program show = new Microsoft.MediaCenter.Guide.Program { Title = program[2] };
                        store.Add(show);
                        store.Add(new ScheduleEntry(show, service, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(program[0])), TimeSpan.FromSeconds(long.Parse(program[1])), 1, 1));
                        break;
                    default:
                        throw new FormatException("Unknown setup line: " + line);
                }
            }
        }

        public static string RepositoryRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return folder.FullName;
        }

        private static string ReadLine()
        {
            lock (_console)
            {
                string line = Console.ReadLine();
                if (line != null && Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                return line;
            }
        }

        private static void Print(string text)
        {
            lock (_print) { Console.WriteLine(text); }
        }

        /// <summary>
        /// Shows the dialog and takes its answer, a button's number or caption, from the next line:
        /// handed on by the main loop while it reads, else read here.
        /// </summary>
        private static int AnswerDialog(string text, string[] buttons)
        {
            BlockingCollection<string> pending = null;
            if (_mainLoopReads) _pendingDialog = pending = new BlockingCollection<string>();
            Print("== Dialog: " + text.TrimEnd() + string.Concat(buttons.Select((button, i) => Environment.NewLine + "  " + (i + 1) + ". " + button)));
            string answer = pending == null ? ReadLine() : pending.Take();
            if (answer == null) return -1;
            int number;
            return int.TryParse(answer.Trim(), out number) ? number - 1 : Array.IndexOf(buttons, answer.Trim());
        }

        /// <summary>Prints the page as its markup lays it out: texts, menu items, the PIN box.</summary>
        private static void ShowPage(HistoryOrientedPageSession session, string name, XmlDocument page, IDictionary<string, object> properties)
        {
            _session = session;
            _page = page;
            _pageName = name;
            if (_client == null)
            {
                _client = ((Application)properties["Application"]).ClientAddin;
                _client.PropertyChanged += (sender, e) => Print("  (" + e.PropertyName + ": " + Bound(e.PropertyName) + ")");
            }
            List<string> lines = new List<string> { "== Page " + name };
            int item = 0;
            foreach (XmlElement element in page.DocumentElement.SelectNodes("//*[local-name()='Children']/*"))
            {
                if (element.LocalName == "Text")
                    lines.Add("  " + Bound(element.GetAttribute("Content")));
                else if (element.LocalName == "RepeatItem")
                    lines.Add("  " + ++item + ". " + Bound(element.GetAttribute("Caption")));
                else if (element.LocalName == "SecureEditBox")
                    lines.Add("  PIN: type it and Enter");
            }
            Print(string.Join(Environment.NewLine, lines));
        }

        /// <summary>The value of a binding such as [Application.ClientAddin.AddinTitle].</summary>
        private static string Bound(string binding)
        {
            string property = binding.Trim('[', ']').Split('.').Last();
            object value = typeof(ClientAddin).GetProperty(property).GetValue(_client, null);
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// On a page with menu items, the item's number (or "back"); on the PIN page, the PIN,
        /// typed key by key as the PIN box hands it on.
        /// </summary>
        private static void Choose(string line)
        {
            if (_page == null || line.Length == 0) return;
            if (line == "back")
            {
                _session.BackPage();
                return;
            }
            if (_pageName == "ParentalUnlock")
            {
                foreach (char key in line) _client.OnPinCodeEntering();
                _client.OnPinCodeEntered(line, line.Length);
                return;
            }
            List<XmlElement> items = _page.DocumentElement.SelectNodes("//*[local-name()='RepeatItem']").Cast<XmlElement>().ToList();
            int number;
            if (!int.TryParse(line, out number) || number < 1 || number > items.Count)
            {
                Print("  Type an item's number, back or quit.");
                return;
            }
            _client.MainDialog(items[number - 1].GetAttribute("Menu"), Bound(items[number - 1].GetAttribute("Caption")));
        }
    }
}
