/*
 * Holds the add-in's shared compile-time settings: dialog and button values, timer periods, pipe
 * and log names, and the command codes exchanged over the pipe.
 */
namespace DVBLinkChannelSync
{
  public class Constants
  {
    // Dialog boxes
    public const int DIALOG_VISIBLE_TIMEOUT_SEC = 60;
    /// <summary>
    /// Compared with the integer dialog result in ServerAddin.BackgroundChannelScan to tell a Yes
    /// answer from a Later answer.
    /// </summary>
    public const int YES_BUTTON_ID = 100;
    public const int LATER_BUTTON_ID = 101;

    // EPG Scan Properties
    public const int EPG_DISABLE_BACKGROUND_SCAN = -1;

    // Pipe timeouts
    public const int DVBLINK_ADDIN_PIPE_TIMEOUT_MS = 10000;

    // Background task timeouts
    public const int BACKGROUND_WAKEUP_PERIOD_MS = 10;
    public const int SEND_EPG_DATA_PERIOD_SEC = 10;
    /// <summary>
    /// Checked against elapsed time on each idle wakeup. After a Later answer, the channel scan
    /// waits the 6-hour period instead of this 1-hour one.
    /// </summary>
    public const int CHANNEL_SCAN_PERIOD_HOUR = 1;
    public const int LATER_CHANNEL_SCAN_PERIOD_HOUR = 6;
    public const int UPDATE_MERGED_CHANNEL_PERIOD_HOUR = 12;

    // DVBLink channel ID
    public const long NEW_DVBLINK_CHANNEL_ID = 0;
    public const int DVBLINK_DEFAULT_CHANNEL_NUMBER = -1;

    // Media Center Channel ID
    public const int MCE_EPG_CHANNEL_ID_PARTS = 3;
    /// <summary>
    /// Joins three values with "::". For example, formatting 5, 7 and 9 gives "5::7::9".
    /// MCE_EPG_CHANNEL_ID_PARTS equals the number of placeholders here.
    /// </summary>
    public const string MCE_EPG_CHANNEL_ID = "{0}::{1}::{2}";

    public const string MCE_EPG_SOURCE_NAME = "mcepg";
    public const string EPG_SOURCE_IS_EMPTY = "empty";

    // Media Center star rating: four stars, counted in half stars
    public const int MCE_MAX_HALF_STARS = 8;

    // DVBLink AddIn Instance
    public const string DVBLINK_ADDIN_INSTANCE = @"Global\DVBLinkAddin-{96D12884-FB97-40a0-9323-8D4DCB6BFDA4}";

    // DVBLink AddIn Pipe
    public const string DVBLINK_ADDIN_PIPE = "dvblink-addin-pipe";

    // Pipe data commands
    public enum EExternalCommands : int
    {
      /// <summary>
      /// Sent as int in AddinData.Command and numbered from 0 in declaration order, so inserting or
      /// reordering members changes the codes both pipe ends use.
      /// </summary>
      OK = 0,
      ERROR,
      SYNC,
      CLEAR,
      REC_SET_DEFAULT,
      REC_RESET,
      REC_IS_DEFAULT,
      PARENTAL_LOCK,
      PARENTAL_UNLOCK,
      PARENTAL_IS_LOCK,
      WMIS_CHANNELS_GET_CMD,
      CHANNELS_GET_BY_KEY_CMD,
      CHANNEL_EPG_INFO_GET_CMD,
      CHANNEL_EPG_INFO_GET_BY_KEY_CMD,
      CHANNEL_RECORDING_SET_CMD,
      CHANNEL_MANUAL_RECORDING_SET_CMD,
      CHANNEL_RECORDING_RESET_CMD,
      RECORDINGS_GET_CMD
    }

    // Path and delimiter
    public const string PATH_DELIMITER = @"\";
    /// <summary>
    /// Folder names placed under the common application data path when ServerAddin builds the log
    /// file path.
    /// </summary>
    public const string COMPANY_NAME = "TorteTix";
    public const string PRODUCT_NAME = "DVBLink2";
    public const string SETTINGS_FILE_NAME = "server.ini";

    // Logging
    public const string LOG_FILE_NAME = "addin.log";

    // Language error file
    public const string LANGUAGE_FILE_ERROR = "Unable to load language resource file";

    /// <summary>
    /// Private constructor prevents instances; every member is reached through the type.
    /// </summary>
    private Constants()
    {
    }
  }
}
