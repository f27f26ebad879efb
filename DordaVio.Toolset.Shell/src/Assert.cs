namespace DordaVio.Toolset.Shell
{
    using System;

    /// <summary>
    /// Checks of arguments.
    /// </summary>
    internal static class Assert
    {
        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> naming <paramref name="name"/> when <paramref name="value"/> is null.
        /// </summary>
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
