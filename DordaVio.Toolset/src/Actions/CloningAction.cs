using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Actions
{
    /// <summary>
    /// The action that copies a device's settings (e.g. to back them up before a send, or to a
    /// library file). A device's metadata supplies the cloning it supports by deriving from this
    /// class; the action made for a device whose metadata supplies none can be used with no device.
    /// </summary>
    public class CloningAction : MetadataAction
    {
        /// <summary>
        /// The library category that files of device settings are stored under.
        /// </summary>
        public static readonly Guid LibraryCategory = new Guid("5D2C8F1A-3B47-4E0C-9A61-7C0E2B8D4F13");

        protected CloningAction(IDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// Gets the device the action is for.
        /// </summary>
        public IDevice Device { get; }

        /// <summary>
        /// Creates the cloning action for a device: the one its metadata registers (a <see cref="RegisterMetadataActionViewModelAttribute"/>
        /// of a model type derived from this class, made with the device), else this base, which clones nothing.
        /// </summary>
        public static CloningAction Create(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            Type cloningType = MetadataContext.Current?.GetAssemblyAttributes(typeof(RegisterMetadataActionViewModelAttribute))
                .Select(registration => ((RegisterMetadataActionViewModelAttribute)registration.Attribute).ModelType)
                .FirstOrDefault(modelType => modelType.IsSubclassOf(typeof(CloningAction)));
            if (cloningType != null)
                return (CloningAction)Activator.CreateInstance(cloningType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { device }, null);

            return new CloningAction(device);
        }

        /// <summary>
        /// Gets a value indicating whether the action can be used with its device.
        /// </summary>
        public virtual bool CanBeUsedWithDevice => false;

        /// <summary>
        /// Gets a value indicating whether settings can be sent to the device.
        /// </summary>
        public virtual bool CanSend => false;

        /// <summary>
        /// Occurs when <see cref="CanSend"/> changes (a derived action raises it with <see cref="OnCanSendChanged"/>).
        /// </summary>
        public event EventHandler CanSendChanged;

        protected void OnCanSendChanged()
        {
            CanSendChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the device's settings into <paramref name="destination"/>, reporting each change
        /// of the operation's state to <paramref name="onStateChanged"/> (it may end later, on
        /// another thread).
        /// </summary>
        public virtual void SaveSettings(Stream destination, Action<CloningState> onStateChanged, bool isInteractive)
        {
            throw new NotSupportedException("The device's metadata supplies no cloning.");
        }

        /// <summary>
        /// Writes the settings read from <paramref name="source"/> (as <see cref="SaveSettings"/> produced them) to the
        /// device, reporting each change of the operation's state to <paramref name="onStateChanged"/> (it may end
        /// later, on another thread).
        /// </summary>
        public virtual void LoadSettings(Stream source, Action<CloningState> onStateChanged)
        {
            throw new NotSupportedException("The device's metadata supplies no cloning.");
        }
    }
}
