/*
 * Defines a byte transport with no-op virtual hooks, plus a TCP implementation that the client
 * drives in Begin/Write/End and Begin/Read/End pairs. The TCP class resolves a host to its first
 * IPv4 address and wraps the connected socket in a NetworkStream. Its reads loop until the
 * requested count arrives or the peer stops sending. Timeouts take one of two forms, chosen by
 * IsCompactFramework: socket options on the desktop, or on Windows CE a one-shot timer that closes
 * the socket. On Windows CE the FTimedOut flag is shared between the timer callbacks and the Read
 * or Write that then fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;

namespace velteTix
{
    public class TkbmMWCustomTransport : Component
    {
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Decided once per instance from the running OS. It switches Connect, Read and Write
        /// between socket-option timeouts and timer-driven ones.
        /// </summary>
        public Boolean IsCompactFramework = (System.Environment.OSVersion.Platform == System.PlatformID.WinCE);

        public TkbmMWCustomTransport(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            this.InitializeComponent();
        }

        public TkbmMWCustomTransport() 
		{
            this.InitializeComponent();
        }
        /// <summary>
        /// Disposes the container created in InitializeComponent. Both constructors create it, so
        /// it is set whenever Dispose runs with disposing true.
        /// </summary>
        protected override void Dispose(bool disposing) 
		{
            if (disposing) 
			{
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		public virtual void Connect()
		{ ; }

		public virtual void Disconnect()
		{ ; }

        public virtual bool IsDataAvailable()
        {
            return false; 
        }

		public virtual void BeginRead()
		{ ; }

        /// <summary>
        /// The base returns 0 bytes, so GetVerificationHeader sees a short read and SendRequestEx
        /// stops with an invalid-header error.
        /// </summary>
        public virtual int Read(byte[] Buffer, int Ofs, int Size)
        {
            return 0;
        }

		public virtual void EndRead()
		{ ; }

		public virtual void BeginWrite()
		{ ; }

		public virtual void Write(byte[] Buffer, int Ofs, int Size)
		{ ; }

        public virtual void WriteStream(MemoryStream AStream)
		{ ; }

		public virtual void EndWrite()
		{ ; }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }

    // The TCPIP transport
    public class TkbmMWTCPIPTransport : TkbmMWCustomTransport
    {
        /// <summary>
        /// Replaced by each Connect, which is where the usable socket comes from.
        /// </summary>
        private Socket FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        public NetworkStream _NetworkStream;
        [Category("Connection"), Description("Specifies the host to connect to. Use either hostname or IP address.")]
        public string Host;
        [Category("Connection"), Description("Specifies the port of the host to connect to. Enter port number.")]
        public int Port;
        [Category("Connection"), Description("Specifies the max number of msecs to wait for a connection to happen.")]
        public int ConnectTimeout = 20000; // Timeout in millisecs for connection attempt.
        [Category("Connection"), Description("Specifies the max number of msecs to wait for a response to a request.")]
        public int RequestTimeout = 60000; // Timeout in millisecs for a response for a previously sent request.

        public TkbmMWTCPIPTransport()
        {
        }

        // Set by the timers, which run on a thread of their own where a throw would end the
        // process; the Read or Write that their closing of the socket stops throws instead.
        private bool FTimedOut;

        /// <summary>
        /// Runs on a thread-pool thread when RequestTimeout expires. Closing the socket makes the
        /// blocked NetworkStream.Read throw, which Read turns into "Timeout".
        /// </summary>
        public void recvTimeout(Object obj)
        {
            Socket mysocket = obj as Socket;
            FTimedOut = true;
            mysocket.Close();
        }

        /// <summary>
        /// The same for Write, fired after ConnectTimeout.
        /// </summary>
        public void trxTimeout(Object obj)
        {
            Socket mysocket = obj as Socket;
            FTimedOut = true;
            mysocket.Close();
        }

        public override void Disconnect()
        {
            FSocket.Close();
            _NetworkStream.Close();
        }

        public override void EndWrite()
        {
            _NetworkStream.Flush();
        }

        public override bool IsDataAvailable()
        {
            return _NetworkStream.DataAvailable;
        }

        // Connect to any specifed host.
        public void Connect(string AHost, int APort)
        {
            // A closed socket can't connect again, so each connect takes a new one.
            FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            if (!IsCompactFramework)
            {
                // ConnectTimeout becomes the send timeout and RequestTimeout the receive timeout,
                // both in ms. A Read or Write blocked past them throws an IOException from the
                // NetworkStream.
                FSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, ConnectTimeout);
                FSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, RequestTimeout);
            }

            IPHostEntry HE = Dns.GetHostEntry(AHost);
            // Only IPv4 addresses are kept, because the socket is InterNetwork. The first one is
            // used, with no retry on the others.
            List<IPAddress> IPAs = (from i in HE.AddressList where i.AddressFamily == AddressFamily.InterNetwork select i).ToList();
            if (IPAs.Count < 1)
                throw new Exception("Host " + AHost + " not resolvable for ipv4");
            FSocket.Connect(new IPEndPoint(IPAs.First(), APort));
            _NetworkStream = new NetworkStream(FSocket);

            // Store given host info in case the user wants to reconnect later.
            Host = AHost;
            Port = APort;
        }

        // Connect to host specified in public fields.
        public override void Connect()
        {
            Connect(Host, Port);
        }

        // Buffer is of given size. Needs to be pre-allocated.
        public override int Read(byte[] Buffer, int Ofs, int Size)
        {
            int recd, pos, left;
            if (IsCompactFramework)
            {
                // One-shot timer that closes the socket after RequestTimeout ms, ending a blocked
                // Read with "Timeout"; it is stopped and disposed once the loop ends.
                FTimedOut = false;
                Timer t = new Timer(new TimerCallback(recvTimeout), FSocket, RequestTimeout, Timeout.Infinite);
                left = Size;
                pos = 0;
                try
                {
                    // Offsetting by pos fills the caller's buffer in order. For example, Size 100
                    // arriving as 60 and then 40 bytes ends with pos 100.
                    do
                    {
                        recd = _NetworkStream.Read(Buffer, Ofs + pos, left);
                        if (recd <= 0)
                        {
                            break;
                        }
                        else
                        {
                            pos += recd;
                            left = left - recd;
                        }
                    } while (left > 0);
                }
                catch (Exception) when (FTimedOut)
                {
                    // The filter catches only when the timer fired; any other failure keeps its
                    // own exception.
                    throw new Exception("Timeout");
                }

                // Reached only when the loop finished without throwing. Change stops a pending
                // fire before Dispose.
                t.Change(Timeout.Infinite, Timeout.Infinite);
                t.Dispose();
            }
            else
            {
                left = Size;
                pos = 0;
                do
                {
                    recd = _NetworkStream.Read(Buffer, Ofs + pos, left);
                    if (recd <= 0)
                    {
                        // A 0-byte read means the peer closed; the short count is returned and the
                        // caller decides what to do.
                        break;
                    }
                    else
                    {
                        pos += recd;
                        left = left - recd;
                    }
                } while (left > 0);
            }
            // Can be less than Size. GetVerificationHeader treats a short header as -1, and the
            // client's body loop stops on 0.
            return pos;
        }

        public override void Write(byte[] Buffer, int Ofs, int Size)
        {
            if (IsCompactFramework)
            {
                FTimedOut = false;
                Timer t = new Timer(new TimerCallback(trxTimeout), FSocket, ConnectTimeout, Timeout.Infinite);
                try
                {
                    _NetworkStream.Write(Buffer, Ofs, Size);
                }
                catch (Exception) when (FTimedOut)
                {
                    throw new Exception("Timeout");
                }
                t.Change(Timeout.Infinite, Timeout.Infinite);
                t.Dispose();
            }
            else
                _NetworkStream.Write(Buffer, Ofs, Size);
        }

        public override void WriteStream(MemoryStream AStream)
        {
            // WriteTo sends the whole MemoryStream contents regardless of its Position.
            AStream.WriteTo(_NetworkStream);
        }
    }
}
