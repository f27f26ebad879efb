/*
 * Estimates packet loss to one address by pinging it with a 50 ms timeout about every 50 ms for
 * ten seconds. Each reply, successful or not, updates a running text of successes over total with
 * the percent lost. The elapsed share of the ten seconds is reported after every ping and set to 1
 * at the end.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using DordaVio.Toolset.Ethernet.Properties;

namespace DordaVio.Toolset.Ethernet.Diagnostics
{
    public class PacketLossTest : DiagnosticTest
    {
        private readonly IPAddress m_address;

        private static readonly TimeSpan s_maxTestDuration = TimeSpan.FromSeconds(10.0);
        private static readonly TimeSpan s_delayBetweenPings = TimeSpan.FromMilliseconds(50.0);
        private const int s_pingTimeoutMs = 50;

        public PacketLossTest(IPAddress address, IProgress<double> progressProportion, IProgress<string> progressText) 
            : base(progressProportion, progressText)
        {
            m_address = address;
        }

        public override void Run()
        {
            using (Ping sender = new Ping())
            {
                DateTime lastStartTime = DateTime.Now;
                int totalReplies = 0;
                int successfulReplies = 0;
                DateTime beginTime = DateTime.Now;
                TimeSpan elapsedTime = new TimeSpan();

                do
                {
                    PingReply reply = null;
                    try 
                    {
                        reply = sender.Send(m_address, s_pingTimeoutMs);
                    }
                    catch(PingException)
                    {
                    }

                    DateTime endTime = DateTime.Now;

                    // A PingException leaves reply null, so that attempt is left out of both
                    // counts rather than counted as lost.
                    if (reply != null)
                    {
                        ++totalReplies;

                        if (reply.Status == IPStatus.Success)
                        {
                            ++successfulReplies;
                        }

                        // Loss is rounded up: 7 successes of 9 replies give 2 × 100 / 9 = 22.2,
                        // reported as 23%. totalReplies is at least 1 here.
                        var percentLoss = (int)Math.Ceiling((totalReplies - successfulReplies) * 100.0/totalReplies);
                        ProgressText.Report(string.Format(CultureInfo.CurrentCulture, Resources.XOverYEqualsZPercentLoss, successfulReplies, totalReplies, percentLoss));
                    }

                    // The wait is whatever remains of 50 ms, counted from the previous ping's end
                    // time, so that span also includes the sleep that followed it. If 30 ms have
                    // passed, it sleeps 20 ms; if 50 ms or more have passed, it does not sleep.
                    int wait = Math.Max(0, (int)(s_delayBetweenPings - (DateTime.Now - lastStartTime)).TotalMilliseconds);
                    if (wait > 0)
                    {
                        Thread.Sleep(wait);
                    }

                    lastStartTime = endTime;
                    elapsedTime = DateTime.Now - beginTime;

                    ProgressProportion.Report(Math.Min(1.0, elapsedTime.TotalMilliseconds / s_maxTestDuration.TotalMilliseconds));
                }
                while(elapsedTime < s_maxTestDuration);

                ProgressProportion.Report(1.0);
            }
        }
    }
}
