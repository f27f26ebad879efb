using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DordaVio.Diagnostics.Tests
{
    // One class: the log is static, so its tests must not run in parallel.
    public class LogTests
    {
        [Fact]
        public void ProgramRunLeavesItsEntriesInTheFileItsWriterNames()
        {
            var store = Path.Combine(Path.GetTempPath(), "DordaVio.Diagnostics.Tests", Guid.NewGuid().ToString("N"));
            try
            {
                // As the shell, 010 and the metadata AppDomains do it.
                var writer = XmlLogWriterFactory.Create(store, "Toolset 1.2", true);
                Log.Start();
                Log.Add(Severity.Info, "Application", "Starting {0} {1}", "Toolset", new Version(1, 2));
                Log.Add(Severity.Warning, "Setup", "Failed to update <{0}> & more", "x");
                Log.End();
                writer.Dispose();
                Log.Add(Severity.Error, "Application", "After the writer was disposed");

                Assert.Equal(Path.Combine(store, "Logs"), Path.GetDirectoryName(writer.FilePath));
                Assert.StartsWith("Toolset 1.2 ", Path.GetFileName(writer.FilePath));
                var entries = XDocument.Load(writer.FilePath).Root.Elements("Entry").ToList();
                Assert.Equal(4, entries.Count);
                var started = entries[1];
                Assert.Equal("Information", (string)started.Attribute("severity"));
                Assert.Equal("Application", (string)started.Attribute("source"));
                Assert.Equal("Starting Toolset 1.2", started.Value);
                Assert.Equal("Failed to update <x> & more", entries[2].Value);
                Assert.DoesNotContain(entries, e => e.Value.Contains("disposed"));
            }
            finally
            {
                Directory.Delete(store, true);
            }
        }

        [Fact]
        public void ExceptionIsAddedAsErrorWithItsInnerExceptions()
        {
            var added = Capture(() =>
            {
                try
                {
                    throw new InvalidOperationException("outer", new IOException("disk gone"));
                }
                catch (Exception ex)
                {
                    Log.Add("Repository", ex);
                }
            });

            var entry = Assert.Single(added);
            Assert.Equal(Severity.Error, entry.Severity);
            Assert.Equal("Repository", entry.Source);
            Assert.Contains("System.InvalidOperationException: outer", entry.Description);
            Assert.Contains("System.IO.IOException: disk gone", entry.Description);
        }

        [Fact]
        public void DescriptionWithoutParameterValuesIsTakenAsItStands()
        {
            // Callers pass texts they built themselves, with braces in them (GUIDs, device data).
            var added = Capture(() => Log.Add(Severity.Debug, "Cache", "Removing PC-Private for setup {6f9619ff-8b86}"));

            Assert.Equal("Removing PC-Private for setup {6f9619ff-8b86}", Assert.Single(added).Description);
        }

        [Fact]
        public void SafeThreadReportsItsExceptionInsteadOfEndingTheProcess()
        {
            Exception reported = null;
            var done = new ManualResetEvent(false);
            ThreadExceptionEventHandler handler = (sender, e) => { reported = e.Exception; done.Set(); };
            SafeThread.ThreadException += handler;
            try
            {
                var added = Capture(() =>
                {
                    new SafeThread(() => throw new InvalidOperationException("render failed"), "Worker").Start();
                    Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
                });

                Assert.Equal("render failed", reported?.Message);
                Assert.Contains(added, e => e.Source == "Worker" && e.Description.Contains("render failed"));
            }
            finally
            {
                SafeThread.ThreadException -= handler;
            }
        }

        private static List<LogEventArgs> Capture(Action action)
        {
            var added = new List<LogEventArgs>();
            EventHandler<LogEventArgs> handler = (sender, e) => { lock (added) added.Add(e); };
            Log.Added += handler;
            try
            {
                action();
            }
            finally
            {
                Log.Added -= handler;
            }

            return added;
        }
    }
}
