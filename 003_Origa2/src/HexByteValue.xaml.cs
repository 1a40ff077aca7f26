/*
 * Shows a hex byte as text in a WPF user control whose label is set to "00" once its XAML
 * components load.
 */
namespace Origa2
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    public partial class HexByteValue : UserControl
    {
        public HexByteValue()
        {
            this.InitializeComponent();

            label.Content = "00";
        }
    }
}
