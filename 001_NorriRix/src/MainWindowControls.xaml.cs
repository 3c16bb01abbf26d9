/*
 * Turns the header buttons' clicks into four bubbling routed events, so any containing element can
 * handle them with its own handlers. Each event is registered once as a static field. It is
 * exposed as a CLR event whose add and remove accessors forward to AddHandler and RemoveHandler.
 * The matching button's click handler raises it with this control as the source. IsConfigEnabled
 * passes straight through to the settings button.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorriRix
{
    /// <summary>
    /// The settings, help, minimize and close buttons of the window's header.
    /// </summary>
    public partial class MainWindowControls : UserControl
    {
        /// <summary>
        /// With bubble routing, each event travels from this control up through its ancestors until
        /// a handler marks it handled.
        /// </summary>
        public static readonly RoutedEvent ConfigClickedEvent = EventManager.RegisterRoutedEvent(nameof(ConfigClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));
        public static readonly RoutedEvent HelpClickedEvent = EventManager.RegisterRoutedEvent(nameof(HelpClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));
        public static readonly RoutedEvent MinimizeClickedEvent = EventManager.RegisterRoutedEvent(nameof(MinimizeClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));
        public static readonly RoutedEvent CloseClickedEvent = EventManager.RegisterRoutedEvent(nameof(CloseClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        public MainWindowControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adding or removing a handler here is the same as calling AddHandler or RemoveHandler
        /// with ConfigClickedEvent. The other three events follow the same pattern.
        /// </summary>
        public event RoutedEventHandler ConfigClicked
        {
            add { AddHandler(ConfigClickedEvent, value); }
            remove { RemoveHandler(ConfigClickedEvent, value); }
        }

        public event RoutedEventHandler HelpClicked
        {
            add { AddHandler(HelpClickedEvent, value); }
            remove { RemoveHandler(HelpClickedEvent, value); }
        }

        public event RoutedEventHandler MinimizeClicked
        {
            add { AddHandler(MinimizeClickedEvent, value); }
            remove { RemoveHandler(MinimizeClickedEvent, value); }
        }

        public event RoutedEventHandler CloseClicked
        {
            add { AddHandler(CloseClickedEvent, value); }
            remove { RemoveHandler(CloseClickedEvent, value); }
        }

        /// <summary>
        /// Turned off while an analysis runs.
        /// </summary>
        public bool IsConfigEnabled
        {
            get { return btnConfig.IsEnabled; }
            set { btnConfig.IsEnabled = value; }
        }

        private void btnConfig_Click(object sender, RoutedEventArgs e)
        {
            // New arguments are built with this control as the source, so handlers see the header
            // control rather than the inner button that was clicked.
            RaiseEvent(new RoutedEventArgs(ConfigClickedEvent, this));
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(HelpClickedEvent, this));
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MinimizeClickedEvent, this));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CloseClickedEvent, this));
        }
    }
}
