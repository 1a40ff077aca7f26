/*
 * Log window that restores its saved position and size, collects timestamped messages posted from
 * any thread, and can export them to a text file. The constructor loads geometry from application
 * settings, clamps it to the virtual screen, and applies it; closing writes the current geometry
 * back, so the next window opens where this one was. Messages enter through the public AddMessage,
 * are marshalled to the UI thread through the logHandler delegate, and land in the list box, which
 * is also the only store the export reads.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Origa2
{
    public partial class LoggingWindow : Window
    {
        public delegate void LogEventHandler(LogMessage msg);
        
        /// <summary>
        /// Points at Log; BeginInvoke needs a delegate, and this one carries the LogMessage over to
        /// the UI thread.
        /// </summary>
        LogEventHandler logHandler;

        /// <summary>
        /// When true, each new entry is scrolled into view; the checkbox toggles it.
        /// </summary>
        private bool autoScroll;

        /// <summary>
        /// Geometry is held here between Load and the clamping steps, then applied to the window.
        /// </summary>
        double _windowTop;
        double _windowLeft;

        double _windowHeight;
        double _windowWidth;

        // constructor
        public LoggingWindow()
        {
            InitializeComponent();

            // set window geometry
            Load();
            // Size is clamped before position, so MoveIntoView subtracts a width and height that
            // already fit the screen.
            SizeToFit();
            MoveIntoView();
            this.Height = _windowHeight;
            this.Width = _windowWidth;
            this.Left = _windowLeft;
            this.Top = _windowTop;

            // delegate handling log event
            logHandler += Log;
            this.autoScroll = true;

            checkAutoscroll.IsChecked = true;
        }
 
        // clears log content window
        private void clearContent(object sender, RoutedEventArgs e)
        {
            listBoxMsg.Items.Clear();
        }

        // save log content to file
        private void saveContent(object sender, RoutedEventArgs e)
        {
            var dlgSaveFile = new SaveFileDialog();
            dlgSaveFile.CheckFileExists = false;
            dlgSaveFile.CheckPathExists = true;
            dlgSaveFile.FileName = "log";
            dlgSaveFile.DefaultExt = ".txt";
            dlgSaveFile.Filter = "Text (.txt)|*.txt";

            // show save file dialog
            bool? result = dlgSaveFile.ShowDialog();
            if (result == true)
            {
                string fileName = dlgSaveFile.FileName;
                var sw = new StreamWriter(fileName);
                sw.WriteLine("================================================================================");
                sw.WriteLine("Log file created on " + DateTime.Now.ToShortDateString() + " / " + DateTime.Now.ToShortTimeString());
                sw.WriteLine("================================================================================");


                foreach (Object obj in listBoxMsg.Items)
                {
                    LogMessage logMsg = obj as LogMessage;
                    // Each line is the time, the marker left-aligned in five columns, then the
                    // text, e.g. 9:05:03.007 -->   hello.
                    string text = logMsg.logTime + " " + String.Format("{0,-5} ", logMsg.logDir) + logMsg.logMessage;
                    sw.WriteLine(text);
                }

			    sw.WriteLine("================================================================================");			
                sw.Close();
            }
        }

        // log new messages
        private void Log(LogMessage lm)
        {
            AddMessage(lm);
        }

        public void AddMessage(string message, MessageType type)
        {
            // The LogMessage is built on the calling thread, so its timestamp is the call time;
            // BeginInvoke queues the list update on the window's dispatcher, which lets any thread
            // call this.
            this.Dispatcher.BeginInvoke(logHandler, new LogMessage(message, type));
        }

        private void AddMessage(LogMessage lm)
        {
            // write message into log window
            int index = listBoxMsg.Items.Add(lm);
            if (autoScroll)
                listBoxMsg.ScrollIntoView(listBoxMsg.Items[index]);
        }

        private void DragWindow(Object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        public void SizeToFit()
        {
            if (this._windowHeight > SystemParameters.VirtualScreenHeight)
                this._windowHeight = SystemParameters.VirtualScreenHeight;
            if (this._windowWidth > SystemParameters.VirtualScreenWidth)
                this._windowWidth = SystemParameters.VirtualScreenWidth;
        }

        public void MoveIntoView()
        {
            // If more than half the window would lie past the bottom or right edge, it is pulled
            // back flush with that edge; e.g. height 400 at top 1000 on a 1080 screen gives top
            // 680. Negative positions are then raised to zero.
            if (this._windowTop + this._windowHeight / 2 > SystemParameters.VirtualScreenHeight)
                this._windowTop = SystemParameters.VirtualScreenHeight - this._windowHeight;
            if (this._windowLeft + this._windowWidth / 2 > SystemParameters.VirtualScreenWidth)
                this._windowLeft = SystemParameters.VirtualScreenWidth - this._windowWidth;
            if (this._windowTop < 0)
                this._windowTop = 0;
            if (this._windowLeft < 0)
                this._windowLeft = 0;
        }

        // load last saved window geometry
        private void Load()
        {
            this._windowTop = Properties.Settings.Default.LogWindowTop;
            this._windowLeft = Properties.Settings.Default.LogWindowLeft;
            this._windowHeight = Properties.Settings.Default.LogWindowHeight;
            this._windowWidth = Properties.Settings.Default.LogWindowWidth;
        }

        // save current window geometry
        public void Save()
        {
            // A minimized window keeps the geometry saved earlier.
            if (this.WindowState != WindowState.Minimized)
            {
                Properties.Settings.Default.LogWindowTop = this.Top;
                Properties.Settings.Default.LogWindowLeft = this.Left;
                Properties.Settings.Default.LogWindowHeight = this.Height;
                Properties.Settings.Default.LogWindowWidth = this.Width;
                Properties.Settings.Default.Save();
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Save();
        }

        private void autoscrollChanged(object sender, RoutedEventArgs e)
        {
            // Flips the flag and writes it back to the checkbox so the two agree.
            this.autoScroll =! this.autoScroll;
            this.checkAutoscroll.IsChecked = this.autoScroll;
        }

    }
}
