using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents an information cache for a given <see cref="ISetupCompiler"/>.
    /// </summary>
    public abstract class InformationCacheDictionary
    {
        /// <summary>
        /// Prepares the cache for compilation.
        /// </summary>
        protected abstract void OnPrepareForCompilation();

        /// <summary>
        /// Initializes an instance of the <see cref="InformationCacheDictionary"/> class.
        /// </summary>
        protected InformationCacheDictionary(Type keyType)
        {
            // The key type decides which entry this cache fills in CompilationCacheDictionary, so
            // it is required and fixed at construction.
            if (keyType == null)
                throw new ArgumentNullException(nameof(keyType));
            this.InternalKeyType = keyType;
        }

        internal Type InternalKeyType { get; private set; }

        internal void PrepareForCompilation()
        {
            this.OnPrepareForCompilation();
        }
    }
}
