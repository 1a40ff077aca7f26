// Stand-in for HexTextBox of the maker's common WPF helper library, which can't be had:
// a TextBox that takes hex digits only.
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evtelor.Common.WPF
{
    public class HexTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!Uri.IsHexDigit(c))
                {
                    e.Handled = true;
                    return;
                }
            }
            base.OnPreviewTextInput(e);
        }
    }
}
