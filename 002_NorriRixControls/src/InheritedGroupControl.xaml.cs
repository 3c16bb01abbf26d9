/*
 * A WPF control that shows a group name beside two status icons, one for file-system rights and
 * one for share rights. Setting the inheritance type or either granted flag redraws the icons from
 * the stored values, so the three properties can be set in any order. Each icon is drawn only when
 * the inheritance type contains its matching flag.
 */
namespace NorriRix.Controls
{
    using System;

    using NorriRix.FileRights;

    public partial class InheritedGroupControl
    {
        /// <summary>
        /// Holds flags that are tested bit by bit in ReloadStatusImage.
        /// </summary>
        private InheritanceInfo.InheritanceType _inheritanceType;
        private bool _ntfsGranted;
        private bool _shareGranted;

        public InheritanceInfo.InheritanceType DisplayedInheritanceType
        {
            get => this._inheritanceType;
            set
            {
                this._inheritanceType = value;
                this.ReloadStatusImage();
            }
        }

        public string GroupName
        {
            get => this.groupNameLabel.Content.ToString();
            set => this.groupNameLabel.Content = value;
        }

        public bool NtfsGranted
        {
            get => this._ntfsGranted;
            set
            {
                this._ntfsGranted = value;
                this.ReloadStatusImage();
            }
        }

        public bool ShareGranted
        {
            get => _shareGranted;
            set
            {
                this._shareGranted = value;
                this.ReloadStatusImage();
            }
        }

        /// <summary>
        /// An icon whose flag is absent keeps whatever image it had before, because nothing clears
        /// it.
        /// </summary>
        private void ReloadStatusImage()
        {
            // For example, a type holding only FileSystemPermissions updates the file-system icon
            // and leaves the share icon untouched.
            if ((this._inheritanceType & InheritanceInfo.InheritanceType.FileSystemPermissions) == InheritanceInfo.InheritanceType.FileSystemPermissions)
            {
                this.ntfsStatusImage.Source = this._ntfsGranted
                    ? new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/ok_enabled.png", UriKind.Relative))
                    : new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/stop_16x16.png", UriKind.Relative));
            }

            if ((this._inheritanceType & InheritanceInfo.InheritanceType.SharePermissions) == InheritanceInfo.InheritanceType.SharePermissions)
            {
                this.shareStatusImage.Source = this._shareGranted
                    ? new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/ok_enabled.png", UriKind.Relative))
                    : new System.Windows.Media.Imaging.BitmapImage(new Uri("./Resources/stop_16x16.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// InitializeComponent creates the named elements that the property setters write to.
        /// </summary>
        public InheritedGroupControl() => this.InitializeComponent();
    }
}
