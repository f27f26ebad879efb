using System;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Registers a root <see cref="IViewModel"/> for the specific <see cref="SetupElement"/> in a
    /// particular setup. Root view models apply to the top-level <see cref="SetupElement"/> being
    /// edited, not the sub-nodes within it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RegisterRootViewModelAttribute : Attribute
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="RegisterRootViewModelAttribute"/> type
        /// using the specified <see cref="Type"/>.
        /// </summary>
        /// <param name="modelType">A <see cref="Type"/> that represents the model being edited.</param>
        /// <param name="rootViewModelType">A <see cref="Type"/> that represents the view model editing the model.</param>
        public RegisterRootViewModelAttribute(Type modelType, Type rootViewModelType)
        {
            if (modelType == null)
                throw new ArgumentNullException("modelType");
            if (rootViewModelType == null)
                throw new ArgumentNullException("rootViewModelType");
            ModelType = modelType;
            // Null is rejected here so CreateInstance never passes a null type to Activator.
            RootViewModelType = rootViewModelType;
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="IRootViewModel"/> type based
        /// on this attribute.
        /// </summary>
        /// <param name="navigator">The <see cref="ISetupNavigator"/> managing the setup experience.</param>
        /// <param name="linkedElement">The <see cref="SetupElement"/> to edit.</param>
        /// <returns>
        /// An <see cref="IRootViewModel"/> instance that can be used to edit the specified element.
        /// </returns>
        public IRootViewModel CreateInstance(ISetupNavigator navigator, SetupElement linkedElement)
        {
            // The view model type must expose a public constructor taking (ISetupNavigator,
            // SetupElement) in that order, or this throws at runtime; the cast throws if the
            // created object is not an IRootViewModel.
            return (IRootViewModel)Activator.CreateInstance(RootViewModelType, navigator, linkedElement);
        }

        /// <summary>
        /// Gets the <see cref="Type"/> that represents the <see cref="SetupElement"/> for which a
        /// root <see cref="IViewModel"/> applies..
        /// </summary>
        /// <returns>
        /// The <see cref="Type"/> of the <see cref="SetupElement"/> being edited by the
        /// <see cref="IRootViewModel"/> in the native type system.
        /// </returns>
        public Type ModelType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="Type"/> that represents the <see cref="IRootViewModel"/> for which this
        /// applies.
        /// </summary>
        /// <returns>
        /// The <see cref="Type"/> of the root <see cref="IViewModel"/> in the native type system.
        /// </returns>
        public Type RootViewModelType
        {
            get;
            private set;
        }
    }
}
