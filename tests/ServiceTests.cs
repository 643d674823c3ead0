/*
 * Drives the real service start and stop against an in-process AlarmusServer peer on a loopback
 * port. Each test writes the ini beside the assembly and starts the service. It then checks, in
 * order, the packets the peer receives, the service's static state and the log file. The
 * constructor deletes the log so that assertions see only this test's lines. Dispose stops the
 * service only if it was started, then stops the peer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using nsAlarmusServer;
using nsNimbusAlarmSource;
using nsNimbusAlarmSource_Alarmus;
using Xunit;

// The service's statics are shared, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nsNimbusAlarmSource.Tests {

    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// OnStart and OnStop are protected, so this subclass exposes them to the tests.
        /// </summary>
        class Service : NimbusAlarmSource
        {
            public void StartService() { this.OnStart(new string[0]); }
            public void StopService() { this.OnStop(); }
        }

        static string Folder = Path.GetDirectoryName(typeof(NimbusAlarmSource).Assembly.Location);
        static string LogFileName = Path.Combine(Folder, "NimbusAlarmSource.log");

        /// <summary>
        /// Port 0 lets the system choose a free port, which Start writes into the ini through
        /// Peer.Port.
        /// </summary>
        AlarmusServer Peer = new AlarmusServer(0, "Nimbus");
        Service service = new Service();
        /// <summary>
        /// UnresolvableServerLeavesTheClientIdle stops the service itself and clears this flag, so
        /// Dispose does not stop it a second time.
        /// </summary>
        bool bStarted;

        public ServiceTests()
        {
            File.Delete(LogFileName);
        }

        public void Dispose()
        {
            if (this.bStarted)
            {
                this.service.StopService();
            }
            this.Peer.Stop();
        }

        void Start(string sServer = null, int iKeepAliveInterval = 0)
        {
            // The lowercase section name and the spaces around Server's '=' rely on
            // case-insensitive, trimmed reading. The commented-out AlarmSourceName=Other must be
            // skipped. The forwarded-event test expects priority HIGH to come out as the 3 given
            // under [Category].
            File.WriteAllText(Path.Combine(Folder, "NimbusAlarmSource.ini"), "[alarmus]\r\nServer = " + (sServer ?? "localhost:" + this.Peer.Port) +
                "\r\nKeepAliveInterval=" + iKeepAliveInterval + "\r\nReconnectInterval=300\r\n; AlarmSourceName=Other\r\nAlarmSourceName=Nimbus\r\nDescription=Test Source\r\n[Category]\r\nHigh=3\r\n");
            this.service.StartService();
            this.bStarted = true;
        }

        void StartNegotiated()
        {
            this.Start();
            Expect("IDENTIFY", "12290", "12290", "Nimbus");
            Expect("STATUS", "0");
            // The connection's state may lag the packets the peer sees, so this polls rather than
            // checking once.
            WaitFor(() => NimbusAlarmSource.AlarmusConnection.IsConnectedAndFine());
        }

        Packet Expect(string sType, params string[] Fields)
        {
            Packet packet;
            // TryTake removes the packet, so each call consumes the next one in arrival order, and
            // an unexpected packet in between fails the type check.
            Assert.True(this.Peer.Received.TryTake(out packet, 5000), "nothing reached the peer, waiting for " + sType);
            Assert.Equal(sType, packet.Type);
            if (Fields.Length > 0)
            {
                Assert.Equal(Fields, packet.Fields);
            }
            return packet;
        }

        static void WaitFor(Func<bool> Condition)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, then asserts once more, so a
            // condition that turns true at the end still passes.
            for (int i = 0; i < 50 && !Condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Condition());
        }

        static string Log()
        {
            // ReadWrite sharing keeps the read from failing while the service's logger has the
            // file open for an append.
            using (StreamReader reader = new StreamReader(new FileStream(LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void HandshakeIdentifiesAndAcksTheWelcome()
        {
            StartNegotiated();
            // The peer listens on IPv4 loopback, so the localhost in the ini is expected in the
            // log as 127.0.0.1.
            Assert.Contains("Connected to Alarmus Server 127.0.0.1:" + this.Peer.Port, Log());
        }

        [Theory]
        [InlineData("Other", 12290, "did not accept us, check Alarmus logs to determine what problem there is (Message: alarm source 'Nimbus' is not known)")]
        [InlineData("Nimbus", 12289, "has wrong protocol version 12290..12289")]
        public void RefusedWelcomeClosesAndTriesAgain(string sAcceptedName, int iMaxVersion, string sLogged)
        {
            this.Peer.AcceptedName = sAcceptedName;
            // A MaxVersion of 12289 below a MinVersion of 12290 is expected in the log as the
            // range 12290..12289.
            this.Peer.MaxVersion = iMaxVersion;
            this.Start();
            Expect("IDENTIFY");
            Expect("DISCONNECTED");
            Assert.False(NimbusAlarmSource.AlarmusConnection.IsConnectedAndFine());
            Assert.Contains(sLogged, Log());
            // A second IDENTIFY shows that the service reconnects after the refusal, with the
            // ini's ReconnectInterval of 300.
            Expect("IDENTIFY");
        }

        [Fact]
        public void KeepAliveGoesOutAtTheInterval()
        {
            this.Start(null, 300);
            Expect("IDENTIFY");
            Expect("STATUS");
            Expect("KEEPALIVE");
            // The first keepalive can fall anywhere relative to the handshake, so only the gap
            // between two keepalives is timed. The 200 to 1000 ms bounds around the 300 ms
            // interval allow for the 100 ms cycle and for scheduling.
            Stopwatch Watch = Stopwatch.StartNew();
            Expect("KEEPALIVE");
            Assert.InRange(Watch.ElapsedMilliseconds, 200, 1000);
        }

        [Fact]
        public void UnresolvableServerLeavesTheClientIdle()
        {
            // The .invalid domain is reserved and never resolves.
            this.Start("nosuchhost.invalid:5700");
            Assert.Contains("Invalid IP or DNS address: nosuchhost.invalid", Log());
            Assert.False(NimbusAlarmSource.AlarmusConnection.SendToAlarmus(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE, null, 0, true));
            Assert.False(NimbusAlarmSource.AlarmusConnection.SendAlarmEvent(new AlarmEvent { Tag = "T1" }, TcpSocketClient.EVENTTYPE_ACTIVE));
            Stopwatch Watch = Stopwatch.StartNew();
            this.service.StopService();
            this.bStarted = false;
            // Stopping within 500 ms shows that stopping is not held up waiting on a connection
            // that never resolved.
            Assert.InRange(Watch.ElapsedMilliseconds, 0, 500);
        }

        [Fact]
        public void AlarmSourceStatusStartsAndStopsTheSource()
        {
            StartNegotiated();
            this.Peer.Command("status 1");
            Expect("STATUS", "1");
            WaitFor(() => NimbusAlarmSource.bAlarmSourceShouldRun);
            Assert.Contains("Test Source - Started Alarm Source", Log());
            this.Peer.Command("status 0");
            Expect("STATUS", "0");
            WaitFor(() => !NimbusAlarmSource.bAlarmSourceShouldRun);
            Assert.Contains("Test Source - Stopped Alarm Source", Log());
        }

        [Fact]
        public void AlarmCommandsAreAnswered()
        {
            StartNegotiated();
            // Command sends handle 7, event type 2 for ack, tag TAG1, user bob and an empty
            // comment. The answer must echo the type, handle and tag first and carry the user at
            // field 31.
            this.Peer.Command("ack 7 TAG1 bob");
            string[] Ack = Expect("NEW_EVENT").Fields;
            Assert.Equal(new[] { "2", "7", "TAG1" }, new[] { Ack[0], Ack[1], Ack[2] });
            Assert.Equal("bob", Ack[31]);

            // For disable the expire value is expected back at field 20, and the user at field 32
            // between empty fields 31 and 33.
            this.Peer.Command("disable 8 TAG2 eve 1767225600");
            string[] Disable = Expect("NEW_EVENT").Fields;
            Assert.Equal(new[] { "3", "8", "TAG2" }, new[] { Disable[0], Disable[1], Disable[2] });
            Assert.Equal("1767225600", Disable[20]);
            Assert.Equal(new[] { "", "eve", "" }, new[] { Disable[31], Disable[32], Disable[33] });

            this.Peer.Command("delete 9 TAG3");
            Expect("ALARMOBJECT_REMOVE", "9", "TAG3");
        }

        [Fact]
        public void AlarmEventIsForwardedWithItsCategory()
        {
            StartNegotiated();
            AlarmEvent Unknown = new AlarmEvent { Tag = "T0", UntranslatedPriority = "Urgent" };
            // The Expect below takes the next packet and wants tag T1, so this event must not
            // reach the peer even though the call returns true.
            Assert.True(NimbusAlarmSource.AlarmusConnection.SendAlarmEvent(Unknown, TcpSocketClient.EVENTTYPE_ACTIVE));
            Assert.Contains("Priority 'Urgent' was not valid", Log());

            // The timestamp is UTC, so field 14 is 1767225600 whatever the machine's time zone.
            AlarmEvent Known = new AlarmEvent { Tag = "T1", Name = "Pump", Description = "Pump 1 failed", Area = "Plant", UntranslatedPriority = "HIGH", TimeStamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
            Assert.True(NimbusAlarmSource.AlarmusConnection.SendAlarmEvent(Known, TcpSocketClient.EVENTTYPE_ACTIVE));
            string[] Fields = Expect("NEW_EVENT").Fields;
            Assert.Equal(new[] { "1", "0", "T1", "", "Pump", "Pump 1 failed", "Plant", "3" }, new ArraySegment<string>(Fields, 0, 8));
            Assert.Equal(new[] { "", "0", "1767225600", "0", "0" }, new ArraySegment<string>(Fields, 12, 5));
        }

        [Fact]
        public void DroppedConnectionIsNegotiatedAgain()
        {
            StartNegotiated();
            this.Peer.Command("status 1");
            Expect("STATUS", "1");
            WaitFor(() => NimbusAlarmSource.bAlarmSourceShouldRun);
            // Closing the peer's side must make the service log the forced disconnect, clear
            // bAlarmSourceShouldRun and then negotiate again from STATUS 0.
            this.Peer.Drop();
            Expect("DISCONNECTED");
            WaitFor(() => !NimbusAlarmSource.bAlarmSourceShouldRun);
            Assert.Contains("forced a disconnect", Log());
            Expect("IDENTIFY", "12290", "12290", "Nimbus");
            Expect("STATUS", "0");
        }

        [Fact]
        public void BadLengthResyncsByReconnecting()
        {
            StartNegotiated();
            Byte[] BadHeader = new Byte[8];
            // The header has a payload length of MAX_ALARMSOURCE_PACKET_LENGTH, type 0 and no
            // payload. The service is expected to drop and renegotiate rather than wait for that
            // payload.
            BitConverter.GetBytes(TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH).CopyTo(BadHeader, 0);
            this.Peer.Write(BadHeader, 0, 8);
            Expect("DISCONNECTED");
            Expect("IDENTIFY");
            Expect("STATUS", "0");
        }

        [Fact]
        public void PacketSplitOverTwoWritesIsReadWhole()
        {
            StartNegotiated();
            Byte[] Data = AlarmusServer.Frame(AlarmusServer.ALARMSOURCESTATUS, 1);
            // The frame is 10 bytes: an 8-byte header and "1" followed by its zero byte. Cutting
            // it at 5 bytes splits the header, and the 200 ms pause makes the two parts arrive in
            // separate reads that the service must join.
            this.Peer.Write(Data, 0, 5);
            Thread.Sleep(200);
            this.Peer.Write(Data, 5, Data.Length - 5);
            Expect("STATUS", "1");
        }
    }
}
