/*
 * Row of four hex entry boxes, each preceded by a "0x" label, built in code and exposed as tb0 to
 * tb3. Text-change handling keeps filled boxes contiguous from the left, focus handling sends the
 * caret back over empty boxes, and becoming visible puts focus on the last filled box. Together
 * the boxes behave like one left-aligned sequence of up to four values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Evtelor.Common.WPF;
using System.Reflection;


namespace Origa2
{
    public partial class UserControlHexFields : UserControl
    {
        /// <summary>
        /// Boxes in left-to-right order; the index matches the digit in each box's Name, which the
        /// focus handler parses.
        /// </summary>
        private TextBox[] tbTab;
        public TextBox tb0;
        public TextBox tb1;
        public TextBox tb2;
        public TextBox tb3;

        // constructor
        public UserControlHexFields()
        {
            InitializeComponent();

            tbTab = new TextBox[4];

            for (int i = 0; i < 4; i++)
            {
                Label label = new Label();
                label.FontFamily = new FontFamily("Courier New");
                label.Margin = new Thickness(0, 0, -4, 0);
                label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                label.Content = "0x";
                stackPanel.Children.Add(label);

                var tb = new HexTextBox();

                tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                tb.Name = "tb" + i;
                tb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                // This is set before the handlers are attached, so no TextChanged runs during
                // construction; the first box starts at "00" because it may never be empty.
                tb.Text = ((i == 0) ? "00" : "");
                tb.Margin = new Thickness(0, 0, 8, 0);
                tb.MaxLines = 1;
                tb.MaxLength = 3;
                tb.ToolTip = "enter only hex numbers";
                tb.FontFamily = new FontFamily("Courier New");
                tb.Width = 28;

                // event handlers
                tb.TextChanged += new TextChangedEventHandler(tb_TextChanged);
                tb.GotFocus += new RoutedEventHandler(TextboxGotFocus);

                stackPanel.Children.Add(tb);
                tbTab[i] = tb;
            }

            tb0 = tbTab[0];
            tb1 = tbTab[1];
            tb2 = tbTab[2];
            tb3 = tbTab[3];
        }

        // event handler
        private void tb_TextChanged(
          Object sender,
          TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;

            string text = tb.Text;
            bool mayStayEmpty = false;

            if (text.Length == 0)
            {
                // A box may stay empty only if every box to its right is empty; e.g. clearing tb1
                // while tb2 holds "1A" refills tb1 with "00".
                switch (tb.Name)
                {
                    case "tb0": mayStayEmpty = false; break;
                    case "tb3": mayStayEmpty = true; break;
                    case "tb1": if (tb2.Text.Length == 0 && tb3.Text.Length == 0) mayStayEmpty = true; break;
                    case "tb2": if (tb3.Text.Length == 0) mayStayEmpty = true; break;
                    default: break;
                }
            }

            if ((text.Length == 0) && (mayStayEmpty == false))
                text = "00";

            // Assigning the refilled "00" raises this handler again, which then finds text and
            // leaves it unchanged.
            tb.Text = text;
        }

        private void TextboxGotFocus(Object sender, RoutedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            if (textbox != null)
            {
                // Switches the box's internal editor to overtype mode through non-public
                // reflection, so typing replaces characters instead of inserting them.
                PropertyInfo textEditorProperty = typeof(TextBox).GetProperty("TextEditor", BindingFlags.NonPublic | BindingFlags.Instance);
                Object textEditor = textEditorProperty.GetValue(textbox, null);
                PropertyInfo overtypeModeProperty = textEditor.GetType().GetProperty("_OvertypeMode", BindingFlags.NonPublic | BindingFlags.Instance);
                overtypeModeProperty.SetValue(textEditor, true, null);
                int index = 0;
                Int32.TryParse(textbox.Name.Substring(2), out index);
                // Focusing a box whose left neighbour is empty moves focus left, and that focus
                // raises this handler again, so it cascades until it reaches a box with a filled
                // left neighbour, or tb0.
                if ((index > 0) && (tbTab[index - 1].Text.Length == 0))
                {
                    tbTab[index - 1].Focus();
                }
            }
        }

        private void HandleVisibilityChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Walks from tb3 leftward, focusing each box, and stops at the first filled one;
                // e.g. with only tb0 and tb1 filled, focus ends on tb1.
                for (int i = 3; i >= 0; i--)
                {
                    tbTab[i].Focus();
                    if (tbTab[i].Text.Length > 0)
                        break;
                }
            }
        }
    }
}
