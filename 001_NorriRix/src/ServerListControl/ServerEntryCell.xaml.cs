/*
 * Shows one server name as a link with a connectivity status icon and lets the user rename it in
 * place. Clicking the link swaps in an edit box; Enter or losing focus commits through
 * TryChangeName, and Escape restores the shown name. A rename, whether typed or set through the
 * ServerName property, raises the tunneling PreviewNameChanged and then the bubbling NameChanged,
 * and any handler that marks either one handled vetoes it. OnPropertyChanged passes changes of the
 * three dependency properties to UpdateUI, which picks the status icon and refreshes the displayed
 * name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorriRix.ServerListControl
{
	/// <summary>
	/// Interaction logic for ServerEntryCell.xaml
	/// </summary>
	public partial class ServerEntryCell : UserControl
	{
		public static readonly DependencyProperty ServerNameProperty = DependencyProperty.Register(nameof(ServerName), typeof(string), typeof(ServerEntryCell));
		public static readonly DependencyProperty ShowSpinnerProperty = DependencyProperty.Register(nameof(ShowSpinner), typeof(bool), typeof(ServerEntryCell), new FrameworkPropertyMetadata(defaultValue: false, flags: FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty ConnectivityFailMessageProperty = DependencyProperty.Register(nameof(ConnectivityFailMessage), typeof(string), typeof(ServerEntryCell), new FrameworkPropertyMetadata(defaultValue: string.Empty, flags: FrameworkPropertyMetadataOptions.Inherits));

		public static readonly RoutedEvent NameChangedEvent = EventManager.RegisterRoutedEvent(nameof(NameChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ServerEntryCell));
		public static readonly RoutedEvent PreviewNameChangedEvent = EventManager.RegisterRoutedEvent(nameof(PreviewNameChanged), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(ServerEntryCell));

		public event RoutedEventHandler PreviewNameChanged
		{
			add { this.AddHandler(ServerEntryCell.PreviewNameChangedEvent, value); }
			remove { this.RemoveHandler(ServerEntryCell.PreviewNameChangedEvent, value); }
		}

		public event RoutedEventHandler NameChanged
		{
			add { this.AddHandler(ServerEntryCell.NameChangedEvent, value); }
			remove { this.RemoveHandler(ServerEntryCell.NameChangedEvent, value); }
		}

		public ServerEntryCell()
		{
			this.InitializeComponent();
			this.lnkText.Text = string.Empty;
			this.txtName.Text = string.Empty;
			// Setting the context menu to null removes the edit box's built-in cut, copy and paste
			// menu.
			this.txtName.ContextMenu = null;
		}

		/// <summary>
		/// The setter goes through TryChangeName, so code that assigns ServerName can be vetoed;
		/// bindings and XAML write the dependency property directly, skip this setter and reach
		/// UpdateUI through OnPropertyChanged instead.
		/// </summary>
		public string ServerName { get { return (string)GetValue(ServerNameProperty); } set { this.TryChangeName(value); } }

		public bool ShowSpinner { get { return (bool)GetValue(ShowSpinnerProperty); } set { this.SetValue(ShowSpinnerProperty, value); } }

		public string ConnectivityFailMessage { get { return (string)GetValue(ConnectivityFailMessageProperty); } set { SetValue(ConnectivityFailMessageProperty, value); } }

		public string PendingServerName => this.txtName.Text.Trim();

		public string RenameCancelReason
		{
			get { return this.tbkRenameFailReason.Text; }
			set { this.tbkRenameFailReason.Text = value ?? string.Empty; }
		}


		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (!new[] { ServerNameProperty, ShowSpinnerProperty, ConnectivityFailMessageProperty }.Contains(e.Property))
				return;
			if (this.IsInitialized)
				this.UpdateUI(e.Property == ServerNameProperty);
		}

		void UpdateUI(bool updateName)
		{
			// A name that TryChangeName has just stored arrives here equal to ServerName, so the
			// call takes the early branch and only refreshes the texts and the spinner tooltip,
			// raising no second round of events.
			if (updateName)
				this.TryChangeName(this.ServerName);

			// The spinner takes precedence over both results; without it, a null or empty fail
			// message shows the OK icon, and any other message shows the fail icon along with that
			// message.
			if (this.ShowSpinner)
			{
				this.imgSpinny.Visibility = Visibility.Visible;
				this.imgFailed.Visibility = Visibility.Collapsed;
				this.imgOk.Visibility = Visibility.Collapsed;
			}
			else
			{
				if (string.IsNullOrEmpty(this.ConnectivityFailMessage))
				{
					this.imgSpinny.Visibility = Visibility.Collapsed;
					this.imgFailed.Visibility = Visibility.Collapsed;
					this.imgOk.Visibility = Visibility.Visible;
				}
				else
				{
					this.imgSpinny.Visibility = Visibility.Collapsed;
					this.imgOk.Visibility = Visibility.Collapsed;
					this.imgFailed.Visibility = Visibility.Visible;
					this.tbkConnectFail.Text = this.ConnectivityFailMessage;
				}
			}

			this.lnkText.Text = this.ServerName ?? string.Empty;
			// The edit box is overwritten only while hidden, so text the user is typing is kept.
			if (this.txtName.Visibility != Visibility.Visible)
				this.txtName.Text = this.ServerName ?? string.Empty;
		}

		bool TryChangeName(string newName)
		{
			// A null or blank name is ignored but reported as success, so committing an empty edit
			// box just closes the editor and leaves the old name showing.
			if (newName == null || newName.Trim().Length <= 0) return true;
			if (newName.Equals(this.ServerName))
			{
				this.lnkText.Text = newName;
				this.txtName.Text = newName;
				this.tbkSpinnyTooltip.Text = $"Testing connectivity to \"{this.ServerName}\"...";
				return true;

			}

			// Handlers read PendingServerName, so a name set from code while the editor is closed
			// goes into the box before the events are raised.
			if (this.txtName.Visibility != Visibility.Visible)
				this.txtName.Text = newName;

			// The preview event tunnels down to this cell and NameChanged then bubbles up;
			// handlers can read PendingServerName and set RenameCancelReason before marking the
			// event handled.
			var previewArgs = new RoutedEventArgs(ServerEntryCell.PreviewNameChangedEvent, this);
			this.RaiseEvent(previewArgs);
			if (previewArgs.Handled)
				return false;

			var changeArgs = new RoutedEventArgs(ServerEntryCell.NameChangedEvent, this);
			this.RaiseEvent(changeArgs);
			if (changeArgs.Handled)
				return false;

			this.lnkText.Text = newName;
			this.txtName.Text = newName;
			this.SetValue(ServerNameProperty, newName);
			return true;
		}

		void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			this.txtName.Text = this.lnkText.Text;
			this.txtBlockName.Visibility = Visibility.Collapsed;
			this.txtName.Visibility = Visibility.Visible;
			this.txtName.Focus();
			this.txtName.SelectAll();
		}

		void txtName_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					TryNameChangeSwap();
					e.Handled = true;
					break;
				case Key.Escape:
					// The box is reset to the last shown name before it is hidden.
					this.txtName.Text = this.txtBlockName.Text;
					this.txtName.Visibility = Visibility.Collapsed;
					this.txtBlockName.Visibility = Visibility.Visible;
					e.Handled = true;
					break;
			}
		}

		void TryNameChangeSwap()
		{
			// On failure the editor stays open, the tooltip shows RenameCancelReason, and focus
			// and selection return to the box so the user can retype.
			if (this.TryChangeName(this.txtName.Text.Trim()))
			{
				this.txtName.Visibility = Visibility.Collapsed;
				this.txtBlockName.Visibility = Visibility.Visible;
				this.RenameCancelReason = string.Empty;
				this.ttRenameFail.IsEnabled = false;
			}
			else
			{
				this.ttRenameFail.IsEnabled = true;
				this.ttRenameFail.IsOpen = true;
				this.txtName.Focus();
				this.txtName.SelectAll();
			}
		}

		private void txtName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Leaving the box commits the same way Enter does.
			this.TryNameChangeSwap();
		}

		private void txtName_Unloaded(object sender, RoutedEventArgs e)
		{
			this.ttRenameFail.Visibility = Visibility.Hidden;
		}
	}
}
