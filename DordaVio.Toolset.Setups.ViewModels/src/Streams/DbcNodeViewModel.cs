using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels.Streams.Units;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// A node of a DBC file that transmits messages, with the messages it transmits, as the DBC import offers them.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DbcNodeViewModel
    {
        /// <summary>
        /// Initializes a new instance for the messages of <paramref name="file"/> that <paramref name="transmitter"/> sends.
        /// </summary>
        internal DbcNodeViewModel(DbcFile file, string transmitter, IOStreamDirection direction, UnitManager unitManager)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            Name = transmitter;
            Messages = file.Messages.Values
                .Where(m => string.Equals(m.TransmitterNodeName, transmitter, StringComparison.CurrentCulture))
                .Select(m => new DbcMessageViewModel(this, m, direction, unitManager))
                .ToList();
        }

        /// <summary>
        /// Gets the name of the transmitting node.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the messages the node transmits.
        /// </summary>
        public IReadOnlyList<DbcMessageViewModel> Messages { get; private set; }

        /// <summary>
        /// Gets or sets whether the signals of the node are imported: true when all that can be are, false when none
        /// are, null when some are. Setting true or false enables or disables every signal that can be imported;
        /// setting null changes none.
        /// </summary>
        public bool? IsEnabled
        {
            get
            {
                var signals = Messages.SelectMany(m => m.Signals).Where(s => s.CanImport).ToList();
                if (signals.All(s => s.IsEnabled))
                {
                    return true;
                }

                return signals.Any(s => s.IsEnabled) ? (bool?)null : false;
            }

            set
            {
                if (value.HasValue)
                {
                    foreach (var signal in Messages.SelectMany(m => m.Signals))
                    {
                        signal.IsEnabled = value.Value;
                    }
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
