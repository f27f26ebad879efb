using DordaVio.Toolset.Setups.Nodes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides a way for the setup node service to obtain options which correspond to setup capabilities dependent on 
    /// the current user level, e.g. DG1 configurable locking.
    /// </summary>
    public class SetupNodeUserLevelOptions
    {
        private readonly Action<BinaryReader, int> m_import;
        private readonly Action<BinaryWriter, int> m_export;
        private bool m_isLocked;
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupNodeUserLevelOptions"/> class with a name and list of options.
        /// </summary>
        /// <param name="name">The name of the node level options.</param>
        /// <param name="options">The options.</param>
        /// <param name="identifier">The <see cref="Guid"/> of the node level option.</param>
        public SetupNodeUserLevelOptions(string name, IEnumerable<SetupNodeUserLevelOption> options, Guid identifier, Action<BinaryReader, int> import, Action<BinaryWriter, int> export)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (import == null)
                throw new ArgumentNullException(nameof(import));
            if (export == null)
                throw new ArgumentNullException(nameof(export));
            // An empty sequence is reported as a null argument.
            if (options == null || !options.Any())
                throw new ArgumentNullException(nameof(options));
            // A single option offers no choice, so at least two are required.
            if (options.Count() == 1)
                throw new ArgumentException("There must be more than one possible option", nameof(options));
            if (identifier == Guid.Empty)
                throw new ArgumentNullException(nameof(identifier));
            // Options is enumerated several times here and later, so the sequence should be
            // stable, such as a list.
            if (options.Select(option => option.Ordering).Distinct().Count() != options.Count())
                throw new ArgumentException("Ordering of options must be unique", nameof(options));
            // Exactly one option must come from the constructor without a getter, which supplies
            // the least privileged level.
            if (options.Count(option => option.IsLeastPrivilegedOption) != 1)
                throw new ArgumentException("Exactly one option must represent the least privileged state", nameof(options));

            m_import = import;
            m_export = export;

            Name = name;
            Identifier = identifier;
            Options = options;
        }

        /// <summary>
        /// The name of options for this node.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The <see cref="Guid"/> identifying this entry.
        /// </summary>
        public Guid Identifier { get; private set; }

        /// <summary>
        /// Gets the options which are possible for this node.
        /// </summary>
        public IEnumerable<SetupNodeUserLevelOption> Options { get; private set; }

        /// <summary>
        /// Called to impoer data into this instance.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader"/>.</param>
        /// <param name="userLevel">The user level.</param>
        internal void Import(BinaryReader reader, int userLevel)
        {
            // The most privileged level and the least privileged level are both rejected; only
            // levels strictly in between are passed on.
            if (userLevel <= UserGroup.MostPrivilegedLevel || userLevel == UserGroup.LeastPrivilegedLevel)
                throw new ArgumentOutOfRangeException(nameof(userLevel));

            // Locking blocks import but not export, so data can still be read out after Lock.
            if (m_isLocked)
                throw new NotEditableException();

            m_import(reader, userLevel);
        }

        /// <summary>
        /// Called to export data from this instance.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter"/>.</param>
        /// <param name="userLevel">The user level.</param>
        internal void Export(BinaryWriter writer, int userLevel)
        {
            if (userLevel <= UserGroup.MostPrivilegedLevel || userLevel == UserGroup.LeastPrivilegedLevel)
                throw new ArgumentOutOfRangeException(nameof(userLevel));

            m_export(writer, userLevel);
        }

        /// <summary>
        /// Occurs when one or more options has changed.
        /// </summary>
        public event EventHandler OptionsChanged;

        /// <summary>
        /// Called when options have changed, which indicates that the user should be informed that parameters should
        /// be re-requested if they have changed.
        /// </summary>
        /// <param name="args">The <see cref="EventArgs"/>.</param>
        protected virtual void OnOptionsChanged(EventArgs args)
        {
            OptionsChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Call to indicate that one or more options has been changed.
        /// </summary>
        public void RaiseOptionsChanged()
        {
            OnOptionsChanged(EventArgs.Empty);
        }

        internal void Lock()
        {
            // Also locks every option, so their levels cannot be changed afterwards.
            m_isLocked = true;
            foreach (var option in Options)
                option.Lock();
        }
    }
}
