/*
 * Builds a WPF test window in which each button sends one fixed command record over an
 * OrigaCommunication link and logs the exchange in listBox1. The constructor creates the buttons
 * and routes all their clicks to ExecuteCommand. ExecuteCommand turns a button's label into a
 * command code and payload, builds the record, logs it and sends it with ProcessAnswerHandler as
 * its callback. ProcessAnswerHandler queues ProcessAnswer on the window's dispatcher, and
 * ProcessAnswer keeps the raw answer in lastData and logs it. Nothing is sent until HandleConnect
 * has opened the link, and a SYNC frame takes its position byte from the previous answer.
 */
using Origa2;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace OTest
{
    /// <summary>
    /// Signature of ProcessAnswer. ProcessAnswerHandler passes it to Dispatcher.BeginInvoke, so it
    /// needs a concrete delegate type rather than a method group.
    /// </summary>
    public delegate void ProcessAnswerCallback(CommandRecord cr);

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Forty buttons are created, but only indexes 0 to 30 get a command label. The rest show
        /// "---" and send nothing when clicked.
        /// </summary>
        Button[] buttons;

        /// <summary>
        /// Set once the link opens. ExecuteCommand ignores every click while it is false.
        /// </summary>
        bool connected;
        OrigaCommunication ocomm;
        /// <summary>
        /// Reference point for the elapsed-time stamps in LogRecord. It is reset by HandleClear.
        /// </summary>
        private DateTime start;

        public event ComandEventHandler CommandEvent;

        /// <summary>
        /// Delegate queued on the dispatcher for each answer. It is created once here so that
        /// ProcessAnswerHandler does not allocate a new one per answer.
        /// </summary>
        ProcessAnswerCallback answerCallback;
        /// <summary>
        /// Raw bytes of the most recent answer, whether it succeeded or failed. CalcSyncPos derives
        /// the SYNC position from it.
        /// </summary>
        byte[] lastData;

        /// <summary>
        /// Set only when a SYNC frame is actually sent. It makes ExecuteCommand queue a follow-up
        /// read-only request and is then cleared.
        /// </summary>
        bool syncSent;

        public MainWindow()
        {
            InitializeComponent();

            buttons = new Button[40];

            connected = false;

            ocomm = new OrigaCommunication();

            CommandEvent += new ComandEventHandler(ProcessAnswerHandler);

            answerCallback = new ProcessAnswerCallback(ProcessAnswer);

            start = DateTime.Now;

            // Set before any command is sent.
            OrigaCommunication.DefaultTimeout = 10000;

            syncSent = false;
            

            // The label text doubles as the command key. ExecuteCommand switches on Content, so
            // each label here must match one of its case strings exactly, or the click falls to
            // the default case and sends nothing.
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = new Button();
                buttons[i].Margin = new Thickness(8);
                buttons[i].Click += new RoutedEventHandler(ExecuteCommand);
                switch (i)
                {
                    case 0:
                        buttons[i].Content = "Detect UID";
                        break;
                    case 1:
                        buttons[i].Content = "Get UID 0";
                        break;
                    case 2:
                        buttons[i].Content = "Get UID 1";
                        break;
                    case 3:
                        buttons[i].Content = "Select 0";
                        break;
                    case 4:
                        buttons[i].Content = "Select 1";
                        break;
                    case 5:
                        buttons[i].Content = "getPublicKey";
                        break;
                    case 6:
                        buttons[i].Content = "genChallenge";
                        break;
                    case 7:
                        buttons[i].Content = "randomChallenge";
                        break;
                    case 8:
                        buttons[i].Content = "challengeValue";
                        break;
                    case 9:
                        buttons[i].Content = "genCheckValue";
                        break;
                    case 10:
                        buttons[i].Content = "checkValValue";
                        break;
                    case 11:
                        buttons[i].Content = "sendChallenge";
                        break;
                    case 12:
                        buttons[i].Content = "responseValue(X)";
                        break;
                    case 13:
                        buttons[i].Content = "responseValue(Z)";
                        break;
                    case 14:
                        buttons[i].Content = "responseVerify";
                        break;
                    case 15:
                        buttons[i].Content = "Act.Power";
                        break;
                    case 16:
                        buttons[i].Content = "Perform AUTH";
                        break;
                    case 17:
                        buttons[i].Content = "Power off";
                        break;
                    case 18:
                        buttons[i].Content = "Power on";
                        break;
                    case 19:
                        buttons[i].Content = "ADC type 0";
                        break;
                    case 20:
                        buttons[i].Content = "ADC type 1";
                        break;
                    case 21:
                        buttons[i].Content = "ADC type 2";
                        break;
                    case 22:
                        buttons[i].Content = "ADC current";
                        break;
                    case 23:
                        buttons[i].Content = "ADC start";
                        break;
                    case 24:
                        buttons[i].Content = "ADC read";
                        break;
                    case 25:
                        buttons[i].Content = "Read NVM unprotected";
                        break;
                    case 26:
                        buttons[i].Content = "Read NVM protected";
                        break;
                    case 27:
                        buttons[i].Content = "Reset";
                        break;
                    case 28:
                        buttons[i].Content = "Dummy";
                        break;
                    case 29:
                        buttons[i].Content = "READ ONLY";
                        break;
                    case 30:
                        buttons[i].Content = "SYNC frame";
                        break;

                    // Indexes 31 to 39 get this placeholder, which matches no case in
                    // ExecuteCommand.
                    default:
                        buttons[i].Content = "---";
                        break;
                }
                // Buttons are stacked in index order, so the switch order here is also the
                // on-screen order.
                stackPanelCmd.Children.Add(buttons[i]);
            }
        }

        private void ExecuteCommand(object sender, RoutedEventArgs e)
        {

            if (!connected)
            {
                return;
            }

            CommandRecord command = null;

            // Every button shares this handler, so the clicked button's label is the only way to
            // tell commands apart.
            string label = (sender as Button).Content as string;

            switch (label)
            {
                case "getPublicKey":
                    command = new CommandRecord();
                    command.data = new byte[] {0x10,0x11,0x22,0x33,0x44,0x55,0x66,0x77,
						       0x88,0x99,0xAA,0xBB,0xCC,0xDD,0xEE,0xFF,0x11};
                    command.code = CommandRecord.CommandCode.getPublicKey;
                    break;
                case "genChallenge":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.genChallenge;
                    break;
                case "randomChallenge":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.randomChallenge;
                    break;
                case "challengeValue":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.challengeValue;
                    break;
                case "genCheckValue":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.genCheckValue;
                    break;
                case "checkValValue":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.checkValValue;
                    break;
                case "sendChallenge":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.sendChallenge;
                    break;
                case "responseValue(X)":
                    command = new CommandRecord();
                    command.data = new byte[1]{0x00};
                    command.code = CommandRecord.CommandCode.responseValue;
                    break;
                case "responseValue(Z)":
                    command = new CommandRecord();
                    command.data = new byte[1] { 0x01 };
                    command.code = CommandRecord.CommandCode.responseValue;
                    break;
                case "responseVerify":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.responseVerify;
                    break;

                case "Detect UID":
                    command = new CommandRecord();
                    command.data = new byte[1];
                    // The payload byte is 2 when checkBox1 is ticked and 1 otherwise.
                    command.data[0] = (byte)(checkBox1.IsChecked.Value ? 2 : 1);
                    command.code = CommandRecord.CommandCode.detectUID;
                    break;

                case "Dummy":
                    command = new CommandRecord();
                    command.data = null;
                    command.code = CommandRecord.CommandCode.dummy;
                    // This command is marked send-only whatever the send-only checkbox says, so
                    // ProcessAnswer never logs a successful Dummy answer.
                    command.sendOnly = true;
                    break;
                case "Get UID 0":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.uniqueID;
                    command.data = new byte[1];
                    command.data[0] = 0;
                    break;
                case "Get UID 1":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.uniqueID;
                    command.data = new byte[1];
                    command.data[0] = 1;
                    break;
                case "Select 0":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.selectOriga;
                    command.data = new byte[1];
                    command.data[0] = 0;
                    break;
                case "Select 1":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.selectOriga;
                    command.data = new byte[1];
                    command.data[0] = 1;
                    break;
                case "ADC type 0":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.adcType;
                        command.data = new byte[1] { 0 };
                    }
                    break;
                case "ADC type 1":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.adcType;
                        command.data = new byte[1] { 1 };
                    }
                    break;
                case "ADC type 2":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.adcType;
                        command.data = new byte[1] { 2 };
                    }
                    break;
                case "ADC current":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.adcCurrent;
                        command.data = new byte[2]{1, 0xFF};
                    }
                    break;

                case "Act.Power":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.pwrRead;
                    command.data = null;
                    break;

                case "Power off":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.power;
                        command.data = new byte[1] { 0x00 };
                    }
                    break;
                case "ADC start":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.adcStart;
                    command.data = null;
                    break;
                case "ADC read":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.adcReadValue;
                    command.data = null;
                    break;
                case "Power on":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.power;
                        command.data = new byte[1] { 0x01 };
                    }
                    break;
                case "Perform AUTH":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.performAuthentication;
                    command.data = null;
                    break;
                case "Read NVM unprotected":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.readNVM;
                        command.data = new byte[1] { 0x00 };
                    }
                    break;
                case "Read NVM protected":
                    {
                        command = new CommandRecord();
                        command.code = CommandRecord.CommandCode.readNVM;
                        command.data = new byte[1] { 0x01 };
                    }
                    break;
                case "READ ONLY":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.read_only;
                    command.data = null;
                    break;
                case "Reset":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.xmcReset;
                    command.data = null;
                    command.sendOnly = true;
                    break;
                case "SYNC frame":
                    command = new CommandRecord();
                    command.code = CommandRecord.CommandCode.syncFrame;
                    command.data = new byte[1];
                    // CalcSyncPos returns 0 when no usable position exists. In that case the
                    // command is dropped and nothing is sent.
                    command.data[0] = CalcSyncPos();
                    if (command.data[0] == 0)
                    {
                        command = null;
                    }
                    else
                    {
                        // Set only after a non-zero position was found. This ties the follow-up
                        // read to frames that really go out.
                        syncSent = true;
                    }
                    break; 

                default:
                    break;
            }

            if (command != null)
            {
                // DataLength must agree with data before BuildCommand runs. A null payload gives
                // length 0 and a one-byte payload gives 1.
                command.DataLength = command.data == null ? (ushort)0 : (ushort)command.data.Length;

                command.BuildCommand();
                // The checkbox can only add send-only, never remove it. Dummy and Reset stay
                // send-only either way.
                if (checkBoxSendOnly.IsChecked.Value)
                {
                    command.sendOnly = true;
                }

                // Read-only requests carry no command of their own, so they are left out of the TX
                // log.
                if (command.code != CommandRecord.CommandCode.read_only)
                {
                    LogRecord("TX->:", command);
                }
                // Every command reports back through ProcessAnswerHandler, which moves the answer
                // onto the UI thread.
                command.callback = new CommandExecutedCallback(ProcessAnswerHandler);
                ocomm.Send(command);
                // After a SYNC frame, a separate read-only request is queued right behind it to
                // collect what comes back. Clearing the flag keeps later commands from triggering
                // another read.
                if (syncSent)
                {
                    CommandRecord syncRsp = new CommandRecord();
                    syncRsp.code = CommandRecord.CommandCode.read_only;
                    syncRsp.data = null;
                    syncRsp.DataLength = 0;
                    syncRsp.callback = new CommandExecutedCallback(ProcessAnswerHandler);
                    ocomm.Send(syncRsp);
                    syncSent = false;
                }
            }

        }

        /// <summary>
        /// Scans lastData past leading 0x00 bytes. If the first non-zero byte is 0xFF, it returns
        /// that byte's 1-based position; otherwise it returns 0. For example, {00, 00, FF, 12}
        /// gives 3, and {00, 12} gives 0 and logs why. A null or all-zero lastData also gives 0,
        /// but logs nothing.
        /// </summary>
        private byte CalcSyncPos()
        {
            byte b;

            if (lastData == null)
            {
                return 0;
            }

            // Zero bytes are skipped, any other non-0xFF byte stops the scan, and the first 0xFF
            // returns at once.
            for (b = 0; b < lastData.Length; b++)
            {
                if (lastData[b] == 0x00)
                {
                    continue;
                }
                if (lastData[b] != 0xFF)
                {
                    break;
                }
                return (byte)(b+1);
            }

            // The loop stopped early only on a non-zero, non-0xFF byte, so that is the one case
            // reported. Running off the end means every byte was zero.
            if (b < lastData.Length)
            {
                listBox1.Items.Add(String.Format("SYNC not generated because [{0}] is not FF", lastData[b]));
            }
            return 0;
        }

        private void HandleExit(object sender, RoutedEventArgs e)
        {
            ocomm.Close(true);
            Close();
        }

        private void HandleConnect(object sender, RoutedEventArgs e)
        {
            // Without this branch, a second connect would open the link again on top of an open
            // one.
            if (connected)  // close before re open
            {
                ocomm.Close(false);
            }
            // connected is set only on success. A failed first open leaves every command button
            // inert.
            if (ocomm.Open())
            {
                listBox1.Items.Add("OPEN success");
                connected = true;
            }
            else
            {
                listBox1.Items.Add("OPEN error");
            }

        }

        private void HandleClear(object sender, RoutedEventArgs e)
        {
            // Resetting start makes the timestamps of later log lines count again from zero.
            start = DateTime.Now;
            listBox1.Items.Clear();
        }

        private void LogText(string hdr, string text)
        {
            // Scrolls to the entry just added, so the newest line stays visible.
            int i = listBox1.Items.Add(hdr + " " + text);
            listBox1.ScrollIntoView(listBox1.Items[i]);
        }

        private void LogRecord(string hdr, CommandRecord cr)
        {
            // A record without raw bytes has nothing to show and is skipped. Otherwise RawData
            // must hold at least four bytes, because the header reads indexes 0 to 3.
            if (cr.RawData == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            // Elapsed time since start. Dropping the last four characters cuts TimeSpan's
            // seven-digit fraction down to milliseconds, so 00:00:05.1234567 becomes 00:00:05.123.
            string time = DateTime.Now.Subtract(start).ToString();
            sb.Append(time.Substring(0, time.Length - 4));
            sb.Append(" ");

            // The first four raw bytes are printed as a spaced hex header. The bytes from index 4
            // on follow inside brackets.
            sb.Append(hdr+ String.Format(" {0:X2} {1:X2} {2:X2} {3:X2} [",
                cr.RawData[0],
                cr.RawData[1],
                cr.RawData[2],
                cr.RawData[3]));

            int k = 0;
            // Payload bytes are printed in groups of four, separated by dots. For example, bytes
            // AA BB CC DD EE print as AABBCCDD.EE.
            for (int i = 4; i < cr.RawData.Length; i++)
            {
                if (k == 4)
                {
                    sb.Append(".");
                    k = 0;
                }
                // The byte at index RawData[1] - 1 is set outside the brackets. For example, if
                // RawData[1] is 10, byte 9 prints as "] XX [". It still counts toward the grouping
                // of four.
                if (i == (cr.RawData[1] - 1))
                {
                    sb.Append(String.Format("] {0:X2} [", cr.RawData[i]));
                }
                else
                {
                    sb.Append(String.Format("{0:X2}", cr.RawData[i]));
                }
                k++;
            }
            sb.Append("]");

            int l = listBox1.Items.Add(sb.ToString());
            listBox1.ScrollIntoView(listBox1.Items[l]);
        }

        private void ProcessAnswer(CommandRecord cr)
        {
            // Stored before any filtering, so even failed or read-only answers feed the next SYNC
            // frame.
            lastData = cr.RawData;
            if (cr.result == 0)
            {
                // Successful send-only and read-only answers are deliberately not logged.
                if (cr.sendOnly || (cr.code == CommandRecord.CommandCode.read_only))
                {

                }
                else
                {
                    LogRecord("<-RX:", cr);
                }
            }
            else
            {
                // A failed READ_ONLY gets only a short marker. A failed dummy is silent,
                // because Dummy is always send-only.
                if (cr.code == CommandRecord.CommandCode.read_only)
                {
                    listBox1.Items.Add("----  NOT READ");
                    return;
                }
                if (cr.code == CommandRecord.CommandCode.dummy)
                {
                    return;
                }

                // A failed answer first gets its result text, then its raw frame.
                listBox1.Items.Add(cr.GetResult());

                LogRecord("<-RX:", cr);
            }
        }

        /// <summary>
        /// Callback for every sent command. It never touches the UI directly and only queues
        /// ProcessAnswer through the window's Dispatcher, so listBox1 is updated on the UI thread.
        /// </summary>
        private void ProcessAnswerHandler(CommandRecord cr)
        {
            if (answerCallback != null)
            {
                Dispatcher.BeginInvoke(answerCallback, new object[1] { cr });
            }
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)

        {
            // Closing the window by any route closes the link the same way HandleExit does.
            ocomm.Close(true);
        }

        /// <summary>
        /// Opens HID interface 1 and closes it again at once. Both steps are logged only when the
        /// open succeeds; a failed open leaves no trace in the log.
        /// </summary>
        private void ResetHID(object sender, RoutedEventArgs e)
        {
            HidComm h = new HidComm();
            bool res = h.Open(1);

            if (res)
            {
                LogText("<-->:", "OPEN  HID interface 1 success");
                h.Close(false);
                LogText("<-->:", "CLOSE HID interface 1 success");
            }
            
        }

    }
}
