/*
 * Abstract base that fixes an attribute's type and name in its constructor; neither can be
 * reassigned afterwards.
 */
namespace DordaVio.Dbc
{
    public abstract class DbcAttribute
    {
        protected DbcAttribute(AttributeType attributeType, string name)
        {
            AttributeType = attributeType;
            Name = name;
        }

        public AttributeType AttributeType { get; private set; }

        public string Name { get; private set; }
    }
}
