using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups.Properties;
using Xceed.Wpf.Toolkit;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Collection of <see cref="LedPattern"/> objects
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class LedPatternCollection : SetupElementCollection<LedPattern, LedConfiguration>
    {
        /// <summary>
        /// Found lazily on the first collection change that has a parent, then reused for every
        /// later change.
        /// </summary>
        private LedConfigurationNode m_node;
        private int m_count;
        private IEnumerable<Color> m_supportedColors;

        /// <summary>
        /// Initializes a new instance of the <see cref="LedPatternCollection"/> class.
        /// </summary>
        internal LedPatternCollection()
            : base( true )
        {
        }

        /// <summary>
        /// Sets the number of LEDs on the resource.
        /// </summary>
        /// <param name="count">Number of LEDs on the resource</param>
        internal void SetLedCount( int count )
        {
            // Patterns are only touched when the count really changes, so setting the same count
            // again does nothing.
            if( m_count != count )
            {
                m_count = count;
                foreach( var pattern in this )
                {
                    pattern.Count = count;
                }
            }
        }

        /// <summary>
        /// Sets the list of colors supported by the resource.
        /// </summary>
        /// <param name="supportedColors">List of colors supported by the resource</param>
        internal void SetSupportedColors( IEnumerable<Color> supportedColors )
        {
            // Kept so that patterns created later by CreateItem get the same colours as the
            // existing ones updated below.
            m_supportedColors = supportedColors;
            foreach( var pattern in this )
            {
                pattern.SupportedColors = supportedColors;
            }
        }

        /// <summary>
        /// Adds a new pattern to the collection.
        /// </summary>
        /// <returns>Newly added pattern</returns>
        /// <exception cref="NotEditableException">The collection is read-only and cannot be edited</exception>
        public LedPattern Add( string name )
        {
            if( IsReadOnly )
            {
                throw new NotEditableException();
            }

            LedPattern pattern = CreateItem();
            pattern.Name = name;
            AddItem( pattern );
            return pattern;
        }

        /// <summary>
        /// Removes the specified collection of patterns from the collection.
        /// </summary>
        /// <param name="patterns">Collection of patterns</param>
        /// <exception cref="NotEditableException">The collection is read-only and cannot be edited</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1002:DoNotExposeGenericLists" )]
        public void RemovePatterns( List<LedPattern> patterns )
        {
            if( IsReadOnly )
            {
                throw new NotEditableException();
            }

            RemoveItemRange( patterns );
        }

        /// <summary>
        /// Imports a collection of LED patterns into the collection.
        /// </summary>
        /// <param name="readers">Collection of binary readers to import patterns from</param>
        /// <exception cref="NotEditableException">The collection is read-only and cannot be edited</exception>
        public void Import( IEnumerable<BinaryReader> readers )
        {
            // An empty sequence is rejected with the same exception as null.
            if( readers == null || !readers.Any() )
            {
                throw new ArgumentNullException( "readers" );
            }

            if( IsReadOnly )
            {
                throw new NotEditableException();
            }

            bool versionTooNew = false;
            // All patterns from every reader go in under one undo token, so the whole import
            // undoes as a single step.
            using( var undoToken = GetUndoToken( LedsResources.UndoToken_ImportLedPatterns ) )
            {
                var argumentPatterns = new List<LedPattern>();
                foreach (BinaryReader reader in readers)
                {
                    try
                    {
                        argumentPatterns.Add( LedPatternFactory.Import( reader, this ) );
                    }
                    catch (IOException ex)
                    {
                        // A file that is too new is recognised by its message text and skipped, so
                        // the other files still import. Any other IO error is rethrown, and
                        // nothing from this import is added.
                        if (ex.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew)
                        {
                            versionTooNew = true;
                            continue;
                        }

                        throw;
                    }
                }

                // Patterns are added only after every reader has been read, so a failing reader
                // leaves the collection unchanged.
                if (argumentPatterns.Any())
                {
                    AddItemRange(argumentPatterns);
                }
            }

            // Shown once, after the undo token closes, however many files were too new.
            if (versionTooNew)
            {
                string message = string.Format(CultureInfo.CurrentCulture,
                                               Resources.ErrorPersistenceVersionTooNewPlural,
                                               LedsResources.LedPatternTypeNamePlural);
                Xceed.Wpf.Toolkit.MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                                message,
                                ApplicationDetails.ApplicationName,
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Creates a new instance of the T type of item
        /// </summary>
        /// <returns>A new instance of the T type of item</returns>
        protected override LedPattern CreateItem()
        {
            // New patterns take the current LED count and supported colours.
            return new LedPattern( m_count, m_supportedColors );
        }

        /// <summary>
        /// Creates a new LED pattern object.
        /// </summary>
        /// <returns>New LED pattern object</returns>
        internal LedPattern Create()
        {
            return CreateItem();
        }

        /// <summary>
        /// Retrieves the name of the specified item
        /// </summary>
        /// <param name="item">Item whose name should be retrieved</param>
        /// <returns>Name of the specified item</returns>
        protected override string GetChildName( LedPattern item )
        {
            if( item == null )
            {
                throw new ArgumentNullException( "item" );
            }

            return item.Name;
        }

        /// <summary>
        /// Raises the <see cref="SetupElementCollection{TChild,TParent}.CollectionChanged"/> event
        /// </summary>
        /// <param name="args">The event data</param>
        protected override void OnCollectionChanged( System.Collections.Specialized.NotifyCollectionChangedEventArgs args )
        {
            base.OnCollectionChanged( args );
            // Parent can be null before the collection is attached, so the lookup is tried again
            // on later changes until a node is found.
            if( m_node == null && Parent != null )
            {
                m_node = Parent.FindSetupNode<LedConfigurationNode>();
            }

            if (m_node != null)
            {
                // Runs after every add, remove and import.
                m_node.RemoveUnusedChannels();
            }
        }
    }
}
