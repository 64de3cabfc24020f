// Stand-in for the media centre's host side (Microsoft.MediaCenter, .Hosting, .UI): the host's own
// part (the start, a test) answers dialogs and sees pages through the handlers below.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Xml;

namespace Microsoft.MediaCenter
{
    /// <summary>
    /// Dialog passes the text and button captions to DialogHandler on a worker task and waits up to
    /// the timeout in seconds; a missing handler, a late answer or an index out of range gives
    /// Timeout. With standard buttons the index maps back to the flag in enum order, so Ok|Cancel
    /// and an answer of 1 gives Cancel; with custom buttons it gives 100 plus the index. GoToPage
    /// loads the resource as XML, pushes it on a history stack and raises PageShown, and BackPage
    /// reshows the previous page.
    /// </summary>
    [Flags]
    public enum DialogButtons { Ok = 1, Cancel = 2, Yes = 4, No = 8 }

    /// <summary>Custom buttons answer 100 + their index.</summary>
    public enum DialogResult { Timeout = 0, Ok = 1, Cancel = 2, Yes = 4, No = 8 }

    public delegate void DialogClosedCallback(DialogResult result);

    public class MediaCenterEnvironment
    {
        private readonly Dictionary<string, object> _capabilities = new Dictionary<string, object>();

        public MediaCenterEnvironment() { _capabilities["console"] = true; }

        public Dictionary<string, object> Capabilities { get { return _capabilities; } }

        /// <summary>
        /// Set by the host's part: gets the text and the button captions and gives back the index
        /// of the chosen button, or -1 for none.
        /// </summary>
        public Func<string, string[], int> DialogHandler { get; set; }

        public DialogResult Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            DialogButtons[] standard = ((DialogButtons[])Enum.GetValues(typeof(DialogButtons))).Where(b => (buttons & b) != 0).ToArray();
            int choice = Ask(text, standard.Select(b => b.ToString()).ToArray(), timeout);
            return choice < 0 ? DialogResult.Timeout : (DialogResult)(int)standard[choice];
        }

        public DialogResult Dialog(string text, string caption, object[] buttons, int timeout, bool isModal, string imagePath, DialogClosedCallback callback)
        {
            int choice = Ask(text, buttons.Select(b => b.ToString()).ToArray(), timeout);
            DialogResult result = choice < 0 ? DialogResult.Timeout : (DialogResult)(100 + choice);
            if (callback != null) callback(result);
            return result;
        }

        private int Ask(string text, string[] buttons, int timeoutSeconds)
        {
            Func<string, string[], int> handler = DialogHandler;
            if (handler == null) return -1;
            Task<int> answer = Task.Run(() => handler(text, buttons));
            if (!answer.Wait(TimeSpan.FromSeconds(timeoutSeconds))) return -1;
            return (answer.Result >= 0 && answer.Result < buttons.Length) ? answer.Result : -1;
        }
    }
}

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        private readonly MediaCenterEnvironment _environment = new MediaCenterEnvironment();
        public MediaCenterEnvironment MediaCenterEnvironment { get { return _environment; } }
    }

    public class HistoryOrientedPageSession
    {
        /// <summary>The host's part sees each page shown: the session, the page's name, its markup and its properties.</summary>
        public static event Action<HistoryOrientedPageSession, string, XmlDocument, IDictionary<string, object>> PageShown;

        private readonly Stack<KeyValuePair<string, IDictionary<string, object>>> _history = new Stack<KeyValuePair<string, IDictionary<string, object>>>();

        /// <summary>Opens resx://Assembly/ResourceSet/Name; throws when the resource is missing or no markup.</summary>
        public void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            string[] parts = source.Substring("resx://".Length).Split('/');
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            byte[] markup = new ResourceManager(parts[1], assembly).GetObject(parts[2]) as byte[];
            if (markup == null) throw new ArgumentException("No page resource " + source);
            XmlDocument page = new XmlDocument();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(markup))
                page.Load(stream);
            _history.Push(new KeyValuePair<string, IDictionary<string, object>>(source, uiProperties));
            Action<HistoryOrientedPageSession, string, XmlDocument, IDictionary<string, object>> shown = PageShown;
            if (shown != null) shown(this, parts[2], page, uiProperties);
        }

        public void BackPage()
        {
            if (_history.Count < 2) return;
            _history.Pop();
            KeyValuePair<string, IDictionary<string, object>> previous = _history.Pop();
            GoToPage(previous.Key, previous.Value);
        }
    }
}

namespace Microsoft.MediaCenter.UI
{
    public class ModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(property));
        }
    }
}

namespace Microsoft.MediaCenter.UI.Template
{
    public static class MarkupVisibility
    {
        public static bool UnrestrictedAccess { get; private set; }
        public static void AllowUnrestrictedAccess() { UnrestrictedAccess = true; }
    }
}
