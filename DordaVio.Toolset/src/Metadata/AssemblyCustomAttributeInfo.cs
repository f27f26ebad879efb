/*
 * Pairs an assembly with one attribute object; the internal constructor rejects a null for either,
 * and the setters are private, so both properties stay non-null afterwards.
 */
using System;
using System.Reflection;

namespace DordaVio.Toolset.Metadata
{
    public class AssemblyCustomAttributeInfo
    {
        internal AssemblyCustomAttributeInfo(Assembly assembly, object attribute)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            if (attribute == null)
                throw new ArgumentNullException(nameof(attribute));

            Assembly = assembly;
            Attribute = attribute;
        }

        public Assembly Assembly { get; private set; }

        public object Attribute { get; private set; }
    }
}
