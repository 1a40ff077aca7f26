/*
 * Asks the user to confirm locking a non-volatile memory range and records the answer in Result,
 * which stays false unless LockArea runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace Origa2
{
    /// <summary>
    /// Interaction logic for NvmWarningWindow.xaml
    /// </summary>
    public partial class NvmWarningWindow : Window
    {
        private int _lockCounter;
        public int LockCounter
        {
            // Show byte address in window
            get { return _lockCounter; }
            // The text shows the last locked address, one below the counter; a LockCounter of 0x20
            // displays "0-0x1F".
            set { _lockCounter = value; WarningText.Text = string.Format("Warning: NVM [0-0x{0:X2}] will be locked and cannot be written anymore!", _lockCounter - 1); }
        }

        public NvmWarningWindow()
        {
            InitializeComponent();

            _lockCounter = 0;
            // Defaults to false, so closing the window without LockArea counts as a cancel.
            Result = false;
            WarningText.Text = string.Format("Warning: NVM [0-0x{0:X2}] will be locked and cannot be written anymore!", _lockCounter - 1);
        }

        private void LockArea(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void CancelLock(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        public bool Result { get; set; }
    }
}
