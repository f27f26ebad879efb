using System;
using System.Collections.Generic;
using System.Globalization;
using QWhale.Syntax;
using QWhale.Syntax.CodeCompletion;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    #region EquationListMember class

    /// <summary>
    /// This member is used to describe a function in an equation. 
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    class EquationListMember : ListMember
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="EquationListMember"/> class.
        /// </summary>
        public EquationListMember()
        {
            // Matches the single image in the shared empty image list.
            ImageIndex = 0;
            OpenBracket = "(";
            CloseBracket = ")";
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the open bracket used in the member definition.
        /// </summary>
        /// <value>
        /// The open bracket.
        /// </value>
        public string OpenBracket { get; set; }

        /// <summary>
        /// Gets or sets the close bracket used in the member definition.
        /// </summary>
        /// <value>
        /// The close bracket.
        /// </value>
        public string CloseBracket { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// Gets the description of this member. If the parameter that the FunctionEditor cursor
        /// currently is in defines a name and description, then this description is returned. 
        /// Otherwise the description of the whole member is returned. 
        /// </summary>
        public override string Description
        {
            get
            {
                string description = base.Description;
                // Inside a valid parameter that has a name and a description, only that
                // parameter's help is shown; inside any other, the member description is.
                if (Parameters != null && CurrentParamIndex >= 0 && CurrentParamIndex < Parameters.Count)
                {
                    var param = Parameters[CurrentParamIndex];
                    if (!string.IsNullOrEmpty(param.Name) && !string.IsNullOrEmpty(param.Description))
                    {
                        // Invariant culture keeps the "name: text" format the same on every
                        // locale.
                        description = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", param.Name, param.Description);
                    }
                }
                else
                {
                    description = base.Description;
                }
                return description;
            }
            set
            {
                base.Description = value;
            }
        }

        /// <summary>
        /// Gets a string that defines the parameter syntax of this member. 
        /// </summary>
        /// <param name="useHtmlFormatting">true, if the current parameter should be displayed in bold. </param>
        /// <returns></returns>
        public override string GetParamText(bool useHtmlFormatting)
        {
            var syntax = string.Empty;
            if (Parameters != null)
            {
                var paramList = new List<string>();
                for (int i = 0; i < Parameters.Count; i++)
                {
                    // The current parameter is shown in bold only when HTML formatting is asked
                    // for; plain text lists all parameters the same way.
                    if (!useHtmlFormatting || i != CurrentParamIndex)
                    {
                        paramList.Add(Parameters[i].Text);
                    }
                    else
                    {
                        paramList.Add(SyntaxConsts.DefaultBoldTag + Parameters[i].Text + SyntaxConsts.DefaultBoldEndTag);
                    }
                }
                syntax = OpenBracket + string.Join(", ", paramList) + CloseBracket;
            }
            else
            {
                // A member with no parameters still shows its brackets, for example "()";
                // operators with empty brackets show nothing.
                syntax = OpenBracket + CloseBracket;
            }
            return syntax;
        }
        #endregion
    }

    #endregion
}
