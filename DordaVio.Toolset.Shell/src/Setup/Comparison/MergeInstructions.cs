using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// What a merge takes from one setup into another: the nodes to add, replace or remove, filed under the URI of
    /// the node pair they were chosen in. In the source setup's metadata domain the chosen nodes are exported
    /// (<see cref="Serialize"/>); in the target setup's domain each exported node is imported over the node of the
    /// same URI (<see cref="Apply"/>).
    /// </summary>
    [Serializable]
    public sealed class MergeInstructions : IMergeInstructions, IMetadataAppDomainMergeInstructions
    {
        private const int s_currentVersion = 1;

        public MergeInstructions(bool isMergeFile)
        {
            IsMergeFile = isMergeFile;
        }

        public Dictionary<string, List<MergeItem>> NodesToAdd { get; } = new Dictionary<string, List<MergeItem>>();

        public Dictionary<string, List<MergeItem>> NodesToReplace { get; } = new Dictionary<string, List<MergeItem>>();

        public Dictionary<string, List<MergeItem>> NodesToRemove { get; } = new Dictionary<string, List<MergeItem>>();

        public List<string> LockedNodes { get; } = new List<string>();

        public bool IsMergeFile { get; }

        /// <summary>
        /// Writes the nodes to add or replace, as the source setup holds them, and the URIs of the nodes to remove.
        /// </summary>
        public Stream Serialize(DordaVio.Toolset.Setups.Setup setup)
        {
            if (setup == null)
                throw new ArgumentNullException(nameof(setup));

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(s_currentVersion);

            var exported = new List<KeyValuePair<string, byte[]>>();
            foreach (MergeItem item in NodesToAdd.Values.Concat(NodesToReplace.Values).SelectMany(items => items))
            {
                if (LockedNodes.Contains(item.Uri))
                    continue;

                SetupElement element = setup.ResolveUri(item.Uri);
                if (element.Uri == item.Uri && element is IPersistableSetupNode node)
                {
                    using (var nodeStream = new MemoryStream())
                    using (var nodeWriter = new BinaryWriter(nodeStream))
                    {
                        node.Export(nodeWriter);
                        nodeWriter.Flush();
                        exported.Add(new KeyValuePair<string, byte[]>(item.Uri, nodeStream.ToArray()));
                    }
                }
            }

            writer.Write(exported.Count);
            foreach (KeyValuePair<string, byte[]> node in exported)
            {
                writer.Write(node.Key);
                writer.Write(node.Value.Length);
                writer.Write(node.Value);
            }

            List<string> removals = NodesToRemove.Values.SelectMany(items => items).Select(item => item.Uri).ToList();
            writer.Write(removals.Count);
            removals.ForEach(writer.Write);
            writer.Flush();

            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Imports each exported node over the target setup's node of the same URI. A node the target has no
        /// counterpart for, or cannot take (locked), is not merged, and neither is a removal (the setup's nodes are
        /// fixed by its metadata): the merge then only partly succeeds.
        /// </summary>
        public static MergeResult Apply(DordaVio.Toolset.Setups.Setup setup, Stream mergeData)
        {
            if (setup == null)
                throw new ArgumentNullException(nameof(setup));
            if (mergeData == null)
                throw new ArgumentNullException(nameof(mergeData));

            var reader = new BinaryReader(mergeData);
            if (reader.ReadInt32() != s_currentVersion)
                throw new FileFormatException("The merge data was written by another version of the Toolset.");

            int applied = 0;
            int notApplied = 0;
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string uri = reader.ReadString();
                byte[] data = reader.ReadBytes(reader.ReadInt32());

                SetupElement element = setup.ResolveUri(uri);
                if (element.Uri == uri && element is IPersistableSetupNode node)
                {
                    try
                    {
                        using (var nodeReader = new BinaryReader(new MemoryStream(data)))
                        {
                            node.Import(nodeReader);
                        }

                        applied++;
                        continue;
                    }
                    catch (NotEditableException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }

                notApplied++;
            }

            notApplied += reader.ReadInt32();

            if (notApplied == 0)
                return MergeResult.Succeeded;
            return applied > 0 ? MergeResult.PartiallySucceeded : MergeResult.Failed;
        }
    }
}
