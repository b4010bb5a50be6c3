// Stand-in for part of the Intel.Management.Redirection library (outside code that can't be had
// here): a SOCKS5 client (RFC 1928, with the user name and password method of RFC 1929) and the
// TLS that the redirection ports use.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Intel.Management.Redirection
{
    static class Connection
    {
        /// <summary>
        /// Opens a stream to host:port, through the SOCKS5 proxy when proxy is set, and with TLS
        /// when tls is set, trusting the certificates in certificateFile.
        /// </summary>
        public static Stream Open(string host, int port, string proxy, ushort proxyPort, string proxyUser,
                                  string proxyPassword, bool tls, string certificateFile, out TcpClient client)
        {
            client = new TcpClient();
            if (string.IsNullOrEmpty(proxy))
            {
                client.Connect(host, port);
            }
            else
            {
                client.Connect(proxy, proxyPort);
                Socks5Connect(client.GetStream(), host, port, proxyUser, proxyPassword);
            }
            Stream stream = client.GetStream();
            if (tls)
            {
                SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None || Trusted(certificate, certificateFile));
                ssl.AuthenticateAsClient(host);
                stream = ssl;
            }
            return stream;
        }

        static bool Trusted(X509Certificate certificate, string certificateFile)
        {
            if (string.IsNullOrEmpty(certificateFile) || !File.Exists(certificateFile))
                return false;
            byte[] raw = certificate.GetRawCertData();
            string text = File.ReadAllText(certificateFile);
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            for (int at = text.IndexOf(begin); at >= 0; at = text.IndexOf(begin, at + 1))
            {
                int stop = text.IndexOf(end, at);
                if (stop < 0)
                    break;
                byte[] trusted = Convert.FromBase64String(text.Substring(at + begin.Length, stop - at - begin.Length));
                if (Convert.ToBase64String(trusted) == Convert.ToBase64String(raw))
                    return true;
            }
            return false;
        }

        static void Socks5Connect(Stream s, string host, int port, string user, string password)
        {
            bool withPassword = !string.IsNullOrEmpty(user);
            s.Write(withPassword ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, 0, withPassword ? 4 : 3);
            byte[] reply = Read(s, 2);
            if (reply[0] != 5 || reply[1] == 0xff)
                throw new IOException("The SOCKS proxy accepts none of our authentication methods");
            if (reply[1] == 2)
            {
                byte[] u = Encoding.UTF8.GetBytes(user ?? ""), p = Encoding.UTF8.GetBytes(password ?? "");
                MemoryStream m = new MemoryStream();
                m.WriteByte(1); m.WriteByte((byte)u.Length); m.Write(u, 0, u.Length);
                m.WriteByte((byte)p.Length); m.Write(p, 0, p.Length);
                s.Write(m.ToArray(), 0, (int)m.Length);
                if (Read(s, 2)[1] != 0)
                    throw new IOException("The SOCKS proxy refused the user name and password");
            }
            byte[] name = Encoding.ASCII.GetBytes(host);
            MemoryStream request = new MemoryStream();
            request.Write(new byte[] { 5, 1, 0, 3, (byte)name.Length }, 0, 5);
            request.Write(name, 0, name.Length);
            request.WriteByte((byte)(port >> 8)); request.WriteByte((byte)port);
            s.Write(request.ToArray(), 0, (int)request.Length);
            byte[] answer = Read(s, 4);
            if (answer[1] != 0)
                throw new IOException("The SOCKS proxy could not connect: reply " + answer[1]);
            int rest = answer[3] == 1 ? 4 : answer[3] == 4 ? 16 : Read(s, 1)[0];
            Read(s, rest + 2);
        }

        static byte[] Read(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0)
                    throw new IOException("The connection closed");
                got += r;
            }
            return b;
        }
    }
}
