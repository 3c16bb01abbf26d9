using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorriRix
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        private int _value;
        private int _minimum;
        private int _maximum;
        /// <summary>
        /// True when the box text may differ from _value. Any text change sets it, and parsing or
        /// rewriting the text clears it.
        /// </summary>
        private bool _editing;
        private bool _initializing;

        #region Supporting stuff because Microsoft refused to use a proper constructor for XAML.
        /// <summary>
        /// Between BeginInit and EndInit, XAML assigns properties in attribute order, so range
        /// checks are skipped. Otherwise Minimum="200" would be rejected against the default
        /// maximum of 100 before Maximum could be set.
        /// </summary>
        public override void BeginInit()
        {
            _initializing = true;
            base.BeginInit();
        }

        public override void EndInit()
        {
            base.EndInit();
            _initializing = false;
        }
        #endregion

        public NumericUpDown()
        {
            // Set default values
            _value = 0;
            _minimum = 0;
            _maximum = 100;

            // Load and initialize XAML
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the value between minimum and maximum.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                // Outside initialization an out-of-range value is dropped silently, and both text
                // and value stay as they were.
                if (!_initializing)
                {
                    // Ignore invalid values
                    if (value < _minimum || value > _maximum) return;
                }
                
                // Display value
                if (txtBox != null)
                    txtBox.Text = value.ToString();
                // This must follow the Text assignment, because setting Text raises TextChanged,
                // which sets _editing back to true.
                _editing = false;
                _value = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum value for Value.
        /// </summary>
        public int Minimum
        {
            get { return _minimum; }
            set
            {
                if (!_initializing)
                {
                    // Ignore invalid values
                    if (value > _maximum) return;
                }
                
                _minimum = value;
                
                // Update value
                Value = Math.Max(_minimum, Value);
            }
        }

        /// <summary>
        /// Gets or sets the maximum value for Value.
        /// </summary>
        public int Maximum
        {
            get { return _maximum; }
            set
            {
                if (!_initializing)
                {
                    // Ignore invalid values
                    if (value < _minimum) return;
                }
                
                _maximum = value;
                
                // Update value
                Value = Math.Min(_maximum, Value);
            }
        }

        #region Text control event handlers

        private void txtBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Validate text when focus is lost
            TryValidateCurrentText();
        }

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Increment value
                    Increment();
                    // Marking the key handled stops the TextBox from also using the arrow keys or
                    // Enter.
                    e.Handled = true;
                    break;

                case Key.Down:
                    // Decrement value
                    Decrement();
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // Validate text
                    TryValidateCurrentText();
                    e.Handled = true;
                    break;

                default:
                    // Do nothing
                    break;
            }
        }

        #endregion

        #region Button event handlers

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            // Increment number
            Increment();
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // Decrement number
            Decrement();
        }

        #endregion

        #region Increment and Decrement

        private void Increment()
        {
            // Validate text, update value, and select text
            TryValidateCurrentText();
            Value = Math.Min(_maximum, Value + 1);
            txtBox.SelectAll();
        }

        private void Decrement()
        {
            // Validate text, update value, and select text
            TryValidateCurrentText();
            Value = Math.Max(_minimum, Value - 1);
            txtBox.SelectAll();
        }

        #endregion

        #region Validate current text

        private bool TryValidateCurrentText()
        {
            if (!_editing)
            {
                // Do not need to validate unchanged text
                return true;
            }
            
            int val;
            // Surrounding spaces are trimmed. Text that does not parse, or a number outside
            // Minimum..Maximum, is reverted to the current value, and false is returned.
            if (!Int32.TryParse(txtBox.Text.Trim(), out val) || val < _minimum || val > _maximum)
            {
                // Cannot use text as the value, replace with value
                txtBox.Text = Value.ToString();
                _editing = false;
                return false;
            }
            
            // Update value
            Value = val;
            _editing = false;
            
            return true;
        }

        #endregion

        private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _editing = true;
        }

        private void txtBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtBox.SelectAll();
        }
    }
}
