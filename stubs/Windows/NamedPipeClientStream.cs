// Stand-in for the framework's NamedPipeClientStream, whose message read mode exists only on
// Windows. For a pipe on this machine it connects, as .NET and Mono do on Unix, to the Unix domain
// socket CoreFxPipe_<pipe name> in the temporary folder, where NamedPipeServerStream listens.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.IO.Pipes
{
    internal sealed class NamedPipeClientStream : Stream
    {
        private readonly string _path;
        private Socket _socket;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            _path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        /// <summary>
        /// Kept as given: the socket carries bytes, and a reply fits one read.
        /// </summary>
        public PipeTransmissionMode ReadMode { get; set; }

        /// <summary>
        /// False once the server end has closed: the socket then reads as ready with no bytes.
        /// </summary>
        public bool IsConnected
        {
            get { return _socket != null && !(_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0); }
        }

        /// <summary>
        /// Tries until the server listens or the timeout passes, then throws TimeoutException.
        /// </summary>
        public void Connect(int timeout)
        {
            int start = Environment.TickCount;
            while (true)
            {
                Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.Connect(new UnixEndPoint(_path));
                    _socket = socket;
                    return;
                }
                catch (SocketException)
                {
                    socket.Close();
                    if (Environment.TickCount - start >= timeout)
                    {
                        throw new TimeoutException("The pipe " + _path + " did not answer.");
                    }
                    Thread.Sleep(10);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _socket.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (SocketException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _socket.Send(buffer, offset, count, SocketFlags.None);
            }
            catch (SocketException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            _socket?.Close();
            _socket = null;
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The address of a Unix domain socket: the family, then the path's bytes and a zero.
        /// </summary>
        private sealed class UnixEndPoint : EndPoint
        {
            private readonly string _path;

            public UnixEndPoint(string path)
            {
                _path = path;
            }

            public override AddressFamily AddressFamily => AddressFamily.Unix;

            public override SocketAddress Serialize()
            {
                byte[] path = Encoding.UTF8.GetBytes(_path);
                SocketAddress address = new SocketAddress(AddressFamily.Unix, 2 + path.Length + 1);
                for (int i = 0; i < path.Length; i++)
                {
                    address[2 + i] = path[i];
                }
                return address;
            }

            public override EndPoint Create(SocketAddress address) => this;
        }
    }
}
