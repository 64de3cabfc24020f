/*
 * Defines the in-memory shape of program guide data and the XML names used for it. The names
 * describe a root node holding channel nodes, and channel nodes holding program nodes with text,
 * numbers and yes/no flags. ProgramInfo holds one program as get/set properties over private
 * fields. ScheduleEntryInfo wraps one ProgramInfo with the id, recording flags and channel id of a
 * schedule entry. Nothing here reads or writes XML; the constants only fix the names that such
 * code must agree on.
 */
using System;

namespace DVBLinkChannelSync
{
    public class ProgramInfo
    {
        /// <summary>
        /// EPG_CHANNEL_NAME and EPG_PROGRAM_NAME are both "name", so code using them can tell them
        /// apart only by whether the enclosing node is a channel or a program.
        /// </summary>
        public const string EPG_ROOT_NODE = "dvblink_epg";
        public const string EPG_CHANNEL = "channel";
        public const string EPG_CHANNEL_NAME = "name";
        public const string EPG_CHANNEL_ID = "id";
        public const string EPG_PROGRAM = "program";
        public const string EPG_PROGRAM_NAME = "name";
        public const string EPG_PROGRAM_SHORT_DESC = "short_desc";
        public const string EPG_PROGRAM_START_TIME = "start_time";
        public const string EPG_PROGRAM_DURATION = "duration";
        public const string EPG_PROGRAM_SUBNAME = "subname";
        public const string EPG_PROGRAM_LANGUAGE = "language";
        public const string EPG_PROGRAM_ACTORS = "actors";
        public const string EPG_PROGRAM_DIRECTORS = "directors";
        public const string EPG_PROGRAM_WRITERS = "writers";
        public const string EPG_PROGRAM_PRODUCERS = "producers";
        public const string EPG_PROGRAM_GUESTS = "guests";
        public const string EPG_PROGRAM_IMAGE = "image";
        public const string EPG_PROGRAM_YEAR = "year";
        public const string EPG_PROGRAM_EPISODE_NUM = "episode_num";
        public const string EPG_PROGRAM_SEASON_NUM = "season_num";
        public const string EPG_PROGRAM_STARS_NUM = "stars_num";
        public const string EPG_PROGRAM_STARSMAX_NUM = "starsmax_num";
        /// <summary>
        /// Names for the yes/no values held by IsHdtv, IsPremiere and IsRepeat below.
        /// </summary>
        public const string EPG_PROGRAM_HDTV = "hdtv";
        public const string EPG_PROGRAM_PREMIERE = "premiere";
        public const string EPG_PROGRAM_REPEAT = "repeat";
        /// <summary>
        /// The cat_ names line up one to one, in the same order, with the category flags IsAction
        /// through IsAdult. Keywords has a property but no XML name here.
        /// </summary>
        public const string EPG_PROGRAM_CATEGORIES = "categories";
        public const string EPG_PROGRAM_CAT_ACTION = "cat_action";
        public const string EPG_PROGRAM_CAT_COMEDY = "cat_comedy";
        public const string EPG_PROGRAM_CAT_DOCUMENTARY = "cat_documentary";
        public const string EPG_PROGRAM_CAT_DRAMA = "cat_drama";
        public const string EPG_PROGRAM_CAT_EDUCATIONAL = "cat_educational";
        public const string EPG_PROGRAM_CAT_HORROR = "cat_horror";
        public const string EPG_PROGRAM_CAT_KIDS = "cat_kids";
        public const string EPG_PROGRAM_CAT_MOVIE = "cat_movie";
        public const string EPG_PROGRAM_CAT_MUSIC = "cat_music";
        public const string EPG_PROGRAM_CAT_NEWS = "cat_news";
        public const string EPG_PROGRAM_CAT_REALITY = "cat_reality";
        public const string EPG_PROGRAM_CAT_ROMANCE = "cat_romance";
        public const string EPG_PROGRAM_CAT_SCIFI = "cat_scifi";
        public const string EPG_PROGRAM_CAT_SERIAL = "cat_serial";
        public const string EPG_PROGRAM_CAT_SOAP = "cat_soap";
        public const string EPG_PROGRAM_CAT_SPECIAL = "cat_special";
        public const string EPG_PROGRAM_CAT_SPORTS = "cat_sports";
        public const string EPG_PROGRAM_CAT_THRILLER = "cat_thriller";
        public const string EPG_PROGRAM_CAT_ADULT = "cat_adult";
        /// <summary>
        /// Matches IsSeries, which is kept apart from the genre flags.
        /// </summary>
        public const string EPG_PROGRAM_IS_SERIES = "is_series";

