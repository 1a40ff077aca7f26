/*
 * Drives a page for finding and choosing one of up to two ORIGA devices on a port, then enables
 * the pages that work on it. A detect click sends a detectUID command, and answers come back
 * through _commandCallback, which puts them on the Dispatcher so ProcessAnswer runs them on the UI
 * thread. The detect answer starts a chain of uniqueID requests, one per device, whose results are
 * shown on the two select buttons. The select click sends selectOriga, and its answer decodes a
 * configuration value that decides which function buttons are enabled. The counters and ID buffers
 * are shared by these handlers and are reset at each new detection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;

namespace Origa2
{
    public partial class PageSelection : Page
    {
        /// <summary>
        /// Set only after a successful select, from the device type (1 if IsOriga1, else 2) and the
        /// checked slot (1 for radioS1, else 2).
        /// </summary>
        public string UID_Value;

        protected SolidColorBrush arrowBrush;

        /// <summary>
        /// One connection object for the page's lifetime; every command from this page goes through
        /// it.
        /// </summary>
        private OrigaCommunication oComm;

        /// <summary>
        /// Invoked by NavigateBack with the page to show; while null, the navigation buttons do
        /// nothing.
        /// </summary>
        public NavigateBackCallback callback { get; set; }
        /// <summary>
        /// Receives status texts by line index (0 or 1); when null, StatusMessage drops them.
        /// </summary>
        public StatusMessageCallback status { get; set; }

        /// <summary>
        /// Raised only through _commandCallback, and always on the page's Dispatcher.
        /// </summary>
        private event ComandEventHandler commandEvent = null;
        public event ComandEventHandler CommandEvent
        {
            add { commandEvent += value; }
            remove { commandEvent -= value; }
        }

        /// <summary>
        /// Device count from the detect answer (cr.data[0]); it bounds the uniqueID request chain
        /// and the label loop.
        /// </summary>
        private int detectedOrigaCount;
        /// <summary>
        /// Number of unique IDs stored so far; -1 means that the record being handled is the detect
        /// answer itself, not an ID.
        /// </summary>
        private int knownUniqueIDs;
        /// <summary>
        /// Raw ID bytes for slot 0 and slot 1, read again by _selected to build the status text and
        /// the configuration value.
        /// </summary>
        private byte[] uniqueID0;
        private byte[] uniqueID1;
        
        /// <summary>
        /// Slot index sent with selectOriga: 0 or 1, or -1 while a select is pending or after it
        /// fails.
        /// </summary>
        private int selectedORIGA;
        public int SelectedORIGA { get { return this.selectedORIGA; } }
        /// <summary>
        /// Set to true on reset, detect and select; this page never clears it.
        /// </summary>
        public bool SelectionChanged { get; set; }
        public PageSelection()
        {
            InitializeComponent();
            callback = null;
            oComm = new OrigaCommunication();
            // Subscribed before ResetConnection and before any send, so no answer can reach
            // commandEvent without a handler.
            CommandEvent += new ComandEventHandler(ProcessAnswer);

            // Puts the controls into their not-connected state before any command is sent.
            this.ResetConnection();
        }

        /// <summary>
        /// Returns the page to its no-selection state: the device type becomes UNKNOWN, the slot
        /// labels are cleared, and every action button is disabled.
        /// </summary>
        private void ResetConnection()
        {
            App.Select(OrigaDescriptor.OrigaType.UNKNOWN);
            App.OrigaSelected = false;
            this.SelectionChanged = true;

            // Port buttons
            radioO1.IsChecked = true;

            // Select button
            radioS1.Content = "Not Available";
            radioS2.Content = "Not Available";

            radioS1.IsChecked = false;
            radioS2.IsChecked = false;

            // Select picture
            OUL_Picture.Visibility = Visibility.Hidden;
            labelStatus.Content = "";

            // Load button
            buttonAuthentication.IsEnabled = false;
            buttonEnhancedAuthentication.IsEnabled = false;
            buttonMeasurement.IsEnabled = false;

            // Save button
            buttonSelect.IsEnabled = false;

            // NVM
            buttonNVM.IsEnabled = false;

            BrokenLink.Visibility = Visibility.Visible;
            LinkedLink.Visibility = Visibility.Hidden;

            this.StatusMessage(0, "");
        }

        /// <summary>
        /// Runs on the UI thread, once for each answer queued by _commandCallback.
        /// </summary>
        private void ProcessAnswer(CommandRecord cr)
        {
            // OC_WR_ERROR is checked before the command code, so it ends processing for any
            // command type.
            if (cr.result == OrigaCommunication.OC_WR_ERROR)
            {
                this.StatusMessage(0, "Connection lost");
                this.StatusMessage(1, "Please connect again!");
                return;
            }
            // Codes with no case here are ignored.
            switch (cr.code)
            {
            case CommandRecord.CommandCode.detectUID:
                _detected(cr);
                break;
            case CommandRecord.CommandCode.uniqueID:
                _uniqueID(cr);
                break;
            case CommandRecord.CommandCode.selectOriga:
                _selected(cr);
                break;
                case CommandRecord.CommandCode.powerTrain:
                _powertrain(cr);
                break;
            case CommandRecord.CommandCode.error:
                String errorStr;
                // The first data byte carries the error kind; any value other than the four listed
                // ones gets the generic unknown-error text.
                switch (cr.data[0])
                {
                    case 0xFF:
                        errorStr = "ERROR: generic error occurred by " + cr.code;
                        break;
                    case 0xFE:
                        errorStr = "ERROR: command not allowed by " + cr.code;
                        break;
                    case 0xFD:
                        errorStr = "ERROR: unknown command by " + cr.code;
                        break;
                    case 0xFC:
                        errorStr = "ERROR: command execution failed by " + cr.code;
                        break;
                    default:
                        errorStr = "ERROR: unknown error occurred by " + cr.code;
                        break;
                }

                MessageBox.Show(errorStr);
                break;
            }
        }
        /// <summary>
        /// Stores the ID from each answer, then asks for the next one until detectedOrigaCount IDs
        /// are known. For a count of 2: the detect answer arrives with knownUniqueIDs at -1, so
        /// nothing is stored, the count rises to 0 and index 0 is requested; that answer goes to
        /// uniqueID0 and index 1 is requested; its answer goes to uniqueID1, the count becomes 2,
        /// and the labels are filled.
        /// </summary>
        private void _uniqueID(CommandRecord cr)
        {
            // Any index of 1 or more goes to uniqueID1, so only two slots are kept.
            if (knownUniqueIDs >= 0)
            {
                if (knownUniqueIDs == 0)
                {
                    uniqueID0 = cr.data;
                }
                else
                {
                    uniqueID1 = cr.data;
                }
            }
            // Only a successful answer raises the count, so a failed answer leads to a new request
            // for the same index.
            if (cr.result == OrigaCommunication.OC_SUCCESS) knownUniqueIDs++;

            if (detectedOrigaCount > knownUniqueIDs)
            {
                // Reuses the incoming record, callback included, so the next answer also comes
                // back through _commandCallback.
                cr.code = CommandRecord.CommandCode.uniqueID;
                cr.data = new byte[1];
                cr.data[0] = (byte)knownUniqueIDs;
                oComm.Send(cr);
            }
            else
            {
                // The port choice decides the device type and also how the ID bytes are laid out
                // on the labels.
                if ( radioO1.IsChecked==true)
                {
                    App.Select(OrigaDescriptor.OrigaType.ORIGA1);
                    // convert uniqueID bytes in into readable ASCII hex
					for(int i = 0; i < detectedOrigaCount; i++)
					{
						switch( i)
						{
						case 0:
							// Shows 12 bytes in the order 1,0,3,2,7,6,5,4,11,10,9,8, calling
							// Util.ByteArrayToHex once per index and putting dashes between them.
							radioS1.Content = Util.ByteArrayToHex(uniqueID0, 1, 1) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 0) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 3) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 2) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 7) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 6) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 5) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 4) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 11) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 10) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 9) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 8);
							break;
						case 1:
							radioS2.Content = Util.ByteArrayToHex( uniqueID1, 1, 1) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 0) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 3) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 2) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 7) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 6) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 5) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 4) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 11) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 10) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 9) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 8);
							break;
						}
					}
				}
                else
                {
                    App.Select(OrigaDescriptor.OrigaType.ORIGA2);
                    // convert uniqueID bytes in into readable ASCII hex
					for(int i = 0; i < detectedOrigaCount; i++)
					{
						switch( i)
						{
						case 0:
							// The second device type shows 10 bytes, indices 0 to 9, in their
							// stored order.
							radioS1.Content = Util.ByteArrayToHex(uniqueID0, 1, 0) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 1) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 2) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 3) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 4) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 5) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 6) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 7) + "-"
								+ Util.ByteArrayToHex(uniqueID0, 1, 8) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 9);
							break;
						case 1:
							radioS2.Content = Util.ByteArrayToHex( uniqueID1, 1, 0) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 1) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 2) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 3) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 4) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 5) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 6) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 7) + "-"
								+ Util.ByteArrayToHex( uniqueID1, 1, 8) + "-" + Util.ByteArrayToHex( uniqueID1, 1, 9);
							break;
						}
					}
                }
                radioS1.IsChecked = true;
                radioS1.IsEnabled = true;
                // With one device, the second slot button is hidden; the first slot is always
                // checked, so a select without a click targets slot 0.
                if (detectedOrigaCount == 2)
                {
                    radioS2.IsChecked = false;
                    radioS2.IsEnabled = true;
                    radioS2.Visibility = Visibility.Visible;
                }
                else
                {
                    radioS2.Visibility = Visibility.Hidden;
                }

                // Sends an enable request for powerTrain before the select button is enabled.
                setPowertrain(true);
                buttonSelect.IsEnabled = true;

                BrokenLink.Visibility = Visibility.Visible;
                LinkedLink.Visibility = Visibility.Hidden;

                buttonAuthentication.IsEnabled = false;
                buttonEnhancedAuthentication.IsEnabled = false;
                buttonMeasurement.IsEnabled = false;

                buttonNVM.IsEnabled = false;
            }

        }
        /// <summary>
        /// On a failed answer, the enable request is sent again, and each further failure sends it
        /// once more.
        /// </summary>
        private void _powertrain(CommandRecord cr)
        {
		    if (cr.result != OrigaCommunication.OC_SUCCESS)
            {
                setPowertrain(true);
            }
        }

        /// <summary>
        /// On success, sets up the uniqueID chain; a count of 0 shows the not-detected text instead
        /// of asking for IDs.
        /// </summary>
        private void _detected(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                detectedOrigaCount = cr.data[0];
                // Marks the next _uniqueID call as coming from the detect answer, so its data is
                // not stored as an ID.
                knownUniqueIDs = -1;

                if (detectedOrigaCount == 0)
                {
                    // Not detected
                    this.StatusMessage(1, "not detected");
                    radioS1.Content = "not detected";
                    radioS2.Content = "not detected";
                } else
                {
                    // Passes the detect record on, which starts the chain with a request for index
                    // 0.
                    _uniqueID(cr);
                }

            }
            else
            {
                this.StatusMessage(1, "not detected");
            }
            
        }

        /// <summary>
        /// Handles the select answer. On success, it shows the chosen ID and derives a
        /// configuration value that decides which buttons are enabled. On failure, it resets
        /// selectedORIGA and returns with the buttons as they were.
        /// </summary>
        private void _selected(CommandRecord cr)
        {
            // Only the IsOriga1 branches change this value; for the other type it stays 0 and the
            // switch takes case 0.
            int configurationByte = 0;
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                UID_Value = String.Format("OPTIGA{0}-{1}", App.selectedOriga.IsOriga1 ? 1 : 2, (radioS1.IsChecked == true ? 1 : 2));
                if (App.selectedOriga.IsOriga1 && radioS1.IsChecked==true)
                {
                    // Uses the same 12-byte order as the slot label, so the status line matches
                    // the button text.
                    this.StatusMessage(0, Util.ByteArrayToHex(uniqueID0, 1, 1) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 0) + "-"
                            + Util.ByteArrayToHex(uniqueID0, 1, 3) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 2) + "-"
                            + Util.ByteArrayToHex(uniqueID0, 1, 7) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 6) + "-"
                            + Util.ByteArrayToHex(uniqueID0, 1, 5) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 4) + "-"
                            + Util.ByteArrayToHex(uniqueID0, 1, 11) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 10) + "-"
                            + Util.ByteArrayToHex(uniqueID0, 1, 9) + "-" + Util.ByteArrayToHex(uniqueID0, 1, 8));
					// Takes bits 2 to 4 of ID byte 8, giving 0 to 7; for example 0x0B & 0x1F =
					// 0x0B, shifted right by 2 gives 2.
					configurationByte = (uniqueID0[8] & 0x1F) >> 2;
                }
                else if (App.selectedOriga.IsOriga1 && radioS2.IsChecked==true)
                {
                    this.StatusMessage(0, Util.ByteArrayToHex(uniqueID1, 1, 1) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 0) + "-"
                            + Util.ByteArrayToHex(uniqueID1, 1, 3) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 2) + "-"
                            + Util.ByteArrayToHex(uniqueID1, 1, 7) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 6) + "-"
                            + Util.ByteArrayToHex(uniqueID1, 1, 5) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 4) + "-"
                            + Util.ByteArrayToHex(uniqueID1, 1, 11) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 10) + "-"
                            + Util.ByteArrayToHex(uniqueID1, 1, 9) + "-" + Util.ByteArrayToHex(uniqueID1, 1, 8));
					configurationByte = (uniqueID1[8] & 0x1F) >> 2;
                }
                App.OrigaSelected = true;
				labelStatus.Content = "OPTIGA Selected";
			}
			else
			{
				selectedORIGA = -1;
				this.StatusMessage(1, "cannot select OPTIGA");
				return;
            }
			// Values 5 to 7 fall to the default case, which enables both authentication buttons.
			switch (configurationByte)
            {
				case 0:
					labelStatus.Content = "SLE95100";
					buttonAuthentication.IsEnabled = true;
					buttonEnhancedAuthentication.IsEnabled = false;
					buttonAuthentication.Visibility = Visibility.Visible;
					break;
				case 1:
					labelStatus.Content = "SLE95150";
					buttonEnhancedAuthentication.IsEnabled = true;
					break;
				case 2:
					labelStatus.Content = "SLE95250";
					buttonEnhancedAuthentication.IsEnabled = true;
                    buttonAuthentication.Visibility = Visibility.Hidden;
					break;
				case 3:
					labelStatus.Content = "SLE95250H";
					buttonEnhancedAuthentication.IsEnabled = true;
                    buttonAuthentication.Visibility = Visibility.Hidden;
					break;
				case 4:
					labelStatus.Content = "SLE95300";
					buttonAuthentication.IsEnabled = true;
					buttonEnhancedAuthentication.IsEnabled = true;
					buttonAuthentication.Visibility = Visibility.Visible;
					break;
				default:
					labelStatus.Content = "Default SLE95100";
					buttonAuthentication.IsEnabled = true;
					buttonEnhancedAuthentication.IsEnabled = true;
					break;
            }

            // Runs after any successful select, whatever the configuration value.
            OUL_Picture.Visibility = Visibility.Visible;

            buttonNVM.IsEnabled = true;
            buttonMeasurement.IsEnabled = true;

            BrokenLink.Visibility = Visibility.Hidden;
            LinkedLink.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Resets the page, then sends detectUID for the chosen port.
        /// </summary>
        private void buttonDetecClicked(object sender, RoutedEventArgs e)
        {
            // Read before ResetConnection, because the reset checks radioO1; afterwards the second
            // port choice is restored.
            bool Is_O2 = (bool)radioO2.IsChecked;
            this.ResetConnection();
            // when OEM setting, reset also PORT selection to Port2
            if (Is_O2)
            {
                radioO2.IsChecked = true;
                radioO1.IsChecked = false;
            }

            this.SelectionChanged = true;

            App.Select(OrigaDescriptor.OrigaType.UNKNOWN);

            var cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.detectUID;
            cr.data = new byte[1];
            // Port number in the payload: 1 for radioO1, otherwise 2.
            cr.data[0] = (byte)(radioO1.IsChecked == true ? 1 : 2);
            cr.address = 0x00000000;
            cr.callback = _commandCallback;
            oComm.Send(cr);
        }


        /// <summary>
        /// Sends selectOriga for the checked slot, then loads the default register settings for the
        /// current device type.
        /// </summary>
        private void buttonSelectClicked(object sender, RoutedEventArgs e)
        {
            this.SelectionChanged = true;
            selectedORIGA = -1;
            var cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.selectOriga;
            cr.data = new byte[1];
            // Slot 0 when radioS1 is checked, otherwise 1; this must match the ID buffer that
            // _selected reads.
            this.selectedORIGA = (radioS1.IsChecked == true ? 0 : 1);
            cr.data[0] = (byte)(selectedORIGA);
            cr.callback = _commandCallback;
            oComm.Send(cr);
            // add small delay to wait for OPTIGA response
            Thread.Sleep(100);
            // Load register default settings
			Util.LoadDefaultParam( App.selectedOriga.IsOriga2, new CommandExecutedCallback( _commandCallback), oComm);
        }

        private void NavigateBack(PageType page)
        {
            if (callback != null)
            {
                callback(page);
            }
        }

        /// <summary>
        /// Enhanced authentication navigates only for the first device type; for the other type the
        /// click does nothing.
        /// </summary>
        private void buttonEnhancedAuthenticationClicked(object sender, RoutedEventArgs e)
        {
            if (App.selectedOriga.IsOriga1)
            {
                NavigateBack(PageType.autheticationEnhanced);
            }
        }

        private void buttonAuthenticationClicked(object sender, RoutedEventArgs e)
        {
            if (App.selectedOriga.IsOriga1)
            {
                NavigateBack(PageType.authentication);
            }
            else if (App.selectedOriga.IsOriga2)
            {
                NavigateBack(PageType.authentication2);
            }
        }

        private void buttonMeasurementClicked(object sender, RoutedEventArgs e)
        {
            NavigateBack(PageType.measurement);
        }

        private void buttonNVMClicked(object sender, RoutedEventArgs e)
        {
            if (App.selectedOriga.IsOriga1)
            {
                NavigateBack(PageType.nvm);
            } else if (App.selectedOriga.IsOriga2)
            {
                NavigateBack(PageType.nvm2);
            }
        }

        private void StatusMessage(int index, String text)
        {
            if (status != null)
            {
                status(index, text);
            }
        }
        /// <summary>
        /// Passed to every command sent from this page; BeginInvoke queues the event so handlers
        /// can touch WPF controls on the thread that owns them.
        /// </summary>
        private void _commandCallback(CommandRecord cr)
        {
            if (this.commandEvent != null)   // Only call delegate if there is any subscriber
            {
                Dispatcher.BeginInvoke(this.commandEvent, cr);
            }
        }

        /// <summary>
        /// Only when a connection exists: closes it, resets the page, and reopens it, so a new
        /// detection is needed afterwards.
        /// </summary>
        private void reconnectORIGA(object sender, MouseButtonEventArgs e)
        {
            if (oComm.connected)
            {
                oComm.Close(false);
                this.ResetConnection();
                oComm.Open();
            }
        }

        /// <summary>
        /// Always sends enable, never disable.
        /// </summary>
        private void changePowertrain(object sender, RoutedEventArgs e)
        {
            if (oComm.connected)
            {
				this.setPowertrain( true);
            }
        }
        /// <summary>
        /// Sends powerTrain with both payload bytes set to 1 to enable or 0 to disable; the answer
        /// comes back in _powertrain.
        /// </summary>
        private void setPowertrain( bool enable)
        {
			var cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.powerTrain;
			cr.data = new byte[2];
			cr.data[0] = cr.data[1] = (byte)(enable ? 1 : 0);
			cr.callback = _commandCallback;
            oComm.Send(cr);
        }

    }

}
