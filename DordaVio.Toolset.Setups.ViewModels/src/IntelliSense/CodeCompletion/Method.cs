/*
 * Holds a MethodType and a name. The constructor sets both once, and the private setters mean no
 * code outside the class can change either value afterwards.
 */
using System;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal class Method
    {
        public Method(MethodType type, string name)
        {
            Type = type;
            Name = name;
        }

        public MethodType Type { get; private set; }

        public string Name { get; private set; }
    }
}
