/*
 * Runs a background loop inside the media center host that answers requests on a named pipe and
 * drives periodic EPG and channel upkeep through an MCConfigProvider. Start initializes the
 * provider and then blocks in a normal-mode or an error-mode loop, each waiting on a shared handle
 * array for a pipe client, the exit signal or a 10 ms timeout. A client's message is read whole,
 * deserialized as AddinData, dispatched to a handler that yields an OK or ERROR reply with a
 * message, and written back, after which that pipe instance is discarded. Stop signals exit and
 * blocks until Start has returned, and only then cleans up the provider. Pipe commands run on the
 * loop's own thread, so the timer fields they reset are not touched concurrently by the timers.
 */
namespace DVBLinkChannelSync
{
  using System;
  using System.Collections.Generic;
  using System.Text;
  using System.IO;
  using System.IO.Pipes;
  using System.Threading;
  using Microsoft.MediaCenter;
  using Microsoft.MediaCenter.Hosting;
  using Microsoft.MediaCenter.UI;

  public class ServerAddin
  {
    /// <summary>
    /// Values are the indexes WaitHandle.WaitAny returns for _waitEvents. LAST_EVENT is the array
    /// length (2), and WAIT_TIMEOUT equals WaitHandle.WaitTimeout, the value WaitAny returns when
    /// nothing is signalled in time.
    /// </summary>
    private enum EInternalEvents : int
    {
      PIPE_CONNECTION_EVENT = 0,
      EXIT_EVENT,
      LAST_EVENT,
      WAIT_TIMEOUT = 0x0102
    }
    private MCConfigProvider _provider;
    private AddInHost _host;

    /// <summary>
    /// Yields null when no host was given, so the dialog calls below need a non-null host.
    /// </summary>
    private MediaCenterEnvironment MediaCenterEnvironment
    {
      get { return (null != _host ? _host.MediaCenterEnvironment : null); }
    }

    /// <summary>
    /// Tick timestamps (100 ns units from DateTime.Now) of each timer's last run. Zero acts as
    /// "never": the next wakeup sees a span of centuries and fires at once.
    /// </summary>
    private long _lastChannelScanTime;
    private long _lastUpdateMergedChannelTime;
    private long _lastSendEPGDataTime;
    /// <summary>
    /// Set when the user answers Later to the change dialog. It stretches the channel scan wait
    /// from one hour to six until a synchronize or clear resets it.
    /// </summary>
    private bool _isLaterChannelScan;
    /// <summary>
    /// Queue of merged channel IDs, refreshed every 12 hours and consumed one entry per idle
    /// wakeup.
    /// </summary>
    private List<long> _mergedChannels;

    /// <summary>
    /// Static and shared by both loops: slot 0 holds the current pipe connection's wait handle and
    /// slot 1 the exit event. The constructor replaces these, so a second instance would rewire the
    /// handles of the first.
    /// </summary>
    private static WaitHandle[] _waitEvents;
    private static EventWaitHandle _closeServerAddinEvent, _endedServerAddinEvent;

    /// <summary>
    /// Appends one timestamped line to addin.log under the common application data folder.
    /// FileMode.Open means nothing is written unless the file already exists. A missing file, a
    /// file locked by FileShare.None, or any I/O error is swallowed and reported as false. GetBytes
    /// does not emit the byte-order mark that UTF8Encoding(true) enables, so none lands mid-file.
    /// </summary>
    public static bool WriteToLog(string message)
    {
      bool result = true;

      try
      {
        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string addinFilePath = appDataPath + Constants.PATH_DELIMITER +
          Constants.COMPANY_NAME + Constants.PATH_DELIMITER +
          Constants.PRODUCT_NAME + Constants.PATH_DELIMITER +
          Constants.LOG_FILE_NAME;

        using (FileStream stream = File.Open(addinFilePath, FileMode.Open, FileAccess.Write, FileShare.None))
        {
          // Seeking to the end makes each call append instead of overwriting the start of the
          // file.
          stream.Seek(0, SeekOrigin.End);
          Byte[] buffer = new UTF8Encoding(true).GetBytes(DateTime.Now.ToString() + ": " + message + '\n');
          stream.Write(buffer, 0, buffer.Length); 
        }
      }
      catch
      {
        result = false;
      }


      return result;
    }

