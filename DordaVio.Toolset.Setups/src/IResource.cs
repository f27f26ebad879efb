using System;
using System.Linq;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Definition of a resource
    /// </summary>
    public interface IResource : ISetupElement,
        ICanBeFixed,
        IHasName
    {
        /// <summary>
        /// Resource Key of the resource
        /// </summary>
        ResourceKey Key { get; }
        
        /// <summary>
        /// Return true if this resource is marked as diagnostic
        /// </summary>
        bool IsDiagnostic { get; }

        /// <summary>
        /// Returns true if this resource is marked as protected
        /// </summary>
        bool IsProtected { get; }

        /// <summary>
        /// Fired when the IsProtected property changes.
        /// </summary>
        event EventHandler IsProtectedChanged;
        
        /// <summary>
        /// Returns true only if this resource is currently hidden from the users view.
        /// </summary>
        bool IsHidden { get; }
        
        /// <summary>
        /// Returns true if the Can be consumed
        /// </summary>
        bool IsConsumable { get; }

        /// <summary>
        /// Returns true if this resource is required to be present on the System
        /// </summary>
        bool IsRequiredOnSystem { get; }

        /// <summary>
        /// Fired when the IsRequiredOnSystem property changes
        /// </summary>
        event EventHandler IsRequiredOnSystemChanged;

        /// <summary>
        /// Returns the TypeName of the resource
        /// </summary>
        string TypeName { get; }
    }
}
