/*
 * Keeps one TCP connection to an Alarmus server and exchanges length-prefixed binary packets over
 * it. The TcpSocketClient constructor resolves a "host:port" string and starts a worker thread.
 * That thread connects, sends IDENTIFY, completes a WELCOME handshake, then reads and dispatches
 * packets until the link drops, and reconnects after ReconnectInterval. Other threads send through
 * TcpSocketClient's locked wrappers, which use the worker's socket and stream fields; those fields
 * are nulled on any failure, so later sends return false. Alarm events go out as a fixed 34-field
 * NEW_EVENT packet. Shutdown clears ThreadShouldRun, closes the socket and waits for the worker to
 * finish.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using nsNimbusAlarmSource;

namespace nsNimbusAlarmSource_Alarmus {

    /// <summary>
    /// Carries one alarm state change into SendAlarmEvent, whose fields are copied into positional
    /// slots of a NEW_EVENT packet. Priority is recomputed there from UntranslatedPriority, so a
    /// value set by the caller is overwritten.
    /// </summary>
    public class AlarmEvent
    {
        /// <summary>
        /// Only read for the success log line in SendAlarmEvent; the event type actually encoded is
        /// the separate iEventType argument.
        /// </summary>
        public int EventType = -1;

        public string Tag = "";

        public string Area = "";

        public int Priority = -1;
        /// <summary>
        /// Key looked up in the Category section by TranslatePriority; used only for ACTIVE events,
        /// and null or empty leaves the priority slot empty.
        /// </summary>
        public string UntranslatedPriority;

        public string Name = "";

        public string Description = "";

        public string UserName = "";

        /// <summary>
        /// Converted with TCPHelper.GetCstyleTimeFormat into the timestamp slot matching the event
        /// type (inactive, active or acked); other event types do not send it.
        /// </summary>
        public DateTime TimeStamp;
    }

    /// <summary>
    /// Public side of the connection: holds the settings, protocol constants and worker thread.
    /// Each call into the worker is wrapped in lock(this), the same lock Shutdown takes while
    /// closing the socket.
    /// </summary>
    public class TcpSocketClient
    {
        /// <summary>
        /// Size of the receive buffer and of each packet build buffer; incoming payloads may be at
        /// most this minus the 8-byte header, that is 20472 bytes.
        /// </summary>
        public const int MAX_ALARMSOURCE_PACKET_LENGTH = 20480;

        // Alarmus Packets

        public const int ALARMSOURCE_PACKET_TYPE_KEEPALIVE = 24576;

        /// <summary>
        /// Packet type codes go in the second 4-byte word of each header. The server answers
        /// IDENTIFY with WELCOME, and ALARMSOURCESTATUS arrives later to start or stop the alarm
        /// source.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_WELCOME = 24832;
        public const int ALARMSOURCE_PACKET_TYPE_ALARMSOURCESTATUS = 24833;

        /// <summary>
        /// Alarm commands from the server; ReceivedPacket handles all six with one shared field
        /// layout, DISABLE adding an expiry field at the end.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE = 24848;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE = 24849;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACK = 24850;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACTIVATE = 24851;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_INACTIVATE = 24852;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DELETE = 24853;
        public const int ALARMSOURCE_PACKET_TYPE_RELOADALLOBJECTS = 24864;

        /// <summary>
        /// Sent by RunThread right after connecting, carrying the supported version range and
        /// AlarmSourceName.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_IDENTIFY = 28928;

        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_BEGIN = 29184;
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT = 29200;
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_END = 29216;
        /// <summary>
        /// Sent in reply to ALARM_DELETE, carrying the handle and tag name.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT_REMOVE = 29232;

        /// <summary>
        /// Carries every outgoing alarm event, built by SendAlarmEvent or SendAlarmEventPacket.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_NEW_EVENT = 29312;
        /// <summary>
        /// Sent as the handshake acknowledgement (payload 0) and as the echo of each
        /// ALARMSOURCESTATUS.
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_STATUS = 29440;

        /// <summary>
        /// Since minimum and maximum are equal, the WELCOME check accepts a server only if its
        /// maximum version is at least this value; the server's minimum is not compared.
        /// </summary>
        public const int ALARM_SOURCE_PROTOCOL_MIN_VERSION = 12290;
        public const int ALARM_SOURCE_PROTOCOL_MAX_VERSION = 12290;

        /// <summary>
        /// Milliseconds between keepalives, counted by CyclicCleanup; zero or less turns keepalives
        /// off.
        /// </summary>
        public int KeepAliveInterval;
        /// <summary>
        /// Milliseconds the worker waits between connection attempts, slept in 100 ms steps.
        /// </summary>
        public int ReconnectInterval;

        /// <summary>
        /// Polled by both loops in RunThread and cleared by Shutdown; once false, the worker stops
        /// after its current read or wait.
        /// </summary>
        public bool ThreadShouldRun = true;
        /// <summary>
        /// Set before the worker starts and cleared by the worker as its last step; Shutdown spins
        /// until it is false.
        /// </summary>
        public bool ThreadIsRunning;

        /// <summary>
        /// Prefix for log lines about this connection.
        /// </summary>
        public string Description;
        /// <summary>
        /// Sent to the server in the IDENTIFY packet.
        /// </summary>
        public string AlarmSourceName;

        public TcpClient tcpClient;
        /// <summary>
        /// Filled by ResolveAddress; the worker connects to this address and port on every attempt.
        /// </summary>
        public IPAddress ServerAddress;
        public int ServerPort;

        /// <summary>
        /// Event type codes written as the first field of a NEW_EVENT packet; they also select
        /// which timestamp and user-name slots are filled.
        /// </summary>
        public const int EVENTTYPE_UNKNOWN = -1;
        public const int EVENTTYPE_INACTIVE = 0;
        public const int EVENTTYPE_ACTIVE = 1;
        public const int EVENTTYPE_ACKED = 2;
        public const int EVENTTYPE_DISABLE = 3;
        public const int EVENTTYPE_ENABLE = 4;

        public const int ALARM_STATUS_UNKNOWN = -1;
        public const int ALARM_STATUS_NORMAL = 0;
        public const int ALARM_STATUS_ACTIVE_UNACKED = 1;
        public const int ALARM_STATUS_ACTIVE_ACKED = 2;
        public const int ALARM_STATUS_INACTIVE_UNACKED = 3;
        public const int ALARM_STATUS_DISABLED = 4;

        /// <summary>
        /// Null when the server address could not be resolved; then no thread runs, sends and
        /// IsConnectedAndFine return false, CyclicCleanup does nothing and Shutdown returns at
        /// once.
        /// </summary>
        TcpSocketClientThread ClientThread;

        /// <summary>
        /// sServerAddress must be "host:port"; the worker thread is started only if both parts
        /// resolve, and otherwise the problem is only logged.
        /// </summary>
        public TcpSocketClient(string sDescription, string sServerAddress, int iKeepAliveInterval, int iReconnectInterval, string sAlarmSourceName)
        {
            this.Description = sDescription;
            this.KeepAliveInterval = iKeepAliveInterval;
            this.ReconnectInterval = iReconnectInterval;
            this.AlarmSourceName = sAlarmSourceName;
            if (ResolveAddress(sServerAddress, out this.ServerAddress, out this.ServerPort)) 
            {
                // Set before the thread starts so that a Shutdown issued immediately still waits
                // for the worker.
                this.ThreadIsRunning = true;
                this.ClientThread = new TcpSocketClientThread(this);
                new Thread(new ThreadStart(this.ClientThread.RunThread)).Start();
            }
            else 
            {
                NimbusAlarmSource.SysLog.SysLog("Invalid IP or DNS address: " + PrivateProfile.Item(sServerAddress, 0, ':'));
            }
        }

        bool ResolveAddress(string sServerAddress, out IPAddress ServerAddress, out int ServerPort)
        {
            ServerAddress = null;
            ServerPort = 0;
            try
            {
                ServerAddress = IPAddress.Parse(sServerAddress.Split(':')[0]);
            }
            catch
            {
                // It is not an IP adddress, try DNS
                try
                {
                    IPAddress[] hostaddr = Dns.GetHostEntry(sServerAddress.Split(':')[0]).AddressList;
                    // Each IPv4 match overwrites the previous one, so the last IPv4 entry wins; a
                    // host with only IPv6 addresses, or a failed lookup, leaves ServerAddress
                    // null.
                    foreach(IPAddress addr in hostaddr)
                    {
                        // We only want IPv4 (cannot connect to IPv6 addresses)
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ServerAddress = addr;
                        }
                    }
                }
                catch { }
            }
            try
            {
                ServerPort = int.Parse(sServerAddress.Split(':')[1]);
            }
            catch
            {
            }

            // Port must be 1..65535; 0 also covers the failed-parse case.
            if (ServerAddress != null && ServerPort > 0 && ServerPort < 65536)
            { return true; }

            return false;
        }

        /// <summary>
        /// The flag is cleared before closing: closing the stream makes the worker's blocking Read
        /// fail, and the worker then sees the flag and leaves both loops. The busy-wait returns
        /// once the worker clears ThreadIsRunning.
        /// </summary>
        public void Shutdown() 
        {
            this.ThreadShouldRun = false;
            lock(this)
            {
                if (this.ClientThread != null) 
                {
                    // Passing the worker's own fields by ref nulls them, so concurrent sends see
                    // no stream and return false.
                    CloseAndDeleteStreamAndSocket(ref this.ClientThread.networkStream, ref this.ClientThread.tcpClient);
                }
            }
            while (this.ThreadIsRunning) 
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// True only while the worker has a socket and stream and has completed the WELCOME
        /// handshake.
        /// </summary>
        public bool IsConnectedAndFine()
        {
            bool ReturnValue = false;
            lock (this)
            {
                if (this.ClientThread != null && this.ClientThread.tcpClient != null && this.ClientThread.networkStream != null) 
                {
                    ReturnValue = this.ClientThread.ConnectionsIsNegotiated;
                }
            }
            return ReturnValue;
        }

        /// <summary>
        /// Entry point for sending any packet; the force flag lets handshake-time packets pass the
        /// negotiation gate in SendPacket. Returns false when there is no open stream or the write
        /// fails.
        /// </summary>
        public bool SendToAlarmus(int iPacketType, Byte[] pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection) 
        {
            bool ReturnValue = false;
            lock (this) 
            {
                if (this.ClientThread != null && this.ClientThread.tcpClient != null && this.ClientThread.networkStream != null)
                {
                    ReturnValue = this.ClientThread.SendPacket(iPacketType, pPacket, iPacketLength, bSendEvenIfWehaveNotNegotiatedConnection);
                }
            }
            return ReturnValue;
        }

        /// <summary>
        /// Returns false if no stream is open; otherwise returns the worker's result, which is also
        /// true for an event dropped because of an unknown priority.
        /// </summary>
        public bool SendAlarmEvent(AlarmEvent alarmEvent, int iEventType)
        {
        	bool ReturnValue = false;
        	lock (this) 
        	{
        		if (this.ClientThread != null && this.ClientThread.tcpClient != null && this.ClientThread.networkStream != null) 
        		{
                    ReturnValue = this.ClientThread.SendAlarmEvent(alarmEvent, iEventType);
        		}
        	}
        	return ReturnValue;
        }

        /// <summary>
        /// Meant to be called periodically with the time since the previous call; it sums that into
        /// KeepAliveTimer and sends an empty KEEPALIVE when the interval is reached. Example: with
        /// an interval of 5000 and calls every 1000 ms, the send happens on the fifth call and the
        /// count restarts from 0.
        /// </summary>
        public void CyclicCleanup(int iElapsedMillisecs) 
        {
            lock (this) 
            {
                if (this.ClientThread != null && this.ClientThread.tcpClient != null && this.ClientThread.networkStream != null && this.KeepAliveInterval > 0) 
                {
                    // The worker also resets KeepAliveTimer to 0 on each new connection.
                    this.ClientThread.KeepAliveTimer += iElapsedMillisecs;
                    if (this.ClientThread.KeepAliveTimer >= this.KeepAliveInterval) 
                    {
                        // Not forced, so no keepalive goes out before the handshake completes; the
                        // timer is reset whether or not the send succeeds.
                        this.ClientThread.SendPacket(ALARMSOURCE_PACKET_TYPE_KEEPALIVE, null, 0, false);
                        this.ClientThread.KeepAliveTimer = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the stream and then the socket, clearing each reference through ref. Callers
        /// passing the worker's fields thus make every later null check treat the connection as
        /// gone. Errors from Close are ignored.
        /// </summary>
        public void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient) 
        {
            if (networkStream != null) 
            {
                try 
                {
					networkStream.Close();
                    networkStream = null;
				}
				catch { }
			}
			if (tcpClient != null) 
            {
				try 
                {
					tcpClient.Close();
					tcpClient = null;
				}
				catch { }
			}
		}
    }

	/// <summary>
	/// Owns the live socket, stream and receive buffer, and runs the connect and read loop on its
	/// own thread. Writes from this thread and from TcpSocketClient callers all go through
	/// SendPacket, whose lock on this object keeps the header and payload of one packet from
	/// interleaving with another.
	/// </summary>
	internal class TcpSocketClientThread 
    {
		public TcpSocketClient SocketClient;

		public TcpClient tcpClient;
		public NetworkStream networkStream;

        /// <summary>
        /// Set from the WELCOME reply to the lower of the server's maximum and ours.
        /// </summary>
        public int AlarmusServerProtocolAgreedVersion = TcpSocketClient.ALARM_SOURCE_PROTOCOL_MIN_VERSION;

        /// <summary>
        /// Unparsed received bytes; once a header is stripped, that packet's payload sits at index
        /// 0 while it is handled.
        /// </summary>
        Byte[] inBuffer = new Byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];

        /// <summary>
        /// Count of valid bytes at the front of inBuffer, reset on each connect attempt.
        /// </summary>
        int  inBufferLength = 0;

        /// <summary>
        /// Reset to 0 on connect and after each successful read.
        /// </summary>
        public int TimeoutTimer;
        /// <summary>
        /// Milliseconds since the last keepalive, advanced by CyclicCleanup under the
        /// TcpSocketClient lock.
        /// </summary>
        public int KeepAliveTimer;

		/// <summary>
		/// Text "address:port" used in log messages, built when the thread starts.
		/// </summary>
		public string sClientIP;

		/// <summary>
		/// Set to code page 437 on each connect if the platform provides it, and left unchanged
		/// otherwise.
		/// </summary>
		public Encoding encoding;

		/// <summary>
		/// False from each connect attempt until an accepted WELCOME. While false, SendPacket drops
		/// unforced packets and incoming packets go to the handshake code instead of
		/// ReceivedPacket.
		/// </summary>
		public bool ConnectionsIsNegotiated;

		public TcpSocketClientThread(TcpSocketClient tcpSocketClient) 
        {
			this.SocketClient = tcpSocketClient;
		}

		/// <summary>
		/// Writes an 8-byte header followed by iPacketLength bytes of pPacket. The header holds the
		/// payload length, then the packet type, as 4-byte integers in BitConverter's machine byte
		/// order. Example: a KEEPALIVE with no payload writes just the header with length 0. A
		/// write error closes the connection, which also ends the worker's read loop.
		/// </summary>
		public bool SendPacket(int iPacketType, Byte[] pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection) 
        {
			bool ReturnValue = false;
			if (!this.ConnectionsIsNegotiated && !bSendEvenIfWehaveNotNegotiatedConnection) 
            {
				return ReturnValue;
			}
			lock (this) 
            {
				if (this.networkStream != null) 
                {
					try 
                    {
                        Byte[] b = new Byte[8];
                        BitConverter.GetBytes(iPacketLength).CopyTo(b, 0);
                        BitConverter.GetBytes(iPacketType).CopyTo(b, 4);
                        this.networkStream.Write(b, 0, b.GetLength(0));
                        // A null or empty payload sends only the header.
                        if (pPacket != null && iPacketLength > 0)
						{
                            this.networkStream.Write(pPacket, 0, iPacketLength);
						}
						ReturnValue = true;
					}
					catch (System.Exception e) 
                    {
					    SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
					    NimbusAlarmSource.SysLog.SysLog(SocketClient.Description + " - could not send data: " + e.Message);
					}
				}
			}
			return ReturnValue;
		}

		/// <summary>
		/// Builds a NEW_EVENT packet in the same 34-field positional layout as SendAlarmEvent, for
		/// commands echoed from the server. Every slot is always written, with an empty string
		/// where a value does not apply, so field positions never shift. A timestamp of 0 leaves
		/// its slot empty. The packet is forced through NimbusAlarmSource.AlarmusConnection rather
		/// than SocketClient.
		/// </summary>
		public bool SendAlarmEventPacket(int iEventType, UInt32 ulSCADAHandle, string sTagName, string sName, string sDescription, int iCategory, UInt32 ulTimeStamp, UInt32 ulDisabledExpireTime, string sUserName)
		{
            Byte[] BUFF = new Byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];

			int iSize = 0;

			TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, iEventType);
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, ulSCADAHandle);
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sTagName); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sName); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sDescription); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			// A negative category, which every caller here passes as -1, leaves the category slot
			// empty.
			if (iCategory >= 0) 
			{ 
				TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, iCategory); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			// Three timestamp slots follow, for inactive, active and acked time, each followed by
			// a 0 field; only the slot for this event type gets a value.
			if (iEventType == TcpSocketClient.EVENTTYPE_INACTIVE && ulTimeStamp != 0 )
			{ 
				TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, ulTimeStamp); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
			if (iEventType == TcpSocketClient.EVENTTYPE_ACTIVE && ulTimeStamp != 0 )
			{ 
				TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, ulTimeStamp); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
			if (iEventType == TcpSocketClient.EVENTTYPE_ACKED && ulTimeStamp != 0 )
			{ 
				TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, ulTimeStamp); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			// The expiry time is written only for DISABLE.
			if (iEventType == TcpSocketClient.EVENTTYPE_DISABLE)
			{ 
				TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, ulDisabledExpireTime); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			// The last three slots are user names for acked, disabled and enabled; only the one
			// matching this event type carries sUserName.
			if (iEventType == TcpSocketClient.EVENTTYPE_ACKED) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sUserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			if (iEventType == TcpSocketClient.EVENTTYPE_DISABLE) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sUserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			if (iEventType == TcpSocketClient.EVENTTYPE_ENABLE) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, sUserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
		  
            if (NimbusAlarmSource.AlarmusConnection.SendToAlarmus(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT, BUFF, iSize, true))
            {
                return true;
            }
            else
            {
                return false;
            }

		}

        /// <summary>
        /// Encodes alarmEvent as a 34-field NEW_EVENT packet and sends it forced, so it goes out
        /// whenever a stream is open, even before negotiation. The TcpSocketClient wrapper calls
        /// this while holding its lock, and the send goes through
        /// NimbusAlarmSource.AlarmusConnection.
        /// </summary>
        public bool SendAlarmEvent(AlarmEvent alarmEvent, int iEventType)
        {
            // Priority is computed only for ACTIVE events with a non-empty UntranslatedPriority;
            // all other events send an empty priority slot. Example: when the lookup yields -1,
            // the event is logged and discarded, and true is returned even though nothing was
            // sent.
            if (alarmEvent.UntranslatedPriority != null && alarmEvent.UntranslatedPriority != "" && iEventType == TcpSocketClient.EVENTTYPE_ACTIVE)
            {
                alarmEvent.Priority = TranslatePriority(alarmEvent.UntranslatedPriority);
                if (alarmEvent.Priority < 0)
                {
                    NimbusAlarmSource.SysLog.SysLog("Priority '{0}' was not valid, alarm event was thrown ({1})", alarmEvent.UntranslatedPriority, alarmEvent.Tag);
                    return true;
                }
            }
            else
            {
                alarmEvent.Priority = -1;
            }

			// Send Event
            Byte[] BUFF = new Byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];

			int iSize = 0;

			TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, iEventType);
			// The handle slot is always 0 for events raised here, unlike the echoed commands in
			// SendAlarmEventPacket.
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0);
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.Tag); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
            TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.Name); 
            TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.Description); 
            // Area fills the seventh slot, which SendAlarmEventPacket leaves empty.
            TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.Area); 
            if (alarmEvent.Priority >= 0)
            {
                TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, alarmEvent.Priority);
            } 
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			if (iEventType == TcpSocketClient.EVENTTYPE_INACTIVE)
			{
				TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, TCPHelper.GetCstyleTimeFormat(alarmEvent.TimeStamp)); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
            if (iEventType == TcpSocketClient.EVENTTYPE_ACTIVE)
			{
                TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, TCPHelper.GetCstyleTimeFormat(alarmEvent.TimeStamp)); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
            // The acked-time slot carries the timestamp for ACKED, the literal text "0" for
            // ACTIVE, and is empty for other types.
            if (iEventType == TcpSocketClient.EVENTTYPE_ACKED)
			{
                TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, TCPHelper.GetCstyleTimeFormat(alarmEvent.TimeStamp)); 
			}
            else if (iEventType == TcpSocketClient.EVENTTYPE_ACTIVE)
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, "0"); 
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			TCPHelper.UInt32toStringPacket(ref BUFF, ref iSize, 0); 
			// These thirteen empty slots, which include the disabled-expiry slot that
			// SendAlarmEventPacket fills, keep the three user-name slots at positions 32 to 34.
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			if (iEventType == TcpSocketClient.EVENTTYPE_ACKED) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.UserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			if (iEventType == TcpSocketClient.EVENTTYPE_DISABLE) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.UserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
			if (iEventType == TcpSocketClient.EVENTTYPE_ENABLE) 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, alarmEvent.UserName);
			}
			else 
			{ 
				TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, ""); 
			}
            if (NimbusAlarmSource.AlarmusConnection.SendToAlarmus(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT, BUFF, iSize, true))
			{
                // Logs alarmEvent.EventType, not the iEventType that was encoded.
                NimbusAlarmSource.SysLog.SysLog("Sent alarm to Alarmus (Status: {0} - {1})", alarmEvent.EventType, alarmEvent.Tag);
                    
				return true;
			}
			else
            {
                NimbusAlarmSource.SysLog.SysLog("Failed to send to Alarmus ({0})", alarmEvent.Tag);

				return false;
			}
		}

        /// <summary>
        /// Reads key sPriority from the Category section through PrivateProfile.GetIniFileInt,
        /// passing -1. Any negative result is folded to -1, so callers need only test for &lt; 0.
        /// Example: a result of 3 stays 3, and -5 becomes -1.
        /// </summary>
        public int TranslatePriority(string sPriority)
        {
            int iPriority = PrivateProfile.GetIniFileInt("Category", sPriority, -1);
            if (iPriority < 0) { iPriority = -1; }
            return iPriority;
        }

		/// <summary>
		/// Worker loop. Each pass connects, sends IDENTIFY, reads and splits the byte stream into
		/// packets until the connection fails or is closed, then waits ReconnectInterval. Any
		/// exception in a pass, including a failed Connect, ends that pass. Before the handshake
		/// completes only KEEPALIVE and WELCOME are accepted, and anything else closes the
		/// connection.
		/// </summary>
		public void RunThread() 
        {
			sClientIP = SocketClient.ServerAddress.ToString() + ":" + SocketClient.ServerPort.ToString();
			while (SocketClient.ThreadShouldRun) 
            {
				try 
                {
					this.ConnectionsIsNegotiated = false;
					this.inBufferLength = 0;
					// Negotiation and the input buffer are reset on every connect attempt, so events
					// are held back until the server sends WELCOME again, and no bytes of the last
					// connection are parsed as part of the new one.
					this.tcpClient = new TcpClient();
					// Connect blocks; if it throws, the outer catch sends this pass straight to
					// the reconnect wait.
					this.tcpClient.Connect(SocketClient.ServerAddress, SocketClient.ServerPort);
					this.TimeoutTimer = 0;
					this.KeepAliveTimer = 0;
					this.networkStream = this.tcpClient.GetStream();
					if (this.networkStream != null) 
                    {
						try 
                        {
							encoding = Encoding.GetEncoding("IBM437");
						}
						catch { }

						int iPacketLength;
						int iPacketType;
						Byte[] BUFF = new Byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
						int iSize = 0;
						// IDENTIFY payload is min version, max version, then source name; it is
						// forced because negotiation has not happened yet.
						TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, TcpSocketClient.ALARM_SOURCE_PROTOCOL_MIN_VERSION); 
						TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, TcpSocketClient.ALARM_SOURCE_PROTOCOL_MAX_VERSION); 
						TCPHelper.StringtoStringPacket(ref BUFF, ref iSize, SocketClient.AlarmSourceName); 
						this.SendPacket(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_IDENTIFY, BUFF, iSize, true);

						NimbusAlarmSource.SysLog.SysLog("Connected to Alarmus Server {0}", sClientIP);

						// Read blocks until data arrives or the stream is closed, whether by
						// Shutdown, a failed send on another thread or a close in this loop.
						while (SocketClient.ThreadShouldRun) 
                        {
                            int numBytes = 0;
							try 
                            {
                                // Reads append after any partial packet left from earlier reads
                                // on this connection.
                                // The count requested never goes past the end of inBuffer.
                                numBytes = this.networkStream.Read(inBuffer, inBufferLength, TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH - inBufferLength);
                                if (numBytes <= 0)
								{
									NimbusAlarmSource.SysLog.SysLog("Alarmus Server {0} forced a disconnect", sClientIP);
                                    break; // Disconnected
                                }
						    } 
						    catch (System.Exception e) 
                            {
								NimbusAlarmSource.SysLog.SysLog("Alarmus Server {0} connection has failed, error: {1}", sClientIP, e.Message);
						        break; // Disconnected
						    }

						    TimeoutTimer = 0;

                            inBufferLength += numBytes;
							// Each pass handles one complete packet from the front of the buffer
							// and shifts the rest down; a partial packet stays for the next read.
							while (inBufferLength >= 8)  
                            {
                                // The header is two 4-byte integers: payload length, then packet
                                // type.
                                iPacketLength = BitConverter.ToInt32(this.inBuffer, 0);
                                iPacketType = BitConverter.ToInt32(this.inBuffer, 4);
								// The check allows at most MAX_ALARMSOURCE_PACKET_LENGTH - 8
								// payload bytes (20472). The header plus payload then fits in the
								// 20480-byte inBuffer. A length outside this range means the
								// stream is out of step, so the socket is closed and the outer
								// loop reconnects.
								if (iPacketLength < 0 || iPacketLength > TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH - 8) 
                                {
									NimbusAlarmSource.SysLog.SysLog(SocketClient.Description + " - Packet size was reported to " + iPacketLength.ToString() + " bytes, but could be no more than " + (TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH - 8).ToString() + " bytes!");
									SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient); // We also do a resync attempt automatically...
									break; // start reconnect procedure
								}

								// An incomplete payload keeps its header in place and waits for
								// more data. Example: with 30 bytes buffered, a length of 10 is
								// complete because 18 bytes are needed, but a length of 40 is not.
								if (iPacketLength + 8 > inBufferLength) 
                                {
									break;
								}

								// Drops the header so the payload starts at index 0 for the
								// handlers, which parse from offset 0 up to iPacketLength.
								// Example: 30 bytes with length 10 leave 22 bytes, with the
								// payload at 0..9.
								inBufferLength -= 8;
								if (inBufferLength > 0) 
                                {
                                    System.Buffer.BlockCopy(inBuffer, 8, inBuffer, 0, inBufferLength);
								}

								if (this.ConnectionsIsNegotiated) 
                                {
									this.ReceivedPacket(iPacketType, ref inBuffer, iPacketLength);
								}
								else 
                                {
									int iPacketUpto = 0;
									iSize = 0;
									// A KEEPALIVE before the handshake is skipped without closing.
									if (iPacketType != TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE) 
                                    {
										if (iPacketType == TcpSocketClient.ALARMSOURCE_PACKET_TYPE_WELCOME) 
                                        {
											int iMinVersion, iMaxVersion, iResult;
											string sResult;
											TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out iMinVersion, 0);
											TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out iMaxVersion, 0);
											TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out iResult, 0);
											TCPHelper.PacketStringToString(ref inBuffer, ref iPacketUpto, iPacketLength, out sResult, "");
											// A non-zero result means the server accepted the
											// IDENTIFY; sResult is only used in the rejection log.
											if (iResult != 0) 
                                            {
												// Handshake packet reply
												if (iMaxVersion < TcpSocketClient.ALARM_SOURCE_PROTOCOL_MAX_VERSION) 
                                                {
													this.AlarmusServerProtocolAgreedVersion = iMaxVersion;
												}
												else 
                                                {
													this.AlarmusServerProtocolAgreedVersion = TcpSocketClient.ALARM_SOURCE_PROTOCOL_MAX_VERSION;
												}
												if (this.AlarmusServerProtocolAgreedVersion < TcpSocketClient.ALARM_SOURCE_PROTOCOL_MIN_VERSION) 
                                                {
													NimbusAlarmSource.SysLog.SysLog("Alarmus Server {0} has wrong protocol version {1}..{2}, we support only {3}..{4}", sClientIP, iMinVersion, iMaxVersion, TcpSocketClient.ALARM_SOURCE_PROTOCOL_MIN_VERSION, TcpSocketClient.ALARM_SOURCE_PROTOCOL_MAX_VERSION);
													// Closing nulls networkStream; after the bytes still
													// buffered are parsed, the next Read throws, is
													// caught and ends this connection.
													SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
													this.ConnectionsIsNegotiated = false;
												} 
                                                else 
                                                {
													iSize = 0;
													TCPHelper.Int32toStringPacket(ref BUFF, ref iSize, 0);
                                                    this.SendPacket(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS, BUFF, iSize, true); // Send connection ack
													// From here on packets go to ReceivedPacket, and
													// unforced sends are allowed.
													this.ConnectionsIsNegotiated = true;
												}
											}
											else 
                                            {
												NimbusAlarmSource.SysLog.SysLog("Alarmus Server {0} did not accept us, check Alarmus logs to determine what problem there is (Message: {1}). We will try to reconnect cyclically using a {2} msec interval.", sClientIP, sResult, SocketClient.ReconnectInterval);
												SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
												this.ConnectionsIsNegotiated = false;
											}
										}
										else
										{
											NimbusAlarmSource.SysLog.SysLog("Alarmus Server {0} failed to send Welcome packet", sClientIP);
											// Any first packet other than KEEPALIVE or WELCOME
											// ends the connection the same way.
											SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
										}
									}
								}
								// Drops the payload and shifts any following bytes to the front.
								// Continuing the example: 22 - 10 leaves 12 bytes, with the next
								// header at index 0.
								this.inBufferLength -= iPacketLength;
								if (this.inBufferLength > 0) 
                                {
                                    System.Buffer.BlockCopy(this.inBuffer, iPacketLength, inBuffer, 0, inBufferLength);
								}
							}

							// A buffer filled to capacity cannot take more reads, so the
							// connection is closed.
							if (this.inBufferLength == TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH) 
                            {
								NimbusAlarmSource.SysLog.SysLog(SocketClient.Description + " - too many characters in one packet!");
								SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
							}
						}
					}
				}
				catch {}

				// Every pass ends here. The socket is closed and the alarm source flag cleared, so
				// the source stays stopped until a new ALARMSOURCESTATUS with a non-zero status
				// arrives.
				SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                NimbusAlarmSource.bAlarmSourceShouldRun = false;

                // Wait until reconnect, or unload
                for (int i=0; i<(SocketClient.ReconnectInterval); i+=100) 
                {
                    // The flag is checked every 100 ms so Shutdown is not held for the full
                    // interval. Example: 5000 ms gives 50 sleeps, 250 ms rounds up to 3 sleeps
                    // (300 ms), and 0 or less reconnects at once.
                    if (!SocketClient.ThreadShouldRun) 
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
            }
            // Final close after the loop; ThreadIsRunning is then cleared under the
            // TcpSocketClient lock, which releases Shutdown's wait.
            SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
            lock (SocketClient) 
            {
                SocketClient.ThreadIsRunning = false;
            }
        }

        /// <summary>
        /// Handles packets after negotiation. The payload is at the start of inBuffer, and fields
        /// are read in order from offset 0. Unlisted packet types are ignored. Replies go through
        /// SocketClient's locked SendToAlarmus or, for alarm commands, through SendAlarmEventPacket
        /// as forced NEW_EVENT packets.
        /// </summary>
        public void ReceivedPacket(int iPacketType, ref Byte[] inBuffer, int iPacketLength) 
        {
			int iPacketUpto = 0;
			Byte[] TempPacket = new Byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
			switch (iPacketType) 
            {
				case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMSOURCESTATUS:
    				int iStatus;
					// A non-zero status starts the alarm source and zero stops it; the status is
					// echoed back as a STATUS packet before the flag changes.
					TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out iStatus, 0);
					
					int iSize = 0;
					TCPHelper.Int32toStringPacket(ref TempPacket, ref iSize, iStatus);
					this.SocketClient.SendToAlarmus(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS, TempPacket, iSize, true); // Reply

                    if (iStatus != 0)
                    {
                        NimbusAlarmSource.SysLog.SysLog("{0} - Started Alarm Source", SocketClient.Description);
                        NimbusAlarmSource.bAlarmSourceShouldRun = true;
                    }
                    else
                    {
                        NimbusAlarmSource.bAlarmSourceShouldRun = false;
                        NimbusAlarmSource.SysLog.SysLog("{0} - Stopped Alarm Source", SocketClient.Description);
                    }
					break;
                
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE:
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE:
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ACK:
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ACTIVATE:
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_INACTIVATE:
	                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_DELETE:
					UInt32 ulSCADAHandle;
					int iEventType;
					string sTagName, sUserName, sComments;
					// All six commands share this prefix: handle, event type, tag name, user name,
					// comments.
					TCPHelper.PacketStringToUInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out ulSCADAHandle, 0);
					TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out iEventType, 0);
					TCPHelper.PacketStringToString(ref inBuffer, ref iPacketUpto, iPacketLength, out sTagName, "");
					TCPHelper.PacketStringToString(ref inBuffer, ref iPacketUpto, iPacketLength, out sUserName, "");
					TCPHelper.PacketStringToString(ref inBuffer, ref iPacketUpto, iPacketLength, out sComments, "");

					switch(iPacketType) 
                    {
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ACK:
                            // Each command is echoed as a NEW_EVENT with category -1 and timestamp
                            // 0, so the category and timestamp slots are sent empty.
                            SendAlarmEventPacket(TcpSocketClient.EVENTTYPE_ACKED, ulSCADAHandle, sTagName, "", "", -1, 0, 0, sUserName);
							break;
					
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE:
							UInt32 ulDisabledExpireTime = 0;
							// DISABLE carries one more field, the expiry time, read after the
							// comments.
							TCPHelper.PacketStringToUInt32(ref inBuffer, ref iPacketUpto, iPacketLength, out ulDisabledExpireTime, 0);
                            SendAlarmEventPacket(TcpSocketClient.EVENTTYPE_DISABLE, ulSCADAHandle, sTagName, "", "", -1, 0, ulDisabledExpireTime, sUserName);
							break;
					
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE:
                            SendAlarmEventPacket(TcpSocketClient.EVENTTYPE_ENABLE, ulSCADAHandle, sTagName, "", "", -1, 0, 0, sUserName);
							break;
					
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ACTIVATE:
                            SendAlarmEventPacket(TcpSocketClient.EVENTTYPE_ACTIVE, ulSCADAHandle, sTagName, "", "", -1, 0, 0, sUserName);
							break;
					
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_INACTIVATE:
                            SendAlarmEventPacket(TcpSocketClient.EVENTTYPE_INACTIVE, ulSCADAHandle, sTagName, "", "", -1, 0, 0, sUserName);
							break;
					
						case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_DELETE:
							iSize = 0;
							// DELETE is answered with ALARMOBJECT_REMOVE, carrying the handle and
							// tag, instead of a NEW_EVENT.
							TCPHelper.UInt32toStringPacket(ref TempPacket, ref iSize, ulSCADAHandle);
							TCPHelper.StringtoStringPacket(ref TempPacket, ref iSize, sTagName);
							this.SocketClient.SendToAlarmus(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECT_REMOVE, TempPacket, iSize, true);
							break;
					}
					break;
                
                // KEEPALIVE needs no reply; RunThread already resets TimeoutTimer on every read.
                case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE:
					break;
			}
		}
	}
}
