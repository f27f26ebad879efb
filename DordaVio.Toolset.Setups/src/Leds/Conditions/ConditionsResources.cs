/*
 * Strongly typed, read-only access to localized strings stored in an embedded resource set. Every
 * string property passes its own key and the shared resourceCulture to ResourceManager.GetString,
 * so the lazily built manager and the Culture setting are the only state, shared by all lookups.
 * The strings cover undo-token messages, such as those ChannelConditionInfo passes to GetUndoToken
 * when setting Value and UserUnit, display text for comparison operands and condition tests, and
 * condition type names.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Resources;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    /// <summary>
    /// GeneratedCode marks the class as produced by the strongly typed resource builder, and
    /// DebuggerNonUserCode lets the debugger step over these accessors.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    public class ConditionsResources
    {
        /// <summary>
        /// Null until the ResourceManager getter first runs, then reused for every lookup.
        /// </summary>
        static ResourceManager resourceMan;

        /// <summary>
        /// Culture used by every lookup; while it is null, GetString falls back to the current
        /// thread's UI culture.
        /// </summary>
        static CultureInfo resourceCulture;

        /// <summary>
        /// No instance is ever needed because every member is static; the suppression covers the
        /// fact that nothing calls this constructor.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ConditionsResources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                // No lock guards this check, so two threads may each build a manager; whichever
                // assignment lands last is kept, and both read the same resources.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    // The base name must match the embedded resource's namespace-qualified name;
                    // if they drift apart, every GetString call throws
                    // MissingManifestResourceException.
                    ResourceManager temp = new ResourceManager("DordaVio.Toolset.Setups.Leds.Conditions.ConditionsResources", typeof(ConditionsResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            // The field is static, so setting it changes the culture of every later lookup through
            // this class for the whole process.
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Nothing is cached per string: each get calls GetString again, so a Culture change shows
        /// up on the next read.
        /// </summary>
        public static string ChangeConditionInfoTypeUndoMessage
        {
            get
            {
                return ResourceManager.GetString("ChangeConditionInfoTypeUndoMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The ChpComparisonOperand_ keys follow the enum member names, one for each of the eight
        /// operands handled in ChpComparisonOperandExtensions.
        /// </summary>
        public static string ChpComparisonOperand_Equal
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_Equal", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_GreaterThan
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_GreaterThan", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_GreaterThanOrEqual
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_GreaterThanOrEqual", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_IsFalse
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_IsFalse", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_IsTrue
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_IsTrue", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_LessThan
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_LessThan", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_LessThanOrEqual
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_LessThanOrEqual", resourceCulture);
            }
        }

        public static string ChpComparisonOperand_NotEqual
        {
            get
            {
                return ResourceManager.GetString("ChpComparisonOperand_NotEqual", resourceCulture);
            }
        }

        /// <summary>
        /// These two keys pair with ConditionTest.Equals and ConditionTest.NotEquals, the only
        /// tests ConditionTestExtensions maps.
        /// </summary>
        public static string ConditionTest_Equals
        {
            get
            {
                return ResourceManager.GetString("ConditionTest_Equals", resourceCulture);
            }
        }

        public static string ConditionTest_NotEquals
        {
            get
            {
                return ResourceManager.GetString("ConditionTest_NotEquals", resourceCulture);
            }
        }

        /// <summary>
        /// Names for the kinds of condition: bit-field channel, channel and system status.
        /// </summary>
        public static string ConditionType_BitFieldChannel
        {
            get
            {
                return ResourceManager.GetString("ConditionType_BitFieldChannel", resourceCulture);
            }
        }

        public static string ConditionType_Channel
        {
            get
            {
                return ResourceManager.GetString("ConditionType_Channel", resourceCulture);
            }
        }

        public static string ConditionType_SystemStatus
        {
            get
            {
                return ResourceManager.GetString("ConditionType_SystemStatus", resourceCulture);
            }
        }

        /// <summary>
        /// The keys ending in UndoToken name undo steps; GetUndoToken receives them, as
        /// ChannelConditionInfo does with SetValueUndoToken and SetUserUnitUndoToken.
        /// </summary>
        public static string SetBitFieldEntryUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetBitFieldEntryUndoToken", resourceCulture);
            }
        }

        public static string SetBitFieldUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetBitFieldUndoToken", resourceCulture);
            }
        }

        public static string SetSourceUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetSourceUndoToken", resourceCulture);
            }
        }

        public static string SetStateUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetStateUndoToken", resourceCulture);
            }
        }

        public static string SetTestUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetTestUndoToken", resourceCulture);
            }
        }

        public static string SetUserUnitUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetUserUnitUndoToken", resourceCulture);
            }
        }

        public static string SetValueUndoToken
        {
            get
            {
                return ResourceManager.GetString("SetValueUndoToken", resourceCulture);
            }
        }
    }
}
