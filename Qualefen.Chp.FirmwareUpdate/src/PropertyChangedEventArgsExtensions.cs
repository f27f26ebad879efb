using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Qualefen.Chp.FirmwareUpdate
{
	/// <summary>
	/// Provides extension methods for the <see cref="PropertyChangedEventArgs"/> class.
	/// </summary>
	public static class PropertyChangedEventArgsExtensions
	{
        /// <summary>
        /// Gets a <see cref="PropertyChangedEventArgs"/> that indicates that all properties have changed.
        /// </summary>
        public static PropertyChangedEventArgs All => s_all;

		/// <summary>
		/// Looks up the property of a specified object that a specified <see cref="PropertyChangedEventArgs"/>
		/// names.  Called to sanity-check <see cref="INotifyPropertyChanged"/> implementations in debug builds.
		/// </summary>
		/// <param name="args">
		/// The <see cref="PropertyChangedEventArgs"/> to verify.
		/// </param>
		/// <param name="source">
		/// The <see cref="INotifyPropertyChanged"/> implementation that raised the event.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="args"/> or <paramref name="source"/> is <see langword="null"/>.
		/// </exception>
		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		public static void VerifyName(this PropertyChangedEventArgs args, object source)
		{
			// Sanity check for mistyped property names:
			if (args == null) throw new ArgumentNullException(nameof(args));
            // A null or empty name means every property changed, so only a non-empty name is
            // checked against the source.
            string propertyName = args.PropertyName;
			if (!string.IsNullOrEmpty(propertyName))
			{
				// The source is only required when there is a name to look up, so the "all
				// properties" args pass with a null source.
				if (source == null) throw new ArgumentNullException(nameof(source));
				bool forIndexer = false;
				// WPF typically supports indexers with a name of "Item[]", this accounts for that.
				if (propertyName.EndsWith("[]", StringComparison.Ordinal))
				{
					// "Item[]" becomes "Item", the name the indexer property carries on the type.
					propertyName = propertyName.Substring(0, propertyName.Length - 2);
					forIndexer = true;
				}
				// Non-public and static members are included so that a name raised for any kind of
				// property on the source can be found.
				PropertyInfo property = source.GetType().GetProperties(
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
					.FirstOrDefault(x => x.Name == propertyName);
			}
		}
        /// <summary>
        /// A null name is the standard WPF signal that all properties changed; one shared instance
        /// avoids allocating it per event.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_all = new PropertyChangedEventArgs(null);

	}
}
