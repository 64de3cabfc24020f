/*
 * Builds and reads XML messages. AddinData is one message: a command id plus the fields a request
 * or reply may need. AddinDataMaker turns any object into an XML string and turns a string back
 * into an object of a given type. Every method that catches errors returns null on failure instead
 * of throwing, so each caller must check the result.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace DVBLinkChannelSync
{
    /// <summary>
    /// XmlSerializer writes each public read/write property as a child element named after the
    /// property, under a root named AddinData. It needs the empty public constructor below to
    /// create instances when reading.
    /// </summary>
    [XmlRoot(ElementName = "AddinData", IsNullable = false)]
    public class AddinData
    {
        private UInt16 _command;
        private string _message;
        private Int64 _frequency;
        private Int64 _scheduleID;
        private Int64 _startTime;
        private int _duration;
        private bool _isRecurring;
        private string _keywords;
        private string _title;

        // Command ids of the page model's requests and of the replies it reads.
        public const UInt16 CMD_ERROR_SUCCESS = (UInt16)Constants.EExternalCommands.OK;
        /// <summary>
        /// Each cast is a constant conversion, so an enum value that does not fit in UInt16 fails
        /// at compile time instead of wrapping.
        /// </summary>
        public const UInt16 CMD_SYNC_CHANNELS = (UInt16)Constants.EExternalCommands.SYNC;
        public const UInt16 CMD_CLEAR_CHANNELS = (UInt16)Constants.EExternalCommands.CLEAR;
        public const UInt16 CMD_GET_REC_SETTINGS = (UInt16)Constants.EExternalCommands.REC_IS_DEFAULT;
        public const UInt16 CMD_SET_REC_AS_DEFAULT = (UInt16)Constants.EExternalCommands.REC_SET_DEFAULT;
        public const UInt16 CMD_RESET_REC_DEFAULT = (UInt16)Constants.EExternalCommands.REC_RESET;
        public const UInt16 CMD_PARENTAL_SETTINGS = (UInt16)Constants.EExternalCommands.PARENTAL_IS_LOCK;
        public const UInt16 CMD_SET_PARENTAL_LOCK = (UInt16)Constants.EExternalCommands.PARENTAL_LOCK;
        public const UInt16 CMD_CHECK_PIN_CODE = (UInt16)Constants.EExternalCommands.PARENTAL_UNLOCK;

        public UInt16 Command { get { return _command; } set { _command = value; } }
        public string Message { get { return _message; } set { _message = value; } }
        public Int64 Frequency { get { return _frequency; } set { _frequency = value; } }
        /// <summary>
        /// In the XML the element is named ScheduleEntryID, after the property, not after the
        /// field.
        /// </summary>
        public Int64 ScheduleEntryID { get { return _scheduleID; } set { _scheduleID = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        public Int64 StartTime { get { return _startTime; } set { _startTime = value; } }
        public int Duration { get { return _duration; } set { _duration = value; } }
        public bool IsRecurring { get { return _isRecurring; } set { _isRecurring = value; } }
        public string Keywords { get { return _keywords; } set { _keywords = value; } }

        public AddinData()
        {
        }
    }

    public static class AddinDataMaker
    {
        /// <summary>
        /// Returns the XML with its declaration. It is written through a UTF-8 writer into memory,
        /// then decoded back to a string. A null obj throws at GetType and, like any other failure,
        /// yields null.
        /// </summary>
        public static string SerializeObject(object obj)
        {
            try
            {
                string outputString = null;
                MemoryStream s = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                XmlTextWriter w = new XmlTextWriter(s, Encoding.UTF8);
                serializer.Serialize(w, obj);
                outputString = UTF8ByteArrayToString(s.ToArray());
                return outputString;
            }
            catch
            {
                return null;
            }
        }

        public static string SerializeObjectWithoutHeader(object obj)
        {
            try
            {
                string outputString = null;
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.Encoding = Encoding.UTF8;

                StringWriter stringW = new StringWriter();
                using (var w = XmlWriter.Create(stringW, settings))
                {
                    // Mapping the empty prefix to the empty namespace stops the serializer from
                    // adding xsi and xsd namespace attributes to the root.
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add("", "");
                    XmlSerializer serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(w, obj, ns);
                }
                // Read only after the using block has disposed the writer, which flushes buffered
                // output into stringW.
                outputString = stringW.ToString();
                return outputString;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null string, malformed XML, or a root element that does not match
        /// type, so callers must cast the result and check it.
        /// </summary>
        public static object DeserializeObject(string xmlizedString, Type type)
        {
            try
            {
                object outputObject = null;
                XmlSerializer serializer = new XmlSerializer(type);
                MemoryStream s = new MemoryStream(StringToUTF8ByteArray(xmlizedString));

                outputObject = serializer.Deserialize(s);
 
                return outputObject;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The default UTF8Encoding replaces invalid bytes with U+FFFD instead of throwing. A null
        /// array does throw, and this method has no catch of its own.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            string outputString = encoding.GetString(characters);
            return outputString;
        }

        /// <summary>
        /// A null string throws here. That exception is caught only when this is called from
        /// DeserializeObject.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string utf8String)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            Byte[] characters = encoding.GetBytes(utf8String);
            return characters;
        }
    }
}
