/*
 * User control whose layout comes entirely from its XAML; its code only initializes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Origa2
{
    public partial class UserControl1 : UserControl
    {
        public UserControl1()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Empty handler, so the text box's Loaded event triggers nothing.
        /// </summary>
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

    }
}
