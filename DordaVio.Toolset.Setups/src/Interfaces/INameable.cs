/*
 * Adds an event, raised on change, to a read-only name.
 */
using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    public interface INameable : IHasName
    {
        event EventHandler NameChanged;
    }
}
