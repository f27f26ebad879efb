using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Markup;
using System.Reflection;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions
{
    #region EquationDefinitions class

    /// <summary>
    /// Holds the definitions for functions and operators for equations. 
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    static class EquationDefinitions
    {
        #region Constants

        /// <summary>
        /// Name of the function to choose a value by its index. 
        /// </summary>
        public const string ChooseFunctionName = "choose";

        /// <summary>
        /// Name of the function to get a value of a constant by its name. 
        /// </summary>
        public const string ConstantFunctionName = "constant";

        /// <summary>
        /// Name of the function to get a value of a lut-entry by its name and an index. 
        /// </summary>
        public const string LutFunctionName = "lut";

        /// <summary>
        /// Equation used for new UUTs. 
        /// </summary>
        public const string DefaultEquation = "0";

        #endregion

        #region Member variables

        /// <summary>
        /// Each table is filled from its embedded XAML resource on first read and is null until
        /// then.
        /// </summary>
        static Dictionary<string, EquationFunction> s_functions;
        static Dictionary<string, EquationFunction> s_operators;
        static Dictionary<string, EquationFunction> s_registerOperators;
        /// <summary>
        /// Characters that end an identifier in an equation. The space and '@' are included along
        /// with the operator characters.
        /// </summary>
        static readonly char[] s_delimiters = { '-', '+', '!', '*', '/', '~', '=', '>', '<', '&', '^', '|', ' ', '@' };
        /// <summary>
        /// Register names offered after '@'; the array is shared, so callers that change an element
        /// change it for everyone.
        /// </summary>
        static string[] s_registers = { "a0", "a1", "a2", "a3", "a4", "a5", "a6" };

        #endregion

        #region Properties

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <value>
        /// The functions.
        /// </value>
        public static Dictionary<string, EquationFunction> Functions
        {
            get
            {
                // Lazy load without locking: two threads reading at the same moment could both
                // build the table, so first use is expected on one thread.
                if (s_functions == null)
                {
                    s_functions = new Dictionary<string, EquationFunction>();
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // The resource name must match the file's default namespace plus folder path.
                    // If it does not, the stream is null and XamlReader.Load throws.
                    using (Stream functionStream = assembly.GetManifestResourceStream("DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions.Functions.xaml"))
                    {
                        // The root element of the XAML must be an EquationFunctionCollection, or
                        // the cast throws.
                        var functions = (EquationFunctionCollection)XamlReader.Load(functionStream);
                        foreach (EquationFunction function in functions)
                        {
                            // Add throws on a repeated Name, so each function name may appear only
                            // once in the resource. The lookup is case-sensitive, and callers
                            // lower-case names before looking them up.
                            s_functions.Add(function.Name, function);
                        }
                    }
                }
                return s_functions;
            }
        }

        /// <summary>
        /// Gets the operators.
        /// </summary>
        /// <value>
        /// The operators.
        /// </value>
        public static Dictionary<string, EquationFunction> Operators
        {
            get
            {
                if (s_operators == null)
                {
                    // The table is assigned before loading. If the XAML fails, later reads see a
                    // partly filled or empty table rather than retrying.
                    s_operators = new Dictionary<string, EquationFunction>();
                    using (Stream operatorStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions.Operators.xaml"))
                    {
                        var operators = (EquationFunctionCollection)XamlReader.Load(operatorStream);
                        foreach (EquationFunction function in operators)
                        {
                            // A repeated operator name in the resource makes Add throw.
                            s_operators.Add(function.Name, function);
                        }
                    }
                }
                return s_operators;
            }
        }

        /// <summary>
        /// Gets the delimiters.
        /// </summary>
        /// <value>
        /// The delimiters.
        /// </value>
        public static char[] Delimiters
        {
            get
            {
                return s_delimiters;
            }
        }

        /// <summary>
        /// Gets the registers.
        /// </summary>
        /// <value>
        /// The registers.
        /// </value>
        public static string[] Registers
        {
            get
            {
                return s_registers;
            }
        }

        /// <summary>
        /// Gets the register operators. 
        /// </summary>
        public static Dictionary<string, EquationFunction> RegisterOperators
        {
            get
            {
                if (s_registerOperators == null)
                {
                    // Same lazy pattern as Functions; register operators are kept apart so a
                    // register name cannot clash with a function of the same name.
                    s_registerOperators = new Dictionary<string, EquationFunction>();
                    using (Stream functionStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions.RegisterOperators.xaml"))
                    {
                        var functions = (EquationFunctionCollection)XamlReader.Load(functionStream);
                        foreach (EquationFunction function in functions)
                        {
                            s_registerOperators.Add(function.Name, function);
                        }
                    }
                }
                return s_registerOperators;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Tries to find the method by its name and its type. 
        /// </summary>
        /// <param name="type">The method type. </param>
        /// <param name="name">The name of the method. </param>
        /// <param name="function">The found function. </param>
        /// <returns></returns>
        public static bool TryFindFunction(MethodType type, string name, out EquationFunction function)
        {
            bool result = false;
            function = null;
            switch (type)
            {
                case MethodType.Channel:
                case MethodType.Constant:
                case MethodType.Lut:
                case MethodType.Function:
                    // Channels, constants and lookup tables share the function table, so their
                    // help entries ("constant", "lut") must be defined in Functions.xaml.
                    result = Functions.TryGetValue(name, out function);
                    break;
                case MethodType.Operator:
                    result = Operators.TryGetValue(name, out function);
                    break;
                case MethodType.Register:
                    result = RegisterOperators.TryGetValue(name, out function);
                    break;
                default:
                    // Any MethodType added later must get a case here, or lookups for it throw.
                    throw new DordaVio.UnexpectedEnumValueException("type", (int)type, typeof(MethodType));
            }
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Describes a function used in an equation.
    /// </summary>
    [ContentProperty("Parameters")]
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EquationFunction
    {
        #region Member variables

        string m_syntax;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the syntax.
        /// </summary>
        /// <value>
        /// The syntax.
        /// </value>
        public string Syntax
        {
            get
            {
                // An empty Syntax from the XAML counts as unset, so the text is built from the
                // name and parameters. For example, name "lut" with parameters "name" and "index"
                // gives "lut(name, index)".
                if (string.IsNullOrEmpty(m_syntax))
                {
                    var parameterNames = new List<string>();
                    if (Parameters != null)
                    {
                        parameterNames.AddRange(from p in Parameters select p.Name);
                    }
                    // The built text is cached. Parameters added after the first read do not show
                    // up unless Syntax is reset to null or empty.
                    m_syntax = Name + OpenBracket + string.Join(", ", parameterNames) + CloseBracket;
                }
                return m_syntax;
            }
            set 
            { 
                m_syntax = value; 
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public EquationParameterCollection Parameters { get; private set; }

        /// <summary>
        /// Gets or sets the open bracket used in the equation.
        /// </summary>
        /// <value>
        /// The open bracket.
        /// </value>
        public string OpenBracket { get; set; }

        /// <summary>
        /// Gets or sets the close bracket used in the equation.
        /// </summary>
        /// <value>
        /// The close bracket.
        /// </value>
        public string CloseBracket { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="EquationFunction"/> class.
        /// </summary>
        public EquationFunction()
        {
            // Defaults to round brackets; the XAML can override them, for example with empty
            // brackets for operators.
            OpenBracket = "(";
            CloseBracket = ")";
            // Parameters has a private setter. XAML fills it through the ContentProperty by adding
            // to this instance, so it must exist before loading.
            Parameters = new EquationParameterCollection();
        }
        #endregion
    }

    /// <summary>
    /// Describes a parameter of a <see cref="EquationFunction"/>.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EquationParameter
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }
        #endregion
    }

    /// <summary>
    /// This type holds all parameters for all equation functions. 
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EquationParameterCollection : System.Collections.ObjectModel.ObservableCollection<EquationParameter>
    {
    }

    /// <summary>
    /// This type holds all equation functions. 
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EquationFunctionCollection : System.Collections.ObjectModel.ObservableCollection<EquationFunction>
    {
    }
    #endregion
}
