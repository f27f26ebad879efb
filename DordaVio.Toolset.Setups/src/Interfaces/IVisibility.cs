using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface to indicate that a derived class has the notion of visibility that 
    /// is expressed via a predefined enum, and not by a bool of "visible or not visible".
    /// The progressive states of the visibility are predefined here only and can be expressed
    /// in the GUI by style triggers.
    /// </summary>
    /// <typeparam name="T">The type of the visibility enumeration.</typeparam>
    public interface IVisibility<T>
    {
        /// <summary>
        /// Get the visibility value.
        /// </summary>
        T Visibility { get; }

        /// <summary>
        /// Occurs when the vivibility changes value
        /// </summary>
        event EventHandler VisibilityChanged;
    }
}
