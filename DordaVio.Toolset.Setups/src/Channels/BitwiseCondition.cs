using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class BitwiseCondition : SetupElement
    {
        /// <summary>
        /// Version of this class's own data only; derived classes write their data after base and
        /// need their own versioning.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler m_inputsChanged;

        protected BitwiseCondition()
        {
        }

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Versions above the current one are rejected; older ones are read with the current
            // layout, as only one version exists.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                string message = SetupElement.PersistenceVersionTooNew;
                throw new IOException(message);
            }

            base.Deserialize(reader);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        /// Gets the keys of the channels that affect the output.
        /// </summary>
        protected abstract IEnumerable<ChannelKey> Inputs
        {
            get;
        }

        /// <summary>
        /// Gets the keys of the channels that affect the output.
        /// </summary>
        internal IEnumerable<ChannelKey> GetInputsInternal()
        {
            // Lets code in this assembly read the protected Inputs without making it public.
            return Inputs;
        }

        /// <summary>
        /// Event that occurs when the inputs collection has changed.
        /// </summary>
        public event EventHandler InputsChanged
        {
            add { m_inputsChanged += value; }
            remove { m_inputsChanged -= value; }
        }

        /// <summary>
        /// Called when the inputs of this <see cref="BitwiseCondition"/> is changed.
        /// </summary>
        protected virtual void OnInputsChanged(EventArgs e)
        {
            // Derived classes should call this whenever Inputs changes so listeners can re-resolve
            // the channels they depend on.
            if (m_inputsChanged != null)
            {
                m_inputsChanged(this, e);
            }
        }

        /// <summary>
        /// Build an instance of MathNode that can be added to a tree and evaluated.
        /// </summary>
        /// <returns>New instance of MathNode.</returns>
        protected abstract MathNode BuildEvaluationTree();

        internal MathNode GetEvaluationTree()
        {
            // Builds a new tree on each call; callers needing a stable tree should keep the
            // returned node.
            return BuildEvaluationTree();
        }
    }
}
