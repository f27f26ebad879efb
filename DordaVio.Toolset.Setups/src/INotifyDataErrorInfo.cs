using System;
using System.Collections;


namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that represents the change in Error Information on a Dependency Object
    /// </summary>
    public interface INotifyDataErrorInfo
    {
        /// <summary>
        /// Bool determines whether a dependency object has an error of type DataError
        /// </summary>
        bool HasErrors { get;}

        /// <summary>
        /// Event that occurs on the change in the Data Error Information of a DependencyObject
        /// </summary>
        event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Get's the list of errors for a specified property
        /// </summary>
        /// <param name="propertyName"> The property name</param>
        /// <returns>The list of errors for the propertyName</returns>
        IEnumerable GetErrors (string propertyName);
    }
}
