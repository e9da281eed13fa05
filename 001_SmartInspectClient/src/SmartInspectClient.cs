/*
 * Sends log entries to a TCP listener as framed binary packets. ConnectTcp opens the socket, reads
 * one banner line and sends a greeting line. TryConnectTcpAndRememberIfFailed wraps it so the
 * connection is made lazily and is not retried after a failure. SendPacket runs under a lock: it
 * connects on first use, builds the packet body in memory, writes a two-byte type and a four-byte
 * length ahead of it, then waits up to one second for a two-character reply. Once a failure or
 * timeout sets HasConnectAlreadyFailed, every later send returns false without touching the
 * network.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SmartInspectClient
{
    /// <summary>
    /// Written as a ushort ahead of each packet; only LogEntryV2 (implicit value 4) is sent here.
    /// </summary>
    public enum PacketType
    {
        LogEntry,
        ControlCommand,
        Watch,
        ProcessFlow,
        LogEntryV2,
        WatchV2,
        ProcessFlowV2
    }

    public enum ViewerType
    {
        TitleViewer = 0,
        DataViewer = 1,
        ListViewer = 2,
        ValueListViewer = 3,
        InspectorViewer = 4,
        TableViewer = 5,

        WebViewer = 100,

        BinaryViewer = 200,

        HTMLViewer = 300,
        JavaScriptViewer = 301,
        VbScriptViewer = 302,
        PerlViewer = 303,
        SQLViewer = 304,
        INIFileViewer = 305,
        PythonViewer = 306,
        XMLViewer = 307,

        BitmapViewer = 400,
        JPEGViewer = 401,
        IconViewer = 402,
        MetafileViewer = 403
    }

    public enum LogEntryType
    {
        Separator = 0,
        EnterMethod = 1,
        LeaveMethod = 2,
        ResetCallstack = 3,

        Message = 100,
        Warning = 101,
        Error = 102,
        InternalError = 103,
        Comment = 104,
        VariableValue = 105,
        Checkpoint = 106,
        Debug = 107,
        Verbose = 108,
        Fatal = 109,
        Conditional = 110,
        Assert = 111,

        Text = 200,
        Binary = 201,
        Graphic = 202,
        Source = 203,
        Object = 204,
        WebContent = 205,
        System = 206,
        MemoryStatistic = 207,
        DatabaseResult = 208,
        DatabaseStructure = 209
    }

    public class SmartInspectClient : IDisposable
    {
        /// <summary>
        /// Nothing in this class sets it back to false, so a failed client stays silent unless a
        /// caller resets it.
        /// </summary>
        public bool HasConnectAlreadyFailed { get; set; }

        NetworkStream _stream;
        StreamReader _streamReader;
        BinaryWriter _binaryWriter;

        /// <summary>
        /// Reference point for the timestamp written into each packet.
        /// </summary>
        readonly DateTime _epochDate = new DateTime(1899, 12, 30);

        /// <summary>
        /// Shared by the stream reader, the socket writer and all string encoding;
        /// UTF8Encoding(false) writes no byte-order mark. Changing it after connecting does not
        /// affect the reader and writer already created.
        /// </summary>
        public Encoding Encoding = new UTF8Encoding(false);
        public string ConsoleBanner { get; private set; }
        readonly object thisLock = new object();

        public bool ConnectTcp(
            string host = "127.0.0.1",
            int port = 4228)
        {
            var client = new TcpClient();

            NetworkInterface.GetIsNetworkAvailable();

            try
            {
                // The continuation returns false if the connect faulted; otherwise it blocks on
                // the banner ReadLine, so a server that never sends a line keeps the task
                // unfinished.
                var task = client.ConnectAsync(host, port).ContinueWith((t) =>
                {
                    if (t.Exception != null)
                    {
                        return false;
                    }

                    _stream = client.GetStream();
                    _streamReader = new StreamReader(_stream, Encoding);
                    _binaryWriter = new BinaryWriter(_stream, Encoding);

                    ConsoleBanner = _streamReader.ReadLine();

                    // Raw bytes are written rather than BinaryWriter.Write(string), so no length
                    // prefix precedes the greeting.
                    _binaryWriter.Write(Encoding.GetBytes("Jordan's hacky client\r\n"));

                    return true;
                });

                // One second bounds both the connect and the banner read; on timeout the client is
                // disposed and false is returned.
                var finished = task.Wait(1000);

                if (!finished || !task.Result)
                {
                    client.Dispose();
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                client.Dispose();
            }

            return false;
        }

        public void TryConnectTcpAndRememberIfFailed(string host = "127.0.0.1", int port = 4228)
        {
            if (HasConnectAlreadyFailed) return;
            // A non-null stream means an earlier connect succeeded, so none is attempted.
            if (_stream != null) return;

            try
            {
                var success = ConnectTcp(host, port);
                if (!success) HasConnectAlreadyFailed = true;
            }
            catch (Exception)
            {
                HasConnectAlreadyFailed = true;
            }
        }

        public byte[] EncodeStringToBytes(string toEncode)
        {
            return Encoding.GetBytes(toEncode);
        }

        public bool SendPacket(
            LogEntryType logEntryType,
            ViewerType viewerType,
            string applicationName,
            string session,
            string title,
            string hostname,
            byte[] data,
            int processId = 0,
            int threadId = 0)
        {
            lock (thisLock)
            {
                TryConnectTcpAndRememberIfFailed();
                // Checked after the attempt so that a first failed connect also fails this send.
                if (HasConnectAlreadyFailed) return false;

                try
                {
                    byte[] packet;
                    using (var sm = new MemoryStream())
                    using (var bw = new BinaryWriter(sm, Encoding))
                    {
                        var appBytes = EncodeStringToBytes(applicationName);
                        var sessionBytes = EncodeStringToBytes(session);
                        var titleBytes = EncodeStringToBytes(title);
                        var hostnameBytes = EncodeStringToBytes(hostname);

                        // BitConverter uses the machine's byte order for every header integer.
                        bw.Write(BitConverter.GetBytes((int)logEntryType));
                        bw.Write(BitConverter.GetBytes((int)viewerType));

                        bw.Write(BitConverter.GetBytes(appBytes.Length));
                        bw.Write(BitConverter.GetBytes(sessionBytes.Length));
                        bw.Write(BitConverter.GetBytes(titleBytes.Length));
                        bw.Write(BitConverter.GetBytes(hostnameBytes.Length));
                        // A null data array throws here and lands in the catch, which marks the
                        // client failed.
                        bw.Write(BitConverter.GetBytes(data.Length));
                        bw.Write(BitConverter.GetBytes((UInt32)processId));
                        bw.Write(BitConverter.GetBytes((UInt32)threadId));

                        // Eight-byte double of fractional days since _epochDate, from local time;
                        // 36 hours after it gives 1.5. With nine four-byte ints and the four bytes
                        // below, the fixed header is 48 bytes.
                        bw.Write((DateTime.Now - _epochDate).TotalDays);

                        bw.Write(new byte[] { 5, 0, 0, 0xFF });

                        // Variable parts follow in the same order as their lengths above, so a
                        // receiver can slice them using the header counts.
                        bw.Write(appBytes);
                        bw.Write(sessionBytes);
                        bw.Write(titleBytes);
                        bw.Write(hostnameBytes);
                        bw.Write(data);

                        packet = sm.ToArray();
                    }



                    // With all strings empty and three data bytes, the body is 48 + 3 = 51 bytes,
                    // so the frame is 2 + 4 + 51 bytes.
                    _binaryWriter.Write(BitConverter.GetBytes((ushort)PacketType.LogEntryV2));
                    _binaryWriter.Write(BitConverter.GetBytes(packet.Length));
                    _binaryWriter.Write(packet);

                    // The two characters are read only as an acknowledgement and never inspected;
                    // a timeout marks the client failed.
                    var buffer = new char[2];
                    var task = _streamReader.ReadBlockAsync(buffer, 0, 2);
                    var finished = task.Wait(1000);

                    if (!finished)
                    {
                        HasConnectAlreadyFailed = true;
                        return false;
                    }

                    return true;
                }
                catch (Exception)
                {
                    HasConnectAlreadyFailed = true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Each member is disposed only if a connect created it.
        /// </summary>
        public void Dispose()
        {
            _stream?.Dispose();
            _streamReader?.Dispose();
            _binaryWriter?.Dispose();
        }
    }
}
