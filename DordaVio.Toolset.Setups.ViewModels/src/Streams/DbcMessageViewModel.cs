using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels.Streams.Units;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// A message of a DBC file with its signals, as the DBC import offers them.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DbcMessageViewModel
    {
        internal DbcMessageViewModel(DbcNodeViewModel node, Dbc.Message message, IOStreamDirection direction, UnitManager unitManager)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Node = node;
            Message = message;
            Signals = message.Signals.Values.Select(signal => new DbcSignalViewModel(this, signal, direction, unitManager)).ToList();
        }

        /// <summary>
        /// Gets the node that transmits the message.
        /// </summary>
        public DbcNodeViewModel Node { get; private set; }

        /// <summary>
        /// Gets the name of the node that transmits the message (the signals are grouped by it).
        /// </summary>
        public string Transmitter
        {
            get { return Message.TransmitterNodeName; }
        }

        public Dbc.Message Message { get; private set; }

        public string Name
        {
            get { return Message.Name; }
        }

        /// <summary>
        /// Gets the signals of the message.
        /// </summary>
        public IReadOnlyList<DbcSignalViewModel> Signals { get; private set; }

        public override string ToString()
        {
            return Message.Name;
        }
    }
}
