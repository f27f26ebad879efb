/*
 * Holds, as string constants, the DBC keywords that begin section and element lines, plus the
 * names of attribute value types.
 */
namespace DordaVio.Dbc
{
    public static class Tokens
    {
        public const string Version = "VERSION";
        public const string NewSymbols = "NS_ :";
        public const string BitTiming = "BS_:";
        public const string Nodes = "BU_:";
        /// <summary>
        /// Attribute is a prefix of AttributeDefaultValue, and AttributeValue is a prefix of both,
        /// so a prefix match must try the longer token first.
        /// </summary>
        public const string Attribute = "BA_DEF_";
        public const string AttributeDefaultValue = "BA_DEF_DEF_";
        public const string AttributeValue = "BA_";
        public const string Comment = "CM_";
        public const string EnvironmentVariable = "EV_";
        public const string EnvironmentVariableData = "ENVVAR_DATA_";
        public const string Node = "BU_";
        public const string Message = "BO_";
        /// <summary>
        /// Starts with Message's "BO_", so the same ordering concern applies.
        /// </summary>
        public const string MessageTransmitter = "BO_TX_BU_";
        public const string Signal = "SG_";
        public const string SignalGroup = "SIG_GROUP_";
        public const string SignalType = "SGTYPE_";
        public const string ValueDescription = "VAL_";
        /// <summary>
        /// Starts with ValueDescription's "VAL_".
        /// </summary>
        public const string ValueTable = "VAL_TABLE_";
        public const string Enum = "ENUM";
        public const string Float = "FLOAT";
        public const string Hex = "HEX";
        public const string Integer = "INT";
        public const string String = "STRING";
    }
}
