/*
 * Shows one access right as a row: its name, three status images for NTFS, share and calculated
 * grants, and how the right was obtained, with an expandable panel listing the groups it came
 * from. Each grant is a nullable flag whose setter stores the value and redraws its image, so
 * null, false and true show the undefined, stop and ok icons. SetInheritanceInfo refills the panel
 * with one group row per SID, merging entries that share a SID. The row can expand only while
 * Inheritance is Inherited or PartiallyInherited; clicking the name or calling Expand toggles it,
 * and the expander image follows both the expanded state and mouse hover.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using NorriRix.FileRights;

namespace NorriRix.Controls
{
    public partial class AccessRightItemControl
    {
        /// <summary>
        /// Null means the grant is unknown and is drawn with the undefined image; the share and
        /// calculated flags below work the same way.
        /// </summary>
        private bool? _ntfsGranted;
        private bool? _shareGranted;
        private bool? _calculatedGranted;
        private InheritanceType _inheritance;
        /// <summary>
        /// When a Show flag is set to false the matching status image is cleared, but the stored
        /// grant is kept, so setting it back to true redraws the right image.
        /// </summary>
        private bool _showNtfs;
        private bool _showShare;
        private bool _showCalc;
        /// <summary>
        /// Tracks whether descriptionGrid is visible, and picks the collapsed or expanded expander
        /// image.
        /// </summary>
        private bool _isExpanded;

        /// <summary>
        /// Sets every value through its property so the labels and images are drawn at once, then
        /// collapses the panel through ExpandInternal, since Expand would ignore the request while
        /// Inheritance is NotSpecified.
        /// </summary>
        public AccessRightItemControl()
        {
            InitializeComponent();
            AccessRightName = "Undefined";
            NtfsGranted = false;
            ShareGranted = false;
            CalculatedGranted = false;
            Inheritance = InheritanceType.NotSpecified;
            ExpandInternal(false);
        }

        /// <summary>
        /// Rebuilds the group panel from scratch on each call. With an empty collection the row
        /// stays Direct only when it was already Direct and isDirect is true, otherwise it becomes
        /// NotSpecified; a non-empty collection leaves Inheritance as it was.
        /// </summary>
        public void SetInheritanceInfo(ICollection<InheritanceInfo> inheritanceInfoCollection, bool isDirect)
        {
            InheritanceDataContainer.Children.Clear();

            if (inheritanceInfoCollection.Count == 0)
            {
                Inheritance = Inheritance == InheritanceType.Direct & isDirect ? InheritanceType.Direct : InheritanceType.NotSpecified;
            }
            else
            {
                // One row per SID, so several entries for the same identity merge into a single
                // row, placed where that SID first appeared.
                Dictionary<SecurityIdentifier, InheritedGroupControl> controls =
                    new Dictionary<SecurityIdentifier, InheritedGroupControl>();

                foreach (InheritanceInfo inheritanceInfo in inheritanceInfoCollection)
                {
                    if (controls.ContainsKey(inheritanceInfo.Identity.Sid))
                    {
                        InheritedGroupControl control = controls[inheritanceInfo.Identity.Sid];
                        // Read before the kind is OR-ed in on the next line, so it tells whether
                        // an earlier entry of this same kind already reached this row.
                        bool kindSeen = (control.DisplayedInheritanceType & inheritanceInfo.InheritanceInfoType) != 0;
                        control.DisplayedInheritanceType |= inheritanceInfo.InheritanceInfoType;
                        // Example: allow then deny gives true then false; deny then allow gives
                        // false then false, because the earlier false stays in the AND.
                        if (inheritanceInfo.InheritanceInfoType == InheritanceInfo.InheritanceType.FileSystemPermissions)
                        {
                            // As in the merged rights, one denying entry of a kind makes the row
                            // show denied for that kind.
                            control.NtfsGranted = inheritanceInfo.IsAllowed && (!kindSeen || control.NtfsGranted);
                        }
                        // Share entries merge the same way; an entry of any other kind only adds
                        // to DisplayedInheritanceType.
                        if (inheritanceInfo.InheritanceInfoType == InheritanceInfo.InheritanceType.SharePermissions)
                        {
                            control.ShareGranted = inheritanceInfo.IsAllowed && (!kindSeen || control.ShareGranted);
                        }
                    }
                    else
                    {
                        // The first entry for a SID sets the grant of its own kind directly, with
                        // nothing to merge.
                        InheritedGroupControl control = new InheritedGroupControl()
                        {
                            GroupName = inheritanceInfo.Identity.AccountName,
                            DisplayedInheritanceType = inheritanceInfo.InheritanceInfoType,
                        };
                        if (inheritanceInfo.InheritanceInfoType == InheritanceInfo.InheritanceType.FileSystemPermissions)
                        {
                            control.NtfsGranted = inheritanceInfo.IsAllowed;
                        }
                        if (inheritanceInfo.InheritanceInfoType == InheritanceInfo.InheritanceType.SharePermissions)
                        {
                            control.ShareGranted = inheritanceInfo.IsAllowed;
                        }
                        InheritanceDataContainer.Children.Add(control);
                        controls.Add(inheritanceInfo.Identity.Sid, control);
                    }
                }
            }
        }

        #region Public properties
        public bool ShowNtfs
        {
            get { return _showNtfs; }
            set
            {
                _showNtfs = value;
                ntfsStatusImage.Source = _showNtfs ? GetStatusImage(_ntfsGranted) : null;
            }
        }

        public bool ShowShare
        {
            get { return _showShare; }
            set
            {
                _showShare = value;
                shareStatusImage.Source = _showShare ? GetStatusImage(_shareGranted) : null;
            }
        }

        public bool ShowCalc
        {
            get { return _showCalc; }
            set
            {
                _showCalc = value;
                calculatedStatusImage.Source = _showCalc ? GetStatusImage(_calculatedGranted) : null;
            }
        }

        public InheritanceType Inheritance
        {
            get { return _inheritance; }
            set
            {
                _inheritance = value;
                // Besides the label, only the two inherited kinds show the expander and a hand
                // cursor, matching the checks in the mouse handler and Expand; a value outside the
                // four names throws.
                switch (_inheritance)
                {
                    case InheritanceType.Direct:
                        inheritedInfoLabel.Content = "direct";
                        expandImage.Visibility = Visibility.Hidden;
                        accessRightNameLabel.Cursor = System.Windows.Input.Cursors.Arrow;
                        inheritedInfoLabel.Cursor = System.Windows.Input.Cursors.Arrow;
                        expandImage.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case InheritanceType.PartiallyInherited:
                        inheritedInfoLabel.Content = "inherited*";
                        expandImage.Visibility = Visibility.Visible;
                        accessRightNameLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        inheritedInfoLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        expandImage.Cursor = System.Windows.Input.Cursors.Hand;
                        break;
                    case InheritanceType.Inherited:
                        inheritedInfoLabel.Content = "inherited";
                        expandImage.Visibility = Visibility.Visible;
                        accessRightNameLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        inheritedInfoLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        expandImage.Cursor = System.Windows.Input.Cursors.Hand;
                        break;
                    case InheritanceType.NotSpecified:
                        inheritedInfoLabel.Content = "not specified";
                        expandImage.Visibility = Visibility.Hidden;
                        accessRightNameLabel.Cursor = System.Windows.Input.Cursors.Arrow;
                        inheritedInfoLabel.Cursor = System.Windows.Input.Cursors.Arrow;
                        expandImage.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
   
            }
        }

        public string AccessRightName
        {
            // Returns whatever Content holds as text; the constructor sets it to "Undefined".
            get { return accessRightNameLabel.Content.ToString(); }
            set { accessRightNameLabel.Content = value; }
        }

        public bool? NtfsGranted
        {
            get { return _ntfsGranted; }
            set
            {
                _ntfsGranted = value;
                ntfsStatusImage.Source = GetStatusImage(_ntfsGranted);
            }
        }

        public bool? ShareGranted
        {
            get { return _shareGranted; }
            set
            {
                _shareGranted = value;
                shareStatusImage.Source = GetStatusImage(_shareGranted);
            }
        }

        public bool? CalculatedGranted
        {
            get { return _calculatedGranted; }
            set
            {
                _calculatedGranted = value;
                calculatedStatusImage.Source = GetStatusImage(_calculatedGranted);
            }
        }

        /// <summary>
        /// Only inherited rows toggle; marking the event handled keeps containing elements from
        /// also acting on this click.
        /// </summary>
        private void accessRightNameLabel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_inheritance == InheritanceType.Inherited || _inheritance == InheritanceType.PartiallyInherited)
            {
                ExpandInternal(!_isExpanded);
                e.Handled = true;
            }
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Public entry that ignores the request unless the row is inherited in whole or part, so a
        /// direct or unspecified row can't be opened from outside.
        /// </summary>
        public void Expand(bool expand)
        {
            if (_inheritance == InheritanceType.Inherited || _inheritance == InheritanceType.PartiallyInherited)
            {
                ExpandInternal(expand);
            }
        }

        /// <summary>
        /// Unguarded variant used by the constructor and the guarded callers; it always draws the
        /// plain expander image, which the mouse enter and leave handlers swap while the pointer is
        /// over it.
        /// </summary>
        private void ExpandInternal(bool expand)
        {
            if (expand)
            {
                _isExpanded = true;
                descriptionGrid.Visibility = Visibility.Visible;
                expandImage.Source = GetExpandButtonImage(_isExpanded, false);
            }
            else
            {
                _isExpanded = false;
                descriptionGrid.Visibility = Visibility.Collapsed;
                expandImage.Source = GetExpandButtonImage(_isExpanded, false);
            }
        }

        /// <summary>
        /// Builds a new bitmap from a relative resource path on each call: null gives the undefined
        /// icon, false the stop icon and true the ok icon.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage GetStatusImage(bool? granted)
        {
            if (granted != null)
            {
                if (granted == false)
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/stop_16x16.png", UriKind.Relative));
                else
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/ok_enabled.png", UriKind.Relative));
            }
            else
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/undefined-16x16.png", UriKind.Relative));
        }

        /// <summary>
        /// Hover swaps to the highlighted variant of the current state; MouseLeave restores the
        /// plain one.
        /// </summary>
        private void expandImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            expandImage.Source = GetExpandButtonImage(_isExpanded, true);
        }

        private void expandImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            expandImage.Source = GetExpandButtonImage(_isExpanded, false);
        }

        /// <summary>
        /// Example: expanded true with highlight true gives ./Resources/button_expanded_mo.png;
        /// both false give ./Resources/button_collapsed.png.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage GetExpandButtonImage(bool expanded, bool highlight)
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(
                string.Format("./Resources/button_{0}{1}.png",
                    expanded ? "expanded" : "collapsed",
                    highlight ? "_mo" : string.Empty), UriKind.Relative));
        }
        #endregion

        #region Nested classes
        /// <summary>
        /// The row's own inheritance states, separate from InheritanceInfo.InheritanceType used for
        /// the per-group entries.
        /// </summary>
        public enum InheritanceType
        {
            Direct,
            PartiallyInherited,
            Inherited,
            NotSpecified
        }
        #endregion
    }
}
