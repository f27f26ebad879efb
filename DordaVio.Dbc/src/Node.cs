namespace DordaVio.Dbc
{
    /// <summary>
    /// DBC node class
    /// </summary>
    public class Node : DbcElement
    {
        /// <summary>
        /// Null node name
        /// </summary>
        public const string NullNodeName = "Unknown";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbcFile">DbcFile this node belongs to</param>
        /// <param name="name">Name</param>
        public Node(DbcFile dbcFile, string name)
            : base(dbcFile, ElementType.Node, name) { }

        /// <summary>
        /// Get node full name from custom attributes
        /// </summary>
        public string FullName
        {
            get
            {
                string fullName;
                // TryGetValue leaves fullName null when the attribute is absent; both that and an
                // empty attribute value fall back to Name, so the full name is never empty unless
                // Name is.
                AttributeValues.TryGetValue(CustomAttributes.NodeFullName, out fullName);

                if (!string.IsNullOrEmpty(fullName))
                {
                    return fullName;
                }
                else
                {
                    return Name;
                }
            }
        }
    }
}
