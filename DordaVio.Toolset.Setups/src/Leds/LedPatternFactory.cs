using System;
using System.IO;
using DordaVio.Toolset;
using DordaVio.Toolset.Libraries;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Factory to create <see cref="LedPattern"/> objects
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class LedPatternFactory : SetupElementFactory<LedPattern>
    {
        /// <summary>
        /// Create takes no arguments, so Import hands it the target collection through this field.
        /// </summary>
        private static LedPatternCollection s_patternCollection;
        private static object s_patternCollectionLock = new object();

        private LedPatternFactory()
        {
            // prevent instantiation outside this class
        }

        /// <summary>
        /// Registers the LED pattern factory with the class factory.
        /// </summary>
        public static void Register()
        {
            // Registered under LedPattern.TypeId, so items with that type id are built by this
            // factory.
            Register( LedPattern.TypeId, new LedPatternFactory() );
        }

        /// <summary>
        /// Registers the LED pattern library category.
        /// </summary>
        protected override void RegisterLibraryCategory()
        {
            var ii = MetadataSpecificApp.LoadImage( typeof( LedPatternFactory ).Assembly, "Leds/Images/LedPatternsLibraryFileIcon.png" );
            LibraryCategories.RegisterCategory( LedPattern.LibraryCategoryId, LedsResources.Name_LedPatternLibraryCategory, ii );
        }

        /// <summary>
        /// Determines whether convert the specified type.
        /// </summary>
        /// <param name="type">Type</param>
        /// <returns>True if the class can be created; otherwise, false</returns>
        protected override bool CanCreate( Type type )
        {
            return type == typeof( LedPattern );
        }

        /// <summary>
        /// Creates a LED pattern object.
        /// </summary>
        /// <returns>New LED pattern object</returns>
        protected override LedPattern Create()
        {
            // Outside an Import call the field is null and this returns null.
            LedPattern pattern = null;
            if( s_patternCollection != null )
            {
                pattern = s_patternCollection.Create();
            }

            return pattern;
        }

        /// <summary>
        /// Gets the name of the factory.
        /// </summary>
        protected override string Name
        {
            get { return LedsResources.Name_LedPatternType; }
        }

        /// <summary>
        /// Imports an LED pattern into a pattern collection.
        /// </summary>
        /// <param name="reader">Binary reader object to import the pattern from</param>
        /// <param name="patternCollection">Pattern collection to add the pattern to</param>
        /// <returns>Newly added pattern</returns>
        internal static LedPattern Import( BinaryReader reader, LedPatternCollection patternCollection )
        {
            LedPattern pattern = null;
            // The lock stops two imports at once from overwriting each other's target collection.
            lock( s_patternCollectionLock )
            {
                s_patternCollection = patternCollection;
                pattern = Import( reader );
                // Cleared so that Create returns null again outside an import.
                s_patternCollection = null;
            }

            return pattern;
        }
    }
}
