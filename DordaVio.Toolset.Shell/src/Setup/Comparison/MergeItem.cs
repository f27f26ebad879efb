using System;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// A node of a setup that a merge adds, replaces or removes: its name (as shown) and its URI in the setup.
    /// </summary>
    [Serializable]
    public class MergeItem
    {
        public MergeItem(string name, string uri)
        {
            Name = name;
            Uri = uri;
        }

        public string Name { get; }

        public string Uri { get; }
    }
}