        /// <summary>
        /// Text fields. The constructor sets all of them to empty strings except _image.
        /// </summary>
        private string _name;
        private string _shortDesc;
        private string _subname;
        private string _language;
        private string _actors;
        private string _directors;
        private string _writers;
        private string _producers;
        private string _guests;
        private string _keywords;
        private string _image;

        /// <summary>
        /// Numeric fields start at 0 and get no unit or range check, so a stored 0 cannot be told
        /// apart from a value that was never set.
        /// </summary>
        private Int64 _startTime;
        private int _duration;
        private int _year;
        private int _episodeNum;
        private int _seasonNum;
        private int _starsNum;
        private int _starsMaxNum;

        /// <summary>
        /// Flags start false, so an absent flag and a false one look the same.
        /// </summary>
        private bool _isHdtv;
        private bool _isPremiere;
        private bool _isRepeat;

        /// <summary>
        /// The category flags are independent, so a program can be in any number of genres,
        /// including none.
        /// </summary>
        private bool _isAction;
        private bool _isComedy;
        private bool _isDocumentary;
        private bool _isDrama;
        private bool _isEducational;
        private bool _isHorror;
        private bool _isKids;
        private bool _isMovie;
        private bool _isMusic;
        private bool _isNews;
        private bool _isReality;
        private bool _isRomance;
        private bool _isScifi;
        private bool _isSerial;
        private bool _isSoap;
        private bool _isSpecial;
        private bool _isSports;
        private bool _isThriller;
        private bool _isAdult;
        private bool _isSeries;

        public string Name { get { return _name; } set { _name = value; } }
        public string ShortDesc { get { return _shortDesc; } set { _shortDesc = value; } }
        /// <summary>
        /// StartTime is 64-bit and Duration is 32-bit. Both setters store any value unchanged,
        /// including negatives.
        /// </summary>
        public Int64 StartTime { get { return _startTime; } set { _startTime = value; } }
        public int Duration { get { return _duration; } set { _duration = value; } }
        public string Subname { get { return _subname; } set { _subname = value; } }
        public string Language { get { return _language; } set { _language = value; } }
        public string Actors { get { return _actors; } set { _actors = value; } }
        public string Directors { get { return _directors; } set { _directors = value; } }
        public string Writers { get { return _writers; } set { _writers = value; } }
        public string Producers { get { return _producers; } set { _producers = value; } }
        public string Guests { get { return _guests; } set { _guests = value; } }
        public string Keywords { get { return _keywords; } set { _keywords = value; } }
        /// <summary>
        /// Image is the only string the constructor leaves null, so callers must check it before
        /// use.
        /// </summary>
        public string Image { get { return _image; } set { _image = value; } }

        public int Year { get { return _year; } set { _year = value; } }
        public int EpisodeNum { get { return _episodeNum; } set { _episodeNum = value; } }
        public int SeasonNum { get { return _seasonNum; } set { _seasonNum = value; } }
        public int StarsNum { get { return _starsNum; } set { _starsNum = value; } }
        public int StarsMaxNum { get { return _starsMaxNum; } set { _starsMaxNum = value; } }

        public bool IsHdtv { get { return _isHdtv; } set { _isHdtv = value; } }
        public bool IsPremiere { get { return _isPremiere; } set { _isPremiere = value; } }
        public bool IsRepeat { get { return _isRepeat; } set { _isRepeat = value; } }

