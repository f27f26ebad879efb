using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a view model for a special view located at an individual setup element (not derivative thereof) that indicates
    /// the current navigation has failed. To detail the reason for the failure, visual elements can be bound to properties
    /// like <see cref="Title"/> and <see cref="Description"/>.
    /// </summary>
    [DefaultView(typeof (NavigationErrorView))]
    public class NavigationErrorRootViewModel : IRootViewModel
    {
        /// <summary>
        /// The error details are computed once here, so every property is fixed after construction.
        /// </summary>
        internal NavigationErrorRootViewModel(NavigationError error, SetupElement target)
        {
            Error = error;
            Target = target;

            PopulateErrorDetails();
        }

        #region Implementation of IRootViewModel

        /// <summary>
        /// Every state maps to this same instance.
        /// </summary>
        public object GetViewModelForState(object state)
        {
            // No state memory
            return this;
        }

        /// <summary>
        /// Translates a setup element to an individual view model, or the same object.
        /// </summary>
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            // No sub elements at all are supported, there is only this error to show about the single target
            viewModel = this;
            // Every sub-element gets the same journal label.
            label = NavigationResources.NavigationFailed_JournalLabel;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A value indicating the type of navigation error detected.
        /// </summary>
        public NavigationError Error { get; private set; }

        /// <summary>
        /// True if the navigation failed for a system reason rather than because the content is hidden or protected.
        /// </summary>
        public bool IsSystemError { get; private set; }

        /// <summary>
        /// A short title appropriate to describe the navigation error, usually intended to be displayed immediately.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// The resource name associated with the failed navigation, or an empty string if there was not one.
        /// </summary>
        public string ResourceName { get; private set; }
        
        /// <summary>
        /// A more detailed description of the error, indended to be displayed either on a tooltip, or after other content
        /// when the user has requested further information.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The element the user attempted to navigate to.
        /// </summary>
        public SetupElement Target { get; private set; }

        #endregion

        #region Private Utility Methods

        /// <summary>
        /// Walks up from the target itself through its parents to the nearest Resource. Returns
        /// null if there is none or if the target is null.
        /// </summary>
        private static Resource GetResource(SetupElement target)
        {
            Resource resource = null;

            for (SetupElement current = target; current != null; current = current.Parent)
            {
                resource = current as Resource;
                if (resource != null)
                    break;
            }

            return resource;
        }

        private void PopulateErrorDetails()
        {
            // Defaults to a system error. Only the hidden and protected cases clear this flag.
            IsSystemError = true;

            // Most of these errors require a resource
            Resource resource = GetResource(Target);

            switch (Error)
            {
                case NavigationError.NothingSelected:
                    Title = Shell.Properties.Resources.NavigationError_NothingSelected_Title;
                    Description = Shell.Properties.Resources.NavigationError_NothingSelected_Description;
                    break;
                case NavigationError.ElementNotInUse:
                    Title = Shell.Properties.Resources.NavigationError_ElementNotInUse_Title;

                    // Falls back to a resource-less text when no Resource encloses the target.
                    Description = String.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Shell.Properties.Resources.NavigationError_ElementNotInUse_DescriptionFormat,
                        resource != null
                            ? resource.Name
                            : Shell.Properties.Resources.NavigationError_ElementNotInUse_Description_NoResource);
                    break;
                case NavigationError.NoViewModelsRegistered:
                    Title = Shell.Properties.Resources.NavigationError_NoViewModelsRegistered_Title;

                    string initialResourceName;
                    string automationRules;

                    if (resource != null)
                    {
                        initialResourceName = resource.Name;
                        automationRules =
                            Shell.Properties.Resources.NavigationError_NoViewModelsRegistered_Description_ResourceDescription;
                    }
                    else
                    {
                        // An empty name is passed to the format when no resource exists, so the
                        // format always receives both arguments.
                        initialResourceName = String.Empty;
                        automationRules =
                            Shell.Properties.Resources.NavigationError_NoViewModelsRegistered_Description_NoResourceDescription;
                    }

                    Description = String.Format
                        (System.Globalization.CultureInfo.CurrentCulture,
                         Shell.Properties.Resources.NavigationError_NoViewModelsRegistered_DescriptionFormat,
                         initialResourceName,
                         automationRules);
                    break;
                case NavigationError.AncestorNodeIsHidden:
                    Title = Shell.Properties.Resources.NavigationError_AncestorNodeIsHidden_Title;
                    // A hidden ancestor is a content condition, not a system failure.
                    IsSystemError = false;
                    // ResourceName and Description stay unset when there is no enclosing resource.
                    if (resource != null)
                    {
                        ResourceName = resource.Name;
                        Description = resource.GetDisplayDescription();
                    }
                    break;
                case NavigationError.Protected:
                    Title = Shell.Properties.Resources.NavigationError_Protected_Title;
                    // Protected sets only a title, with no description or resource name.
                    IsSystemError = false;
                    break;
                default:
                    // An unrecognised error value throws, so a new NavigationError member must be
                    // added here.
                    throw new UnexpectedEnumValueException("Error", (int) Error, typeof (NavigationError));
            }
        }

        #endregion
    }
}
