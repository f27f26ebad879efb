using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xaml;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// The XAML schema the manifest (content.xaml) is written and read with. Its types all stand in
    /// this assembly, so the schema looks only here: other loaded assemblies' XAML namespaces are not
    /// gathered (Mono's System.Xaml fails on WindowsBase's, which the packaging code loads), types
    /// named by "clr-namespace:...;assembly=Qualefen.Chp.CodePackage" are found here (Mono finds
    /// none in a schema given its assemblies), and members hidden from serialization are not
    /// written (Mono writes them).
    /// </summary>
    internal sealed class ManifestSchemaContext : XamlSchemaContext
    {
        private const string s_clrNamespacePrefix = "clr-namespace:";
        private const string s_assemblyPrefix = "assembly=";
        private static readonly Assembly s_assembly = typeof(ManifestSchemaContext).Assembly;
        private readonly Dictionary<Type, XamlType> m_types = new Dictionary<Type, XamlType>();

        public ManifestSchemaContext() : base(new[] { s_assembly })
        {
        }

        public override XamlType GetXamlType(Type type)
        {
            if (type == null || type.Assembly != s_assembly)
            {
                return base.GetXamlType(type);
            }

            XamlType xamlType;
            if (!m_types.TryGetValue(type, out xamlType))
            {
                xamlType = new ManifestXamlType(type, this);
                m_types.Add(type, xamlType);
            }

            return xamlType;
        }

        protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
        {
            XamlType xamlType = base.GetXamlType(xamlNamespace, name, typeArguments);
            if (xamlType == null && (typeArguments == null || typeArguments.Length == 0) && xamlNamespace.StartsWith(s_clrNamespacePrefix, StringComparison.Ordinal))
            {
                string[] parts = xamlNamespace.Substring(s_clrNamespacePrefix.Length).Split(';');
                if (parts.Length == 2 && parts[1] == s_assemblyPrefix + s_assembly.GetName().Name)
                {
                    Type type = s_assembly.GetType(parts[0] + "." + name);
                    if (type != null)
                    {
                        xamlType = GetXamlType(type);
                    }
                }
            }

            return xamlType;
        }

        private sealed class ManifestXamlType : XamlType
        {
            public ManifestXamlType(Type underlyingType, XamlSchemaContext schemaContext) : base(underlyingType, schemaContext)
            {
            }

            protected override IEnumerable<XamlMember> LookupAllMembers()
            {
                return base.LookupAllMembers().Where(member => member.SerializationVisibility != DesignerSerializationVisibility.Hidden);
            }
        }
    }
}
