using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xaml;
using System.Xml;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Reads XAML that comes from outside (a package, a download, a device) with WPF's reader, creating only the
    /// types such content holds: those of one assembly that the caller allows, and XAML's own (x:Null, x:String, ...).
    /// Any other type it names stays unknown, so the reader fails on it as on a type it cannot find.
    /// </summary>
    public static class AllowedTypesXamlReader
    {
        /// <summary>
        /// Reads the object tree of the XAML in <paramref name="stream"/> as WPF's XamlReader.Load(Stream) does, each
        /// type it names being one of <paramref name="assembly"/> that passes <paramref name="isAllowed"/>; XAML that
        /// cannot be read, or that names a type not allowed, throws <see cref="System.Windows.Markup.XamlParseException"/>.
        /// </summary>
        public static object Load(Stream stream, Assembly assembly, Func<Type, bool> isAllowed)
        {
            XamlXmlReader reader;
            try
            {
                reader = new XamlXmlReader(stream, new AllowedTypesSchemaContext(assembly, isAllowed));
            }
            catch (Exception ex) when (ex is XmlException || ex is XamlException)
            {
                // The reader reads the first element as it is made, outside XamlReader.Load, which reports what it
                // cannot read as a XamlParseException.
                throw new System.Windows.Markup.XamlParseException(ex.Message, ex);
            }

            return System.Windows.Markup.XamlReader.Load(reader);
        }

        /// <summary>
        /// The schema of the reader: the types of the assembly that the caller allows, and XAML's own.
        /// </summary>
        private sealed class AllowedTypesSchemaContext : XamlSchemaContext
        {
            private readonly Assembly m_assembly;
            private readonly Func<Type, bool> m_isAllowed;

            public AllowedTypesSchemaContext(Assembly assembly, Func<Type, bool> isAllowed)
            {
                m_assembly = assembly;
                m_isAllowed = isAllowed;
            }

            protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
            {
                XamlType xamlType = base.GetXamlType(xamlNamespace, name, typeArguments);
                if (xamlType == null || xamlType.UnderlyingType == null)
                {
                    return xamlType;
                }

                Type type = xamlType.UnderlyingType;
                return XamlLanguage.AllTypes.Contains(xamlType) || (type.Assembly == m_assembly && m_isAllowed(type)) ? xamlType : null;
            }
        }
    }
}
