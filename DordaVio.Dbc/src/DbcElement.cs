/*
 * Element with a name, comment, enabled flag and its own attribute values, all stored as strings.
 * Typed reads convert the stored string using the invariant culture. When the element has no value
 * of its own, the read falls back to the default held by the owning file, so the file passed to
 * the constructor must be non-null for that path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace DordaVio.Dbc
{
    [DebuggerDisplay("{Name} {Comment}")]
    public class DbcElement
    {
        private DbcFile m_dbcFile = null;

        public DbcElement(DbcFile dbcFile, ElementType elementType, string name)
        {
            IsEnabled = true;
            m_dbcFile = dbcFile;
            ElementType = elementType;
            Name = name;
            AttributeValues = new Dictionary<string, string>();
            Comment = string.Empty;
        }

        public bool IsEnabled { get; set; }

        public ElementType ElementType { get; private set; }

        public string Name { get; private set; }

        public Dictionary<string, string> AttributeValues { get; private set; }

        public string Comment { get; set; }

        public T? GetAttributeValue<T>(string name) where T : struct
        {
            T? value = null;
            string valueString;

            if (AttributeValues.TryGetValue(name, out valueString))
            {
                // Convert.ChangeType throws if the stored text cannot be parsed as T.
                value = (T)Convert.ChangeType(valueString, typeof(T), CultureInfo.InvariantCulture);
            }
            else
            {
                // A missing key yields the file-level default, which is null when the file has no
                // non-empty default either.
                value = m_dbcFile.GetDefaultAttributeValue<T>(name);
            }

            return value;
        }

        public void SetAttributeValue(string name, string value)
        {
            AttributeValues[name] = value;
        }
    }
}
