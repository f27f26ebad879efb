using System.ComponentModel;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Object that every setup element supports and offers to the developer
    /// </summary>
    public interface ISetupElement : 
        INotifyDataErrorInfo, 
        IInUse, 
        IIsEnabled,
        IDataErrorInfo,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Returns a string URI segment that uniquely identifies the setup element within its parent's collection.
        /// </summary>
        string Uri { get; }

        /// <summary>
        /// Returns the separator that this item requires use in URIs between it and its non-json parent.
        /// </summary>
        string InstanceSeparator { get; }

        /// <summary>
        /// Returns the separator that this item requires use in URIs between it and its child items.
        /// </summary>
        string ChildInstanceSeparator { get; }

        /// <summary>
        /// Returns the parent of this setup element
        /// </summary>
        SetupElement Parent { get; }

        /// <summary>
        /// Returns the setup object that manages this element.
        /// </summary>
        Setup Setup { get; }

        /// <summary>
        /// Returns true if a parent is locked, false otherwise.
        /// </summary>
        bool LockedByParent { get; }

        /// <summary>
        /// Locks tbis setup element and all setup notes beneath it.
        /// </summary>
        void Lock();

        /// <summary>
        /// Gets the first ancestor of the setup element of a certain type
        /// </summary>
        T GetFirstAncestorOfType<T>(bool includeSelf);

        /// <summary>
        /// Returns true iff this setup element is an anscestor of the argument.
        /// </summary>
        bool IsAncestorOf(SetupElement other);

        /// <summary>
        /// Returns true iff this setup element is a descendent of the argument.
        /// </summary>
        bool IsDescendentOf(SetupElement other);
    }
}
