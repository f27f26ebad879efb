using System;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Calculates the scrutineering fraction of a capabilities token package.
    /// </summary>
    public class ScrutineeringFractionCalculator : MarshalByRefObject, IScrutineeringFractionCalculator, IMarshalByRefObject
    {
        private CapabilitiesTokenPackage m_token;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ScrutineeringFractionCalculator"/> class with a <see cref="CapabilitiesTokenPackage" />,
        /// the capabilities for which should be used in calculation.
        /// </summary>
        /// <param name="token">The token for which to obtain the scrutineering fraction.</param>
        public ScrutineeringFractionCalculator(CapabilitiesTokenPackage token)
        {
            m_token = token;
        }
        #endregion

        /// <summary>
        /// Gets the result of the scrutineering fraction calculation, or <see langword="null" /> if no calculation was possible.
        /// </summary>
        public double? ScrutineeringFraction
        {
            get
            {
                // Stays null when the token has no verified variant stream.
                double? result = null;
                var device = SetupPackage.GetDeviceFromConfiguration();
                using (var stream = m_token.ReadVerifiedVariantStream())
                {
                    if (stream != null)
                    {
                        device.ApplyVariantStream(stream);
                        var loggingOptions = device.LoggingCapacityVariantSettings;
                        // With no logging options the result also stays null, as distinct from a
                        // fraction of 0.
                        if (loggingOptions.Any())
                        {
                            var forScrutiny = loggingOptions.Where(l => l.SettingsType == LoggingCapacityVariantSettingsType.Scrutineering).Sum(l => l.Capacity);
                            var standard = loggingOptions.Where(l => l.SettingsType == LoggingCapacityVariantSettingsType.Standard).Sum(l => l.Capacity);
                            if (forScrutiny > 0)
                            {
                                // Fraction of total capacity reserved for scrutineering, e.g. 25
                                // scrutineering and 75 standard gives 25 / 100 = 0.25; with no
                                // standard capacity the whole share is scrutineering, so 1.
                                result = standard > 0 ? forScrutiny / (double) (forScrutiny + standard) : 1d;
                            }
                            else
                            {
                                // Options exist but none reserve scrutineering capacity, so the
                                // fraction is 0 rather than unknown.
                                result = 0d;
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the lease for this remote object.
        /// </summary>
        /// <returns>The lease of this remote object</returns>
        public System.Runtime.Remoting.Lifetime.ILease GetLifetimeServiceAsILease()
        {
            // Exposes the remoting lease through the interface so callers can renew this object's
            // lifetime.
            return (System.Runtime.Remoting.Lifetime.ILease)InitializeLifetimeService();
        }
    }
}
