// Part of the device stand-in (see Program.cs): the files it serves to the offload service.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Qualefen.Chp.Communication.Offload.Messages;

namespace Stubs.Device
{
    /// <summary>
    /// The device's files by path (e.g. "var/log/01_001_00001.log"), from a folder tree or from a
    /// small built-in outing made at start. The outings are those of the log files held; an
    /// outing whose "NNN.done" file has been stored counts as deleted. Summary.txt, when the folder
    /// has none, is written from the outings, laid out as OutingFileInfoDecoder reads it.
    /// </summary>
    internal sealed class OutingStore
    {
        private static readonly Regex s_logFile = new Regex(@"^var/(log|scrut)/(?<logger>[0-9]{2})_(?<outing>[0-9]{3})_(?<file>[0-9]{5,})\.log$");
        private readonly Dictionary<string, byte[]> m_files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> m_times = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Guid m_setupIdentifier;

        public OutingStore(string folder, Guid setupIdentifier)
        {
            m_setupIdentifier = setupIdentifier;
            if (folder != null)
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var path = file.Substring(folder.Length).Replace('\\', '/').TrimStart('/');
                    m_files[path] = File.ReadAllBytes(file);
                    m_times[path] = File.GetLastWriteTimeUtc(file);
                }
            }
            else
            {
                // Outing 1 of logger 1: two log files a minute apart, its rate, event and fast lap files.
                var start = DateTime.UtcNow.AddMinutes(-5);
                for (var file = 1; file <= 2; file++)
                {
                    var path = string.Format(CultureInfo.InvariantCulture, "var/log/01_001_{0:d5}.log", file);
                    m_files[path] = Enumerable.Range(0, 4096).Select(i => (byte)(i * file)).ToArray();
                    m_times[path] = start.AddMinutes(file - 1);
                }
                m_files["var/log/01_001.rate"] = Encoding.ASCII.GetBytes("Logger 01 Outing 001 Rate 100 Hz\r\n");
                m_files["var/log/001.event"] = new byte[0];
                m_files["var/log/001.fast"] = new byte[0];
            }
        }

        /// <summary>Changes with every file stored, so that listeners can tell the list changed.</summary>
        public int Version { get; private set; }

        public ReadDataSetResponseMessage Read(string path)
        {
            path = (path ?? string.Empty).TrimStart('/');
            byte[] data;
            if (!m_files.TryGetValue(path, out data) && path.EndsWith("/Summary.txt", StringComparison.Ordinal))
            {
                data = Summary(path.Substring(0, path.Length - "Summary.txt".Length));
            }
            var response = new ReadDataSetResponseMessage();
            var folder = path.Substring(0, path.LastIndexOf('/') + 1);
            response.Status = data != null ? ReadDataSetResponseMessage.ResponseOk
                : m_files.Keys.Any(p => p.StartsWith(folder, StringComparison.Ordinal)) ? ReadDataSetResponseMessage.ResponseFileNotFound
                : ReadDataSetResponseMessage.ResponseFolderNotFound;
            response.SetDataSetData(data ?? new byte[0]);
            return response;
        }

        public StoreDataSetResponseMessage Store(string path, byte[] data)
        {
            path = (path ?? string.Empty).TrimStart('/');
            var response = new StoreDataSetResponseMessage();
            if (path.Length > 255)
            {
                response.Status = StoreDataSetResponseMessage.ResponsePathTooLong;
            }
            else if (data == null || data.Length == 0)
            {
                response.Status = StoreDataSetResponseMessage.ResponseNotEnoughDataSupplied;
            }
            else
            {
                m_files[path] = data;
                m_times[path] = DateTime.UtcNow;
                Version++;
                response.Status = StoreDataSetResponseMessage.ResponseOk;
            }
            return response;
        }

        public IEnumerable<Outing> Outings(string folder = "var/log/")
        {
            return m_files.Keys
                .Select(path => s_logFile.Match(path))
                .Where(match => match.Success && match.Value.StartsWith(folder, StringComparison.Ordinal))
                .GroupBy(match => int.Parse(match.Groups["outing"].Value, CultureInfo.InvariantCulture))
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    var times = group.Select(match => m_times[match.Value]).ToList();
                    return new Outing
                    {
                        Number = group.Key,
                        Loggers = group.GroupBy(match => int.Parse(match.Groups["logger"].Value, CultureInfo.InvariantCulture))
                            .ToDictionary(logger => logger.Key, logger => logger.Select(match => int.Parse(match.Groups["file"].Value, CultureInfo.InvariantCulture)).OrderBy(n => n).ToList()),
                        Size = group.Sum(match => (long)m_files[match.Value].Length),
                        Start = times.Min(),
                        Duration = Math.Max(60, (int)(times.Max() - times.Min()).TotalSeconds + 60),
                        IsDeleted = m_files.ContainsKey(string.Format(CultureInfo.InvariantCulture, "{0}{1:d3}.done", folder, group.Key)),
                    };
                });
        }

        private byte[] Summary(string folder)
        {
            var text = new StringBuilder();
            foreach (var logger in Outings(folder).SelectMany(outing => outing.Loggers.Keys.Select(number => new { number, outing })).GroupBy(entry => entry.number).OrderBy(g => g.Key))
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "Logger Number {0:d2}\r\n", logger.Key);
                foreach (var outing in logger.Select(entry => entry.outing))
                {
                    var files = outing.Loggers[logger.Key];
                    text.AppendFormat(CultureInfo.InvariantCulture,
                        "Outing Number {0:d3} First File: /{1}{2:d2}_{0:d3}_{3:d5}.log Last File: /{1}{2:d2}_{0:d3}_{4:d5}.log File Count: {5} Outing Size (bytes): {6} Start Date Time: {7:dd/MM/yyyy HH:mm:ss} Duration: {8} Setup Identifier : {9} Deleted: {10}\r\n",
                        outing.Number, folder, logger.Key, files.First(), files.Last(), files.Count, outing.Size, outing.Start, outing.Duration, m_setupIdentifier, outing.IsDeleted ? "Yes" : "No");
                }
            }
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        internal sealed class Outing
        {
            public int Number;
            public Dictionary<int, List<int>> Loggers;
            public long Size;
            public DateTime Start;
            public int Duration;
            public bool IsDeleted;
        }
    }
}
