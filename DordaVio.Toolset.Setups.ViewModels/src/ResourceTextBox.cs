/*
 * A WPF templated control for editing a ResourceKey-valued Key through a text box part and a
 * browse button part. Whenever Key changes, the key's name is copied into the text box and a
 * bubbling KeyChanged event is raised. When the text box loses focus, the typed name becomes a new
 * key, built by constructing ResourceType with that name. The browse button opens
 * ChooseResourceWindow with ResourceType, Setup and Filter, preselects the current Key, and
 * assigns the chosen item when the dialog is accepted. Template parts are looked up lazily and
 * cached, and OnApplyTemplate wires their handlers and syncs the text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DordaVio.Toolset.Setups;

#region Properties, Events

#pragma warning disable 1591

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Obsolete - Moved to DordaVio.Toolset.Metadata.Core.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [TemplatePart(Name= "PART_BrowseButton", Type=typeof(Button) )]
    [TemplatePart(Name= "PART_TextBox", Type=typeof(TextBox))]
    public class ResourceTextBox : Control
    {
        #region Static Construction

        /// <summary>
        /// Registers every dependency property and routed event once per type, before any instance
        /// exists. Key binds two-way by default, so a bound source receives keys that are typed or
        /// chosen without setting the binding mode. The DefaultStyleKey override makes WPF look up
        /// the default style keyed by this type.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ResourceTextBox()
        {
            KeyProperty = DependencyProperty.Register( "Key",
                typeof(ResourceKey), typeof(ResourceTextBox),
                new FrameworkPropertyMetadata( default(ResourceKey), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                        OnKeyChanged ) );
            // The validate callback runs on every assignment, and WPF rejects a value it refuses
            // by throwing ArgumentException from SetValue.
            ResourceTypeProperty = DependencyProperty.Register( "ResourceType",
                typeof(Type), typeof(ResourceTextBox),
                new FrameworkPropertyMetadata( OnResourceTypeChanged ),
                OnValidateResourceType );
            SetupProperty = DependencyProperty.Register( "Setup",
                typeof(Setup), typeof(ResourceTextBox),
                new FrameworkPropertyMetadata( OnSetupChanged ) );
            FilterProperty = DependencyProperty.Register( "Filter",
                typeof(ResourceFilter), typeof(ResourceTextBox),
                new FrameworkPropertyMetadata( OnFilterChanged ) );
            KeyChangedEvent = EventManager.RegisterRoutedEvent( "KeyChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResourceTextBox) );
            ResourceTypeChangedEvent = EventManager.RegisterRoutedEvent( "ResourceTypeChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResourceTextBox) );
            SetupChangedEvent = EventManager.RegisterRoutedEvent( "SetupChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResourceTextBox) );
            FilterChangedEvent = EventManager.RegisterRoutedEvent( "FilterChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResourceTextBox) );
            DefaultStyleKeyProperty.OverrideMetadata( typeof(ResourceTextBox),
                new FrameworkPropertyMetadata( typeof(ResourceTextBox) ) );
        }

        public static readonly DependencyProperty KeyProperty;
        public static readonly DependencyProperty ResourceTypeProperty;
        public static readonly DependencyProperty SetupProperty;
        public static readonly DependencyProperty FilterProperty;

        public static readonly RoutedEvent KeyChangedEvent;
        public static readonly RoutedEvent ResourceTypeChangedEvent;
        public static readonly RoutedEvent SetupChangedEvent;
        public static readonly RoutedEvent FilterChangedEvent;

        #endregion

        #region Properties

        public ResourceKey Key
        {
            get { return (ResourceKey) GetValue( KeyProperty ); }
            set { SetValue( KeyProperty, value ); }
        }

        public event RoutedEventHandler KeyChanged
        {
            add { AddHandler( KeyChangedEvent, value ); }
            remove { RemoveHandler( KeyChangedEvent, value ); }
        }

        /// <summary>
        /// Runs after the new value is stored, so reading Key here yields the new key. Before the
        /// template is applied, TextBox is null and only the event is raised; OnApplyTemplate fills
        /// in the text later.
        /// </summary>
        protected virtual void OnKeyChanged( ResourceKey oldResourceKey, ResourceKey newResourceKey )
        {
            var textBox = TextBox;
            if ( textBox != null ) textBox.Text =
                Key != null ? Key.Name : string.Empty;
            RaiseEvent( new RoutedEventArgs( KeyChangedEvent, this ) );
        }

        public Type ResourceType
        {
            get { return (Type) GetValue( ResourceTypeProperty ); }
            set { SetValue( ResourceTypeProperty, value ); }
        }

        public event RoutedEventHandler ResourceTypeChanged
        {
            add { AddHandler( ResourceTypeChangedEvent, value ); }
            remove { RemoveHandler( ResourceTypeChangedEvent, value ); }
        }

        protected virtual void OnResourceTypeChanged( Type oldType, Type newType )
        {
            RaiseEvent( new RoutedEventArgs( ResourceTypeChangedEvent, this ) );
        }

        public Setup Setup
        {
            get { return (Setup) GetValue( SetupProperty ); }
            set { SetValue( SetupProperty, value ); }
        }

        public event RoutedEventHandler SetupChanged
        {
            add { AddHandler( SetupChangedEvent, value ); }
            remove { RemoveHandler( SetupChangedEvent, value ); }
        }

        protected virtual void OnSetupChanged( Setup oldSetup, Setup newSetup )
        {
            RaiseEvent( new RoutedEventArgs( SetupChangedEvent, this ) );
        }

        public ResourceFilter Filter
        {
            get { return (ResourceFilter) GetValue( FilterProperty ); }
            set { SetValue( FilterProperty, value ); }
        }

        public event RoutedEventHandler FilterChanged
        {
            add { AddHandler( FilterChangedEvent, value ); }
            remove { RemoveHandler( FilterChangedEvent, value ); }
        }

        protected virtual void OnFilterChanged( ResourceFilter oldFilter, ResourceFilter newFilter )
        {
            RaiseEvent( new RoutedEventArgs( FilterChangedEvent, this ) );
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Either part may be absent from the template, and the control then works without it.
        /// Writing the text here shows a Key that was assigned before the template existed.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var browseButton = BrowseButton;
            if ( browseButton != null )
                browseButton.Click += browseButton_Click;
            var textBox = TextBox;
            if ( textBox != null )
            {
                textBox.LostFocus += textBox_LostFocus;
                textBox.Text = Key != null ? Key.Name : string.Empty;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Leaving the text box is the only point where typed text is committed to Key.
        /// </summary>
        private void textBox_LostFocus( object sender, RoutedEventArgs e )
        {
            SetKeyFromName( ((TextBox)sender).Text );
        }

        /// <summary>
        /// The dialog receives the resource type, its display name and the setup. Moving the
        /// default view of Names to the current Key makes the dialog open with that key selected.
        /// On acceptance, the view's CurrentItem is read back, and an item that is not a
        /// ResourceKey sets Key to null. Focus then returns to the browse button.
        /// </summary>
        private void browseButton_Click( object sender, RoutedEventArgs e )
        {
            // The dialog is owned by the main window of the running metadata-specific application.
            var app = MetadataSpecificApp.Current;
            var formHandle = app.MainWindowHandle;
            var cwnd = new ChooseResourceWindow(
                ResourceType, ResourceKey.GetTypeDisplayName(ResourceType), Setup );
            cwnd.SetOwner( formHandle );
            cwnd.ResourceFilter = Filter;
            var viewSource = (CollectionViewSource.GetDefaultView(cwnd.Names));
            viewSource.MoveCurrentTo( Key );
            if( cwnd.ShowDialog() == true )
                Key = viewSource.CurrentItem as ResourceKey;
            m_browseButton.Focus();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Compares against the current name so that leaving the box unedited does not replace Key
        /// with an equal new instance and raise KeyChanged. For example, if Key.Name is "A", text
        /// "A" changes nothing, text "" sets Key to null, and text "B" builds the key by calling
        /// ResourceType's constructor with "B".
        /// </summary>
        private void SetKeyFromName( string name )
        {
            // The "as ResourceKey" cast yields null when the created instance is not a
            // ResourceKey. OnValidateResourceType only admits subclasses of ResourceKey, but a
            // null ResourceType is also admitted, and then no key can be built, so Key is null.
            if ( Key == null || Key.Name != name )
                Key = !string.IsNullOrEmpty( name ) && ResourceType != null ? 
                    Activator.CreateInstance(
                        ResourceType, name ) as ResourceKey : null;
        }

        /// <summary>
        /// The null-coalescing cache stores only a found part, so a lookup that returns null is
        /// retried on the next access, for example after the template is applied.
        /// </summary>
        protected TextBox TextBox
        {
            get { return m_textBox ?? (m_textBox = GetTemplateChild( "PART_TextBox" ) as TextBox); }
        }

        protected Button BrowseButton
        {
            get { return m_browseButton ?? (m_browseButton = GetTemplateChild( "PART_BrowseButton" ) as Button); }
        }

        private TextBox m_textBox;
        private Button m_browseButton;

        /// <summary>
        /// Forwards the change to the overridable instance method, passing the old and new values
        /// as ResourceKey.
        /// </summary>
        private static void OnKeyChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var target = o as ResourceTextBox;
            if ( target != null )
                target.OnKeyChanged( e.OldValue as ResourceKey, e.NewValue as ResourceKey );
        }

        private static void OnResourceTypeChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var target = o as ResourceTextBox;
            if ( target != null )
                target.OnResourceTypeChanged( e.OldValue as Type, e.NewValue as Type );
        }

        private static void OnSetupChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var target = o as ResourceTextBox;
            if( target != null )
                target.OnSetupChanged( e.OldValue as Setup, e.NewValue as Setup );
        }

        /// <summary>
        /// IsSubclassOf is strict, so typeof(ResourceKey) itself is rejected and only derived types
        /// or null pass.
        /// </summary>
        private static bool OnValidateResourceType( object value )
        {
            return value == null || ((Type)value).IsSubclassOf( typeof(ResourceKey) );
        }

        private static void OnFilterChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var target =o as ResourceTextBox;
            if ( target != null )
                target.OnFilterChanged( e.OldValue as ResourceFilter, e.NewValue as ResourceFilter );
        }

        #endregion
    }
}

#pragma warning restore 1591

#endregion
