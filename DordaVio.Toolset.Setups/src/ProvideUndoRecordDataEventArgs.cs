namespace DordaVio.Toolset.Setups {
  using std = System;

  /// <summary>
  /// Provides data for the <see cref="ResourceRequirement{TResourceKey}.ProvideUndoRecordData"/> event.
  /// </summary>
  public class ProvideUndoRecordDataEventArgs : std::EventArgs {
    /// <summary>
    /// Initializes a new instance of the <see cref="ProvideUndoRecordDataEventArgs"/> class.
    /// </summary>
    internal ProvideUndoRecordDataEventArgs() { }

    /// <summary>
    /// Gets or sets the type of the root view model.
    /// </summary>
    public std::Type RootViewModelType {
      get { return m_rootViewModelType; }
      set {
        // Null is allowed and clears the value; any non-null type must implement IRootViewModel.
        if (value != null && !typeof(ViewModels.IRootViewModel).IsAssignableFrom(value))
          throw new std::ArgumentException("The type must derive from IRootViewModel", "value");
        m_rootViewModelType = value;
      }
    }
    private std::Type m_rootViewModelType;
    /// <summary>
    /// Gets or sets the state that the undo/redo record should save.
    /// </summary>
    /// <value>The state.</value>
    public object State { get; set; }
  }
}
