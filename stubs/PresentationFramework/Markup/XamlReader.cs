// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): XAML read with System.Xaml.

using System.IO;
using System.Xaml;
using System.Xml;

namespace System.Windows.Markup
{
	/// <summary>
	/// Reads an object tree from XAML, as WPF's does, through System.Xaml with the stand-in's schema
	/// (<see cref="ClrNamespaceSchemaContext"/>).
	/// </summary>
	public class XamlReader
	{
		public static object Load(Stream stream)
		{
			lock (ClrNamespaceSchemaContext.s_systemXamlLock)
			using (var reader = XmlReader.Create(stream))
			{
				return XamlServices.Load(new XamlXmlReader(reader, new ClrNamespaceSchemaContext()));
			}
		}

		/// <summary>
		/// Reads the object tree of a XAML reader with the reader's own schema, as WPF's does; what cannot be read or
		/// made is reported as a <see cref="XamlParseException"/>, as there.
		/// </summary>
		public static object Load(System.Xaml.XamlReader reader)
		{
			lock (ClrNamespaceSchemaContext.s_systemXamlLock)
			{
				try
				{
					reader.SchemaContext.GetAllXamlNamespaces();
				}
				catch (ArgumentException)
				{
					// Mono's System.Xaml keeps one XAML namespace for each CLR namespace and stops at its own
					// WindowsBase, which maps one to several; a schema of all loaded assemblies (as WPF's reader has)
					// then keeps the namespaces read until there, where it would fail on each type it looks up.
				}

				try
				{
					return XamlServices.Load(reader);
				}
				catch (Exception ex) when (!(ex is XamlParseException))
				{
					// WPF's reader reports each failure so (Mono's object writer throws NotSupportedException for a
					// type it cannot find, where WPF's throws a XamlObjectWriterException).
					throw new XamlParseException(ex.Message, ex);
				}
			}
		}
	}
}
