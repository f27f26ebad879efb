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
	}
}
