using System;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Specifies the <see cref="Type"/> of the <see cref="SetupElement"/>
    /// being edited by the view model.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class EditingNodeAttribute : Attribute
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="EditingNodeAttribute"/> type
        /// using the specified <see cref="Type"/>.
        /// </summary>
        /// <param name="nodeType">
        /// A <see cref="Type"/> that represents the settings type the implementation owner model.
        /// </param>
        public EditingNodeAttribute(Type nodeType)
        {
            // A null type is rejected up front so readers of NodeType never have to handle null.
            if (nodeType == null)
                throw new ArgumentNullException("nodeType");
            // Only the type is stored; nothing here checks that it derives from SetupElement.
            NodeType = nodeType;
        }

        /// <summary>
        /// Gets a <see cref="Type"/> that represents the
        /// <see cref="SetupElement"/> being edited by the model.
        /// </summary>
        /// <returns>
        /// The <see cref="Type"/> of the model in the
        /// native type system.
        /// </returns>
        public Type NodeType
        {
            get;
            private set;
        }
    }
}