        public bool IsAction { get { return _isAction; } set { _isAction = value; } }
        public bool IsComedy { get { return _isComedy; } set { _isComedy = value; } }
        public bool IsDocumentary { get { return _isDocumentary; } set { _isDocumentary = value; } }
        public bool IsDrama { get { return _isDrama; } set { _isDrama = value; } }
        public bool IsEducational { get { return _isEducational; } set { _isEducational = value; } }
        public bool IsHorror { get { return _isHorror; } set { _isHorror = value; } }
        public bool IsKids { get { return _isKids; } set { _isKids = value; } }
        public bool IsMovie { get { return _isMovie; } set { _isMovie = value; } }
        public bool IsMusic { get { return _isMusic; } set { _isMusic = value; } }
        public bool IsNews { get { return _isNews; } set { _isNews = value; } }
        public bool IsReality { get { return _isReality; } set { _isReality = value; } }
        public bool IsRomance { get { return _isRomance; } set { _isRomance = value; } }
        public bool IsScifi { get { return _isScifi; } set { _isScifi = value; } }
        public bool IsSerial { get { return _isSerial; } set { _isSerial = value; } }
        public bool IsSoap { get { return _isSoap; } set { _isSoap = value; } }
        public bool IsSpecial { get { return _isSpecial; } set { _isSpecial = value; } }
        public bool IsSports { get { return _isSports; } set { _isSports = value; } }
        public bool IsThriller { get { return _isThriller; } set { _isThriller = value; } }
        public bool IsAdult { get { return _isAdult; } set { _isAdult = value; } }

        public bool IsSeries { get { return _isSeries; } set { _isSeries = value; } }

        /// <summary>
        /// Sets ten of the eleven strings to empty so text fields can be read or joined without
        /// null checks. The setters can still assign null afterward.
        /// </summary>
        public ProgramInfo()
        {
            _name = string.Empty;
            _shortDesc = string.Empty;
            _subname = string.Empty;
            _language = string.Empty;
            _actors = string.Empty;
            _directors = string.Empty;
            _writers = string.Empty;
            _producers = string.Empty;
            _guests = string.Empty;
            _keywords = string.Empty;
        }
    }

    /// <summary>
    /// One schedule entry, pairing its id and channel id with two recording flags and the program
    /// it refers to.
    /// </summary>
    public class ScheduleEntryInfo
    {
        /// <summary>
        /// Names for the entry's own values, parallel to the properties below.
        /// </summary>
        public const string EPG_SCHEDULE_ENTRY_ID = "schedule_entry_id";
        public const string EPG_SCHEDULE_ENTRY_IS_RECORD = "schedule_entry_is_record";
        public const string EPG_SCHEDULE_ENTRY_IS_RECURRING_RECORD = "schedule_entry_is_recurring_record";
        public const string EPG_SCHEDULE_ENTRY_CHANNEL_ID = "schedule_entry_channel_id";

        private string _id;
        private bool _isRecord;
        private bool _isRecurringRecord;
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned, unlike _id, which
        /// starts empty.
        /// </summary>
        private string _channelID;
        private ProgramInfo _programInfo;

        public string ID { get { return _id; } set { _id = value; } }
        public bool IsRecord { get { return _isRecord; } set { _isRecord = value; } }
        public bool IsRecurringRecord { get { return _isRecurringRecord; } set { _isRecurringRecord = value; } }
        public string ChannelID { get { return _channelID; } set { _channelID = value; } }
        public ProgramInfo ProgramInfo { get { return _programInfo; } set { _programInfo = value; } }         

        /// <summary>
        /// Gives every entry its own empty ProgramInfo, so ProgramInfo is never null unless a
        /// caller sets it so. _id starts empty and both flags start false.
        /// </summary>
        public ScheduleEntryInfo()
        {
            _id = string.Empty;
            _programInfo = new ProgramInfo();
        }
    }
}