    public ServerAddin(AddInHost host)
    {
      _host = host;
      _provider = new MCConfigProvider();
      // Auto-reset events: each Set releases one waiter and clears itself, so one Stop pairs with
      // one Start completion.
      _closeServerAddinEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
      _endedServerAddinEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
      _waitEvents = new WaitHandle[(int)EInternalEvents.LAST_EVENT];
      // Slot 0 stays null until a loop starts waiting for a pipe client, so WaitAny is only called
      // from the loops.
      _waitEvents[(int)EInternalEvents.EXIT_EVENT] = _closeServerAddinEvent;
    }

    /// <summary>
    /// Blocks the calling thread for the add-in's lifetime. It returns only after the exit event
    /// ends the chosen loop, and then signals _endedServerAddinEvent so Stop can continue.
    /// </summary>
    public void Start()
    {
      ServerAddin.WriteToLog("---------------------------------------------------------");
      ServerAddin.WriteToLog("                      Start logging                      ");
      ServerAddin.WriteToLog("---------------------------------------------------------");

      ServerAddin.WriteToLog("Initializing background addin...");

      if (true == Initialize())
      {
        ServerAddin.WriteToLog("Finished. Normal mode");
        ProcessNormalMode();
      }
      else
      {
        ServerAddin.WriteToLog("Finished. Error mode");
        ProcessErrorMode();
      }

      _endedServerAddinEvent.Set();
    }

    /// <summary>
    /// Meant for a thread other than Start's. It sets the exit event and waits for Start to finish,
    /// so provider cleanup never overlaps the loop's use of the provider. If Start never ran, the
    /// wait does not return.
    /// </summary>
    public void Stop()
    {
      _closeServerAddinEvent.Set();
      _endedServerAddinEvent.WaitOne();

      ServerAddin.WriteToLog("Deinitialization background addin...");

      // release all resources according to types
      _provider.CleanupSystem();

      ServerAddin.WriteToLog("Finished");
    }

