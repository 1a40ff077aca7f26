/*
 * Connects to a host through OrigaCommunication and, once the link is up, hosts a set of pages in
 * frameMain. A 200 ms DispatcherTimer drives a small state machine: it opens the channel, retries
 * after a failure and switches to the selection page once the link has stayed up. Pages report
 * back through the NavigateBack and StatusMessage callbacks. Command answers come in through
 * _commandCallback, which queues them on the UI thread to ProcessAnswer through the CommandEvent
 * delegate. The static Util helpers read Config.xml, turn hex Value attributes into byte arrays
 * and send each one as a configuration command.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Shapes;
using System.Reflection;

using System.Xml;
using System.IO;

using System.Globalization;
using System.Threading;

namespace Origa2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region private variables
        /// <summary>
        /// The timer handler does nothing in the loading and connected states. Only SelectPanel
        /// assigns the state field, which starts as undefined (0).
        /// </summary>
        enum OrigaState { undefined = 0, connecting = 1, loading = 2, connected = 3, disconnected = 4 };
        /// <summary>
        /// Each page is created once in the constructor and the same instance is navigated to each
        /// time, so a page keeps its state between visits.
        /// </summary>
        private PageSelection        pageSelection;
        private PageAuthetication    pageAuthetication;
        private PageAutheticationEnhanced pageAutheticationEnhanced;
        private PageAuthetication2   pageAuthetication2;
        private PageMeasurement      pageMeasurement;
        private PageNVM              pageNVM;
        private PageNVM2             pageNVM2;

        /// <summary>
        /// ConnectOriga replaces this timer with a new one after stopping the old one, so only one
        /// timer calls dispatcherTimer_Tick.
        /// </summary>
        private DispatcherTimer connectionTimer;
        /// <summary>
        /// Counts 200 ms timer ticks since the last reset and serves as the delay counter for the
        /// retry and connect waits in dispatcherTimer_Tick.
        /// </summary>
        private uint ticks;
        private OrigaState state;
        private OrigaCommunication oComm;
        /// <summary>
        /// Backing field of CommandEvent. _commandCallback reads it directly, and it is null while
        /// no handler is attached.
        /// </summary>
        private ComandEventHandler commandEvent;
        #endregion

        #region constructors
        /// <summary>
        /// Adds and removes handlers without a lock. The new delegate is swapped in with
        /// CompareExchange, and the loop retries if another thread changed commandEvent in
        /// between.
        /// </summary>
        public event ComandEventHandler CommandEvent
        {
            add
            {
                ComandEventHandler prevEvents;
                // Delegates are immutable, so Combine builds a new one and the field only ever
                // changes by a whole-reference swap. CompareExchange returns the value it found,
                // and that value equals prevEvents only when the swap happened.
                ComandEventHandler current = commandEvent;
                do
                {
                    prevEvents = current;
                    ComandEventHandler newEvents = (ComandEventHandler)Delegate.Combine(prevEvents, value);
                    current = System.Threading.Interlocked.CompareExchange<ComandEventHandler>(ref commandEvent, newEvents, prevEvents);
                }
                while (current != prevEvents);
            }
            remove
            {
                ComandEventHandler prevEvents;
                ComandEventHandler current = commandEvent;
                do
                {
                    prevEvents = current;
                    // Delegate.Remove gives null once the last handler is gone, which is why
                    // _commandCallback checks commandEvent for null.
                    ComandEventHandler newEvents = (ComandEventHandler)Delegate.Remove(prevEvents, value);
                    current = System.Threading.Interlocked.CompareExchange<ComandEventHandler>(ref commandEvent, newEvents, prevEvents);
                }
                while (current != prevEvents);
            }
        }
        public MainWindow()
        {
            
            // Must run first because it creates the named controls (frameMain, progressBarLoad,
            // the status bar items) that the rest of the constructor uses.
            InitializeComponent();

            // load user preferences
            Hitex.Common.WPF.UserPreferences u_pref = new Hitex.Common.WPF.UserPreferences();

            // The saved window geometry is restored before the window is shown. ClosingMainWindow
            // writes these same five values back.
            this.Height = u_pref.WindowHeight;
            this.Width = u_pref.WindowWidth;
            this.Top = u_pref.WindowTop;
            this.Left = u_pref.WindowLeft;
            this.WindowState = u_pref.WindowState;

            oComm = new OrigaCommunication();
            // ProcessAnswer is subscribed before any command can be sent, so every answer queued
            // by _commandCallback has a handler.
            CommandEvent += new ComandEventHandler(ProcessAnswer);

            System.Threading.Thread.Sleep(100);
            


            // Every page gets the same two callbacks, so any page can move to any other page and
            // write either status bar item.
            pageSelection = new PageSelection();
            pageSelection.callback = new NavigateBackCallback(NavigateBack);
            pageSelection.status = new StatusMessageCallback(StatusMessage);
            pageSelection.buttonSelect.Click += new RoutedEventHandler(buttonSelectClicked);

            pageAuthetication = new PageAuthetication();
            pageAuthetication.callback = new NavigateBackCallback(NavigateBack);
            pageAuthetication.status = new StatusMessageCallback(StatusMessage);

            pageAutheticationEnhanced = new PageAutheticationEnhanced();
            pageAutheticationEnhanced.callback = new NavigateBackCallback(NavigateBack);
            pageAutheticationEnhanced.status = new StatusMessageCallback(StatusMessage);

            pageAuthetication2 = new PageAuthetication2();
            pageAuthetication2.callback = new NavigateBackCallback(NavigateBack);
            pageAuthetication2.status = new StatusMessageCallback(StatusMessage);

            pageNVM = new PageNVM();
            pageNVM.callback = new NavigateBackCallback(NavigateBack);
            pageNVM.status = new StatusMessageCallback(StatusMessage);

            pageNVM2 = new PageNVM2();
            pageNVM2.callback = new NavigateBackCallback(NavigateBack);
            pageNVM2.status = new StatusMessageCallback(StatusMessage);

            pageMeasurement = new PageMeasurement();
            pageMeasurement.callback = new NavigateBackCallback(NavigateBack);
            pageMeasurement.status = new StatusMessageCallback(StatusMessage);

            // Sets state to undefined, so the first timer tick tries to open the channel.
            SelectPanel(OrigaState.undefined);

            // open communication channel:
            // initial timer settings
            connectionTimer = new DispatcherTimer();
            connectionTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // A DispatcherTimer ticks on the UI thread, so the tick handler can change controls
            // directly.
            connectionTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);

            ticks = 0;
            connectionTimer.Start();

            progressBarLoad.Value = 0;
        }
        #endregion

        /// <summary>
        /// Advances the connection state once per tick. From undefined it tries Open once and moves
        /// to connecting or disconnected. From disconnected it retries after a pause. From
        /// connecting it waits for the link to stay up before it shows the selection page.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            ticks++;
            switch(state)
            {
                case OrigaState.undefined:
                    if (oComm.Open())
                    {
                        SelectPanel(OrigaState.connecting);
                    }
                    else
                    {
                        SelectPanel(OrigaState.disconnected);
                    }
                    ticks = 0;
                    break;
                case OrigaState.disconnected:
                    // ticks is incremented before this test, so Open is retried on the sixth tick
                    // after a reset, about 1.2 s later.
                    if (ticks <= 5)
                        return;
                    if (oComm.Open())
                    {
                        SelectPanel(OrigaState.connecting);
                    }
                    ticks = 0;
                    break;
                case OrigaState.loading:
                    break;
                case OrigaState.connected:
                    break;
                case OrigaState.connecting:
                    // Whenever the link is down the count starts again, so only ticks with the
                    // link up count toward the wait.
                    if (!oComm.connected)
                    {
                        ticks = 0;
                    }
                    // After 11 ticks in a row with the link up (about 2.2 s) the state becomes
                    // connected. Because ticks was just reset, the progress bar below is set back
                    // to 0.
                    if (ticks > 10)
                    {
                        SelectPanel(OrigaState.connected);
                        ticks = 0;
                    }
                    // Fills the bar in steps of 10. For example, tick 5 gives 50 and tick 10 gives
                    // 100.
                    progressBarLoad.Value = 10 * ticks;
                    break;
            }
        }

        

        private void buttonSelectClicked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Pages that depend on the chosen device are reinitialized once per selection change,
        /// before navigating.
        /// </summary>
        public void NavigateBack(PageType page)
        {
            // All six device-dependent pages get the same SelectedORIGA. Clearing the flag
            // afterwards keeps them from being reinitialized on later navigations until the
            // selection changes again.
            if (pageSelection.SelectionChanged)
            {
                pageNVM.Init(pageSelection.SelectedORIGA);
                pageNVM2.Init(pageSelection.SelectedORIGA);
                pageAuthetication.Init(pageSelection.SelectedORIGA);
                pageAutheticationEnhanced.Init(pageSelection.SelectedORIGA);
                pageAuthetication2.Init(pageSelection.SelectedORIGA);
                pageMeasurement.Init(pageSelection.SelectedORIGA);
                pageSelection.SelectionChanged = false;
            }

            switch (page)
            {
                // Going back to undefined hides the frame and clears the status bar. The timer,
                // which is still running, then calls Open again on its next tick.
                case PageType.none:
                    {
                        SelectPanel(OrigaState.undefined);
                        break;
                    }
                case PageType.selection:
                    {
                        frameMain.Navigate(pageSelection);
                        break;
                    }
                case PageType.authentication:
                    {
                        frameMain.Navigate(pageAuthetication);
                        break;
                    }
                case PageType.autheticationEnhanced:
                    {
                        frameMain.Navigate(pageAutheticationEnhanced);
                        break;
                    }
                case PageType.authentication2:
                    {
                        frameMain.Navigate(pageAuthetication2);
                        break;
                    }
                case PageType.measurement:
                    {
                        // The measurement page is refreshed before it is shown, on every visit.
                        pageMeasurement.refreshMeasuerement();
                        frameMain.Navigate(pageMeasurement);
                        break;
                    }
                case PageType.nvm:
                    {
                        frameMain.Navigate(pageNVM);
                        break;
                    }
                case PageType.nvm2:
                    {
                        frameMain.Navigate(pageNVM2);
                        break;
                    }
            }
        }

        /// <summary>
        /// Shows the panels that belong to a state and records that state. The undefined case
        /// leaves stackPanelError as it was, and the connecting case leaves frameMain's visibility
        /// as it was.
        /// </summary>
        private void SelectPanel(OrigaState state)
        {
            switch (state)
            {
                case OrigaState.undefined:
                    {
                        stackPanelConnecting.Visibility = Visibility.Hidden;
                        stackPanelLoad.Visibility = Visibility.Hidden;
                        frameMain.Visibility = Visibility.Hidden;
                        // Setting Source to null unloads the page shown in the frame.
                        frameMain.Source = null;
                        sbItemAction.Content = "";
                        sbItemDevice.Content = "";
                        break;
                    }
                case OrigaState.connecting:
                    {
                        stackPanelError.Visibility = Visibility.Hidden;
                        stackPanelConnecting.Visibility = Visibility.Visible;
                        stackPanelLoad.Visibility = Visibility.Hidden;
                        frameMain.Source = null;
                        sbItemAction.Content = "PC Connecting to host...";
                        break;
                    }
                case OrigaState.connected:
                    {
                        stackPanelConnecting.Visibility = Visibility.Hidden;
                        stackPanelLoad.Visibility = Visibility.Hidden;
                        frameMain.Visibility = Visibility.Visible;
                        // Each change to connected starts at the selection page, whatever page was
                        // shown before.
                        frameMain.Navigate(pageSelection);
                        sbItemAction.Content = "Host is connected to PC";
                        break;
                    }
                case OrigaState.disconnected:
                    {
                        stackPanelConnecting.Visibility = Visibility.Visible;
                        stackPanelError.Visibility = Visibility.Visible;
                        frameMain.Visibility = Visibility.Hidden;
                        frameMain.Source = null;
                        sbItemAction.Content = "Host disconnected";
                        sbItemDevice.Content = "";
                        break;
                    }
            }
            // This is the only assignment to the state field, so the recorded state always matches
            // the last panel layout applied.
            this.state = state;
        }

        /// <summary>
        /// Index 0 writes the action item and index 1 writes the device item. Any other index is
        /// ignored.
        /// </summary>
        private void StatusMessage(int index, string text)
        {
            switch (index)
            {
                case 0:
                    {
                        sbItemAction.Content = text;
                        break;
                    }
                case 1:
                    {
                        sbItemDevice.Content = text;
                        break;
                    }
            }
        }

        #region general events
        /// <summary>
        /// The measurement thread is stopped first, then the channel is closed with true
        /// (ConnectOriga passes false), and then the window geometry is saved.
        /// </summary>
        private void ClosingMainWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            pageMeasurement.CloseThread();

            oComm.Close(true);

            // save user preferences
            Hitex.Common.WPF.UserPreferences u_pref = new Hitex.Common.WPF.UserPreferences();

            u_pref.WindowHeight = this.Height;
            u_pref.WindowWidth = this.Width;
            u_pref.WindowTop = this.Top;
            u_pref.WindowLeft = this.Left;
            u_pref.WindowState = this.WindowState;

            u_pref.Save();
        }

        #endregion


        #region menu events
        private void ShowUserManual(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Please refer to Installation CD or contact your local Pelrebex.", "Important Message");
        }

        private void ShowAbout(object sender, RoutedEventArgs e)
        {

            AboutWindow a_window = new AboutWindow();
            a_window.ShowDialog();
        }

        private void ExitGUI(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Puts the window back in the undefined state and closes the channel, so the new timer's
        /// first tick calls Open again. The old timer is stopped first, so the handler does not run
        /// twice per interval.
        /// </summary>
        private void ConnectOriga(object sender, RoutedEventArgs e)
        {
            SelectPanel(OrigaState.undefined);
            oComm.Close(false);
            // open communication channel:
            // initial timer settings
           if (connectionTimer != null)
               connectionTimer.Stop();
           connectionTimer = new DispatcherTimer();
           connectionTimer.Tick += new EventHandler(dispatcherTimer_Tick);
           connectionTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);

           ticks = 0;
           connectionTimer.Start();

           progressBarLoad.Value = 0;
 
        }

        /// <summary>
        /// Does nothing unless the channel reports it is connected. The reset command is send-only
        /// and has no callback, so no answer reaches ProcessAnswer.
        /// </summary>
        private void ResetOriga(object sender, RoutedEventArgs e)
        {
            if (oComm.connected)
            {
                CommandRecord cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.xmcReset;
                cr.sendOnly = true;
                cr.data = null;
                cr.callback = null;

                oComm.Send(cr);
                // Waits 200 ms after sending the reset before reconnecting.
                System.Threading.Thread.Sleep(200);

                ConnectOriga(sender, e);
            }
        }

        private void LoadParameter(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            dialog.Title = "Import ECC Curve and ODC Parameters";
            dialog.FileName = "Config.xml";
            // Offers XML files first and all files as the second choice. The default name matches
            // the file the Util loaders read.
            dialog.Filter = "XML (*.XML)| *.XML; | All files (*.*)| *.*";

            if (dialog.ShowDialog() == true)
            {
                // try to load data:
                XmlDocument doc = null;
                XmlTextReader reader = null;
                doc = new XmlDocument();
                string filename = dialog.FileName;

                // A file that cannot be read or parsed is reported, and nothing is loaded.
                try
                {
                    reader = new XmlTextReader(filename);
                    // With no resolver, external resources that the document refers to, such as
                    // DTDs, are not fetched while it loads.
                    reader.XmlResolver = null;
                    doc.Load(reader);
                    reader.Close();

                }
                catch (Exception ex)
                {
                    if (reader != null)
                        reader.Close();
                    reader = null;
                    MessageBox.Show("Cannot load " + filename + ":\n" + ex.Message);
                    return;
                }
                if (reader != null)
                {
                    // The XPath matches a Parameters element anywhere in the document, and only
                    // the first match is used.
                    XmlNodeList nodes = doc.SelectNodes("//Parameters");
                    if (nodes.Count > 0)
                    {
                        XmlNodeList childs = nodes[0].ChildNodes;
                        foreach(XmlNode node in childs)
                        {
                            // Each child needs ID, Value and Length attributes. A comment or text
                            // child is skipped, and a missing attribute is reported as an invalid
                            // definition by LoadConfigParameter.
                            if (node.NodeType != XmlNodeType.Element)
                                continue;
                            string id = node.Attributes["ID"]?.Value;
                            string key = node.Attributes["Value"]?.Value;
                            string keylen = node.Attributes["Length"]?.Value;

                            // Unlike LoadDefaultParam, a rejected parameter does not stop the
                            // loop, and there is no extra pause between parameters.
                            Util.LoadConfigParameter(keylen, key, id, _commandCallback, oComm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// BeginInvoke queues the call on the window's dispatcher thread and returns without
        /// waiting, so ProcessAnswer runs on the UI thread whatever thread reports the result.
        /// </summary>
        private void _commandCallback(CommandRecord cr)
        {
            if (commandEvent != null)
            {
                Dispatcher.BeginInvoke(commandEvent, new Object[] { cr });
            }
        }

        private void ProcessAnswer(CommandRecord cr)
        {
            // A result of OC_WR_ERROR is shown as a lost connection, but the state is not
            // changed. Other results are ignored here.
            if (cr.result == OrigaCommunication.OC_WR_ERROR)
            {
                StatusMessage(0, "Connection lost");
                StatusMessage(1, "Please connect again!");
                return;
            }
        }
        
        #endregion


    }

    public partial class Util
    {
        /// <summary>
        /// Turns one ID, hex Value and bit Length into a code byte followed by the data bytes, and
        /// sends them as a configuration command. If the definition does not fit, it shows the
        /// definition in a message box, sends nothing and returns false.
        /// </summary>
        public static bool LoadConfigParameter(string keyLength, string key, 
            string name, CommandExecutedCallback _commandCallback, OrigaCommunication oComm)
        {
            byte code = 0x00;
            bool retVal = true;

            int bits = 0;
            // A null or non-numeric length becomes 0, which gives byteLen 0 and is rejected below.
            if (!Int32.TryParse(keyLength, out bits))
            {
                bits = 0;
            }

            // Rounds bits up to whole bytes. For example, (163 + 7) / 8 = 21, 131 gives 17 and 193
            // gives 25.
            int byteLen = (bits + 7) / 8;
            bool _params_error = false;
           
            byte[] data = null;
            if (byteLen != 0)
            data = new byte[byteLen];
            // Bytes are taken from the hex text in groups of four, and each group is stored in
            // reverse order, as is a tail of one to three bytes. Example: Length 40 and Value
            // "0102030405" give byteLen 5 and data 04 03 02 01 05. All the bit lengths checked
            // below leave a one-byte tail: 21, 17 and 25 bytes.
            for (int dd = 0; dd < byteLen; dd++)
            {
                int value = 0;
                // When fewer than four bytes remain, the tail is reversed here and the break after
                // the switch ends the loop.
                if (dd + 4 > byteLen)
                {
                    switch (byteLen - dd)
                    {
                        case 1:
                            try
                            {
                                // A Value that is too short makes Substring throw, and a null
                                // Value throws as well. Either exception sets data to null, which
                                // is then rejected below.
                                value = System.Int32.Parse(key.Substring(2 * dd, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd] = (byte)value;
                            }
                            catch (Exception)
                            {
                                bits = 0;
                                data = null;
                                break;
                            }
                            break;
                        case 2:
                            try
                            {
                                value = System.Int32.Parse(key.Substring(2 * dd + 2, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd] = (byte)value;
                                value = System.Int32.Parse(key.Substring(2 * dd, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd + 1] = (byte)value;
                            }
                            catch (Exception)
                            {
                                bits = 0;
                                data = null;
                                break;
                            }
                            break;
                        case 3:
                            try
                            {
                                value = System.Int32.Parse(key.Substring(2 * dd + 4, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd] = (byte)value;
                                value = System.Int32.Parse(key.Substring(2 * dd + 2, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd + 1] = (byte)value;
                                value = System.Int32.Parse(key.Substring(2 * dd, 2), System.Globalization.NumberStyles.HexNumber);
                                data[dd + 2] = (byte)value;
                            }
                            catch (Exception)
                            {
                                bits = 0;
                                data = null;
                                break;
                            }
                            break;
                    }
                    break;
                }
                try
                {
                    // Reads the four hex pairs at offsets 6, 4, 2 and 0 to reverse the group. For
                    // example, "0A0B0C0D" gives 0D 0C 0B 0A. Adding 3 here and 1 in the loop moves
                    // dd on by four bytes.
                    value = System.Int32.Parse(key.Substring(2 * dd + 6, 2), System.Globalization.NumberStyles.HexNumber);
                    data[dd] = (byte)value;
                    value = System.Int32.Parse(key.Substring(2 * dd + 4, 2), System.Globalization.NumberStyles.HexNumber);
                    data[dd + 1] = (byte)value;
                    value = System.Int32.Parse(key.Substring(2 * dd + 2, 2), System.Globalization.NumberStyles.HexNumber);
                    data[dd + 2] = (byte)value;
                    value = System.Int32.Parse(key.Substring(2 * dd, 2), System.Globalization.NumberStyles.HexNumber);
                    data[dd + 3] = (byte)value;
                    dd += 3;
                }
                catch (Exception)
                {
                    bits = 0;
                    data = null;
                    break;
                }
            }
            if (byteLen == 0)
            {
                _params_error = true;
            }
            else
            {
                // Each accepted ID sets the code byte sent first, and most IDs also need an exact
                // bit length. The 193-bit IDs are rejected when the selected device is an ORIGA1.
                // ODC_X and ODC_Y accept any nonzero length. An unknown or null ID goes to
                // default.
                switch (name)
                {
                    
                    case "xP_163":
                        if (bits != 163)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 1;
                        break;
                    case "xP_131":
                        if (bits != 131)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 1;
                        break;
                    case "coeff_sqrt_b_163":
                        if (bits != 163)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 2;
                        break;
                    case "coeff_sqrt_b_131":
                        if (bits != 131)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 2;
                        break;
                    case "xP_193":
                        if (App.selectedOriga.IsOriga1 || bits != 193)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 3;
                        break;
                    case "yP_193":
                        if (App.selectedOriga.IsOriga1 || bits != 193)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 4;
                        break;
                    case "coeff_a_193":
                        if (App.selectedOriga.IsOriga1 || bits != 193)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 5;
                        break;
                    case "coeff_sqrt_b_193":
                        if (App.selectedOriga.IsOriga1 || bits != 193)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 6;
                        break;
                    case "order_193":
                        if (App.selectedOriga.IsOriga1 || bits != 193)
                        {
                            _params_error = true;
                            break;
                        }
                        code = 7;
                        break;
                    case "ODC_X":
                        code = 8;
                        break;
                    case "ODC_Y":
                        code = 9;
                        break;
                    default:
                        _params_error = true;
                        break;
                }
            }
            // A hex parse failure is rejected here even when the ID and length were valid.
            if (data == null)
            {
                _params_error = true;
            }
            if (_params_error)
            {
                String message = "PARAMETER ERROR: invalid definition:\n<Parameter ID=\"" +
                    name + "\" VALUE=\"" + key + "\" LENGTH=\"" + keyLength + "\"/>";

                MessageBox.Show(message);
                retVal = false;
            }
            else
            {
                CommandRecord cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.configuration;
                // The payload is the code byte followed by the parsed bytes, which start at index
                // 1.
                cr.data = new byte[1 + key.Length/2];
                cr.data[0] = code;
                data.CopyTo(cr.data, 1);

                // The command's answer goes to the callback passed in, which for the window is
                // _commandCallback.
                cr.callback = _commandCallback;

                oComm.Send(cr);
                // Blocks the calling thread for 100 ms after each send.
                System.Threading.Thread.Sleep(100);
            }
            return retVal;
        }

        /// <summary>
        /// Loads the Origa1 or Origa2 parameter list from Config.xml in the executable's directory
        /// and sends each parameter in document order.
        /// </summary>
        public static void LoadDefaultParam(bool isOriga2, CommandExecutedCallback _commandCallback, OrigaCommunication oComm)
        {
            // get file path:
            String filePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // Turns a leading single-backslash file:\ prefix into file:\\ and leaves any other
            // form of the path unchanged.
            if (filePath.StartsWith(@"file:\") && !filePath.StartsWith(@"file:\\"))
            {
                filePath = @"file:\\" + filePath.Substring(6);
            }
            filePath = System.IO.Path.Combine(filePath, "Config.xml");

            // try to load data:
            XmlDocument doc = null;
            XmlTextReader reader = null;
            doc = new XmlDocument();

            // If the file is missing or cannot be parsed, reader ends up null and the method
            // returns without sending anything or showing a message.
            try
            {
                reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                doc.Load(reader);
                reader.Close();
                
            }
            catch (Exception)
            {
                if (reader != null)
                    reader.Close();
                reader = null;
            }
            if (reader != null)
            {
                XmlNodeList nodes;
                if (isOriga2)
                    nodes = doc.SelectNodes("//Origa2");
                else
                    nodes = doc.SelectNodes("//Origa1");
                if (nodes.Count > 0)
                {
                    XmlNodeList childs = nodes[0].ChildNodes;
                    foreach (XmlNode node in childs)
                    {
                        // Each child must carry ID, Value and Length attributes. A comment or
                        // text child is skipped, and a missing attribute makes LoadConfigParameter
                        // report an invalid definition.
                        if (node.NodeType != XmlNodeType.Element)
                            continue;
                        String id = node.Attributes["ID"]?.Value;
                        string key = node.Attributes["Value"]?.Value;
                        string keylen = node.Attributes["Length"]?.Value;

                        // Stops at the first rejected parameter, so the later ones are not sent.
                        // Together with the pause inside LoadConfigParameter, each accepted
                        // parameter takes about 200 ms.
                        if (!LoadConfigParameter(keylen, key, id, _commandCallback, oComm))
                            break;
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }


        }

        /// <summary>
        /// Reads the same file as LoadDefaultParam, but its own Origa1Invalid or Origa2Invalid
        /// element, and follows the same stop-at-first-error rule.
        /// </summary>
        public static void LoadNonWorkingParam(bool isOriga2, CommandExecutedCallback _commandCallback, OrigaCommunication oComm)
        {
            // get file path:
            String filePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (filePath.StartsWith(@"file:\") && !filePath.StartsWith(@"file:\\"))
            {
                filePath = @"file:\\" + filePath.Substring(6);
            }
            filePath = System.IO.Path.Combine(filePath, "Config.xml");

            // try to load data:
            XmlDocument doc = null;
            XmlTextReader reader = null;
            doc = new XmlDocument();

            try
            {
                reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                doc.Load(reader);
                reader.Close();

            }
            catch (Exception)
            {
                if (reader != null)
                    reader.Close();
                reader = null;
            }
            // As in LoadDefaultParam, a load failure leaves reader null, so nothing is sent and no
            // message appears.
            if (reader != null)
            {
                XmlNodeList nodes;
                if (isOriga2)
                    nodes = doc.SelectNodes("//Origa2Invalid");
                else
                    nodes = doc.SelectNodes("//Origa1Invalid");
                if (nodes.Count > 0)
                {
                    XmlNodeList childs = nodes[0].ChildNodes;
                    foreach (XmlNode node in childs)
                    {
                        if (node.NodeType != XmlNodeType.Element)
                            continue;
                        String id = node.Attributes["ID"]?.Value;
                        string key = node.Attributes["Value"]?.Value;
                        string keylen = node.Attributes["Length"]?.Value;

                        if (!LoadConfigParameter(keylen, key, id, _commandCallback, oComm))
                            break;
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }


        }


        /// <summary>
        /// Returns the public key bytes and bit size for the device type from the Configurations
        /// element of Config.xml. It returns null with a bitSize of 0 when the file, the element or
        /// a matching ID is missing, or when a Value cannot be parsed.
        /// </summary>
        public static byte[] GetPublicKey(OrigaDescriptor.OrigaType type, out int bitSize)
        {
            // get file path:
            byte[] keyOriga1 = null;
            byte[] keyOriga2 = null;
            byte[] key = null;
            int key1BitSize = 0, key2BitSize = 0;
            String filePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (filePath.StartsWith(@"file:\") && !filePath.StartsWith(@"file:\\"))
            {
                filePath = @"file:\\" + filePath.Substring(6);
            }
            filePath = System.IO.Path.Combine(filePath, "Config.xml");

            // try to load data:
            XmlDocument doc = null;
            XmlTextReader reader = null;
            doc = new XmlDocument();

            bool retValOK = true;

            try
            {
                reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                doc.Load(reader);
                reader.Close();

            }
            catch (Exception)
            {
                if (reader != null)
                    reader.Close();
                reader = null;
            }
            if (reader != null)
            {
                XmlNodeList nodes = doc.SelectNodes("//Configurations");
                if (nodes.Count > 0)
                {
                    XmlNodeList childs = nodes[0].ChildNodes;
                    foreach (XmlNode node in childs)
                    {
                        if (node.NodeType != XmlNodeType.Element)
                            continue;
                        String id = node.Attributes["ID"]?.Value;
                        string value = node.Attributes["Value"]?.Value;
                        string bitLen = node.Attributes["Length"]?.Value;
                        int bits = 0;
                        // A missing or non-numeric length becomes 0, and the element is then
                        // skipped.
                        if (!Int32.TryParse(bitLen, out bits))
                        {
                            bits = 0;
                        }

                        int byteLen = (bits + 7) / 8;
                        if (byteLen != 0)
                        {
                            byte[] data = new byte[byteLen];
                            for (int dd = 0; dd < byteLen; dd++)
                            {
                                int val = 0;
                                try
                                {
                                    // Unlike LoadConfigParameter, the bytes keep file order. For
                                    // example, Length 16 and Value "0A0B" give 0A 0B.
                                    val = System.Int32.Parse(value.Substring(2 * dd, 2), System.Globalization.NumberStyles.HexNumber);
                                    data[dd] = (byte)val;
                                }
                                catch (Exception)
                                {
                                    bits = 0;
                                    data = null;
                                    break;
                                }
                            }
                            // Only these two IDs are kept. If an ID appears more than once, the
                            // last element with it wins, and a parse failure stores null with bit
                            // size 0.
                            if (id == "OUL_ECCS_PublicKey")
                            {
                                keyOriga1 = data;
                                key1BitSize = bits;
                            }
                            else if (id == "KEY2")
                            {
                                keyOriga2 = data;
                                key2BitSize = bits;
                            }
                        }
                        else if (retValOK == true)
                        {
                            retValOK = false;
                        }
                    }
                }
                else if (retValOK == true)
                {
                    retValOK = false;
                }
            }

            // bitSize is assigned in every branch, as an out parameter requires. A type other than
            // ORIGA1 or ORIGA2 gives null and 0.
            switch (type)
            {
                case OrigaDescriptor.OrigaType.ORIGA1:
                    key = keyOriga1;
                    bitSize = key1BitSize;
                    break;
                case OrigaDescriptor.OrigaType.ORIGA2:
                    key = keyOriga2;
                    bitSize = key2BitSize;
                    break;
                default:
                    key = null;
                    bitSize = 0;
                    break;
            }

            return key;
        }
    }
}
