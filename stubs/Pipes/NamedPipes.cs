// Stand-in for System.Core's message-mode named pipes, which Mono does not support
// (PlatformNotSupportedException for PipeTransmissionMode.Message). Compiled in only off Windows.
// One local (Unix domain) socket per pipe name; each Write is one message, framed by its length.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.IO.Pipes
{
    /// <summary>The framing both ends share.</summary>
    internal abstract class MessagePipeStream
    {
        protected Socket _socket;
        private int _messageLeft;
        private bool _messageComplete = true;

        public bool IsMessageComplete { get { return _messageComplete; } }

        protected static string SocketPath(string pipeName)
        {
            return Path.Combine(Path.GetTempPath(), "pipe-" + pipeName);
        }

        /// <summary>Fills the buffer up to count or the message's end; IsMessageComplete turns true at its end.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_messageComplete)
            {
                byte[] header = new byte[4];
                Receive(header, 0, 4);
                _messageLeft = BitConverter.ToInt32(header, 0);
            }
            int length = Math.Min(count, _messageLeft);
            Receive(buffer, offset, length);
            _messageLeft -= length;
            _messageComplete = (_messageLeft == 0);
            return length;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] frame = new byte[count + 4];
            BitConverter.GetBytes(count).CopyTo(frame, 0);
            Array.Copy(buffer, offset, frame, 4, count);
            _socket.Send(frame);
        }

        public void Flush() { }

        public virtual void Close()
        {
            if (_socket != null) _socket.Close();
        }

        private void Receive(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int got = _socket.Receive(buffer, offset, count, SocketFlags.None);
                // A closed peer makes this throw IOException, so Read never returns 0 at the end
                // of the stream, as the real pipe stream's Read does once the other end closes.
                if (got == 0) throw new IOException("Pipe closed");
                offset += got;
                count -= got;
            }
        }
    }

    /// <summary>Address of a Unix domain socket.</summary>
    internal class LocalEndPoint : EndPoint
    {
        private readonly string _path;

        public LocalEndPoint(string path) { _path = path; }

        public override AddressFamily AddressFamily { get { return AddressFamily.Unix; } }

        public override SocketAddress Serialize()
        {
            byte[] path = Encoding.UTF8.GetBytes(_path);
            SocketAddress address = new SocketAddress(AddressFamily.Unix, 2 + path.Length + 1);
            for (int i = 0; i < path.Length; i++) address[2 + i] = path[i];
            return address;
        }

        public override EndPoint Create(SocketAddress address)
        {
            StringBuilder path = new StringBuilder();
            for (int i = 2; i < address.Size && address[i] != 0; i++) path.Append((char)address[i]);
            return new LocalEndPoint(path.ToString());
        }
    }

    internal class NamedPipeServerStream : MessagePipeStream
    {
        public const int MaxAllowedServerInstances = -1;

        private Socket _listener;

        /// <summary>
        /// Takes the pipe's name: an instance made later waits in place of an earlier one, as the
        /// service makes a new instance for each client.
        /// </summary>
        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            // Direction, instance count, transmission mode and options are ignored, and every
            // instance works in message mode both ways; the real class applies them and throws
            // when the name has no instance left.
            string path = SocketPath(pipeName);
            File.Delete(path);
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new LocalEndPoint(path));
            _listener.Listen(16);
        }

        public bool IsConnected { get { return _socket != null && _socket.Connected; } }

        /// <summary>Its wait handle is set when a client waits; EndWaitForConnection takes it.</summary>
        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            // The callback and state are ignored: the callback is never called and AsyncState is
            // null, whereas the real class calls the callback once a client connects.
            ConnectionWait wait = new ConnectionWait();
            Socket listener = _listener;
            new Thread(() =>
            {
                try
                {
                    while (!listener.Poll(100000, SelectMode.SelectRead)) { }
                    wait.Set();
                }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return wait;
        }

        /// <summary>Accepts the client and tells it so, which ends the client's Connect.</summary>
        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            _socket = _listener.Accept();
            _listener.Close();
            _socket.Send(new byte[] { 1 });
        }

        public void Disconnect()
        {
            _socket.Shutdown(SocketShutdown.Both);
        }

        public override void Close()
        {
            _listener.Close();
            base.Close();
        }

        private class ConnectionWait : IAsyncResult
        {
            private readonly ManualResetEvent _event = new ManualResetEvent(false);

            public void Set() { _event.Set(); }
            public object AsyncState { get { return null; } }
            public WaitHandle AsyncWaitHandle { get { return _event; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return _event.WaitOne(0); } }
        }
    }

    internal class NamedPipeClientStream : MessagePipeStream
    {
        private readonly string _path;

        public NamedPipeClientStream(string pipeName) { _path = SocketPath(pipeName); }

        /// <summary>
        /// The mode is only stored: reads here are always framed as messages, while the real
        /// client's ReadMode changes how it reads.
        /// </summary>
        public PipeTransmissionMode ReadMode { get; set; }

        /// <summary>Throws TimeoutException when no server takes the client in time.</summary>
        public void Connect(int timeout)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < deadline)
            {
                Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.Connect(new LocalEndPoint(_path));
                    int left = (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds);
                    byte[] accepted = new byte[1];
                    if (socket.Poll(left * 1000, SelectMode.SelectRead) && socket.Receive(accepted) == 1)
                    {
                        _socket = socket;
                        return;
                    }
                }
                catch (SocketException) { }
                socket.Close();
                Thread.Sleep(50);
            }
            throw new TimeoutException("No server on pipe " + _path);
        }
    }
}
