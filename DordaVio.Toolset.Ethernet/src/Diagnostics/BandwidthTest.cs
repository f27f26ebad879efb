/*
 * Measures throughput to one address by sending 1 KB pings back to back for ten seconds and
 * counting the bytes of each successful echo. Run blocks the caller for the whole test. At most
 * every 50 ms it reports the rate in kilobytes per second and the elapsed share of the ten
 * seconds, then reports both once more at the end.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using DordaVio.Toolset.Ethernet.Properties;

namespace DordaVio.Toolset.Ethernet.Diagnostics
{
    public class BandwidthTest : DiagnosticTest 
    {
        private readonly IPAddress m_address;

        /// <summary>
        /// The loop condition is checked only after each ping, so the last ping may run past this
        /// limit.
        /// </summary>
        private static readonly TimeSpan s_maxTestDuration = TimeSpan.FromSeconds(10.0);
        private const int s_pingTimeoutMs = 20;
        private static readonly byte[] s_data = new byte[1024];
        private const int s_uiUpdateIntervalMs = 50;

        public BandwidthTest(IPAddress address, IProgress<double> progressProportion, IProgress<string> progressText) 
            : base(progressProportion, progressText)
        {
            m_address = address;
        }
         
        public override void Run()
        {
            using (Ping sender = new Ping())
            {
                double bytes = 0.0;
                TimeSpan pingsSpan = new TimeSpan();
                DateTime startTime = DateTime.Now;
                TimeSpan totalSpan = new TimeSpan();
                DateTime lastUiUpdateTime = DateTime.Now;

                do
                {
                    DateTime pingStartTime = DateTime.Now;

                    PingReply reply = null;
                    try 
                    {
                        // A PingException leaves reply null, so that attempt adds no bytes, but
                        // its time still counts in pingsSpan.
                        reply = sender.Send(m_address, s_pingTimeoutMs, s_data);
                    }
                    catch(PingException)
                    {
                    }

                    DateTime pingStopTime = DateTime.Now;
                    pingsSpan += (pingStopTime - pingStartTime);

                    if (reply != null
                        && reply.Status == IPStatus.Success)
                    {
                        // The payload crosses the link out and back, so each success counts 2048
                        // bytes. For example, 100 successes in 0.5 s of ping time give 200 KB /
                        // 0.5 = 400 KB/s.
                        bytes += s_data.Length * 2;
                    }

                    totalSpan = pingStopTime - startTime;

                    if ((pingStopTime - lastUiUpdateTime).TotalMilliseconds >= s_uiUpdateIntervalMs)
                    {
                        lastUiUpdateTime = pingStopTime;
                        double kiloBytesPerSecond = (bytes / 1024) / pingsSpan.TotalSeconds;

                        ProgressText.Report(string.Format(CultureInfo.CurrentCulture, Resources.XKilobytesPerSecond, (int)kiloBytesPerSecond));
                        ProgressProportion.Report(Math.Min(1.0, totalSpan.TotalMilliseconds / s_maxTestDuration.TotalMilliseconds));
                    }
                }
                while (totalSpan < s_maxTestDuration);

                // The final rate divides by the whole elapsed time rather than only the time
                // inside Send, so it can be lower than the last interim figure.
                ProgressText.Report(string.Format(CultureInfo.CurrentCulture, Resources.XKilobytesPerSecond, (int)((bytes / 1024) / totalSpan.TotalSeconds)));
                ProgressProportion.Report(1.0);
            }
        }
    }
}
