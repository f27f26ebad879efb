namespace DordaVio.Toolset.Actions
{
  using System;

  /// <summary>
  /// Provide a mechanism to set the location of the XAML based action descriptions.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ActionsDescriptionLocationAttribute : Attribute
  {
    /// <summary>
    /// Initialise a new instance of the <see cref="ActionsDescriptionLocationAttribute"/> class.
    /// </summary>
    /// <param name="locationOfActions">
    /// The location of the actions.
    /// </param>
    public ActionsDescriptionLocationAttribute(string locationOfActions)
    {
      // An empty string is rejected as well as null, and both raise ArgumentNullException rather
      // than ArgumentException.
      if(string.IsNullOrEmpty(locationOfActions))
      {
        throw new ArgumentNullException(nameof(locationOfActions));
      }

      // The setter is private, so the location is fixed once the attribute is built and every
      // instance holds a non-empty value.
      LocationOfActions = locationOfActions;
    }

    /// <summary>
    /// Gets the location of actions descriptions.
    /// </summary>
    public string LocationOfActions { get; private set; }
  }

  /// <summary>
  /// Provides a mechanism to register metadata action view-model.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class RegisterMetadataActionViewModelAttribute : Attribute
  {
    /// <summary>
    /// Initialise a new instance of the <see cref="RegisterMetadataActionViewModelAttribute"/> class.
    /// </summary>
    /// <param name="modelType">
    /// The model type.
    /// </param>
    /// <param name="viewModelType">
    /// The view-model type.
    /// </param>
    public RegisterMetadataActionViewModelAttribute(Type modelType, Type viewModelType)
    {
      // Multiple registrations are allowed per assembly, and each must name both types; nothing
      // here checks that the pair are related or that a model is registered only once.
      if(modelType == null)
      {
        throw new ArgumentNullException(nameof(modelType));
      }

      if(viewModelType == null)
      {
        throw new ArgumentNullException(nameof(viewModelType));
      }

      ModelType = modelType;
      ViewModelType = viewModelType;
    }

    /// <summary>
    /// Gets the model type.
    /// </summary>
    public Type ModelType { get; private set; }

    /// <summary>
    /// Gets the view-model type.
    /// </summary>
    public Type ViewModelType { get; private set; }
  }
}
