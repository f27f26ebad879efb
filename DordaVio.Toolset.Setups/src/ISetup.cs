using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that provides access to a Setup object and its properties 
    /// </summary>
    public interface ISetup :
        IHasName,
        IUnsavedChanges,
        IDisposable,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Expose state of disposal
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Returns the device name translated for display - if the device name is not 
        /// translatable the same raw name as the device name is displayed
        /// </summary>
        string DeviceDisplayName { get; }
        
        /// <summary>
        /// Returns the unique identifier
        /// </summary>
        Guid UniqueIdentifier { get; }

        /// <summary>
        /// Occurs when the unique identifier changes
        /// </summary>
        event EventHandler UniqueIdentifierChanged;
        
        /// <summary>
        /// Returns the device parameters
        /// </summary>
        DeviceParameters DeviceParameters { get; }

        /// <summary>
        /// Returns a boolean value if the super endian is Little or Big endian
        /// </summary>
        bool IsLittleEndian { get; }

        /// <summary>
        /// Returns a boolean that shows whether the current user is a manufacturer of the setup or not
        /// </summary>
        bool IsMasterUser { get; }

        /// <summary>
        /// Returns the dongle protection code
        /// </summary>
        [Obsolete("Use LicenseProtectionCode instead", true)]
        MemoryStream DongleProtectionCode { get; }

        /// <summary>
        /// Returns the protection code from the license file.
        /// </summary>
        MemoryStream LicenseProtectionCode { get; }

        /// <summary>
        /// Returns the result of the dongle protection code existence check
        /// </summary>
        [Obsolete("Use HasProtectionCodeFromLicense instead", true)]
        bool DongleProtectionCodeExists { get; }

        /// <summary>
        /// Returns the result of the license protection code existence check
        /// </summary>
        bool HasProtectionCodeFromLicense { get; }

        /// <summary>
        /// Checks the dongle protection code 
        /// </summary>
        /// <param name="protectionCode">memory stream</param>
        /// <returns>dongle protection code existence check result</returns>
        [Obsolete("Use LicenseMatchesProtectionCode instead", true)]
        bool CheckDongleProtectionCode(MemoryStream protectionCode);

        /// <summary>
        /// Checks the license protection code 
        /// </summary>
        /// <param name="protectionCode">memory stream</param>
        /// <returns>license protection code existence check result</returns>
        bool LicenseMatchesProtectionCode(MemoryStream protectionCode);

        /// <summary>
        /// Returns wether or not the protection code matches the inserted dongle.
        /// </summary>
        [Obsolete("Use ProtectionCodeMatchesLicense instead", true)]
        bool ProtectionCodeMatchesDongle { get; }
        
        /// <summary>
        /// Returns whether or not the protection code matches the License Key present on the computer.
        /// </summary>
        bool ProtectionCodeMatchesLicense { get; }

        /// <summary>
        /// Returns User permission level
        /// </summary>
        int UserLevel { get; }

        /// <summary>
        /// Returns all setup nodes
        /// </summary>
        IEnumerable<SetupNode> SetupNodes { get; }

        /// <summary>
        /// Returns all undo items of the setup in logical order
        /// </summary>
        IEnumerable<UndoRedoRecord> UndoItems { get; }
        
        /// <summary>
        /// Returns all redo items of the setup in logical order
        /// </summary>
        IEnumerable<UndoRedoRecord> RedoItems { get; }

        /// <summary>
        /// Occurs when a new undo item is added or an existing undo item is removed 
        /// and request to reenumerate the <see cref="UndoItems"/> 
        /// </summary>
        event EventHandler UndoItemsChanged;

        /// <summary>
        /// Occurs when a new redo item is added or an existing redo item is removed 
        /// and request to reenumerate the <see cref="RedoItems"/> 
        /// </summary>
        event EventHandler RedoItemsChanged;

        /// <summary>
        /// Undo state token (not suitable for own label)
        /// </summary>
        UndoRedoToken GetUndoToken(string label);
        
        /// <summary>
        /// Returns true where the setup is busy applying an Undo or Redo operation. This value is false otherwise.
        /// </summary>
        bool IsPerformingUndoOrRedo { get; }

        /// <summary>
        /// Invoke the undo for the setup - if nothing to undo an exeption is thrown
        /// </summary>
        /// <returns>The <see cref="SetupElement"/> that was the root of the compound accion that was undone.</returns>
        SetupElement Undo ();

        /// <summary>
        /// Invoke the undo for the setup - if nothing to undo an exeption is thrown
        /// </summary>
        /// <param name="rootViewModelType">A out parameter used to return the type of root for the 
        /// navigation model for the changed item.</param>
        /// <returns>The <see cref="SetupElement"/> that was the root of the compound accion that was undone.</returns>
        SetupElement Undo(out Type rootViewModelType);
        
        /// <summary>
        /// Invoke the redo for the setup - if nothing to redo an exeption is thrown
        /// </summary>
        /// <returns>The <see cref="SetupElement"/> that was the root of the compound accion that was redone.</returns>
        SetupElement Redo ();

        /// <summary>
        /// Invoke the redo for the setup - if nothing to redo an exeption is thrown
        /// </summary>
        /// <param name="rootViewModelType">A out parameter used to return the type of root for the 
        /// navigation model for the changed item.</param>
        /// <returns>The <see cref="SetupElement"/> that was the root of the compound accion that was redone.</returns>
        SetupElement Redo(out Type rootViewModelType);

        /// <summary>
        /// Returns true if undo has some items
        /// </summary>
        bool CanUndo { get; }

        /// <summary>
        /// Returns true if undo has some redo items
        /// </summary>
        bool CanRedo { get; }

        /// <summary>
        /// Undo item availability changed
        /// </summary>
        event EventHandler CanUndoChanged;

        /// <summary>
        /// Redo item availability changed
        /// </summary>
        event EventHandler CanRedoChanged;

        /// <summary>
        /// Occurs when a <see cref="SetupElement"/> property adds a custom <see cref="UndoRedoRecord"/> data.
        /// </summary>
        event EventHandler<ProvideUndoRecordDataEventArgs> ProvideUndoRecordData;
        
        /// <summary>
        /// Clears the undo/redo queue and creates new identifier for the next item.
        /// </summary>
        void ClearUndo();

        /// <summary>
        ///  Revalidates a setup element issue/issues and update the view of all the setup root items.
        /// </summary>
        /// <param name="setupElement">The setup element to be revalidated</param>
        void Revalidate(SetupElement setupElement);
        
        /// <summary>
        /// Get the validation results of the setup.
        /// </summary>
        IEnumerable<ValidationResult> ValidationResults { get; }

        /// <summary>
        /// Occurs when the setup has reenumerated validations.
        /// </summary>
        event EventHandler ValidationResultsChanged;

        /// <summary>
        /// Create compilation cache component given the component type
        /// </summary>
        /// <typeparam name="TInformationCache">The component type</typeparam>
        /// <typeparam name="TKey">The cache key type</typeparam>
        /// <returns>The item from the cache or null when creation fails</returns>
        TInformationCache GetCompilationCache<TInformationCache,TKey>()
            where TInformationCache : InformationCacheDictionary
            where TKey : ResourceKey;

        /// <summary>
        /// Does the setup have all hte components for resolving compilation caches for a data set key
        /// </summary>
        /// <typeparam name="TKey">The cache key type</typeparam>
        /// <returns>True only if the compilation caches for the key can be resolved</returns>
        bool HasCompilationCacheForKey<TKey>()
            where TKey : ResourceKey;


        /// <summary>
        /// External component has calculated cache
        /// </summary>
        /// <param name="cache">The cache data</param>
        void AddCompilationCache(InformationCacheDictionary cache);


        /// <summary>
        /// Collection of ancillary devices obtained (created) through the interface <see cref="RegisterAncillaryDevice"/>
        /// </summary>
        IReadOnlyList<SetupAncillaryDevice> AncillaryDevices { get; }

        /// <summary>
        /// Collection of active device registrations changed - both library load and unloded events fire the events
        /// </summary>
        event EventHandler AncillaryDevicesChanged;

        /// <summary>
        /// Register an ancillary device for use in the current Setup
        /// </summary>
        /// <param name="name">The name that uniquely identifies the device once manufactured.</param>
        /// <param name="isAuxiliary">true if the device is an auxillary device; false if it is a standard device</param>
        void RegisterAncillaryDevice(string name, bool isAuxiliary);

        /// <summary>
        /// UnRegister an ancillary device for use in the current Setup
        /// </summary>
        /// <param name="name">The name that uniquely identifies the device once manufactured.</param>
        void UnRegisterAncillaryDevice(string name);

        // Resources
        event EventHandler<ResourcesChangedEventArgs> ResourcesChanged;
        /// <summary>
        /// Resolves the resource that a key refers to in this setup.
        /// </summary>
        Resource ResolveResource(ResourceKey key);
        /// <summary>
        /// Typed form of ResolveResource, constrained to Resource subclasses.
        /// </summary>
        TResource ResolveResource<TResource>(ResourceKey key) where TResource : Resource;
        /// <summary>
        /// All resolved resources of the requested type.
        /// </summary>
        IEnumerable<TResource> GetResolvedResources<TResource>() where TResource : Resource;
        /// <summary>
        /// Keys of the given type that can currently be resolved to a resource.
        /// </summary>
        IEnumerable<TResourceKey> GetResolvableResourceKeys<TResourceKey>() where TResourceKey : ResourceKey;
        /// <summary>
        /// Untyped form taking the key type at run time, for callers that only hold a Type.
        /// </summary>
        IEnumerable<ResourceKey> GetResolvableResourceKeys(Type resourceKeyType);
        /// <summary>
        /// Every resource matching the key, where more than one may match.
        /// </summary>
        IEnumerable<Resource> GetAllResourcesMatchingKey(ResourceKey key);
        /// <summary>
        /// All keys of the given type, whether or not they resolve.
        /// </summary>
        IEnumerable<TResourceKey> GetResourceKeys<TResourceKey>() where TResourceKey : ResourceKey;
        IEnumerable<ResourceKey> ResourceKeys { get; }
        /// <summary>
        /// True when a requirement for the resource satisfies the predicate.
        /// </summary>
        bool ContainsRequirementForResource(Resource resource, Func<ResourceRequirement, bool> predicate);
        /// <summary>
        /// Setup elements that consume the resource with this key; ResourceConsumersChanged signals
        /// when this set changes.
        /// </summary>
        IEnumerable<SetupElement> GetResourceConsumers(ResourceKey key);
        event EventHandler<ResourceConsumersChangedEventArgs> ResourceConsumersChanged;
        /// <summary>
        /// Key types known to the setup; ResourceKeyTypesChanged signals additions and removals.
        /// </summary>
        IEnumerable<Type> ResourceKeyTypes { get; }
        event EventHandler ResourceKeyTypesChanged;
        string GetResourceDescription(ResourceKey key);


        /// <summary>
        /// Finds the element addressed by a URI built from element Uri segments and their
        /// separators.
        /// </summary>
        SetupElement ResolveUri(string uri);

        /// <summary>
        /// Name, version and description of the variant the setup targets.
        /// </summary>
        string VariantName { get; }

        System.Version VariantVersion { get; }

        string VariantDescription { get; }

        /// <summary>
        /// Protection code state of this setup; the series code is held apart from the setup's own
        /// code.
        /// </summary>
        bool HasProtectionCode { get; }

        ICollection<byte> ProtectionCode { get; }

        bool HasSeriesProtectionCode { get; }

        ICollection<byte> SeriesProtectionCode { get; }

        /// <summary>
        /// Manufacturer names whose protection codes can be looked up by name.
        /// </summary>
        IEnumerable<string> AvailableManufacturers { get; }

        /// <summary>
        /// Protection code registered under a manufacturer name.
        /// </summary>
        MemoryStream GetNamedProtectionCode(string name);

        /// <summary>
        /// Reverse of GetNamedProtectionCode: the name registered for a protection code.
        /// </summary>
        string GetNameFromProtectionCode(byte[] protectionCode);

        /// <summary>
        /// True when the setup is locked.
        /// </summary>
        bool IsLocked { get; }

        /// <summary>
        /// Status text for display; SetupStatusMessageChanged signals updates.
        /// </summary>
        string SetupStatusMessage { get; }
        
        event EventHandler SetupStatusMessageChanged;

        /// <summary>
        /// Creates a renderer for the comparison view of this setup.
        /// </summary>
        DordaVio.Toolset.Setups.Comparison.SetupRenderer GenerateSetupRenderer();
    }
}
