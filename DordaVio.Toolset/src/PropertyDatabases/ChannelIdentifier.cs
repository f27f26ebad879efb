using System;
using System.Globalization;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Identifies a channel by its name and either its quantity or, for a channel with no
    /// quantity, its user unit.
    /// </summary>
    [Serializable]
    public sealed class ChannelIdentifier : IEquatable<ChannelIdentifier>
    {
        public ChannelIdentifier(string name, Quantity quantity)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            Name = name;
            Quantity = quantity;
            UserUnit = string.Empty;
        }

        public ChannelIdentifier(string name, string userUnit)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            Name = name;
            Quantity = Quantity.None;
            UserUnit = userUnit ?? string.Empty;
        }

        public string Name { get; }

        public Quantity Quantity { get; }

        public string UserUnit { get; }

        public bool Equals(ChannelIdentifier other)
        {
            return other != null
                && string.Equals(Name, other.Name, StringComparison.Ordinal)
                && Quantity == other.Quantity
                && string.Equals(UserUnit, other.UserUnit, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ChannelIdentifier);

        public override int GetHashCode() => Name.GetHashCode() ^ Quantity.GetHashCode() ^ UserUnit.GetHashCode();

        /// <summary>
        /// The channel's label: its name with its user unit, or with its quantity's description.
        /// </summary>
        public override string ToString()
        {
            return Quantity == Quantity.None
                ? string.Format(CultureInfo.InvariantCulture, "{0} [{1}]", Name, UserUnit)
                : string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Name, UnitsDatabase.Instance.QuantityDesc(Quantity));
        }
    }
}
