// A stand-in for the Alarmus alarm server, which cannot be had here; it is not that server.
// It serves one alarm source at a time over the framing and fields that NimbusAlarmSource reads
// and writes, and is the peer that the tests talk to.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nsAlarmusServer {

    public class Packet
    {
        public string Type;
        public string[] Fields;

        public override string ToString()
        {
            return Type + " " + string.Join(" ", Array.ConvertAll(Fields, f => f == "" || f.Contains(" ") ? "\"" + f + "\"" : f));
        }
    }

    public class AlarmusServer
    {
        public const int WELCOME = 24832;
        public const int ALARMSOURCESTATUS = 24833;

        static readonly Dictionary<int, string> TypeNames = new Dictionary<int, string> {
            { 24576, "KEEPALIVE" }, { 28928, "IDENTIFY" }, { 29232, "ALARMOBJECT_REMOVE" }, { 29312, "NEW_EVENT" }, { 29440, "STATUS" } };

        // Each alarm command: its packet type, and the event type that it asks for.
        static readonly Dictionary<string, int[]> AlarmCommands = new Dictionary<string, int[]> {
            { "inactivate", new[] { 24852, 0 } }, { "activate", new[] { 24851, 1 } }, { "ack", new[] { 24850, 2 } },
            { "disable", new[] { 24849, 3 } }, { "enable", new[] { 24848, 4 } }, { "delete", new[] { 24853, -1 } } };

        static readonly Encoding encoding = Encoding.GetEncoding("IBM437");

        public int MinVersion = 12290;
        public int MaxVersion = 12290;
        public string AcceptedName;

        /// <summary>Every packet received, and "DISCONNECTED" when the source goes.</summary>
        public BlockingCollection<Packet> Received = new BlockingCollection<Packet>();

        TcpListener Listener;
        TcpClient Client;
        NetworkStream Stream;

        public AlarmusServer(int iPort, string sAcceptedName)
        {
            this.AcceptedName = sAcceptedName;
            this.Listener = new TcpListener(IPAddress.Loopback, iPort);
            this.Listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint) this.Listener.LocalEndpoint).Port; }
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.Listener.AcceptTcpClient();
                }
                catch
                {
                    return; // stopped
                }
                lock (this)
                {
                    this.Client = client;
                    this.Stream = client.GetStream();
                }
                try
                {
                    string sName = this.Read().Fields[2];
                    bool bAccepted = sName == this.AcceptedName;
                    this.Send(WELCOME, this.MinVersion, this.MaxVersion, bAccepted ? 1 : 0, bAccepted ? "" : "alarm source '" + sName + "' is not known");
                    while (true)
                    {
                        this.Read();
                    }
                }
                catch { }
                lock (this)
                {
                    client.Close();
                    this.Client = null;
                    this.Stream = null;
                }
                this.Received.Add(new Packet { Type = "DISCONNECTED", Fields = new string[0] });
            }
        }

        Packet Read()
        {
            Byte[] Header = ReadExactly(8);
            int iType = BitConverter.ToInt32(Header, 4);
            string sPayload = encoding.GetString(ReadExactly(BitConverter.ToInt32(Header, 0)));
            string sName;
            Packet packet = new Packet {
                Type = TypeNames.TryGetValue(iType, out sName) ? sName : iType.ToString(),
                Fields = sPayload == "" ? new string[0] : sPayload.Remove(sPayload.Length - 1).Split('\0') };
            this.Received.Add(packet);
            return packet;
        }

        Byte[] ReadExactly(int iCount)
        {
            Byte[] Data = new Byte[iCount];
            for (int iUpto = 0; iUpto < iCount; )
            {
                int iRead = this.Stream.Read(Data, iUpto, iCount - iUpto);
                if (iRead <= 0)
                {
                    throw new IOException("disconnected");
                }
                iUpto += iRead;
            }
            return Data;
        }

        /// <summary>The 8-byte header (payload length, type) and each field ended by a zero byte.</summary>
        public static Byte[] Frame(int iType, params object[] Fields)
        {
            StringBuilder Payload = new StringBuilder();
            foreach (object Field in Fields)
            {
                Payload.Append(Field).Append('\0');
            }
            Byte[] Body = encoding.GetBytes(Payload.ToString());
            Byte[] Data = new Byte[8 + Body.Length];
            BitConverter.GetBytes(Body.Length).CopyTo(Data, 0);
            BitConverter.GetBytes(iType).CopyTo(Data, 4);
            Body.CopyTo(Data, 8);
            return Data;
        }

        public void Send(int iType, params object[] Fields)
        {
            Byte[] Data = Frame(iType, Fields);
            this.Write(Data, 0, Data.Length);
        }

        public void Write(Byte[] Data, int iOffset, int iCount)
        {
            lock (this)
            {
                if (this.Stream == null)
                {
                    Console.WriteLine("No alarm source is connected");
                    return;
                }
                this.Stream.Write(Data, iOffset, iCount);
            }
        }

        /// <summary>
        /// status N | enable|disable|ack|activate|inactivate HANDLE TAG USER (disable: EXPIRE) |
        /// delete HANDLE TAG | drop
        /// </summary>
        public void Command(string sLine)
        {
            string[] Words = sLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int[] Alarm;
            if (Words.Length == 2 && Words[0] == "status")
            {
                this.Send(ALARMSOURCESTATUS, Words[1]);
            }
            else if (Words.Length == 1 && Words[0] == "drop")
            {
                this.Drop();
            }
            else if (Words.Length >= 3 && AlarmCommands.TryGetValue(Words[0], out Alarm))
            {
                // HANDLE, the event type, TAG, USER, an empty comment, then disable's EXPIRE
                List<object> Fields = new List<object> { Words[1], Alarm[1], Words[2], Words.Length > 3 ? Words[3] : "", "" };
                for (int i = 4; i < Words.Length; i++)
                {
                    Fields.Add(Words[i]);
                }
                this.Send(Alarm[0], Fields.ToArray());
            }
            else if (Words.Length > 0)
            {
                Console.WriteLine("Commands: status N | enable|ack|activate|inactivate HANDLE TAG USER | disable HANDLE TAG USER EXPIRE | delete HANDLE TAG | drop");
            }
        }

        public void Drop()
        {
            lock (this)
            {
                if (this.Client != null)
                {
                    this.Client.Close();
                }
            }
        }

        public void Stop()
        {
            this.Listener.Stop();
            this.Drop();
        }
    }
}
