/*
 * Fills the about window's two text blocks from the running assembly: the product name from its
 * product attribute and the version from its assembly name.
 */
using System.Reflection;
using System.Windows;

namespace NorriRix
{
    /// <summary>
    /// The product's name and the program's version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var assembly = Assembly.GetExecutingAssembly();
            tbProduct.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            tbVersion.Text = "Version " + assembly.GetName().Version;
        }
    }
}
