using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a <see cref="SetupNode"/> that may implement static providers.
    /// </summary>
    public abstract class DataSetProvidingSetupNode : PersistableSetupNode, IStaticDataSetProvidingSetupNode
    {
        #region IDataSetProvider Members

        /// <summary>
        /// Populates static data sets all <see cref="IDataSetStoreProvider"/> instances
        /// related to this <see cref="SetupNode"/> which they may implement.
        /// </summary>
        /// <param name="store">The <see cref="IDataSetStore"/> data store to register
        /// static data sets with.</param>
        /// <returns>true if one or more static data sets were registered or the call succeeds; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="store"/> is <see langword="null"/>.</exception>
        public bool PopulateStaticDataSets(IDataSetStore store)
        {
            // The null check documented for store is left to PopulateDataSets overrides; this
            // wrapper does not check it.
            return PopulateDataSets(store);
        }

        /// <summary>
        /// Frees any static data set resources that were loaded for the purposes of populating
        /// its the provided <see cref="IDataSetStore"/> cache instance.
        /// </summary>
        /// <returns>true if resources were released; otherwise, false.</returns>
        public bool FinalizeStaticDataSets()
        {
            return FinalizeDataSets();
        }

        #endregion

        /// <summary>
        /// Populates the specified <see cref="IDataSetStore"/> cache instance with data sets.
        /// </summary>
        /// <param name="rootStore">The root store to populate.</param>
        /// <returns>true if at least one new data set was registered; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="rootStore"/> is <see langword="null" />.</exception>
        protected abstract bool PopulateDataSets(IDataSetStore rootStore);

        /// <summary>
        /// Finalizes data sets provider by releasing all resource(s) allocated during 
        /// <see cref="PopulateDataSets"/>.
        /// </summary>
        /// <returns>true if resources were released; otherwise, false.</returns>
        protected internal virtual bool FinalizeDataSets()
        {
            return true;
        }

        /// <summary>
        /// Starts with a total of 0, so until InitializeProgress runs only UpdateProgress(0) is
        /// accepted.
        /// </summary>
        private InternalProgressEventArgs m_progressEventArgs = new InternalProgressEventArgs(0);

        /// <summary>
        /// Updates the engine-level load status.
        /// </summary>
        /// <param name="completed">The completed units.</param>
        protected void UpdateProgress(int completed)
        {
            // Accepted range is 0 to Total inclusive; with a total of 10, both 0 and 10 are
            // reported and 11 throws.
            if (completed >= 0 && completed <= m_progressEventArgs.Total)
            {
                m_progressEventArgs.Completed = completed;
                OnProgress(m_progressEventArgs);
            }
            else
                throw new ArgumentOutOfRangeException("completed");
        }

        /// <summary>
        /// Initializes engine-level operation progress.
        /// </summary>
        /// <param name="total">The total units.</param>
        protected void InitializeProgress(int total)
        {
            if (total < 0)
                throw new ArgumentOutOfRangeException("total");

            // Creates a new instance rather than changing the old one, so args already handed to
            // listeners keep their previous total.
            m_progressEventArgs = new InternalProgressEventArgs(total);
        }

        /// <summary>
        /// Resets the current progress.
        /// </summary>
        protected void ResetProgress()
        {
            // Raises no event; listeners see the reset only on the next UpdateProgress.
            m_progressEventArgs.Completed = 0;
        }

        /// <summary>
        /// Occurs when engine-level progress completion has been updated.
        /// </summary>
        internal event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Raises the <see cref="Progress"/> event.
        /// </summary>
        /// <param name="args">The <see cref="ProgressEventArgs"/> instance containing the event data.</param>
        protected virtual void OnProgress(ProgressEventArgs args)
        {
            // Listeners get the same mutable args object every time, so its Completed value
            // changes after the handler returns.
            if (Progress != null)
                Progress(this, args);
        }

        #region InternalProgressEventArgs Class

        private sealed class InternalProgressEventArgs : ProgressEventArgs
        {
            public InternalProgressEventArgs(int total)
                : base(0, total)
            { }

            /// <summary>
            /// Hides the base Completed so that only this class can set it through a public setter;
            /// callers holding ProgressEventArgs see the base member.
            /// </summary>
            public new int Completed
            {
                get { return base.Completed; }
                set { base.Completed = value; }
            }
        }

        #endregion
    }
}
