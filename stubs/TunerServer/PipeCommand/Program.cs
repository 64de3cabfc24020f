// Stand-in for the tuner server's side of the add-in pipe: sends one AddinData request built from
// the arguments and prints the reply.
//   PipeCommand COMMAND [Field=value ...]
// COMMAND is a Constants.EExternalCommands name or number; fields are AddinData's (Frequency,
// ScheduleEntryID, Title, StartTime, Duration, IsRecurring, Keywords, Message).
using System;
using System.IO.Pipes;
using System.Reflection;
using DVBLinkChannelSync;

namespace TunerServer
{
    public static class PipeCommand
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: PipeCommand COMMAND [Field=value ...]");
                return 2;
            }
            AddinData request = new AddinData();
            request.Command = (UInt16)(Constants.EExternalCommands)Enum.Parse(typeof(Constants.EExternalCommands), args[0], true);
            for (int i = 1; i < args.Length; i++)
            {
                string[] field = args[i].Split(new[] { '=' }, 2);
                PropertyInfo property = typeof(AddinData).GetProperty(field[0]);
                property.SetValue(request, Convert.ChangeType(field[1], property.PropertyType), null);
            }
            AddinData reply = Send(request);
            Console.WriteLine((Constants.EExternalCommands)reply.Command);
            Console.WriteLine(reply.Message);
            return reply.Command == (UInt16)Constants.EExternalCommands.OK ? 0 : 1;
        }

        /// <summary>One request and its reply over the add-in's pipe.</summary>
        public static AddinData Send(AddinData request)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(Constants.DVBLINK_ADDIN_PIPE);
            try
            {
                pipe.Connect(Constants.DVBLINK_ADDIN_PIPE_TIMEOUT_MS);
                byte[] bytes = AddinDataMaker.StringToUTF8ByteArray(AddinDataMaker.SerializeObject(request));
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                System.IO.MemoryStream reply = new System.IO.MemoryStream();
                do
                {
                    bytes = new byte[1024];
                    reply.Write(bytes, 0, pipe.Read(bytes, 0, bytes.Length));
                } while (!pipe.IsMessageComplete);
                return (AddinData)AddinDataMaker.DeserializeObject(AddinDataMaker.UTF8ByteArrayToString(reply.ToArray()), typeof(AddinData));
            }
            finally
            {
                pipe.Close();
            }
        }
    }
}
