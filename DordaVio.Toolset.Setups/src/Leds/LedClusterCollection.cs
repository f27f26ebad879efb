using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds {
    /// <summary>
    /// An element containing a collection of clusters used by a system
    /// </summary>
    /// <typeparam name="TSetupElement">Type of setup element the collection resides in</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LedClusterCollection<TSetupElement> : FixedContentSetupElementCollection<LedCluster, TSetupElement, string> where TSetupElement : SetupElement {
        /// <summary>
        /// Constructs a new collection containing LedClusters
        /// </summary>
        public LedClusterCollection() : base(true) { }

        /// <summary>
        /// Initializes the collection with a set of clusters
        /// </summary>
        /// <param name="ledClusters">Clusters to initialize with</param>
        public void Initialize(IEnumerable<LedCluster> ledClusters) {
            // The sequence is materialized first, so a lazy source is enumerated only once.
            AddItemRange(ledClusters.ToList());
        }

        /// <summary>Gets the name of a cluster</summary>
        /// <param name="item">Item to get name of</param>
        /// <returns>Name of <paramref name="item"/></returns>
        protected override string GetChildName(LedCluster item) {
            // A null item is named by an empty string rather than throwing.
            return item == null ? string.Empty : item.Name;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization")]
        protected override string GetIdentifier(LedCluster item) {
            return item.Name;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization")]
        protected override string ReadIdentifier(BinaryReader reader) {
            return reader.ReadString();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This method will be called a lot during serialization")]
        protected override void WriteIdentifier(string id, BinaryWriter writer) {
            writer.Write(id);
        }
    }
}
