// Stand-in for MediaRedirection (IDE redirection, IDER) of the Intel.Management.Redirection
// library, outside code that can't be had here, with the types that KVMView's IDER code uses. A
// session opens the two image files for reading and a connection to the host's redirection port
// (16994, or 16995 with TLS), through the SOCKS5 proxy when one is set; it speaks no IDER.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Intel.Management.Redirection
{
    public enum IMRResult { SUCCESS = 0, ERROR = 1, INVALID_PARAMETER = 2, NOT_CONNECTED = 3 }
    public enum ClientType { REMOTE_PLAINTEXT_TCP = 1, REMOTE_TLS = 2 }
    public enum ProxyType { NONE = 0, SOCKS5 = 1 }
    public enum SetOperation { NONE = 0, ENABLE = 1, DISABLE = 2 }
    public enum SetOption { IMMEDIATELY = 0, ON_NEXT_RESET = 1 }

    public struct IMRVersion
    {
        public ushort major;
        public ushort minor;
    }

    public class TCPSessionParamsEx
    {
        public int version;
        public string user_name;
        public string user_pswd;
        public string proxy_server;
        public ushort proxy_port;
        public string proxy_user;
        public string proxy_pswd;
        public ProxyType proxy_type;
    }

    /// <summary>The session's timeouts, in milliseconds.</summary>
    public class IDERTout
    {
        public ushort rx_timeout = 10000;
        public ushort tx_timeout = 0;
        public ushort hb_interval = 5000;
    }

    public struct IDERDeviceState
    {
        public bool pri_default;
        public bool pri_current;
    }

    public class IDERDeviceCmd
    {
        public SetOperation pri_op;
        public SetOption pri_timing;
    }

    public class IDERDeviceResult
    {
        public bool pri_res;
    }

    /// <summary>What a session has carried.</summary>
    public struct IDERStatistics
    {
        public bool data_transfer;
        public long floppy_bytes;
        public long cd_bytes;
    }

    public class MediaRedirection
    {
        class Client
        {
            public ClientType type;
            public string host;
            public TcpClient connection;
            public FileStream floppy, cd;
            public bool enabled;
        }

        readonly Dictionary<uint, Client> clients = new Dictionary<uint, Client>();
        uint nextId = 1;
        string certificateFile;

        public IMRResult Init(out IMRVersion version)
        {
            version = new IMRVersion { major = 2, minor = 0 };
            return IMRResult.SUCCESS;
        }

        public IMRResult RemoveAllClients()
        {
            foreach (uint id in new List<uint>(clients.Keys))
                IDERCloseSession(id);
            clients.Clear();
            return IMRResult.SUCCESS;
        }

        public IMRResult AddClient(ClientType type, string host, Guid sessionId, out uint clientId)
        {
            // sessionId is ignored in this stub; ids are simply counted up from 1.
            clientId = nextId++;
            clients[clientId] = new Client { type = type, host = host };
            return IMRResult.SUCCESS;
        }

        public IMRResult SetCertificateInfo(string certificateFile, string clientCertificate, string clientKey)
        {
            this.certificateFile = certificateFile;
            return IMRResult.SUCCESS;
        }

        public TCPSessionParamsEx CreateSessionParams()
        {
            return new TCPSessionParamsEx();
        }

        public IDERTout GetDefaultIDERTout()
        {
            return new IDERTout();
        }

        public IMRResult IDEROpenTCPSession(uint clientId, TCPSessionParamsEx session, IDERTout timeouts, string floppyFile, string cdFile)
        {
            Client client;
            if (!clients.TryGetValue(clientId, out client) || session == null)
                return IMRResult.INVALID_PARAMETER;
            try
            {
                client.floppy = File.OpenRead(floppyFile);
                client.cd = File.OpenRead(cdFile);
                bool tls = client.type == ClientType.REMOTE_TLS;
                string proxy = session.proxy_type == ProxyType.SOCKS5 ? session.proxy_server : null;
                Connection.Open(client.host, tls ? 16995 : 16994, proxy, session.proxy_port, session.proxy_user,
                                session.proxy_pswd, tls, certificateFile, out client.connection);
                return IMRResult.SUCCESS;
            }
            catch (Exception)
            {
                IDERCloseSession(clientId);
                return IMRResult.ERROR;
            }
        }

        public IMRResult IDERGetDeviceState(uint clientId, out IDERDeviceState state)
        {
            Client client;
            bool open = clients.TryGetValue(clientId, out client) && client.connection != null;
            state = new IDERDeviceState { pri_default = open, pri_current = open && client.enabled };
            return open ? IMRResult.SUCCESS : IMRResult.NOT_CONNECTED;
        }

        public IMRResult IDERSetDeviceState(uint clientId, IDERDeviceCmd command, out IDERDeviceResult result)
        {
            result = new IDERDeviceResult();
            Client client;
            if (!clients.TryGetValue(clientId, out client) || client.connection == null)
                return IMRResult.NOT_CONNECTED;
            // In this stub only a local flag changes and nothing is sent to the device, unlike the
            // library, whose call changes the redirected device's state on the host.
            if (command.pri_op != SetOperation.NONE)
                client.enabled = command.pri_op == SetOperation.ENABLE;
            result.pri_res = true;
            return IMRResult.SUCCESS;
        }

        public IMRResult IDERGetSessionStatistics(uint clientId, out IDERStatistics statistics)
        {
            statistics = new IDERStatistics();
            Client client;
            if (!clients.TryGetValue(clientId, out client) || client.connection == null)
                return IMRResult.NOT_CONNECTED;
            // In this stub the counts are the image files' positions, which nothing here advances,
            // so they stay 0 and data_transfer stays false; the library counts the bytes the host
            // actually read.
            statistics.floppy_bytes = client.floppy.Position;
            statistics.cd_bytes = client.cd.Position;
            statistics.data_transfer = statistics.floppy_bytes + statistics.cd_bytes > 0;
            return IMRResult.SUCCESS;
        }

        public IMRResult IDERCloseSession(uint clientId)
        {
            Client client;
            if (!clients.TryGetValue(clientId, out client))
                return IMRResult.INVALID_PARAMETER;
            if (client.connection != null)
                client.connection.Close();
            if (client.floppy != null)
                client.floppy.Dispose();
            if (client.cd != null)
                client.cd.Dispose();
            client.connection = null;
            client.floppy = client.cd = null;
            return IMRResult.SUCCESS;
        }

        public IMRResult Close()
        {
            return RemoveAllClients();
        }
    }
}
