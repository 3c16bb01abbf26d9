/*
 * A WPF control that shows, per access right, whether the NTFS entry, the share entry and a
 * calculated result grant it, and how that right is inherited; while work is running it shows a
 * progress text box instead. The DisplayMode setter picks the view: Empty and Demo rebuild the
 * table via CreateHeader, Processing swaps in the progress box, and DisplayResults redraws the
 * stored items. DisplaySecurityItem stores the three items, rebuilds the header and adds one row
 * per permission key. SetProgressMessage can be called from any thread; it hops to the UI thread
 * before appending text and writing to the optional log.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using NorriRix.FileRights;

namespace NorriRix.Controls
{
    public partial class SecurityItemControl : UserControl
    {
        /// <summary>
        /// Applied through the DisplayMode setter, which redraws the control for the chosen mode.
        /// </summary>
        public enum SecurityItemControlDisplayMode
        {
            Empty,
            Demo,
            Processing,
            DisplayResults,
        }

        /// <summary>
        /// DisplaySecurityItem writes this field directly; going through the DisplayMode property
        /// there would call DisplaySecurityItem again and recurse.
        /// </summary>
        private SecurityItemControlDisplayMode _displayMode;
        /// <summary>
        /// The last items passed to DisplaySecurityItem, kept so that setting DisplayMode to
        /// DisplayResults can redraw them.
        /// </summary>
        private FileSecurityItem _ntfsSecurityItem;
        private ShareSecurityItem _shareSecurityItem;
        private SecurityItemBase _calculatedSecurityItem;

        /// <summary>
        /// Always the first child of SecurityItemsContanier after CreateHeader; replaced on every
        /// rebuild.
        /// </summary>
        private SecurityItemTableHeaderControl _currentHeader;

        private ActiveDirectory.Logging _log;
        /// <summary>
        /// Context tag passed with every progress message written to the log.
        /// </summary>
        private static readonly string _logContext = "Progress";

        public SecurityItemControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears only the on-screen text; entries already written to the log remain.
        /// </summary>
        public void DeleteProgressLog()
        {
            ProgressTextBox.Text = string.Empty;
        }

        public SecurityItemControlDisplayMode DisplayMode
        {
            get => _displayMode;
            // Assigning the current value again still redraws the view; a value outside the enum
            // throws.
            set
            {
                _displayMode = value;
                switch (_displayMode)
                {
                    case SecurityItemControlDisplayMode.Empty:
                        CreateHeader();
                        break;
                    case SecurityItemControlDisplayMode.Demo:
                        CreateHeader();
                        AddDemoItems();
                        break;
                    case SecurityItemControlDisplayMode.Processing:
                        ShowTempContent();
                        break;
                    case SecurityItemControlDisplayMode.DisplayResults:
                        DisplaySecurityItem(_ntfsSecurityItem, _shareSecurityItem, _calculatedSecurityItem);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Row keys come from the NTFS permissions, or from the share permissions when there is no
        /// NTFS item, and the other dictionaries are indexed with those keys, so each must contain
        /// every key. Their values are delegates that are invoked once per row.
        /// </summary>
        public void DisplaySecurityItem(FileSecurityItem ntfs, ShareSecurityItem share,
            SecurityItemBase calculated)
        {
            _displayMode = SecurityItemControlDisplayMode.DisplayResults;
            _ntfsSecurityItem = ntfs;
            _shareSecurityItem = share;
            _calculatedSecurityItem = calculated;

            // A calculated item alone is not enough for a table; with neither source the control
            // falls back to the progress view.
            if (ntfs == null && share == null)
            {
                DisplayMode = SecurityItemControlDisplayMode.Processing;
                return;
            }
            
            CreateHeader();
            
            var sharePermissions = share?.GetPermissions();
            var ntfsPermissions = ntfs?.GetPermissions();
            var calculatedPermissions = calculated?.GetPermissions();

            // Never null here, because the check above ensures at least one source exists.
            var permissions = (ntfsPermissions ?? sharePermissions);
            var atLeastPartiallyInherited = false;
            foreach (var item in permissions)
            {
                var currentControl = new AccessRightItemControl()
                {
                    AccessRightName = SecurityItemBase.GetPermissionDisplayName(item.Key),
                };
                
                if (sharePermissions != null)
                {
                    currentControl.ShareGranted = sharePermissions[item.Key]();
                    currentControl.ShowShare = true;
                }
                else
                {
                    currentControl.ShowShare = false;
                }

                if (ntfsPermissions != null)
                {
                    currentControl.NtfsGranted = ntfsPermissions[item.Key]();
                    currentControl.ShowNtfs = true;
                }
                else
                {
                    currentControl.ShowNtfs = false;
                }

                if (calculatedPermissions != null)
                {
                    var val = calculatedPermissions[item.Key]();
                    // A calculated value of null is shown as not granted.
                    currentControl.CalculatedGranted = val.HasValue && val.Value;
                    currentControl.ShowCalc = true;
                }
                else
                {
                    currentControl.ShowCalc = false;
                }
                
                // Empty arrays stand in for items that are not inherited, so the Length checks and
                // AddRange below need no null handling.
                var shareSources = new InheritanceInfo[] { };
                var ntfsSources = new InheritanceInfo[] { };
                if (ntfs != null && ntfs.IsInherited)
                {
                    ntfsSources = ntfs.GetInheritanceInfo(item.Key);
                }

                if (share != null && share.IsInherited)
                {
                    shareSources = share.GetInheritanceInfo(item.Key);
                }
                
                // The branches are tested in order and the first match wins; when none matches the
                // row stays NotSpecified. Example: share null, NTFS inherited but not direct, two
                // NTFS sources: both partial flags are false (the NTFS flag needs a direct share),
                // the second branch needs NTFS to be direct, and the fourth clause of the third
                // branch sets Inherited.
                var inheritance = AccessRightItemControl.InheritanceType.NotSpecified;

                // True when the share holds both direct and inherited entries and this right has
                // at least one share source.
                var shareIsPartiallyInherited =
                    share is { IsDirect: true, IsInherited: true } &&
                    shareSources.Length > 0;
                // Requires a direct share as well as an inherited NTFS item with sources for this
                // right; with a null share it is false.
                var ntfsIsPartiallyInherited =
                    ntfs is { IsInherited: true} && 
                    share is { IsDirect: true } && ntfsSources.Length > 0;

                if ((shareIsPartiallyInherited || ntfsIsPartiallyInherited))
                {
                    inheritance = AccessRightItemControl.InheritanceType.PartiallyInherited;
                }
                else if (
                    ntfs is { IsDirect: true, IsInherited: true } && ntfsSources.Length > 0
                    || share != null && ntfs is { IsDirect: true } && share.IsInherited && shareSources.Length > 0)
                {
                    inheritance = AccessRightItemControl.InheritanceType.PartiallyInherited;
                }
                else  if (
                    share is { IsDirect: false, IsInherited: true } && ntfs is { IsDirect: false } && shareSources.Length > 0
                    || share is { IsDirect: false } && ntfs is { IsDirect: false, IsInherited: true } && ntfsSources.Length > 0
                    || share is { IsDirect: false, IsInherited: true } && ntfs == null
                    || share == null && ntfs is { IsInherited: true, IsDirect: false })
                {
                    inheritance = AccessRightItemControl.InheritanceType.Inherited;
                }
                else if (share is {IsInherited: false, IsDirect: true } && ntfs is {IsInherited: false}
                 || ntfs is {IsDirect: true} && ntfs is {IsInherited: false} && share is {IsInherited: false}
                 || share != null && (share.IsDirect || share.IsInherited) && shareSources.Length == 0
                 || ntfs != null && (ntfs.IsDirect || ntfs.IsInherited) && ntfsSources.Length == 0)
                {
                    inheritance = AccessRightItemControl.InheritanceType.Direct;
                }

                currentControl.Inheritance = inheritance;

                // Share sources are listed before NTFS sources.
                var infos = new List<InheritanceInfo>();
                infos.AddRange(shareSources);
                infos.AddRange(ntfsSources);

                // The flag is true only when a direct NTFS or direct share item exists and the
                // matching granted value is set.
                currentControl.SetInheritanceInfo(infos, (currentControl.NtfsGranted.HasValue && ntfs != null && ntfs.IsDirect) ||
                                                         currentControl.ShareGranted.HasValue && share != null && share.IsDirect);

                SecurityItemsContanier.Children.Add(currentControl);
                // Stays true once any row is Inherited or PartiallyInherited; it decides whether
                // the header shows its expand image.
                atLeastPartiallyInherited = atLeastPartiallyInherited ||
                                            currentControl.Inheritance == AccessRightItemControl.InheritanceType.PartiallyInherited
                                            || currentControl.Inheritance == AccessRightItemControl.InheritanceType.Inherited;
            }

            // Normally non-null here, since CreateHeader ran earlier in this call.
            _currentHeader?.ShowExpandImage(atLeastPartiallyInherited);
        }

        public ActiveDirectory.Logging Log
        {
            get => _log;
            set => _log = value;
        }

        /// <summary>
        /// Off the UI thread the method re-invokes itself through Dispatcher.Invoke with the same
        /// arguments, so the caller blocks until the text has been appended.
        /// </summary>
        public void SetProgressMessage(ScrollViewer scrollViewer, string message)
        {
            if (Dispatcher == null)
            {
                return;
            }

            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.Invoke(new Action<ScrollViewer, string>(SetProgressMessage),
                            scrollViewer,
                            message);
                return;
            }

            if (ProgressTextBox != null)
            {
                if (scrollViewer != null)
                {
                    // Scrolling happens before the new line is appended, so the view moves to the
                    // end of the earlier text.
                    scrollViewer.ScrollToEnd();
                }

                ProgressTextBox.AppendText($"{message}\r\n");
                // Nothing is logged when ProgressTextBox is null or no Log has been assigned.
                _log?.Info(_logContext, message);
            }
        }

        /// <summary>
        /// Removing the old header's handlers before dropping it stops a discarded header from
        /// still expanding or collapsing rows here. Clearing the children removes all previous
        /// rows, so the header ends up as the only child until rows are added.
        /// </summary>
        private void CreateHeader()
        {
            if (_currentHeader != null)
            {
                _currentHeader.CollapseAllRequested -= _currentHeader_CollapseAllRequested;
                _currentHeader.ExpandAllRequested -= _currentHeader_ExpandAllRequested;
                _currentHeader = null;
            }

            SecurityItemsContanier.Visibility = Visibility.Visible;
            SecurityItemsContanier.Children.Clear();

            _currentHeader = new SecurityItemTableHeaderControl();
            _currentHeader.CollapseAllRequested += _currentHeader_CollapseAllRequested;
            _currentHeader.ExpandAllRequested += _currentHeader_ExpandAllRequested;
            SecurityItemsContanier.Children.Add(_currentHeader);
 
            // The progress box is hidden whenever the table is rebuilt.
            ProgressTextBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only AccessRightItemControl children react; the header row is skipped by the type test.
        /// </summary>
        private void _currentHeader_ExpandAllRequested(object sender, EventArgs e)
        {
            foreach (var control in SecurityItemsContanier.Children)
            {
                if (control is AccessRightItemControl arControl)
                {
                    arControl.Expand(true);
                }
            }
        }

        private void _currentHeader_CollapseAllRequested(object sender, EventArgs e)
        {
            foreach (var control in SecurityItemsContanier.Children)
            {
                if (control is AccessRightItemControl arControl)
                {
                    arControl.Expand(false);
                }
            }
        }

        /// <summary>
        /// Adds fixed sample rows beneath the header, one for each InheritanceType value, without
        /// using the stored items.
        /// </summary>
        private void AddDemoItems()
        {
            SecurityItemsContanier.Children.Add(new AccessRightItemControl()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                AccessRightName = "ReadWrite",
                NtfsGranted = true,
                ShareGranted = false,
                CalculatedGranted = false,
                Inheritance = AccessRightItemControl.InheritanceType.Direct,
            });
            
            SecurityItemsContanier.Children.Add(new AccessRightItemControl()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                AccessRightName = "Read",
                NtfsGranted = false,
                ShareGranted = false,
                CalculatedGranted = false,
                Inheritance = AccessRightItemControl.InheritanceType.Inherited,
            });
            
            SecurityItemsContanier.Children.Add(new AccessRightItemControl()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                AccessRightName = "Change",
                NtfsGranted = false,
                ShareGranted = true,
                CalculatedGranted = false,
                Inheritance = AccessRightItemControl.InheritanceType.PartiallyInherited,
            });
            
            SecurityItemsContanier.Children.Add(new AccessRightItemControl()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                AccessRightName = "Delete",
                NtfsGranted = true,
                ShareGranted = true,
                CalculatedGranted = true,
                Inheritance = AccessRightItemControl.InheritanceType.Direct,
            });
            
            SecurityItemsContanier.Children.Add(new AccessRightItemControl()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                AccessRightName = "Execute",
                NtfsGranted = false,
                ShareGranted = true,
                CalculatedGranted = false,
                Inheritance = AccessRightItemControl.InheritanceType.NotSpecified,
            });
        }

        /// <summary>
        /// Only toggles visibility, so rows already in the table stay in place until the next
        /// CreateHeader clears them; the progress box takes the table's background.
        /// </summary>
        private void ShowTempContent()
        {
            SecurityItemsContanier.Visibility = Visibility.Collapsed;
            ProgressTextBox.Visibility = Visibility.Visible;
            ProgressTextBox.Background = SecurityItemsContanier.Background;
        }
    }
}
