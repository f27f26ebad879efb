using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// The device's FileStamp.txt: one line per log file, giving the file's path (which names its
    /// logger, outing and sequence, e.g. /var/log/01_003_00002.log) followed by the time the file
    /// was created (dd/MM/yyyy HH:mm:ss, as in Summary.txt), e.g.
    /// "/var/log/01_003_00002.log 21/06/2021 14:05:00".
    /// </summary>
    internal sealed class FileStampFile
    {
        private static readonly Regex s_entry = new Regex(
            @"^\s*/?var/(log|scrut)/(?<logger>[0-9]{2})_(?<outing>[0-9]{3})_(?<sequence>[0-9]{5,})\.log\s+(?<created>[0-9]{2}/[0-9]{2}/[0-9]{4} [0-9]{2}:[0-9]{2}:[0-9]{2})\s*$");

        private FileStampFile(List<FileStampFileEntry> entries)
        {
            Entries = entries;
        }

        /// <summary>
        /// Gets the entries, in the order of the file.
        /// </summary>
        public List<FileStampFileEntry> Entries { get; private set; }

        /// <summary>
        /// Decodes the text of the file; <c>null</c> when a line is not an entry.
        /// </summary>
        public static FileStampFile Decode(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var entries = new List<FileStampFileEntry>();
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                Match match = s_entry.Match(line);
                if (!match.Success)
                {
                    return null;
                }

                entries.Add(new FileStampFileEntry
                {
                    Logger = int.Parse(match.Groups["logger"].Value, CultureInfo.InvariantCulture),
                    OutingNumber = int.Parse(match.Groups["outing"].Value, CultureInfo.InvariantCulture),
                    Sequence = int.Parse(match.Groups["sequence"].Value, CultureInfo.InvariantCulture),
                    CreateTime = DateTime.ParseExact(match.Groups["created"].Value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                });
            }

            return new FileStampFile(entries);
        }
    }
}