    /// <summary>
    /// On provider failure, shows the provider's error in a modal OK dialog that closes after 60
    /// seconds, and returns false so Start enters error mode.
    /// </summary>
    private bool Initialize()
    {
      bool result = _provider.Initialize();

      if (false == result)
      {
        MediaCenterEnvironment.Dialog(_provider.LastErrorMessage, "",
          DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
      }

      return result;
    }

    /// <summary>
    /// Normal-mode loop. Pipe instances allow the maximum server count and use message
    /// transmission, so each client write arrives as one message. A fresh instance is built after
    /// every client.
    /// </summary>
    private void ProcessNormalMode()
    {
      bool quiteExecution = false;
      NamedPipeServerStream pipeStream = new NamedPipeServerStream(
        Constants.DVBLINK_ADDIN_PIPE + Application.GetPostfix(_host),
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Message,
        PipeOptions.Asynchronous);
      // The async wait's handle goes into slot 0 so WaitAny wakes when a client connects.
      IAsyncResult pipeConnection = pipeStream.BeginWaitForConnection(null, null);

      _waitEvents[(int)EInternalEvents.PIPE_CONNECTION_EVENT] = pipeConnection.AsyncWaitHandle;

      // Disable background scan, because Windows Media Center isn't supported it
      if (true == _provider.IsEPGBackgroundScanEnabled())
      {
        ServerAddin.WriteToLog("Disable background scan...");

        _provider.SetEPGScanProperties(Constants.EPG_DISABLE_BACKGROUND_SCAN);

        ServerAddin.WriteToLog("Finished"); 
      }
      
      // Force initializing last send epg data time
      // So set the time far away in case next time MC is restarted
      _lastChannelScanTime =
        _lastUpdateMergedChannelTime =
        _lastSendEPGDataTime = 0;

      while (false == quiteExecution)
      {
        // Returns 0 for a connection, 1 for exit, or WAIT_TIMEOUT after 10 ms with neither. Only
        // one event is handled per pass; WaitAny reports the lowest signalled index, so a
        // connection wins over exit.
        switch ((EInternalEvents)WaitHandle.WaitAny(_waitEvents, Constants.BACKGROUND_WAKEUP_PERIOD_MS))
        {
          case EInternalEvents.PIPE_CONNECTION_EVENT:
            {
              try
              {
                // Completes the async connect. ProcessClientCommand then disconnects and closes
                // this instance on every path, which is why a new one is always built below.
                pipeStream.EndWaitForConnection(pipeConnection);
                // Send Pipe processing
                ProcessClientCommand(pipeStream, false);
              }
              catch (Exception e)
              {
                // A client that hangs up, or a command that throws, ends only this connection.
                ServerAddin.WriteToLog("Pipe command failed: " + e.Message);
              }
              // Prepare Pipe to process next command
              pipeStream = new NamedPipeServerStream(Constants.DVBLINK_ADDIN_PIPE + Application.GetPostfix(_host),
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous);
              pipeConnection = pipeStream.BeginWaitForConnection(null, null);

              _waitEvents[(int)EInternalEvents.PIPE_CONNECTION_EVENT] = pipeConnection.AsyncWaitHandle;
            }
            break;
          // Each idle tick runs up to three timers in order: EPG send (10 s), channel scan (1 h,
          // or 6 h after Later) and merged-channel refresh (12 h). It then works through one
          // merged channel.
          case EInternalEvents.WAIT_TIMEOUT:
            {
              // Check Timers
              long currentTicks = DateTime.Now.Ticks;

              // If the clock moved back so a stored time lies ahead of now, the stored time is
              // treated as now. This keeps every span non-negative and makes the timer wait a full
              // period from the change.
              _lastSendEPGDataTime = (currentTicks < _lastSendEPGDataTime) ? currentTicks : _lastSendEPGDataTime;
              _lastChannelScanTime = (currentTicks < _lastChannelScanTime) ? currentTicks : _lastChannelScanTime;
              _lastUpdateMergedChannelTime = (currentTicks < _lastUpdateMergedChannelTime) ? currentTicks : _lastUpdateMergedChannelTime;

              // Send EPG Data Timer
              TimeSpan epgTimeSpan = new TimeSpan(currentTicks - _lastSendEPGDataTime);

              // At 10,000,000 ticks per second, a stored time 120,000,000 ticks back gives
              // TotalSeconds of 12, which reaches the 10-second period and fires the send.
              if (Constants.SEND_EPG_DATA_PERIOD_SEC <= epgTimeSpan.TotalSeconds)
              {
                if (true == _provider.SendEPGChannelDataToServer())
                {
                  _lastChannelScanTime = currentTicks;
                }

	            // Reset even when the send fails, so a failing send is retried every 10 seconds
	            // rather than on every tick.
	            _lastSendEPGDataTime = currentTicks;
              }

              // Channel Scan Timer
              TimeSpan chanellScanTimeSpan = new TimeSpan(currentTicks - _lastChannelScanTime);

              // Once an hour has passed, the scan runs now unless Later was chosen. With Later it
              // runs only after six hours; in between, the timer is left unchanged and the check
              // repeats on each tick.
              if (Constants.CHANNEL_SCAN_PERIOD_HOUR <= chanellScanTimeSpan.TotalHours)
              {
                ServerAddin.WriteToLog("Background channel scan...");

                if (false == _isLaterChannelScan)
                {
                  BackgroundChannelScan();
                  // The scan timer restarts here whatever the user answered in the dialog.
                  _lastChannelScanTime = currentTicks;
                }
                else if (Constants.LATER_CHANNEL_SCAN_PERIOD_HOUR <= chanellScanTimeSpan.TotalHours)
                {
                  BackgroundChannelScan();
                  _lastChannelScanTime = currentTicks;
                }

                ServerAddin.WriteToLog("Finished");
              }

              // Get DVBLink Merged Channels
              TimeSpan updateMergedChannelsTimeSpan = new TimeSpan(currentTicks - _lastUpdateMergedChannelTime);

              // The refresh timer advances only on success, so a failed fetch is retried on the
              // next tick. The out parameter replaces the list either way, and its Count is
              // logged.
              if (Constants.UPDATE_MERGED_CHANNEL_PERIOD_HOUR <= updateMergedChannelsTimeSpan.TotalHours)
              {
                ServerAddin.WriteToLog("Get dvblink merged channels...");

                if (true == _provider.GetDVBLinkMergedChannels(out _mergedChannels))
                {
                  _lastUpdateMergedChannelTime = currentTicks;
                }

                ServerAddin.WriteToLog(string.Format("{0}. Finished", _mergedChannels.Count));
              }

              // One channel per tick. For example, 50 merged channels take 50 idle ticks to get
              // their EPG and merged-parameter updates, and the indexer starts once, when the list
              // becomes empty.
              if (_mergedChannels.Count > 0)
              {
                ServerAddin.WriteToLog("Update EPG data...");

                // Next, update EPG data for first channel from MC
                _provider.UpdateEPGData(_mergedChannels[0]);

                // Next, update merged paramater for first channel from MC
                _provider.UpdateMergedChannelParam(_mergedChannels[0]);

                // Remove this channel from merged channels list
                _mergedChannels.RemoveAt(0);

                ServerAddin.WriteToLog("Finished");

                // Start indexer if we update all merged channels from DVBLink
                if (0 == _mergedChannels.Count)
                {
                  ServerAddin.WriteToLog("Start indexer...");

                  MCGuideProvider.StartIndexer();

                  ServerAddin.WriteToLog("Finished");
                }
              }

              // Disable background scan, because Windows Media Center isn't supported it
              if (true == _provider.IsEPGBackgroundScanEnabled())
              {
                // Rechecked on every idle tick, so if the background scan setting is turned back
                // on, it is disabled again on the next tick.
                ServerAddin.WriteToLog("Disable background scan...");

                _provider.SetEPGScanProperties(Constants.EPG_DISABLE_BACKGROUND_SCAN);

                ServerAddin.WriteToLog("Finished");
              }
            }
            break;
          case EInternalEvents.EXIT_EVENT:
            quiteExecution = true;
            break;
          default:
            break;
        }
      }

      // The instance still waiting for a client is released with the loop.
      pipeStream.Close();
    }

    /// <summary>
    /// Error-mode loop, used when provider initialization failed. It follows the same pipe protocol
    /// but allows one server instance at a time and runs no timers. Every request gets ERROR with a
    /// not-installed message, and timeouts fall to the default branch and do nothing.
    /// </summary>
    private void ProcessErrorMode()
    {
      bool quiteExecution = false;
      NamedPipeServerStream pipeStream = new NamedPipeServerStream(
        Constants.DVBLINK_ADDIN_PIPE + Application.GetPostfix(_host),
        PipeDirection.InOut,
        1,
        PipeTransmissionMode.Message,
        PipeOptions.Asynchronous);
      IAsyncResult pipeConnection = pipeStream.BeginWaitForConnection(null, null);

      _waitEvents[(int)EInternalEvents.PIPE_CONNECTION_EVENT] = pipeConnection.AsyncWaitHandle;

      while (false == quiteExecution)
      {
        switch ((EInternalEvents)WaitHandle.WaitAny(_waitEvents, Constants.BACKGROUND_WAKEUP_PERIOD_MS))
        {
          case EInternalEvents.PIPE_CONNECTION_EVENT:
            {
              try
              {
                pipeStream.EndWaitForConnection(pipeConnection);
                // Send Pipe processing
                ProcessClientCommand(pipeStream, true);
              }
              catch (Exception e)
              {
                // A client that hangs up, or a command that throws, ends only this connection.
                ServerAddin.WriteToLog("Pipe command failed: " + e.Message);
              }
              // Prepare Pipe to process next command
              pipeStream = new NamedPipeServerStream(Constants.DVBLINK_ADDIN_PIPE + Application.GetPostfix(_host),
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous);
              pipeConnection = pipeStream.BeginWaitForConnection(null, null);

              _waitEvents[(int)EInternalEvents.PIPE_CONNECTION_EVENT] = pipeConnection.AsyncWaitHandle;
            }
            break;
          case EInternalEvents.EXIT_EVENT:
            quiteExecution = true;
            break;
          default:
            break;
        }
      }

      // The instance still waiting for a client is released with the loop.
      pipeStream.Close();
    }

    /// <summary>
    /// Reads one full pipe message, builds a reply and writes it back. In errorMode the request is
    /// read but not deserialized, and the reply is always ERROR. The finally block disconnects and
    /// closes the stream on every path; exceptions still propagate to the loop's catch.
    /// </summary>
    private void ProcessClientCommand(NamedPipeServerStream pipeStream, bool errorMode)
    {
      try
      {
        MemoryStream request = new MemoryStream();
        byte[] bytes;

        do
        {
          // Only the bytes read are kept, and the whole request is decoded once below, so a
          // multi-byte character split across two reads stays whole.
          bytes = new byte[1024];

          // Only the count Read reports is kept. For example, a 2,500-byte message arrives as
          // reads of 1024, 1024 and 452 bytes before IsMessageComplete turns true.
          request.Write(bytes, 0, pipeStream.Read(bytes, 0, bytes.Length));
        } while (!pipeStream.IsMessageComplete);

        string xmlData = AddinDataMaker.UTF8ByteArrayToString(request.ToArray());

        // Removes only trailing NULs.
        xmlData = xmlData.TrimEnd('\0');

        AddinData addinData = null;

        if (true == errorMode)
        {
          addinData = new AddinData();
          addinData.Command = (int)Constants.EExternalCommands.ERROR;
          addinData.Message = Localization.GetString(Localization.IDS_DVBLINK_NOT_INSTALLED_MSG);
        }
        else
        {
          // If deserialization yields null or an object that is not AddinData, the "as" cast
          // passes null, and ProcessCommandAction replies with ERROR.
          ProcessCommandAction(AddinDataMaker.DeserializeObject(xmlData, typeof(AddinData)) as AddinData, out addinData);
        }

        // The reply goes out in one Write, so the client receives it as a single message.
        bytes = AddinDataMaker.StringToUTF8ByteArray(AddinDataMaker.SerializeObject(addinData));

        pipeStream.Write(bytes, 0, bytes.Length);

        pipeStream.Flush();
      }
      finally
      {
        // Disconnect only while still connected, since the client may already have closed its end.
        if (pipeStream.IsConnected)
        {
          pipeStream.Disconnect();
        }

        pipeStream.Close();
      }
    }

    /// <summary>
    /// Maps a request to a reply. Each handled command starts as OK, becomes ERROR when its handler
    /// returns false, and carries the handler's message. The OK and ERROR codes and any unknown
    /// value take the default branch.
    /// </summary>
    private void ProcessCommandAction(AddinData pipeData, out AddinData resultData)
    {
      resultData = new AddinData();

      if (null == pipeData)
      {
        resultData.Command = (int)Constants.EExternalCommands.ERROR;
        resultData.Message = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

        return;
      }

      switch ((Constants.EExternalCommands)pipeData.Command)
      {
        case Constants.EExternalCommands.SYNC:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == DoSynchronizeChannels(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CLEAR:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == ClearChannels(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.REC_IS_DEFAULT:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == CheckIsDefaultRecorder(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.REC_SET_DEFAULT:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == ChangeDefaultRecorder(true, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.REC_RESET:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == ChangeDefaultRecorder(false, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.PARENTAL_IS_LOCK:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == CheckIsParentalLock(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.PARENTAL_LOCK:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            // Locking takes no PIN, so an empty string is passed.
            if (false == ChangeParentalLock(true, string.Empty, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.PARENTAL_UNLOCK:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            // For unlock, the request's Message field carries the PIN code.
            if (false == ChangeParentalLock(false, pipeData.Message, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.WMIS_CHANNELS_GET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == GetWMISChannels(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNELS_GET_BY_KEY_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == GetChannelsByKey(pipeData.Keywords, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNEL_EPG_INFO_GET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == GetChannelEPGData(pipeData.Frequency, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNEL_RECORDING_SET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == SetRecording(pipeData.Frequency, pipeData.ScheduleEntryID, pipeData.IsRecurring, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNEL_MANUAL_RECORDING_SET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == SetRecording(pipeData.Frequency, pipeData.Title, pipeData.StartTime, pipeData.Duration, 
              pipeData.IsRecurring, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNEL_RECORDING_RESET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == ResetRecording(pipeData.ScheduleEntryID, pipeData.IsRecurring, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.CHANNEL_EPG_INFO_GET_BY_KEY_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == GetChannelEPGDataByKey(pipeData.Frequency, pipeData.Keywords, out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        case Constants.EExternalCommands.RECORDINGS_GET_CMD:
          {
            string msg = string.Empty;

            resultData.Command = (int)Constants.EExternalCommands.OK;

            if (false == GetRecordingsSchedule(out msg))
            {
              resultData.Command = (int)Constants.EExternalCommands.ERROR;
            }

            resultData.Message = msg;
          }
          break;
        default:
          resultData.Command = (int)Constants.EExternalCommands.ERROR;
          resultData.Message = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);
          break;
      }
    }

    /// <summary>
    /// The provider's change check has three outcomes. Above zero, a sync runs. Below zero, the
    /// provider's error message is returned. Zero returns the no-changes message. Only the sync
    /// path can return true, so "no changes" reaches the client as ERROR.
    /// </summary>
    private bool DoSynchronizeChannels(out string resultMsg)
    {
      bool result = false;
      int isChanged = _provider.IsDVBLinkConfigurationChanged();

      if (0 < isChanged)
      {
        result = SynchronizeChannels(out resultMsg);
      }
      else
      {
        if (0 > isChanged)
        {
          resultMsg = _provider.LastErrorMessage;
        }
        else
        {
          resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_DETECTED_CHANGES_MSG);
        }
      }

      return result;
    }

    /// <summary>
    /// Runs the provider sync and builds a message that lists, per tuner name, how many channels
    /// were added and how many deleted. A section is left out when its dictionary is empty, so a
    /// successful sync with no changes gives an empty message. Whatever the outcome, it restarts
    /// the scan timer, clears the Later flag, and zeros the merged-channel timer so the next idle
    /// tick refreshes the merged list and walks its EPG again.
    /// </summary>
    private bool SynchronizeChannels(out string resultMsg)
    {
      bool result = false;
      Dictionary<string, int> addedChannels, deletedChannels;

      if (false == _provider.SynchronizeChannels(out addedChannels, out deletedChannels))
      {
        resultMsg = _provider.LastErrorMessage;
      }
      else
      {
        string addedList = string.Empty;

        foreach (string name in addedChannels.Keys)
        {
          addedList += string.Format(Localization.GetString(Localization.IDS_DVBLINK_CHANNELS_FOR_TUNER), name, addedChannels[name]);
        }

        string deletedList = string.Empty;

        foreach (string name in deletedChannels.Keys)
        {
          deletedList += string.Format(Localization.GetString(Localization.IDS_DVBLINK_CHANNELS_FOR_TUNER), name, deletedChannels[name]);
        }

        resultMsg = string.Empty;

        if (addedList != string.Empty)
        {
          resultMsg += string.Format(Localization.GetString(Localization.IDS_DVBLINK_ADDED_CHANNELS_MSG), addedList);
        }

        if (deletedList != string.Empty)
        {
          resultMsg += string.Format(Localization.GetString(Localization.IDS_DVBLINK_DELETED_CHANNELS_MSG), deletedList);
        }

        result = true;
      }

      // Usial disable enter this function in background mode
      _lastChannelScanTime = DateTime.Now.Ticks;
      _isLaterChannelScan = false;

      // We wanted update EPG data, because synchronize new channels after manualy synchronize
      // Force initializing last send epg data time
      // So set the time far away in case next time MC is restarted
      _lastUpdateMergedChannelTime = 0;

      return result;
    }

    /// <summary>
    /// Applies the same timer resets as SynchronizeChannels, so a clear also triggers a
    /// merged-channel refresh on the next idle tick.
    /// </summary>
    private bool ClearChannels(out string resultMsg)
    {
      bool result = true;

      resultMsg = string.Empty;

      if (true == _provider.DeleteChannels())
      {
        resultMsg = Localization.GetString(Localization.IDS_DVBLINK_AFTER_REMOVE_CHANNELS_MSG);
      }
      else
      {
        resultMsg = _provider.LastErrorMessage;
        result = false;
      }

      // Usial disable enter this function in background mode
      _lastChannelScanTime = DateTime.Now.Ticks;
      _isLaterChannelScan = false;

      // We wanted update EPG data, because synchronize new channels after manualy synchronize
      // Force initializing last send epg data time
      // So set the time far away in case next time MC is restarted
      _lastUpdateMergedChannelTime = 0;

      return result;
    }

    /// <summary>
    /// If the provider call fails, the result is false with the no-response message. Otherwise the
    /// recorder state is read back and reported, which counts as success.
    /// </summary>
    private bool ChangeDefaultRecorder(bool isDefault, out string resultMsg)
    {
      bool result = false;
      bool toSet = !isDefault;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      if (true == _provider.SetDefaultRecorder(toSet))
      {
        result = CheckIsDefaultRecorder(out resultMsg);
      }

      return result;
    }

    /// <summary>
    /// Always returns true; the state is conveyed only through the message text.
    /// </summary>
    private bool CheckIsDefaultRecorder(out string resultMsg)
    {
      if (true == _provider.IsDefaultRecorder())
      {
        resultMsg = Localization.GetString(Localization.IDS_MCE_USED_AS_DEFAULT_RECORDER_MSG);
      }
      else
      {
        resultMsg = Localization.GetString(Localization.IDS_MCE_NOT_USED_AS_DEFAULT_RECORDER_MSG);
      }

      return true;
    }

    private bool CheckIsParentalLock(out string resultMsg)
    {
      if (true == _provider.IsParentalLockEnabled())
      {
        resultMsg = Localization.GetString(Localization.IDS_PARENTAL_LOCK_IS_ENABLED_MSG);
      }
      else
      {
        resultMsg = Localization.GetString(Localization.IDS_PARENTAL_LOCK_IS_DISABLED_MSG);
      }

      return true;
    }

    /// <summary>
    /// A failed lock keeps the no-response message, and a failed unlock reports a PIN error. On
    /// success, the lock state is read back as the message.
    /// </summary>
    private bool ChangeParentalLock(bool isLock, string pinCode, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      if (true == isLock)
      {
        if (true == _provider.EnableParentalLock())
        {
          result = CheckIsParentalLock(out resultMsg);
        }
      }
      else
      {
        if (true == _provider.DisableParentalLock(pinCode))
        {
          result = CheckIsParentalLock(out resultMsg);
        }
        else
        {
          resultMsg = Localization.GetString(Localization.IDS_PARENTAL_PINCODE_ERROR_MSG);
        }
      }

      return result;
    }

    /// <summary>
    /// The query handlers here share one pattern. The message starts as the no-response text and is
    /// replaced by the provider's XML on success. Any exception yields false and keeps that default
    /// text.
    /// </summary>
    private bool GetWMISChannels(out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        string xmlChannels;

        _provider.GetWMISChannelsAsXML(out xmlChannels);

        resultMsg = xmlChannels;

        result = true;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    private bool GetChannelsByKey(string keywords, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        string xmlPrograms;

        _provider.GetChannelsByProgramKey(keywords, out xmlPrograms);

        resultMsg = xmlPrograms;

        result = true;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    private bool GetChannelEPGData(long frequency, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        string xmlPrograms;

        _provider.GetChannelEPGData(frequency, out xmlPrograms);

        resultMsg = xmlPrograms;

        result = true;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Returns the provider's own result. The message is cleared once the call returns, even if the
    /// result is false; it keeps the no-response text only when the call throws.
    /// </summary>
    private bool SetRecording(long frequency, long scheduleID, bool isRecurring, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        result = _provider.SetRecording(frequency, scheduleID, isRecurring);
        resultMsg = string.Empty;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Manual-recording variant keyed by title, start time and duration instead of a schedule
    /// entry, with the same result and message rules.
    /// </summary>
    private bool SetRecording(long frequency, string title, long startTime, int duration, bool isRecurring, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        result = _provider.SetRecording(frequency, title, startTime, duration, isRecurring);
        resultMsg = string.Empty;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Follows the same result and message rules as the SetRecording overloads.
    /// </summary>
    private bool ResetRecording(long scheduleID, bool isRecurring, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        result = _provider.ResetRecording(scheduleID, isRecurring);
        resultMsg = string.Empty;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    private bool GetChannelEPGDataByKey(long frequency, string keywords, out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        string xmlData;

        _provider.GetChannelEPGDataByKey(frequency, keywords, out xmlData);

        resultMsg = xmlData;

        result = true;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    private bool GetRecordingsSchedule(out string resultMsg)
    {
      bool result = false;

      resultMsg = Localization.GetString(Localization.IDS_DVBLINK_NOT_RESPONSE_MSG);

      try
      {
        string xmlData;

        _provider.GetRecordingsSchedule(out xmlData);

        resultMsg = xmlData;

        result = true;
      }
      catch
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Acts only when the change check is above zero; errors below zero are ignored here. It asks
    /// the user with Yes and Later buttons in a modal dialog that closes after 60 seconds, and
    /// compares the integer result with the button IDs. Yes synchronizes and shows the outcome,
    /// Later sets the six-hour flag, and any other result changes nothing.
    /// </summary>
    private void BackgroundChannelScan()
    {
      if (0 < _provider.IsDVBLinkConfigurationChanged())
      {
        object[] buttons = new object[] 
        { 
          Localization.GetString(Localization.IDS_YES_BUTTON), 
          Localization.GetString(Localization.IDS_LATER_BUTTON)
        };

        int dialogResult = (int)MediaCenterEnvironment.Dialog(
          Localization.GetString(Localization.IDS_DVBLINK_DETECTED_CHANGES_MSG),
          string.Empty, buttons,
          Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true, null,
          delegate(DialogResult result) { return; });
        string resultMsg;

        switch (dialogResult)
        {
          case Constants.YES_BUTTON_ID:
            // SynchronizeChannels also restarts the scan timer and clears the Later flag.
            SynchronizeChannels(out resultMsg);
            MediaCenterEnvironment.Dialog(resultMsg, "",
              DialogButtons.Ok, Constants.DIALOG_VISIBLE_TIMEOUT_SEC, true);
            break;
          case Constants.LATER_BUTTON_ID:
            // Makes the scan timer wait six hours instead of one before the next dialog.
            _isLaterChannelScan = true;
            break;
          default:
            break;
        }
      }
    }
  }
}
