/*
 * In-memory model of a DBC database, holding nodes keyed by name, messages keyed by numeric
 * identifier and environment variables. It also keeps attribute definitions grouped per element
 * type, plus file-level defaults and values stored as raw strings. The constructor creates a
 * definition dictionary for each of the five element type keys, so code that indexes Attributes by
 * those keys finds one already there. Elements call GetDefaultAttributeValue when they lack a
 * value of their own, so the defaults here are shared by every element in the file.
 */
using DordaVio.Toolset;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.Dbc
{
    public class DbcFile
    {
        public DbcFile()
        {
            Nodes = new Dictionary<string, Node>();
            Messages = new Dictionary<uint, Message>();
            Attributes = new Dictionary<ElementType, Dictionary<string, DbcAttribute>>();
            Attributes[ElementType.Node] = new Dictionary<string, DbcAttribute>();
            Attributes[ElementType.Message] = new Dictionary<string, DbcAttribute>();
            Attributes[ElementType.Signal] = new Dictionary<string, DbcAttribute>();
            Attributes[ElementType.EnvironmentVariable] = new Dictionary<string, DbcAttribute>();
            Attributes[ElementType.All] = new Dictionary<string, DbcAttribute>();
            AttributeDefaults = new Dictionary<string, string>();
            AttributeValues = new Dictionary<string, string>();
            EnvironmentVariables = new Dictionary<string, EnvironmentVariable>();
        }

        public string Version { get; set; }

        public int BaudRate
        {
            get
            {
                // A missing key, empty text or unparseable text all give 0. For example, "500000"
                // gives 500000 and "fast" gives 0.
                string baudRate = string.Empty;
                AttributeValues.TryGetValue("Baudrate", out baudRate);
                int i = 0;

                if (!string.IsNullOrEmpty(baudRate) && !int.TryParse(baudRate, out i))
                {
                    i = 0;
                }

                return i;
            }
        }

        public Dictionary<string, Node> Nodes { get; private set; }

        public Dictionary<uint, Message> Messages { get; private set; }

        public Dictionary<ElementType, Dictionary<string, DbcAttribute>> Attributes { get; private set; }

        public Dictionary<string, string> AttributeDefaults { get; private set; }

        public Dictionary<string, string> AttributeValues { get; private set; }

        public Dictionary<string, EnvironmentVariable> EnvironmentVariables { get; private set; }

        public T? GetDefaultAttributeValue<T>(string name) where T : struct
        {
            T? value = null;
            string defaultValue;

            // An empty default counts as absent and yields null instead of a conversion attempt.
            if (AttributeDefaults.TryGetValue(name, out defaultValue) && !string.IsNullOrEmpty(defaultValue))
            {
                value = (T)Convert.ChangeType(defaultValue, typeof(T), CultureInfo.InvariantCulture);
            }

            return value;
        }
    }
}
