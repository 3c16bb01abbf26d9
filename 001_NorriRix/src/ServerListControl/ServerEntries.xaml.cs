/*
 * Keeps an ordered list of server entries, each a ServerData with a name, domain, user name,
 * password and active flag, and refuses a name that is already in the list. Entries come in
 * through AddServer, and the move-up, move-down and remove clicks change the list using the
 * ServerData held in the sending control's Tag. Around every change, ClearFirstAndLast and
 * SetFirstAndLast move the inherited first and last flags so that the current end items carry
 * them. Lookups by server name fall back to empty values for unknown names, and two bool
 * converters serve the bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using NorriRix.ActiveDirectory;

namespace NorriRix.ServerListControl
{
	/// <summary>
	/// Interaction logic for ServerEntries.xaml
	/// </summary>
	public partial class ServerEntries : UserControl
	{
		/// <summary>
		/// Attached and inherited, so a value set on an item reaches the elements inside it;
		/// SetFirstAndLast sets it on the final item, and with a single item that item carries both
		/// flags.
		/// </summary>
		public static readonly DependencyProperty IsLastItemProperty = DependencyProperty.RegisterAttached(
			name: "IsLastItem",
			propertyType: typeof(bool),
			ownerType: typeof(ServerEntries),
			defaultMetadata: new FrameworkPropertyMetadata(defaultValue: false, flags: FrameworkPropertyMetadataOptions.Inherits)
			);

		public static readonly DependencyProperty IsFirstItemProperty = DependencyProperty.RegisterAttached(
			name: "IsFirstItem",
			propertyType: typeof(bool),
			ownerType: typeof(ServerEntries),
			defaultMetadata: new FrameworkPropertyMetadata(defaultValue: false, flags: FrameworkPropertyMetadataOptions.Inherits)
			);

		private List<object> _editingObjs = new List<object>();
		
		public ServerEntries()
		{
			InitializeComponent();
		}
		
		
		/// <summary>
		/// A null entry returns false; otherwise the server name and the credential's domain, user
		/// name and secure password go to the overload below.
		/// </summary>
		public bool AddServer(ServerEntry serverEntry, bool active)
		{
			if (serverEntry == null)
				return false;

			return this.AddServer(serverEntry.Server, serverEntry.Credential.Domain, serverEntry.Credential.UserName, serverEntry.Credential.SecurePassword, active);
		}

		public bool AddServer(string serverName, string domain, string userName, SecureString password, bool active)
		{
			// Names are compared with ordinary case-sensitive string equality, so "Alpha" and
			// "alpha" can both be added; a duplicate leaves the list unchanged and returns false.
			if (ServerNames.Contains(serverName))
				return false;

			var toAdd = new ServerData();
			toAdd.BeginInit();
			toAdd.ActiveServer = active;
			toAdd.ServerName = serverName;
			toAdd.Username = userName;
			toAdd.Password = password;
			toAdd.Domain = domain;
			toAdd.EndInit();

			// The old ends are cleared before the add, because the previous last item would
			// otherwise keep its last flag once the new item lands behind it.
			this.ClearFirstAndLast();

			this.lstMain.Items.Add(toAdd);

			this.SetFirstAndLast();
			return true;
		}

		public new static void SetIsLastItem(DependencyObject obj, bool val)
		{
			obj.SetValue(IsLastItemProperty, val);

		}
		public new static bool GetIsLastItem(DependencyObject obj)
		{
			return (bool)obj.GetValue(IsLastItemProperty);
		}

		public new static void SetIsFirstItem(DependencyObject obj, bool val)
		{
			obj.SetValue(IsFirstItemProperty, val);
		}
		public new static bool GetIsFirstItem(DependencyObject obj)
		{
			return (bool)obj.GetValue(IsFirstItemProperty);
		}

		public IEnumerable<string> ServerNames => this.lstMain.Items.OfType<ServerData>().Select(x => x.ServerName);

		/// <summary>
		/// Takes the first entry whose name equals svrName exactly; an unknown name gives an empty
		/// string here and in the domain lookup, a new empty SecureString for the password and
		/// false for the active flag.
		/// </summary>
		public string GetUsernameForServerName(string svrName)
		{
			var rval = this.lstMain.Items.OfType<ServerData>()
				.Where(x => x.ServerName.Equals(svrName)).FirstOrDefault();
			if (rval == null)
				return string.Empty;

			return rval.Username;
		}

		public SecureString GetPasswordForServerName(string svrName)
		{
			var rval = this.lstMain.Items.OfType<ServerData>()
				.Where(x => x.ServerName.Equals(svrName)).FirstOrDefault();
			if (rval == null)
				return new SecureString();

			return rval.Password;
		}

		public string GetDomainForServerName(string svrName)
		{
			var rval = this.lstMain.Items.OfType<ServerData>()
				.Where(x => x.ServerName.Equals(svrName)).FirstOrDefault();
			if (rval == null)
				return string.Empty;

			return rval.Domain;
		}

		public bool GetActiveForServerName(string svrName)
		{
			var rval = this.lstMain.Items.OfType<ServerData>()
				.Where(x => x.ServerName.Equals(svrName)).FirstOrDefault();
			if (rval == null)
				return false;

			return rval.ActiveServer;
		}

		/// <summary>
		/// Refuses a rename whose trimmed pending text matches an existing entry name: marking the
		/// event handled makes the cell's TryChangeName return false, and the reason set here is
		/// what the cell's rename tooltip shows. A cell asked to keep its own name never reaches
		/// this check, since TryChangeName returns early when the name is unchanged.
		/// </summary>
		void ServerNameChangingHandler(object sender, RoutedEventArgs args)
		{
			var senderAsEntryCell = args.OriginalSource as ServerEntryCell;
			if (senderAsEntryCell == null)
				return;

			// server name exists.
			if (this.ServerNames.Contains(senderAsEntryCell.PendingServerName))
			{
				args.Handled = true;
				senderAsEntryCell.RenameCancelReason = $"Server \"{senderAsEntryCell.PendingServerName}\" exists.  Please choose a different name or press Esc to cancel rename.";
				return;
			}
		}

		private void ServerMoveDelete_MoveDownClick(object sender, EventArgs e)
		{
			var senderAsEntryCell = sender as ServerMoveDelete;
			if (senderAsEntryCell == null)
				return;
			var asData = senderAsEntryCell.Tag as ServerData;
			if (asData == null)
				return;

			this.ClearFirstAndLast();

			// Example with three items: moving the item at 0 removes it, leaving a count of 2, and
			// reinserts it at Min(2, 1) = 1; moving the item at 2 reinserts it at Min(2, 3) = 2,
			// so the last item stays last.
			var idx = this.lstMain.Items.IndexOf(asData);
			this.lstMain.Items.RemoveAt(idx);
			idx = Math.Min(this.lstMain.Items.Count, idx + 1);
			this.lstMain.Items.Insert(idx, asData);
			this.lstMain.Items.MoveCurrentToPosition(idx);

			this.SetFirstAndLast();
		}


		private void ServerMoveDelete_MoveUpClick(object sender, EventArgs e)
		{
			var senderAsEntryCell = sender as ServerMoveDelete;
			if (senderAsEntryCell == null)
				return;
			var asData = senderAsEntryCell.Tag as ServerData;
			if (asData == null)
				return;

			this.ClearFirstAndLast();

			var idx = this.lstMain.Items.IndexOf(asData);
			this.lstMain.Items.RemoveAt(idx);
			// Clamped at 0, so moving the first item up puts it back where it was.
			idx = Math.Max(0, idx - 1);
			this.lstMain.Items.Insert(idx, asData);
			this.lstMain.Items.MoveCurrentToPosition(idx);

			this.SetFirstAndLast();
		}


		private void ServerMoveDelete_RemoveClick(object sender, EventArgs e)
		{
			var senderAsEntryCell = sender as ServerMoveDelete;
			if (senderAsEntryCell == null)
				return;
			var asData = senderAsEntryCell.Tag as ServerData;
			if (asData == null)
				return;

			this.ClearFirstAndLast();
			this.lstMain.Items.Remove(asData);
			this.SetFirstAndLast();
		}

		private void ClearFirstAndLast()
		{
			if (this.lstMain.Items.Count == 0)
				return;
			(this.lstMain.Items[0] as DependencyObject).ClearValue(IsFirstItemProperty);
			(this.lstMain.Items[this.lstMain.Items.Count - 1] as DependencyObject).ClearValue(IsLastItemProperty);

		}

		private void SetFirstAndLast()
		{
			if (this.lstMain.Items.Count == 0)
				return;
			ServerEntries.SetIsFirstItem(this.lstMain.Items[0] as DependencyObject, true);
			ServerEntries.SetIsLastItem(this.lstMain.Items[this.lstMain.Items.Count - 1] as DependencyObject, true);
		}

		private void optActive_Checked(object sender, RoutedEventArgs e)
		{

		}
	}


	public class BoolSwapConverter : IValueConverter
	{
		/// <summary>
		/// Inverts a bool; any other value, including null, is returned unchanged.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
				return !((bool)value);
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value;
		}
	}

	[ValueConversion(typeof(bool?), typeof(bool))]
	public class SuccessConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter parameter must read as a bool, such as "True" or "false"; otherwise
			// bool.Parse throws.
			bool param = bool.Parse(parameter.ToString());
			// A null value gives false whatever the parameter, so with parameter "False" a null
			// input gives false while a false input gives true.
			if (value == null)
				return false;
			return (bool)value == param;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool param = bool.Parse(parameter.ToString());
			return (bool)value == param;
		}
	}
}
