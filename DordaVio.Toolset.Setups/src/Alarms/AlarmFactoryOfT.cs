namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using DordaVio.Toolset.Libraries;

    /// <summary>
    /// Factory for <see cref="Alarm"/> instances.
    /// </summary>
    /// <typeparam name="TAlarm">
    /// The type of alarm for which to register the factory.
    /// </typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class AlarmFactory<TAlarm> : SetupElementFactory<Alarm>
        where TAlarm : Alarm
    {
        /// <summary>
        /// Determines whether the specified type can be created by this factory.
        /// </summary>
        /// <param name="type">
        /// The type of element to create.
        /// </param>
        /// <returns>
        /// true if the type is supported; otherwise false.
        /// </returns>
        protected sealed override bool CanCreate(Type type)
        {
            // The type must match exactly, so a subclass of TAlarm is not accepted. The method is
            // sealed so that derived factories cannot widen this rule.
            return type == typeof(TAlarm);
        }
    }
}
