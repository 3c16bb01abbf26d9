/*
 * Tree node whose header is a 16-pixel image beside a text block, carrying an optional Active
 * Directory object and a flag that its children have been loaded. Images are looked up by name in
 * the project resources; icons and other drawing images are turned into WPF bitmaps through a
 * memory stream. ShowWaitImage switches between the default image and the wait image.
 */
using System.Drawing;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using NorriRix.ActiveDirectory;
using NorriRix.Controls.Properties;

namespace NorriRix.Controls
{
    class ImageTreeViewItem : TreeViewItem
    {
        private string _text;
        private readonly System.Windows.Controls.Image _imageControl;
        private readonly TextBlock _textBlock;
        private bool _showWaitImage;
        private readonly BitmapImage _defaultImage;
        private readonly BitmapImage _waitImage;

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                // Keeps the stored text and the visible text block in step.
                _textBlock.Text = value;
            }
        }

        public IAdObject AdObject { get; set; }

        /// <summary>
        /// Set by the owning tree once loading of children starts; the item itself never reads it.
        /// </summary>
        public bool ContainsData { get; set; }

        public bool ShowWaitImage
        {
            get { return _showWaitImage; }
            set 
            {
                _showWaitImage = value;
                // Falls back to the default image when no wait image was found, so turning the
                // flag on keeps the normal icon instead of blanking it.
                if (_showWaitImage && _waitImage != null)
                {
                    _imageControl.Source = _waitImage;
                }
                else
                {
                    _imageControl.Source = _defaultImage;
                }
            }
        }

        /// <summary>
        /// Chains through the two-argument constructor, so both image names and the text are null
        /// and the node shows no image.
        /// </summary>
        public ImageTreeViewItem() : this(null, null) { }

        /// <summary>
        /// The image and text go into one horizontal panel because a TreeViewItem takes a single
        /// header object; an image name that is null or not found leaves that image null.
        /// </summary>
        public ImageTreeViewItem(string resourceImageName, string resourceWaitImageName, string text)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };

            //create image control
            _imageControl = new System.Windows.Controls.Image { Width = 16 };
            panel.Children.Add(_imageControl);

            // get default and wait image sources
            _defaultImage = GetBitmapImageFromResource(resourceImageName);
            _waitImage = GetBitmapImageFromResource(resourceWaitImageName);

            _imageControl.Source = _defaultImage;

            _textBlock = new TextBlock();
            Text = text;
            panel.Children.Add(_textBlock);

            Header = panel;
        }

        private static BitmapImage GetBitmapImageFromResource(string resourceImageName)
        {
            BitmapImage retVal = null;
            // A null or empty name, or a resource that is neither an Icon nor an Image, gives
            // null.
            if (!string.IsNullOrEmpty(resourceImageName))
            {
                object obj = Properties.Resources.ResourceManager.GetObject(resourceImageName);
                if (obj is Icon icon)
                {
                    retVal = GetBitmapFromIcon(icon);
                }
                else if (obj is System.Drawing.Image image)
                {
                    retVal = GetBitmapFromImage(image);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Uses the same resource for the default and the wait image.
        /// </summary>
        public ImageTreeViewItem(string resourceImageName, string text) : this(resourceImageName, resourceImageName, text)  { }

        /// <summary>
        /// Converts through a PNG in memory; the stream is left open because StreamSource still
        /// refers to it, and it is rewound after Save so decoding starts at its first byte.
        /// </summary>
        private static BitmapImage GetBitmapFromImage(System.Drawing.Image image)
        {
            BitmapImage result = new System.Windows.Media.Imaging.BitmapImage();
            MemoryStream stream = new MemoryStream();
            result.BeginInit();
            image.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            result.StreamSource = stream;
            result.EndInit();
            return result;
        }

        private static BitmapImage GetBitmapFromIcon(Icon icon)
        {
            System.Windows.Media.Imaging.BitmapImage result = new System.Windows.Media.Imaging.BitmapImage();
            // This stream is disposed right after EndInit, so the bitmap is decoded at once.
            using (MemoryStream stream = new MemoryStream())
            {
                result.BeginInit();
                icon.Save(stream);
                // Save leaves the position at the end of the icon data, so rewind before the
                // bitmap reads it.
                stream.Position = 0;
                // Takes effect only when set before EndInit.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = stream;
                result.EndInit();
            }
            return result;
        }
    }
}
