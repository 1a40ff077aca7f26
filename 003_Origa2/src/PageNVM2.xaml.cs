/*
 * A WPF page that shows and edits a chip's unprotected NVM in a hex editor, loads and saves it as
 * a binary file, and manages the lifespan counter, transition counter and NVM lock offset. Button
 * handlers build a CommandRecord and hand it to OrigaCommunication.Send or its ReadNVM helpers,
 * each with _commandCallback as its callback. _commandCallback posts every answer to the page's
 * dispatcher as CommandEvent, which the constructor wires to ProcessAnswer. ProcessAnswer switches
 * on the answer's code to a handler that updates the counter fields and controls, and often sends
 * a read-back command. The first visibility change after construction or Init issues the initial
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

namespace Origa2
{
    /// <summary>
    /// Interaction logic for PageNVM2.xaml
    /// </summary>
    public partial class PageNVM2 : Page
    {
        /// <summary>
        /// With PAGE_COUNT at 1 the tab loops run only for index 0, which equals PAGE_UNPROTECTED,
        /// so tabNVM.Items[PAGE_UNPROTECTED] is the single hex editor tab.
        /// </summary>
        const int PAGE_COUNT = 1;
        const int PAGE_PROTECTED = 1;
        const int PAGE_UNPROTECTED = 0;
        private const int MAX_PASSWORD_LENGTH = 32;

        private StatusMessageCallback statusCallback;
        
        /// <summary>
        /// True while a password box shows its gray placeholder instead of typed text;
        /// CheckPasswordContent flips these flags through ref parameters.
        /// </summary>
        private bool tbNewIsEmpty = true;
        private bool tbCurrentIsEmpty = true;

        /// <summary>
        /// Page-side copies of the chip's counters; the increment handlers raise them before
        /// sending, and the read answers overwrite them with the chip's values.
        /// </summary>
        private uint counterLifespan;
        private uint counterTransition;
        private uint counterLock;
        /// <summary>
        /// Holds the offset a lock request asked for until its answer arrives; _lockNVM copies it
        /// into counterLock only on success.
        /// </summary>
        private uint counterLockNew;
        /// <summary>
        /// Nothing in this page sets it to true, so VisibilityChanged sends a lock read on every
        /// call.
        /// </summary>
        private bool counterLockValid = false;

        /// <summary>
        /// textBrush is the box's normal foreground, kept so typed text can switch back from the
        /// gray emptyBrush used for placeholders.
        /// </summary>
        private Brush textBrush;
        private Brush emptyBrush;

        private int selectedORIGA;
        private OrigaCommunication oComm;
        private ComandEventHandler commandEvent;
        /// <summary>
        /// False until VisibilityChanged has sent the initial reads; Init clears it so the next
        /// visibility change reads again.
        /// </summary>
        private bool contentValid;

        /// <summary>
        /// Set by the host; buttonBackClicked calls it with PageType.selection when it is not null.
        /// </summary>
        public NavigateBackCallback callback { get; set; }

        /// <summary>
        /// Lock-free add and remove: each retries the Interlocked.CompareExchange until no other
        /// thread swapped commandEvent in between, so concurrent subscriptions are never lost.
        /// </summary>
        public event ComandEventHandler CommandEvent
        {
            add { ComandEventHandler handler = commandEvent; ComandEventHandler expected; do { expected = handler; ComandEventHandler newvalue = (ComandEventHandler)Delegate.Combine(expected, value); handler = System.Threading.Interlocked.CompareExchange(ref commandEvent, newvalue, expected); } while ((object)handler != (object)expected); }
            remove { ComandEventHandler handler = commandEvent; ComandEventHandler expected; do { expected = handler; ComandEventHandler newvalue = (ComandEventHandler)Delegate.Remove(expected, value); handler = System.Threading.Interlocked.CompareExchange(ref commandEvent, newvalue, expected); } while ((object)handler != (object)expected); }

        }

        /// <summary>
        /// The setter passes the delegate on to each tab's hex editor as well, so messages from the
        /// editors reach the same status display.
        /// </summary>
        public StatusMessageCallback status
        {
            get { return statusCallback; }

            set
            {
                for (int _index = 0; _index < (PAGE_COUNT); _index++)
                {
                    ((tabNVM.Items[_index] as TabItem).Content as UserControlHexEdit).status = value;
                }

                statusCallback = value;
            }
        }

        /// <summary>
        /// Builds the tab and the three counter controls, creates the communication object and
        /// subscribes ProcessAnswer before any command can be sent from this page.
        /// </summary>
        public PageNVM2()
        {
            InitializeComponent();

            // Captured before the boxes are grayed, so this is the theme's normal foreground for
            // typed passwords.
            textBrush = textBoxNew.Foreground;
            emptyBrush = new SolidColorBrush(Colors.Gray);
            textBoxNew.Foreground = emptyBrush;
            textBoxPW.Foreground = emptyBrush;

            // The wait cursor stays until ProcessAnswer handles an answer that is not OC_WR_ERROR
            // and sets it back to Arrow.
            this.Cursor = Cursors.Wait;

            //New tabs.
            for (int _index = 0; _index < (PAGE_COUNT); _index++)
            {
                // Each tab gets IsVisibleChanged_Handler so its editor repaints the locked area
                // whenever the tab is shown.
                TabItem _tabNVM_tab = new TabItem();

                _tabNVM_tab.IsVisibleChanged += new DependencyPropertyChangedEventHandler(IsVisibleChanged_Handler);

                UserControlHexEdit _tabNVM_content = new UserControlHexEdit();

                if (_index == PAGE_PROTECTED)
                {
                    _tabNVM_tab.Header = "Protected";
                    _tabNVM_content.labelTitle.Content = "Protected NVM Contents";
                }
                else if (_index == PAGE_UNPROTECTED)
                {
                    _tabNVM_tab.Header = "NVM Contents";
                    _tabNVM_content.labelTitle.Content = "NVM Contents";
                }
                
                // statusCallback is still null at this point in the constructor; the editor only
                // receives a real delegate when the status setter runs later.
                _tabNVM_content.status = status;
                _tabNVM_tab.Content = _tabNVM_content;
                
                tabNVM.Items.Add(_tabNVM_tab);

            }


            // For the lock control, the Increment button is relabelled Lock and the text box stays
            // editable, because the new offset is taken from what the user types there.
            lockCounter.groupBox.Header = "NVM lock offset";
            lockCounter.counter = counterLock;
            lockCounter.ToolTip = "Lock offset pointer value. When the lock offset value is larger than NVM region, the whole NVM is read-only.";
            lockCounter.btnIncrement.Content = "Lock";
            lockCounter.btnIncrement.Click += new RoutedEventHandler(this.IncrementCounter);
            lockCounter.btnReset.Click += new RoutedEventHandler(this.ResetCounter);
            // The new lock offset is typed here, then IncrementCounter reads it.
            lockCounter.textBoxCounter.IsReadOnly = false;

            // The lifespan and transition text boxes are read-only with a transparent background,
            // so their values change only through the buttons and the chip's read answers.
            lifespanCounter.groupBox.Header = "Life span counter";
            lifespanCounter.counter = counterLifespan;
            lifespanCounter.ToolTip = "Life span counter step increment to 0xFFFF value";
            lifespanCounter.btnIncrement.Click += new RoutedEventHandler(this.IncrementCounter);
            lifespanCounter.btnReset.Click += new RoutedEventHandler(this.ResetCounter);
            lifespanCounter.textBoxCounter.IsReadOnly = true;
            lifespanCounter.textBoxCounter.Background = new SolidColorBrush(Colors.Transparent);

            transitionCounter.groupBox.Header = "Transition counter";
            transitionCounter.counter = counterTransition;
            transitionCounter.ToolTip = "Transition counter step increment to 0xFFFF value";
            transitionCounter.btnIncrement.Click += new RoutedEventHandler(this.IncrementCounter);
            // The chip has no command that resets the transition counter.
            transitionCounter.btnReset.Visibility = Visibility.Collapsed;
            transitionCounter.textBoxCounter.IsReadOnly = true;
            transitionCounter.textBoxCounter.Background = new SolidColorBrush(Colors.Transparent);

            // Subscribing through the lock-free CommandEvent accessor stores ProcessAnswer in
            // commandEvent, which _commandCallback checks before posting answers.
            oComm = new OrigaCommunication();
            CommandEvent += ProcessAnswer;

            contentValid = false;

        }

        private void buttonBackClicked(object sender, RoutedEventArgs e)
        {
            status(1, "");

            if (this.callback != null)
            {
                callback(PageType.selection);
            }
        }

        /// <summary>
        /// Wraps the status delegate so that messages are dropped when no status display is
        /// attached.
        /// </summary>
        private void StatusMessage(int index, string text)
        {
            if (status != null)
            {
                status(index, text);
            }
        }

        /// <summary>
        /// Stores the chip index and marks the content stale, so the next VisibilityChanged reads
        /// NVM and counters again.
        /// </summary>
        public void Init(int selectedORIGA)
        {
            this.selectedORIGA = selectedORIGA;

            contentValid = false;
        }

        private void TextBoxKeydown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends setPassword with the current password first and the new one second, 8 bytes in
        /// all.
        /// </summary>
        private void ChangePassword(object sender, RoutedEventArgs e)
        {
            _command_password(CommandRecord.CommandCode.setPassword, textBoxPW, textBoxNew);
        }

        /// <summary>
        /// Shared Click handler of all three counter controls; it finds out which control was
        /// clicked and then sends that counter's command.
        /// </summary>
        void IncrementCounter(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the enclosing
            // UserControlCounter, because the Button itself is inside the control's template; a
            // click outside any counter returns without acting.
            DependencyObject parent = (DependencyObject)e.OriginalSource;

            while (parent != null && !(parent is UserControlCounter))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent == null)
                return;

            switch ((parent as UserControlCounter).Name)
            {
                case "lifespanCounter":

                    // Stops at 0xFFFF; for example, at 0xFFFE one more click sends an increment
                    // and the next one only shows this message.
                    if (counterLifespan >= 0xffff)
                    {
                        MessageBox.Show("Lifespan counter reaches limit of 0xFFFF!", "Important");
                        break;
                    }

                    // The value on the page rises before the chip confirms; _incrementLifespan and
                    // the error path read the chip's value back either way.
                    counterLifespan++;
                    lifespanCounter.counter = counterLifespan;

                    _command_incrementLifespan();
                    break;

                case "transitionCounter":

                    if (counterTransition >= 0xffff)
                    {
                        MessageBox.Show("Transistion counter reaches limit of 0xFFFF!", "Important");
                        break;
                    }

                    counterTransition++;
                    transitionCounter.counter = counterTransition;

                    _command_inrementTransition();
                    break;

                case "lockCounter":

                    int requestedCounter = 0;

                    // Above 448 the lock cannot move further; the box is reset to the current
                    // offset to discard whatever was typed.
                    if (counterLock > 448)
                    {
                        MessageBox.Show("NVM is fully locked.", "Important");
                        lockCounter.textBoxCounter.Text = counterLock.ToString();
                    }
                    else if (Int32.TryParse(lockCounter.textBoxCounter.Text, out requestedCounter))
                    {

                        // Only a larger offset is sent. An equal value or text that does not parse
                        // does nothing, and a smaller one, including a negative, shows the message
                        // below. For example, with counterLock 100, typing 200 opens the warning
                        // dialog and typing 50 is refused.
                        if (counterLock < requestedCounter)
                        {
                            NvmWarningWindow nvmWarningWindow = new NvmWarningWindow();
                            nvmWarningWindow.LockCounter = requestedCounter;

                            nvmWarningWindow.ShowDialog();

                            if (nvmWarningWindow.Result)
                            {
                                // Kept until the answer arrives, because an answer to a lock
                                // request has no data to read the new offset from.
                                counterLockNew = (uint)requestedCounter;
                                CommandRecord _cr = new CommandRecord();

                                _cr.code = CommandRecord.CommandCode.lockNVM;
                                _cr.data = new byte[4];
                                _cr.DataLength = 4;

                                // The offset goes out as 4 bytes in the order Util.ConvertToBytes
                                // writes them, with DataLength set to match.
                                Util.ConvertToBytes((uint)requestedCounter, _cr.data, 4, 0);

                                _cr.address = 0;
                                _cr.callback = new CommandExecutedCallback(this._commandCallback);

                                oComm.Send(_cr);
                            }
                        }
                        else if (counterLock > requestedCounter)
                        {
                            // Shown only when the typed offset is below the current one; the box
                            // keeps the typed text.
                            MessageBox.Show("Invalid lock area defined. The new offset should be bigger as the old one!");
                        }
                    }

                    break;
            }

        }

        /// <summary>
        /// Lifespan and lock are reset on the chip with the current password; their answers read
        /// the chip's value back. The transition counter's Reset button is hidden.
        /// </summary>
        void ResetCounter(object sender, RoutedEventArgs e)
        {
            // Uses the same visual-tree walk as IncrementCounter to find which counter's Reset
            // button was clicked.
            DependencyObject parent = (DependencyObject)e.OriginalSource;

            while (parent != null && !(parent is UserControlCounter))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent == null)
                return;

            switch ((parent as UserControlCounter).Name)
            {
                case "lifespanCounter":
                    _command_password(CommandRecord.CommandCode.lifespanReset, textBoxPW);
                    break;

                case "transitionCounter":
                    // Only clears the page's copy; nothing is sent to the chip for this case.
                    counterTransition = 0;
                    transitionCounter.counter = counterTransition;
                    break;

                case "lockCounter":
                    _command_resetLock();
                    break;
            }
        }


        /// <summary>
        /// Manages the placeholder text in a password box. With enter true, a box that shows its
        /// placeholder is cleared and gets the normal brush. With enter false, an empty box gets
        /// "&lt;new&gt;" or "&lt;current&gt;" in gray, and isEmpty records which state the box is
        /// in.
        /// </summary>
        void CheckPasswordContent(TextBox tb, bool enter, ref bool isEmpty)
        {

            if (enter)
            {
                if (isEmpty)
                {
                    tb.Text = "";
                    isEmpty = false;
                    tb.Foreground = textBrush;
                }
            }
            else if ((tb.Text.Length == 0) && !isEmpty)
            {
                // The box is identified by comparing names, so a box that is not textBoxNew gets
                // "<current>".
                tb.Text = (tb.Name == textBoxNew.Name) ? "<new>" : "<current>";
                isEmpty = true;
                tb.Foreground = emptyBrush;
            }
        }

        /// <summary>
        /// Focus handler for both password boxes; the sender's name picks which box and which flag
        /// are passed on.
        /// </summary>
        void TextBoxFocused(object sender, RoutedEventArgs e)
        {
            if ((sender as TextBox).Name == textBoxNew.Name)
            {
                CheckPasswordContent(textBoxNew, true, ref tbNewIsEmpty);
                return;
            }

            CheckPasswordContent(textBoxPW, true, ref tbCurrentIsEmpty);
        }

        /// <summary>
        /// Leave handler for routed events; restores the placeholder if the box was left empty.
        /// </summary>
        void CheckPassword(object sender, RoutedEventArgs e)
        {
            if ((sender as TextBox).Name == textBoxNew.Name)
            {
                CheckPasswordContent(textBoxNew, false, ref tbNewIsEmpty);
                return;
            }

            CheckPasswordContent(textBoxPW, false, ref tbCurrentIsEmpty);
        }

        /// <summary>
        /// Same as the routed-event overload, for keyboard focus-change events.
        /// </summary>
        void CheckPassword(object sender, KeyboardFocusChangedEventArgs e)
        {
            if ((sender as TextBox).Name == textBoxNew.Name)
            {
                CheckPasswordContent(textBoxNew, false, ref tbNewIsEmpty);
                return;
            }

            CheckPasswordContent(textBoxPW, false, ref tbCurrentIsEmpty);
        }

        /// <summary>
        /// Loads a file in the layout saveNVM writes: the unprotected part starts after
        /// App.FILE_NVM_PROTECTED bytes, and only that part is put into the editor.
        /// </summary>
        private void loadNVM(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog _dialog = new Microsoft.Win32.OpenFileDialog();
            _dialog.CheckFileExists = true;
            _dialog.CheckPathExists = true;
            _dialog.FileName = "nvm_content";
            _dialog.DefaultExt = ".bin";
            _dialog.Filter = "Binary (.bin)|*.bin";

            bool? _result = _dialog.ShowDialog();

            if (_result == true)
            {
                string _fileName = _dialog.FileName;

                // Reads the whole file into memory at once; there is no try/catch around the read
                // here, unlike the write in saveNVM.
                byte[] _content = System.IO.File.ReadAllBytes(_fileName);

                byte[] _unprotected = new byte[App.O2_NVM_UNPROTECTED];

                for (int _i = 0; _i < App.O2_NVM_UNPROTECTED; _i++)
                {
                    // Bytes past the end of the file become 0. For example, a file holding
                    // App.FILE_NVM_PROTECTED + 10 bytes fills the first 10 unprotected bytes and
                    // zeroes the rest.
                    _unprotected[_i] = (_content.Length > App.FILE_NVM_PROTECTED + _i) ? _content[App.FILE_NVM_PROTECTED + _i] : (byte)0;
                }

                ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).Set(_unprotected);
            }
        }

        /// <summary>
        /// Writes a full NVM image: a protected part filled with 0xCC, followed by the editor's
        /// contents as the unprotected part.
        /// </summary>
        private void saveNVM(object sender, RoutedEventArgs e)
        {
            // A save dialog with CheckFileExists off lets the user name a new file. WriteAllBytes
            // replaces any existing file.
            Microsoft.Win32.SaveFileDialog _dialog = new Microsoft.Win32.SaveFileDialog();
            _dialog.CheckFileExists = false;
            _dialog.CheckPathExists = true;
            _dialog.FileName = "nvm2_content";
            _dialog.DefaultExt = ".bin";
            _dialog.Filter = "Binary (.bin)|*.bin";

            bool? _result = _dialog.ShowDialog();

            if (_result == true)
            {
                string _fileName = _dialog.FileName;

                // The unprotected part starts at offset App.FILE_NVM_PROTECTED, the same offset
                // loadNVM reads from, so a saved file loads back into the editor.
                byte[] _fullNVM = new byte[App.FILE_NVM_PROTECTED + App.FILE_NVM_UNPROTECTED];
                byte[] _unprotectedNVM = ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).Get();

                for (int _i = 0; _i < App.FILE_NVM_PROTECTED; _i++)
                {
                    // The protected part is not read from the chip on this page, so it is written
                    // as constant 0xCC filler.
                    _fullNVM[_i] = 0xCC;
                }

                for (int _i = 0; _i < App.FILE_NVM_UNPROTECTED; _i++)
                {
                    // The editor's data is zero-padded or cut off to exactly
                    // App.FILE_NVM_UNPROTECTED bytes, so the file size is always the sum of the
                    // two sizes.
                    _fullNVM[App.FILE_NVM_PROTECTED + _i] = (_i < _unprotectedNVM.Length) ? _unprotectedNVM[_i] : (byte)0;
                }

                try
                {
                    System.IO.File.WriteAllBytes(_fileName, _fullNVM);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Cannot save NVM: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous read of the unprotected region. The answer comes back through
        /// _commandCallback to ProcessAnswer and then _readNVM, which fills the editor and resets
        /// the cursor.
        /// </summary>
        private void ReadNVM(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;

            if (checkMacVerification.IsChecked.Value)
            {
                StatusMessage(1, "NVM read with MAC verification in progress...");
                oComm.ReadNVM_MAC(true, App.selectedOriga.unprotNvmStart, App.selectedOriga.unprotNvmSize, new CommandExecutedCallback(this._commandCallback), true);
            }
            else
            {
                StatusMessage(1, "NVM read in progress...");
                oComm.ReadNVM(true, App.selectedOriga.unprotNvmStart, App.selectedOriga.unprotNvmSize, new CommandExecutedCallback(this._commandCallback));
            }
        }

        /// <summary>
        /// Sends the editor's bytes to the unprotected region. The answer goes to _writeNVM, which
        /// on success reads the region back into the editor.
        /// </summary>
        private void writeNVM(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;

            // Writes only while the unprotected tab is selected; otherwise nothing is sent,
            // although the cursor was already set to wait.
            if (tabNVM.SelectedIndex == PAGE_UNPROTECTED)
            {
                if (checkMacVerification.IsChecked.Value)
                    StatusMessage(1, "NVM write with MAC verification in progress...");
                else
                    StatusMessage(1, "NVM write in progress...");

                CommandRecord _cr = new CommandRecord();
                // The check box picks the write command, and the code carried by the answer later
                // picks the status text in _writeNVM.
                _cr.code = checkMacVerification.IsChecked.Value?
                    CommandRecord.CommandCode.writeNVM_with_MAC_verify:CommandRecord.CommandCode.writeNVM;
                _cr.address = App.selectedOriga.unprotNvmStart;
                // Sends whatever length the editor returns; no DataLength is set here, unlike the
                // lock request.
                _cr.data = ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).Get();
                _cr.callback = new CommandExecutedCallback(this._commandCallback);

                
                oComm.Send(_cr);
            }
        }

        /// <summary>
        /// Runs on each visibility change of a tab and repaints its editor's locked-area colors
        /// only when the tab becomes visible.
        /// </summary>
        private void IsVisibleChanged_Handler(object sender, DependencyPropertyChangedEventArgs e)
        {
            TabItem tab = sender as TabItem;

            if (tab != null)
                if (tab.IsVisible)
                {
                    UserControlHexEdit hexEditor = tab.Content as UserControlHexEdit;

                    if (hexEditor != null)
                        hexEditor.RefreshLockedColors();
                }
        }

        /// <summary>
        /// Runs on the UI thread, because _commandCallback posts answers through the dispatcher. It
        /// switches on the answer's code to the matching handler.
        /// </summary>
        private void ProcessAnswer(CommandRecord cr)
        {
            // OC_WR_ERROR returns before the cursor is reset, so the wait cursor stays after a
            // lost connection.
            if(cr.result == OrigaCommunication.OC_WR_ERROR) {
                StatusMessage(0, "Connection lost");
                StatusMessage(1, "Please connect again!");
                return;
            }

            // Every answer except a lost connection resets the cursor, even one whose code has no
            // case below.
            this.Cursor = Cursors.Arrow;
            switch (cr.code)
            {
                case CommandRecord.CommandCode.readUnprotectedNVM_GUI:
                    _readNVM(cr);
                    break;

                // The MAC and protected read answers share _readNVM, which checks the code again
                // to decide whether to fill the editor.
                case CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI:
                case CommandRecord.CommandCode.readProtectedNVM_GUI:
                    _readNVM(cr);
                    break;

                // These codes only reset the cursor; no handler runs.
                case CommandRecord.CommandCode.writeProtectedNVM:
                    
                    break;

                case CommandRecord.CommandCode.writeNVM:
                    _writeNVM(cr);
                    break;

                case CommandRecord.CommandCode.writeNVM_with_MAC_verify:
                    _writeNVM(cr);
                    break;

                case CommandRecord.CommandCode.transitionIncrement:
                    _transitionIncrement(cr);
                    break;

                case CommandRecord.CommandCode.transitionRead:
                    _transitionRead(cr);
                    break;

                case CommandRecord.CommandCode.lifespanRead:
                    _readLifespan(cr);
                    break;

                case CommandRecord.CommandCode.lifespanIncrement:
                    _incrementLifespan(cr);
                    break;

                case CommandRecord.CommandCode.lifespanDecrement:
                    
                    break;

                case CommandRecord.CommandCode.lifespanReset:
                    _resetLifespan(cr);
                    break;

                case CommandRecord.CommandCode.lockNVM:
                    _lockNVM(cr);
                    break;

                // The lock offset is read back whether or not the reset worked, so the page shows
                // the chip's real offset even after an error.
                case CommandRecord.CommandCode.lockResetNVM:
                    _command_readLock();
                    if (cr.result != OrigaCommunication.OC_SUCCESS)
                    {
                        MessageBox.Show("An error occurred by unlocking the NVM area!");
                    }
                    break;

                case CommandRecord.CommandCode.setPassword:
                    MessageBox.Show(cr.result == OrigaCommunication.OC_SUCCESS ? "Password is changed!" : "An error occurred by changing the password!");
                    break;

                case CommandRecord.CommandCode.error:
                {
                    string message;

                    // The first data byte gives the error class; any value other than the four
                    // listed gets the generic unknown message.
                    switch (cr.data[0])
                    {
                        case 0xFF:
                            message = "ERROR: generic error occurred by " + cr.code;
                            break;
                        case 0xFE:
                            message = "ERROR: command not allowed by " + cr.code;
                            break;
                        case 0xFD:
                            message = "ERROR: unknown command by " + cr.code;
                            break;
                        case 0xFC:
                            message = "ERROR: command execution failed by " + cr.code;
                            break;
                        default:
                            message = "ERROR: unknown error occurred by " + cr.code;
                            break;
                    }

                    MessageBox.Show(message);

                    // The second byte names the refused command. An increment raised the counter
                    // on the page before it was sent; the read puts the chip's value back.
                    if (cr.data.Length > 1 && cr.data[1] == (byte)CommandRecord.CommandCode.transitionIncrement)
                    {
                        _command_readTransition();
                    }
                    else if (cr.data.Length > 1 && cr.data[1] == (byte)CommandRecord.CommandCode.lifespanIncrement)
                    {
                        _command_readLifespan();
                    }
                    break;
                }
            }

        }

        /// <summary>
        /// On success, decodes the first 4 bytes with Util.ConvertBytes into counterLifespan and
        /// shows the value in the text box.
        /// </summary>
        private void _readLifespan(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                counterLifespan = Util.ConvertBytes(cr.data, 4, 0);
                lifespanCounter.textBoxCounter.Text = counterLifespan.ToString();
            }
            else
            {
                MessageBox.Show("An error occurred by reading the lifespan counter!");
            }
            
        }

        /// <summary>
        /// Reads the counter back after both success and failure, so the value raised on the page
        /// before sending is replaced with the chip's value.
        /// </summary>
        private void _incrementLifespan(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                MessageBox.Show("Lifespan counter is increased!");
            }
            else
            {
                MessageBox.Show("An error occurred by incrementing the lifespan counter!");
            }

            _command_readLifespan();
        }

        /// <summary>
        /// Sends the read-back before the modal message box, so the request is already on its way
        /// while the box blocks this handler.
        /// </summary>
        private void _resetLifespan(CommandRecord cr)
        {
            _command_readLifespan();

            if (cr.result != OrigaCommunication.OC_SUCCESS)
            {
                MessageBox.Show("An error occurred by reseting the lifespan counter!");
            }
        }

        /// <summary>
        /// On success, replaces the page's transition value, which may have been raised before
        /// sending, with the 4 bytes the chip returned.
        /// </summary>
        private void _transitionRead(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                counterTransition = Util.ConvertBytes(cr.data, 4, 0);
                transitionCounter.textBoxCounter.Text = counterTransition.ToString();
            }
            else
            {
                MessageBox.Show("An error occurred by reading the transition counter!");
            }
        }

        /// <summary>
        /// Handles both the answer to a lock request and the answer to a lock read; both share the
        /// code lockNVM and are told apart by the data, as the comment below explains.
        /// </summary>
        private void _lockNVM(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                // No data means this answers a lock request, so the offset requested in
                // IncrementCounter is applied. With data, it answers _command_readLock, and the
                // offset is decoded from the first 4 bytes, in the order Util.ConvertToBytes
                // writes it.
                if (cr.data == null || cr.data.Length == 0)
                {
                    counterLock = counterLockNew;
                    lockCounter.counter = counterLock;

                    // The unprotected tab is brought forward so the user sees the new locked area
                    // marked in the editor.
                    tabNVM.SelectedItem = tabNVM.Items[PAGE_UNPROTECTED];
                    ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).SetLockedArea(counterLock);
                }
                else
                {
                    counterLock = BitConverter.ToUInt32(cr.data, 0);
                    lockCounter.counter = counterLock;

                    // Above 448 the Write button is disabled. This check runs only on a lock read,
                    // not right after a lock request.
                    if (counterLock > 448)
                    { //write is disabled
                        buttonWrite.IsEnabled = false;
                        lockCounter.textBoxCounter.Background = new SolidColorBrush(Colors.Transparent);
                    }
                    else
                    { //write is enabled
                        buttonWrite.IsEnabled = true;
                    }

                    tabNVM.SelectedItem = tabNVM.Items[PAGE_UNPROTECTED];
                    ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).SetLockedArea(counterLock);
                }
            }
            else
            {
                MessageBox.Show("An error occurred by locking the NVM area!");
            }
        }

        private void _transitionIncrement(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                _command_readTransition();
            }
            else
            {
                MessageBox.Show("An error occurred by incrementing the transition counter!");

                // The counter went up on the page before the command was sent; the read puts the
                // chip's value back.
                _command_readTransition();
            }
        }

        private void _readProtectedNVM(CommandRecord cr)
        {
            
        }

        private void _readNVM(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                // The editor is set up with the answer's byte count and the current counterLock,
                // so its locked area follows the last offset the page knows. For example, a
                // 64-byte answer sets up 64 bytes.
                if (cr.code == CommandRecord.CommandCode.readUnprotectedNVM_GUI || cr.code == CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI)
                {
                    ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).InitContent(NvmPageType.unprotectedNVM, 0, counterLock, (uint)cr.data.Length);
                    ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).Set(cr.data);
                }

                // Told by the answer's code, not the check box: a plain read (the read-back after a
                // write, or a retry) is not reported as MAC-verified.
                if (cr.code == CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI)
                    StatusMessage(1, "NVM read with MAC verification successful");
                else
                    StatusMessage(1, "NVM read successful");
            }
            else
            {
                // A failed protected or MAC read is only reported on the status line.
                StatusMessage(1, "read error by reading NVM");

                // Only the plain unprotected read is sent again, and its answer comes back through
                // the same path.
                if (cr.code == CommandRecord.CommandCode.readUnprotectedNVM_GUI)
                    oComm.ReadNVM(true, App.selectedOriga.unprotNvmStart, App.selectedOriga.unprotNvmSize, new CommandExecutedCallback(this._commandCallback));
            }

        }

        /// <summary>
        /// On success, sends a read-back so the editor shows what the chip now holds; on failure,
        /// shows a message and sends nothing.
        /// </summary>
        private void _writeNVM(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                StatusMessage(1, "NVM written successful");

                // The read-back's answer arrives after this handler returns, and _readNVM then
                // replaces the status line set below.
                if (cr.address == 0)
                    oComm.ReadNVM(true, App.selectedOriga.unprotNvmStart, App.selectedOriga.unprotNvmSize, new CommandExecutedCallback(this._commandCallback));
                else
                    oComm.ReadNVM(false, App.selectedOriga.protNvmStart, App.selectedOriga.protNvmSize, new CommandExecutedCallback(this._commandCallback));

                if (cr.code == CommandRecord.CommandCode.writeNVM_with_MAC_verify)
                {
                    StatusMessage(1, "NVM write with MAC verification successful");
                }
                else
                {
                    StatusMessage(1, "NVM write successful");
                }
            }
            else
            {
                MessageBox.Show("Cannot write NVM!");
            }
        }

        /// <summary>
        /// Called with each command's answer by OrigaCommunication. BeginInvoke queues the event on
        /// the page's dispatcher and returns at once, so ProcessAnswer and the controls it touches
        /// run on the UI thread, in the order answers were queued.
        /// </summary>
        private void _commandCallback(CommandRecord cr)
        {
            if (this.commandEvent != null)
                this.Dispatcher.BeginInvoke(this.commandEvent, cr);
        }


        private void _command_readProtectedNVM()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.readNVM;
            _cr.data = new byte[] { 1 };
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);

        }

        /// <summary>
        /// Sends no data; the chip's answer carries the counter in its first 4 bytes for
        /// _transitionRead.
        /// </summary>
        private void _command_readTransition()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.transitionRead;
            _cr.data = null;
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }

        /// <summary>
        /// Data byte 1 goes with the increment. The transition value on the page was already
        /// raised, and the read that follows the answer sets it to the chip's value.
        /// </summary>
        private void _command_inrementTransition()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.transitionIncrement;
            _cr.data = new byte[] { 1 };
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }

        /// <summary>
        /// Uses the lockNVM code with no data; the answer carries the offset, which is how _lockNVM
        /// tells it apart from the answer to a lock request.
        /// </summary>
        private void _command_readLock()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.lockNVM;
            _cr.data = null;
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }


        /// <summary>
        /// Sends lockResetNVM with the current password; ProcessAnswer then reads the lock back.
        /// </summary>
        private void _command_resetLock()
        {
            _command_password(CommandRecord.CommandCode.lockResetNVM, textBoxPW);
        }

        /// <summary>
        /// Sends code with the number typed in each box (Util.ToUint) as 4 bytes in the order
        /// Util.ConvertToBytes writes, one after the other, as the console does: setPassword
        /// sends the current then the new password.
        /// </summary>
        private void _command_password(CommandRecord.CommandCode code, params TextBox[] boxes)
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = code;
            _cr.data = new byte[4 * boxes.Length];
            for (int _i = 0; _i < boxes.Length; _i++)
            {
                uint _password;
                // If any box does not parse, a message names its text and the method returns
                // before Send, so nothing is sent.
                if (!Util.ToUint(boxes[_i].Text, out _password))
                {
                    MessageBox.Show("Invalid password: " + boxes[_i].Text);
                    return;
                }
                // Each box gets its own 4-byte slot. For example, with setPassword, data[0..3]
                // hold the current password and data[4..7] hold the new one.
                Util.ConvertToBytes(_password, _cr.data, 4, 4 * _i);
            }
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }

        /// <summary>
        /// Sends no data; _readLifespan decodes the counter from the answer's first 4 bytes.
        /// </summary>
        private void _command_readLifespan()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.lifespanRead;
            _cr.data = null;
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }

        private void _command_incrementLifespan()
        {
            CommandRecord _cr = new CommandRecord();
            _cr.code = CommandRecord.CommandCode.lifespanIncrement;
            _cr.data = null;
            _cr.address = 0;
            _cr.callback = new CommandExecutedCallback(this._commandCallback);

            oComm.Send(_cr);
        }


        /// <summary>
        /// Runs when the page's visibility changes. The first time after construction or Init, it
        /// sets up the editor and sends the NVM read, then the lifespan read, then the transition
        /// read. Every time it is called while counterLockValid is false, it also reads the lock
        /// offset.
        /// </summary>
        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!contentValid)
            {
                ((tabNVM.Items[PAGE_UNPROTECTED] as TabItem).Content as UserControlHexEdit).InitContent(NvmPageType.unprotectedNVM, 0, 0, 352);
                // The editor is set up at 352 bytes with no locked area until the read answer sets
                // it up again with the answer's length.
                StatusMessage(1, "NVM read in progress...");
                oComm.ReadNVM(true, 0x8000, 64, new CommandExecutedCallback(this._commandCallback));

                // These sleeps block the UI thread for about 1.2 s in total. The answers queued by
                // _commandCallback are only handled after this handler returns.
                Thread.Sleep(1000); 
                _command_readLifespan();
                Thread.Sleep(100);
                _command_readTransition();
                Thread.Sleep(100);

                contentValid = true;
            }

            // The lock read's answer goes to _lockNVM, which updates the offset, the editor's
            // locked area and the Write button.
            if (!counterLockValid)
            {
                _command_readLock();
            }

        }


    }



}
