/*
 * Shows a dialog that lists the resource keys of one key type that the setup can resolve, sorted
 * by name, and lets the user pick one and confirm it with OK or a double click. The list is the
 * default collection view over those keys. Its filter combines the text filter with rules on
 * protected content, diagnostic resources and an optional resource filter. Changing any of these
 * inputs refreshes the view. The view's current item decides whether OK is enabled, and the window
 * binds to itself as its data context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels
{
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public partial class ChooseResourceWindow : Window, INotifyPropertyChanged
  {
    private static readonly PropertyChangedEventArgs s_showAllChangedEventArgs = new PropertyChangedEventArgs("ShowAll");
    private static readonly PropertyChangedEventArgs s_showDiagnosticResourcesChangedEventArgs = new PropertyChangedEventArgs("ShowDiagnosticResources");

    private readonly NameFilter m_filter;
    private readonly Setup m_setup;
    private readonly ICollectionView m_namesView;
    private bool m_showAll;
    private bool m_showDiagnosticResources;
    private bool m_showProtectedContent;
    private ResourceFilter m_resourceFilter;

    public ChooseResourceWindow(Type resourceKeyType, string resourceTypeNameInUI, Setup setup)
    {
      // An empty name is rejected as well as null, and both raise ArgumentNullException;
      // resourceKeyType is not checked.
      if (string.IsNullOrEmpty(resourceTypeNameInUI)) { throw new ArgumentNullException("resourceTypeNameInUI"); }
      if (setup == null) { throw new ArgumentNullException("setup"); }
      InitializeComponent();
      Title = string.Format(
        CultureInfo.CurrentCulture,
        Properties.Resources.ChooseResourceWindowTitle,
        resourceTypeNameInUI);
      OkCommand = new ParameterlessCommand(OnOk);

      m_filter = new NameFilter();
      // The handler reads m_namesView only when it runs, so it depends on the filter not raising
      // FilterChanged before the view is assigned below.
      m_filter.FilterChanged += (sender, args) => m_namesView.Refresh();
      m_setup = setup;
      var protectionCode = m_setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
      // Protected resources are shown only when the setup resolves a channel protection code and
      // the metadata context allows that code; with no protection code they stay hidden.
      m_showProtectedContent = protectionCode == null ? false : MetadataContext.Current.ShowProtectedContent(protectionCode.Code);
      // Only the starting value comes from the global diagnostic options; the
      // ShowDiagnosticResources property can change it afterwards.
      m_showDiagnosticResources = MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResources;
      // OrderBy is deferred, so the keys are fetched and sorted each time Names is enumerated.
      Names = m_setup
        .GetResolvableResourceKeys(resourceKeyType)
        .OrderBy(resourceKey => resourceKey.Name, NaturalStringComparer.Instance);
      // The filter and the CurrentChanged handler are attached to the default view, which is the
      // view shared by bindings to Names.
      m_namesView = CollectionViewSource.GetDefaultView(Names);
      m_namesView.Filter = DoesNamePassFilter;
      m_namesView.CurrentChanged += Names_CurrentChanged;
      // The current item may already be set when the view is created, so the OK state is set here
      // as well as on later changes.
      UpdateWhetherOkCommandEnabled();

      DataContext = this;
    }

    public NameFilter Filter { get { return m_filter; } }

    public ResourceFilter ResourceFilter
    {
      get { return m_resourceFilter; }
      set
      {
        if (m_resourceFilter != value)
        {
          m_resourceFilter = value;
          // ShowAllVisibility is derived from this property, which raises no notification for
          // itself.
          OnPropertyChanged(new PropertyChangedEventArgs("ShowAllVisibility"));
          m_namesView.Refresh();
        }
      }
    }

    public bool ShowDiagnosticResources
    {
      get
      {
        return m_showDiagnosticResources;
      }
      set
      {
        if (m_showDiagnosticResources != value)
        {
          m_showDiagnosticResources = value;
          OnPropertyChanged(s_showDiagnosticResourcesChangedEventArgs);
          m_namesView.Refresh();
        }
      }
    }

    public bool ShowAll
    {
      get
      {
        return m_showAll;
      }
      set
      {
        if (m_showAll != value)
        {
          m_showAll = value;
          OnPropertyChanged(s_showAllChangedEventArgs);
          // Refresh runs DoesNamePassFilter again for every key.
          m_namesView.Refresh();
        }
      }
    }

    public Visibility ShowAllVisibility
    {
      get
      {
        // Hidden keeps the layout space of the show-all control when no resource filter is set.
        return ResourceFilter == null ? Visibility.Hidden : Visibility.Visible;
      }
    }

    public ParameterlessCommand OkCommand { get; private set; }

    public IEnumerable<ResourceKey> Names { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
    {
      var handler = PropertyChanged;
      if (handler != null) { handler(this, args); }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      FilteringListBox.Focus();
    }

    private void Names_CurrentChanged(object sender, EventArgs e)
    {
      UpdateWhetherOkCommandEnabled();
    }

    private void UpdateWhetherOkCommandEnabled()
    {
      var resourceKey = m_namesView.CurrentItem as ResourceKey;
      // OK is disabled when nothing is current, for example when the filter hides every key.
      OkCommand.IsExecuteDisabled = resourceKey == null;
    }

    private void OnOk()
    {
      DialogResult = true;
      Close();
    }

    /// <summary>
    /// Checks run in order: a non-empty name that matches the text filter, then no protected
    /// resource unless protected content is allowed, then at least one non-diagnostic resource
    /// unless diagnostics are shown, then the resource filter unless ShowAll is set. For example, a
    /// key with one diagnostic and one normal resource passes the diagnostic check, but a key with
    /// no resources fails it.
    /// </summary>
    private bool DoesNamePassFilter(object item)
    {
      bool passes = false;
      var resourceKey = item as ResourceKey;
      if (resourceKey != null && !string.IsNullOrEmpty(resourceKey.Name) && Filter.IsMatch(resourceKey.Name))
      {
        passes = true;
        IEnumerable<Resource> resources = null;
        if (!m_showProtectedContent)
        {
          resources = m_setup.GetAllResourcesMatchingKey(resourceKey);
          passes = !resources.Any(resource => resource.IsProtected);
        }
        if (passes)
        {
          if (!ShowDiagnosticResources)
          {
            // The resources are looked up once and reused by both checks.
            if (resources == null) { resources = m_setup.GetAllResourcesMatchingKey(resourceKey); }
            passes = resources.Any(resource => !resource.IsDiagnostic);
          }
          if (passes && ResourceFilter != null && !ShowAll)
          {
            passes = ResourceFilter.PassesFilter(m_setup, resourceKey);
          }
        }
      }
      return passes;
    }

    private void FilteringListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // A double click confirms through the same command as the OK button.
      OkCommand.Execute(null);
    }
  }
}
