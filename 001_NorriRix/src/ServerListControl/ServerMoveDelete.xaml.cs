using System;
using System.Windows;
using System.Windows.Controls;

namespace NorriRix.ServerListControl
{
    /// <summary>
    /// Interaction logic for ServerMoveDelete.xaml
    /// </summary>
    public partial class ServerMoveDelete : UserControl
    {
        /// <summary>
        /// Defaults to true, so both move buttons show until a caller turns one off.
        /// </summary>
        public static readonly DependencyProperty AllowMoveUpProperty =
            DependencyProperty.Register("AllowMoveUp", typeof(Boolean), typeof(ServerMoveDelete), new UIPropertyMetadata(true));
        public static readonly DependencyProperty AllowMoveDownProperty =
            DependencyProperty.Register("AllowMoveDown", typeof(Boolean), typeof(ServerMoveDelete), new UIPropertyMetadata(true));

        /// <summary>
        /// The empty delegate keeps each event non-null, so the click handlers can raise it with no
        /// subscribers attached.
        /// </summary>
        public event EventHandler MoveUpClick = delegate { };
        public event EventHandler MoveDownClick = delegate { };
        public event EventHandler RemoveClick = delegate { };

        public ServerMoveDelete()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bindings and XAML call SetValue directly and skip this setter, so visibility logic lives
        /// in OnPropertyChanged.
        /// </summary>
        public bool AllowMoveUp
        {
            get { return (bool)this.GetValue(AllowMoveUpProperty); }
            set { this.SetValue(AllowMoveUpProperty, value); }
        }

        public bool AllowMoveDown
        {
            get { return (bool)this.GetValue(AllowMoveDownProperty); }
            set { this.SetValue(AllowMoveDownProperty, value); }
        }

        /// <summary>
        /// Runs for every dependency property change, not only the two Allow flags, so both
        /// visibilities are recomputed each time.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Button fields are set only once InitializeComponent has run, and this override fires
            // for property changes that can come earlier.
            if (!IsInitialized)
                return;
            //when AllowMoveUp or AllowMoveDown we will set the visibility
            //If you set it to hidden, it will preserve the size of the
            //button.  If you set it to collapsed, it will remove the
            //button and you will not see the move up button for the first
            //item or the move down button for the last item
            btnMoveUp.Visibility = AllowMoveUp ? Visibility.Visible : Visibility.Hidden;
            btnMoveDown.Visibility = AllowMoveDown ? Visibility.Visible : Visibility.Hidden;
        }

        private void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // The sender is this control rather than the button, so a handler can tell which entry
            // was clicked.
            MoveUpClick(this, EventArgs.Empty);
        }

        private void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDownClick(this, EventArgs.Empty);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveClick(this, EventArgs.Empty);
        }
    }
}
