#region

using System;

#endregion

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///   Represents the settings of the setup lock variant.
    /// </summary>
    public class SetupLockingVariantSettings : VariantSettings
    {
        /// <summary>
        ///   Gets or sets a value indicating whether user levels are enabled.
        /// </summary>
        public bool AreUserLevelsEnabled
        {
            // An unset value falls back to false, so user levels stay disabled unless explicitly
            // enabled.
            get { return m_areUserLevelsEnabled ?? s_defaultAreUserLevelsEnabled; }
            set { m_areUserLevelsEnabled = value; }
        }

        /// <summary>
        ///   Validates the settings end reports any error using the specified <paramref name="reportError" /> method.
        /// </summary>
        /// <param name="reportError"> The method that reports any error. </param>
        public override bool Validate(Action<ValidationSeverity, string> reportError)
        {
            if (reportError == null)
                throw new ArgumentNullException("reportError");

            // There is nothing to validate beyond the argument, so the settings are always
            // reported valid.
            return true;
        }

        private bool? m_areUserLevelsEnabled;

        private const bool s_defaultAreUserLevelsEnabled = false;
    }
}
