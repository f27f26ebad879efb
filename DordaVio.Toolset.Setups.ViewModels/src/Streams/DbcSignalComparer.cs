using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Orders the signals of a DBC import by transmitter, then message, then signal name (numbers in names by value).
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class DbcSignalComparer : IComparer<DbcSignalViewModel>, IComparer
    {
        public static readonly DbcSignalComparer Instance = new DbcSignalComparer();

        private static readonly NaturalStringComparer s_names = NaturalStringComparer.Instance;

        private DbcSignalComparer()
        {
        }

        public int Compare(DbcSignalViewModel x, DbcSignalViewModel y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x == null || y == null)
            {
                return x == null ? -1 : 1;
            }

            int result = s_names.Compare(x.Message.Transmitter, y.Message.Transmitter);
            if (result == 0)
            {
                result = s_names.Compare(x.Message.Name, y.Message.Name);
            }

            return result != 0 ? result : s_names.Compare(x.Signal.Name, y.Signal.Name);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as DbcSignalViewModel, y as DbcSignalViewModel);
        }
    }
}
