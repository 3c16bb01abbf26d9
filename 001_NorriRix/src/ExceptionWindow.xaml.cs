/*
 * Shows an exception's message in a modal dialog. The full exception text, which includes the
 * stack trace, is added only when the debug setting is on.
 */
using System;
using System.Windows;

namespace NorriRix
{
    /// <summary>
    /// Shows an unexpected error; the details only while ShowDebugWindowOnError is on.
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        public ExceptionWindow()
        {
            InitializeComponent();
        }

        public static void ShowExceptionDialog(Exception exception)
        {
            var window = new ExceptionWindow();
            window.tbMessage.Text = exception.Message;
            if (Settings.ShowDebugWindowOnError)
            {
                window.txtDetails.Text = exception.ToString();
                window.txtDetails.Visibility = Visibility.Visible;
            }
            // Blocks the caller until the dialog is closed.
            window.ShowDialog();
        }
    }
}
