using System;

namespace DordaVio.Toolset.Setups.Constants
{
    /// <summary>
    /// Provides a standard facility to export and import setup elements.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By exporting a setup element, either via the import/export functionality exposed at
    /// the UI level or via the API, the definition of that element is written to an external
    /// file. This same element may later be imported back into a compatible setup, appended
    /// to the contents of that setup's metadata library. This will <em>not</em> overwrite any
    /// existing element with the same identifier or name. Should such conflicts arise, the import
    /// method will include "-n" in the name of the imported element where 'n' is the lowest
    /// positive number that achieves a unique name for the imported element. If a name change
    /// occurs the identifier is always changed.
    /// </para>
    /// <para>
    /// This design facilitates the use of backups and enables developers to retain portions of
    /// previous setups when they need to merge metadata libraries.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class MathConstantFactory<TMathConstant> : SetupElementFactory<MathConstant> where TMathConstant : MathConstant
    {
        protected MathConstantFactory()
        {
        }

        /// <inheritdoc/>
        protected sealed override bool CanCreate(Type type)
        {
            // Only an exact type match is accepted. Subclasses of TMathConstant are not created by
            // this factory.
            return type == typeof(TMathConstant);
        }
    }

    /// <summary>
    /// Non-generic factory to support writing exported setup elements back to a file.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class MathConstantFactory : MathConstantFactory<MathConstant>
    {
        private MathConstantFactory()
        {
        }

        /// <summary>
        /// Registers this factory to handle import/export requests for <see cref="MathConstant"/>.
        /// </summary>
        public static void Register()
        {
            // Registers a fresh factory instance under the fixed identifier s_constantType
            // declared below.
            Register(s_constantType, new MathConstantFactory());
        }

        /// <inheritdoc/>
        protected override MathConstant Create()
        {
            // An import starts from a default MathConstant: an empty name and a variable-quantity
            // Double value.
            return new MathConstant();
        }

        /// <inheritdoc/>
        protected override string Name
        {
            get
            {
                return ConstantsResources.MathConstantTypeName;
            }
        }

        /// <summary>
        /// Fixed identifier passed to Register. Changing it changes the key under which this
        /// factory is registered.
        /// </summary>
        private static readonly Guid s_constantType = new Guid("{C3D860CC-AA33-4756-80B2-B0FA70E46E2E}");
    }
}
