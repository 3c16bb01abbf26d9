/*
 * Drives the header's expand-all image as a toggle. Each click flips one shared expanded flag,
 * shows the matching image and raises either ExpandAllRequested or CollapseAllRequested. When the
 * mouse enters, the image is fetched with its second flag set, and when it leaves, with that flag
 * cleared. The image starts hidden and is shown through ShowExpandImage.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace NorriRix.Controls
{
    /// <summary>
    /// Header row of the results table, with a caption over each column of
    /// <see cref="AccessRightItemControl"/> and a button that expands or collapses every row.
    /// </summary>
    public partial class SecurityItemTableHeaderControl
    {
        /// <summary>
        /// Starts false, so the first click asks to expand all rows.
        /// </summary>
        private bool _isExpanded;

        public event EventHandler ExpandAllRequested;
        public event EventHandler CollapseAllRequested;

        public SecurityItemTableHeaderControl()
        {
            InitializeComponent();
            ShowExpandImage(false);
        }

        public void ShowExpandImage(bool show)
        {
            expandAllImage.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            expandAllImage.Source = AccessRightItemControl.GetExpandButtonImage(_isExpanded, false);
        }

        private void expandAllImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _isExpanded = !_isExpanded;
            expandAllImage.Source = AccessRightItemControl.GetExpandButtonImage(_isExpanded, true);
            (_isExpanded ? ExpandAllRequested : CollapseAllRequested)?.Invoke(this, EventArgs.Empty);
            // Marks the MouseUp handled so that it bubbles no further.
            e.Handled = true;
        }

        private void expandAllImage_MouseEnter(object sender, MouseEventArgs e)
        {
            expandAllImage.Source = AccessRightItemControl.GetExpandButtonImage(_isExpanded, true);
        }

        private void expandAllImage_MouseLeave(object sender, MouseEventArgs e)
        {
            expandAllImage.Source = AccessRightItemControl.GetExpandButtonImage(_isExpanded, false);
        }
    }
}
