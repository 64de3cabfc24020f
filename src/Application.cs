/*
 * Runs a Media Center add-in as either a background server or a foreground client. The constructor
 * first opens markup access through reflection and puts itself in a property bag that is handed to
 * the client. Run loads the language first. In background mode it uses a named mutex, with a
 * per-user suffix on extenders, so that only one server starts per name; otherwise it starts a
 * client. CleanupSystem closes the mutex and stops the server if this instance started one.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter;
using System.Net.NetworkInformation;
using System.Threading;
using System.Reflection;

namespace DVBLinkChannelSync
{
    public class Application : ModelItem
    {
		AddInHost _host;
		HistoryOrientedPageSession _session;
		Dictionary<string, object> _properties;

		ServerAddin _serverAddin;
		ClientAddin _clientAddin;

		Mutex _singleServerMutex;

		private bool _serverAddinMode;

		public ClientAddin ClientAddin
		{
			get
			{
				return _clientAddin;
			}

		}

		public Application()
			: this(null, null)
		{
		}

		public Application(HistoryOrientedPageSession session, AddInHost host)
		{
			Unrestrict();
			_session = session;
			_host = host;
			_properties = new Dictionary<string, object>();
			_properties["Application"] = this;

			_serverAddinMode = false;
		}

		public static bool IsExtender(AddInHost host)
		{
			bool ret = false;
			if (host != null)
			{
				// True when the capabilities have no "console" key or report it as false; a null
				// host counts as not an extender.
				if (!host.MediaCenterEnvironment.Capabilities.ContainsKey("console") || (host.MediaCenterEnvironment.Capabilities.ContainsKey("console") && ((bool)host.MediaCenterEnvironment.Capabilities["console"] == false)))
				{
					ret = true;
				}
			}				 
			return ret;
		}

		public static string GetPostfix(AddInHost host)
		{
			string ret = "";

			if (IsExtender(host))
			{
				// On an extender the suffix is the user name with spaces and backslashes turned
				// into underscores, so "A\B C" becomes "A_B_C". Each extender user thus gets their
				// own mutex; on the console the suffix is empty.
				ret = Environment.UserName;
				ret = ret.Replace(" ", "_");
				ret = ret.Replace("\\", "_");
			}

			return ret;
		}

		public void Run(bool backgroundMode)
		{
			if (Localization.LoadLanguage())
			{
				if (backgroundMode)
				{
					try
					{
						// If the mutex already exists, another instance owns it, so this one keeps
						// the handle and starts no server.
						_singleServerMutex = Mutex.OpenExisting(Constants.DVBLINK_ADDIN_INSTANCE + GetPostfix(_host));
					}
					catch (Exception e)
					{
						// Any other exception is swallowed and no server starts.
						if (e.GetType().Equals(typeof(WaitHandleCannotBeOpenedException)))
						{
							// Creating it with initial ownership marks this process as the single
							// server until CleanupSystem closes it. An instance that another one
							// beat to creating it starts no server.
							bool createdNew;
							_singleServerMutex = new Mutex(true, Constants.DVBLINK_ADDIN_INSTANCE + GetPostfix(_host), out createdNew);

							_serverAddinMode = backgroundMode && createdNew;

							if (_serverAddinMode)
							{
								_serverAddin = new ServerAddin(_host);
								_serverAddin.Start();
							}
						}
					}
				}
				else
				{
					_clientAddin = new ClientAddin(_session, _host, _properties);
					_clientAddin.Start();
				}
			}
			else
			{
				_host.MediaCenterEnvironment.Dialog(Constants.LANGUAGE_FILE_ERROR, "", DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
			}
		}

		public void CleanupSystem()
		{
			// Any instance that holds the mutex releases it; only the instance that created it
			// and started the server has a server to stop.
			if (_singleServerMutex != null)
			{
				_singleServerMutex.Close();
			}

			if (_serverAddinMode)
			{
				_serverAddin.Stop();
			}
		}

		private static void Unrestrict()
		{
			//Find the Microsoft.MediaCenter.UI assembly
			Assembly[] asmArray = AppDomain.CurrentDomain.GetAssemblies();
			Type t = null;
			foreach (Assembly asm in asmArray)
			{
				// Stops at the first loaded assembly that defines the type.
				t = asm.GetType("Microsoft.MediaCenter.UI.Template.MarkupVisibility");
				if (t != null)
				{
					break;
				}
			}

			//Get the AllowUnrestrictedAccess method and invoke it
			MethodInfo method = t.GetMethod(
			"AllowUnrestrictedAccess",
			BindingFlags.Public | BindingFlags.Static);

			// The method is static, so it is called with a null target and no arguments.
			method.Invoke(null, null);
		}
    }
}
