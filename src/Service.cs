/*
 * Runs as a Windows service. On start it reads the Alarmus settings from the ini and builds one
 * shared connection in a static field. It then starts a thread that, every 100 ms, passes the
 * milliseconds since its last pass to that connection. Stopping signals the thread, waits for it
 * to end and only then shuts the connection down. SysLogger writes each timestamped line to the
 * console and to a log file beside the assembly.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using nsNimbusAlarmSource_Alarmus;

namespace nsNimbusAlarmSource {

    public class NimbusAlarmSource : ServiceBase
    {
        public static SysLogger SysLog = new SysLogger();

        public static bool bAlarmSourceShouldRun;

        /// <summary>
        /// Replaced on every OnStart, and static so the cyclic thread and callers outside the
        /// instance reach the same connection.
        /// </summary>
        public static TcpSocketClient AlarmusConnection;

        ManualResetEvent CyclicShouldStop = new ManualResetEvent(false);
        Thread CyclicThread;

        public NimbusAlarmSource()
        {
            this.ServiceName = "NimbusAlarmSource";
        }

        public static void Main()
        {
            ServiceBase.Run(new NimbusAlarmSource());
        }

        protected override void OnStart(string[] args)
        {
            SysLog.SysLog("Starting {0}", this.ServiceName);
            // Missing keys, a missing ini file or an integer that fails to parse give the defaults
            // shown here, so Server is empty and both intervals are 10000.
            AlarmusConnection = new TcpSocketClient(
                PrivateProfile.GetIniFileString("Alarmus", "Description", "Nimbus Alarm Source"),
                PrivateProfile.GetIniFileString("Alarmus", "Server", ""),
                PrivateProfile.GetIniFileInt("Alarmus", "KeepAliveInterval", 10000),
                PrivateProfile.GetIniFileInt("Alarmus", "ReconnectInterval", 10000),
                PrivateProfile.GetIniFileString("Alarmus", "AlarmSourceName", "Nimbus"));
            // A previous OnStop left the event set, and without this reset a restarted loop would
            // end on its first wait.
            this.CyclicShouldStop.Reset();
            this.CyclicThread = new Thread(new ThreadStart(this.CyclicLoop));
            this.CyclicThread.Start();
        }

        protected override void OnStop()
        {
            // Set, Join, then Shutdown, so that no CyclicCleanup call can still be running against
            // a connection that is being shut down.
            this.CyclicShouldStop.Set();
            this.CyclicThread.Join();
            AlarmusConnection.Shutdown();
            SysLog.SysLog("Stopped {0}", this.ServiceName);
        }

        /// <summary>
        /// Hands the elapsed time to the connection every 100 ms, which sends the keepalives.
        /// </summary>
        void CyclicLoop()
        {
            int iLastTick = Environment.TickCount;
            while (!this.CyclicShouldStop.WaitOne(100))
            {
                int iTick = Environment.TickCount;
                // TickCount wraps from int.MaxValue to negative, but the default unchecked
                // subtraction still gives the elapsed time: 2147483600 then -2147483596 gives 100.
                AlarmusConnection.CyclicCleanup(iTick - iLastTick);
                iLastTick = iTick;
            }
        }
    }

    public class SysLogger
    {
        string LogFileName = Path.Combine(Path.GetDirectoryName(typeof(SysLogger).Assembly.Location), "NimbusAlarmSource.log");

        /// <summary>
        /// A message without args is written as it stands, since some carry exception text.
        /// </summary>
        public void SysLog(string sFormat, params object[] args)
        {
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + (args.Length > 0 ? string.Format(sFormat, args) : sFormat);
            // Serialises lines from the service thread and the cyclic thread, so console output
            // does not interleave and appends to the log file do not collide.
            lock (this)
            {
                Console.WriteLine(sLine);
                File.AppendAllText(this.LogFileName, sLine + Environment.NewLine);
            }
        }
    }
}
