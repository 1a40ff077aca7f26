/*
 * Shows an unsigned counter in a read-only text box: assigning the counter property stores the
 * value and immediately rewrites the box text in decimal, so the display follows every assignment
 * made from code. Since the constructor makes the box read-only, typing cannot change the text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Origa2
{
  public partial class UserControlCounter : UserControl
  {
    #region CUSTOMMEMBERS

    private uint _counter;
    private Brush emptyBrush;

    public uint counter
    {
      get
      {
        return _counter;
      }
      set
      {
        // No change check is done, so assigning the current value rewrites the same text again;
        // assigning 42 shows "42".
        _counter = value;
        textBoxCounter.Text = String.Format("{0}", _counter);
      }
    }

    #endregion

    public UserControlCounter()
    {
      InitializeComponent();
      textBoxCounter.IsReadOnly = true;
      emptyBrush = new SolidColorBrush(Colors.Gray);
    }
    private void IncrementCounter(object sender, RoutedEventArgs e)
    {
    }

    private void ResetCounter(object sender, RoutedEventArgs e)
    {
    }

    private void TextBoxKeydown(object sender, KeyEventArgs e)
    {
    }

    private void CheckPassword(object sender, TextChangedEventArgs e)
    {
      CheckPasswordContent();
    }

    private void CheckPasswordContent()
    {
    }

    private void TextBoxFocused(object sender, RoutedEventArgs e)
    {
    }

    private void CheckPassword(object sender, RoutedEventArgs e)
    {
      CheckPasswordContent();
    }

    private void CheckPassword(object sender, KeyboardFocusChangedEventArgs e)
    {
      CheckPasswordContent();
    }
  }
}
