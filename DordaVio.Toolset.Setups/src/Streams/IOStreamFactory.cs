using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Allows users to create instances of <typeparamref name="TIOStream"/> instances.
    /// </summary>
    /// <typeparam name="TIOStream">The kind of <see cref="IOStream"/> to create.</typeparam>
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes", Justification = "This should be refactored in the future to make this easier to work with, but we don't have the time or resources to do that right now.")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class IOStreamFactory<TIOStream> : SetupElementFactory<IOStream>
        where TIOStream : IOStream
    {
        protected IOStreamFactory()
        {
        }

        /// <summary>
        /// Matching is exact, so requests for subclasses of TIOStream are not handled by this
        /// factory.
        /// </summary>
        protected override bool CanCreate(Type type)
        {
            return type == typeof(TIOStream);
        }
    }
}
