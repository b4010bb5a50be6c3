// Stand-in for KVMRedirection of the Intel.Management.Redirection library (outside code that
// can't be had here). It connects to the host's KVM redirection port (through a SOCKS5 proxy when
// one is set, with TLS on 16995), then relays the viewer's connection from a loopback port to it.
// The device stand-in's redirection port asks no credentials, so Username and Password are kept.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Intel.Management.Redirection
{
    public class KVMRedirection
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Proxy { get; set; }
        public ushort ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }

        string certificateFile;
        TcpListener listener;
        TcpClient host;
        TcpClient viewer;

        public int Init()
        {
            return 0;
        }

        public void SetCertificates(string certificateFile, string clientCertificate, string clientKey)
        {
            this.certificateFile = certificateFile;
        }

        /// <summary>
        /// Connects to the host and listens on the loopback address; port is where the viewer
        /// connects. Returns 0, or 1 when the host can't be reached.
        /// </summary>
        public int Start(out int port)
        {
            port = 0;
            Stop();
            Stream hostStream;
            try
            {
                hostStream = Connection.Open(Host, Port, Proxy, ProxyPort, ProxyUser, ProxyPassword, Port == 16995, certificateFile, out host);
            }
            catch (Exception)
            {
                Stop();
                return 1;
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener waiting = listener;
            TcpClient hostClient = host;
            new Thread(() => {
                try
                {
                    TcpClient viewerClient = viewer = waiting.AcceptTcpClient();
                    waiting.Stop();
                    Stream viewerStream = viewerClient.GetStream();
                    new Thread(() => Relay(hostStream, viewerStream, hostClient, viewerClient)) { IsBackground = true }.Start();
                    Relay(viewerStream, hostStream, hostClient, viewerClient);
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return 0;
        }

        /// <summary>Copies one way until either side closes, then closes both.</summary>
        static void Relay(Stream from, Stream to, TcpClient hostClient, TcpClient viewerClient)
        {
            byte[] buffer = new byte[65536];
            try
            {
                for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0; )
                {
                    to.Write(buffer, 0, n);
                    to.Flush();
                }
            }
            catch (Exception)
            {
            }
            hostClient.Close();
            viewerClient.Close();
        }

        /// <summary>Ends the relay; harmless when nothing was started.</summary>
        public int Stop()
        {
            lock (this)
            {
                if (listener != null)
                    listener.Stop();
                if (viewer != null)
                    viewer.Close();
                if (host != null)
                    host.Close();
                listener = null;
                viewer = null;
                host = null;
            }
            return 0;
        }
    }
}
