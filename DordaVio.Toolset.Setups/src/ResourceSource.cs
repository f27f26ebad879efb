namespace DordaVio.Toolset.Setups {
  using std = System;

  /// <summary>
  /// Represents an object that provides a resource.
  /// </summary>
  /// <remarks>
  /// <para>
  /// A resource source is element that can be used to provide resources. The called is able to take a resource
  /// source and query it for the resource requested.
  /// </para>
  /// </remarks>  
  public abstract class ResourceSource : SetupElement {

    /// <inheritdoc />
    public abstract ResourceSource Clone();
    /// <summary>
    /// Gets the type of resource this source provides.
    /// </summary>
    /// <value>The type of resource this source provides.</value>
    public abstract std::Type ResourceType { get; }
    /// <summary>
    /// Gets or sets the resource filter of this resource source.
    /// </summary>
    public ViewModels.ResourceFilter Filter { get; set; }
    /// <summary>
    /// Occurs when the source changes.
    /// </summary>
    public event std::EventHandler SourceChanged;
    /// <summary>
    /// Raises the <see cref="SourceChanged"/> event.
    /// </summary>
    protected virtual void OnSourceChanged() {
      // The handler is read twice, so an unsubscribe on another thread between the check and the
      // call could leave a null delegate.
      if (SourceChanged != null) SourceChanged(this, std::EventArgs.Empty);
    }
  }
}
