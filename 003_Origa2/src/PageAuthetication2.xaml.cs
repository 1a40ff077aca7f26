using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading;

using Microsoft.Win32; // For OpenFileDialog and SaveFileDialog

namespace Origa2
{
    public partial class PageAuthetication2 : Page
    {
        // FSM authentication states
        protected enum Authentication
        {
            not_started = 0,  // initial condition when FSM is inactive
            begin_cycle,      // mark beginning of one authentication cycle
            odc_read,         // read out public key
          /// <summary>
          /// Marker entries _step0_ to _step5_ end a manual sequence. The stored marker tells the
          /// next button press where to resume.
          /// </summary>
          _step0_,
            odc_verify,       // verify public key
          _step1_,
            generate_challenge, // generate challenge value
            get_challenge,    // readout generated challenge value
            get_random,       // readout random number as part of challenge value
            set_challenge,    // readout and set generated challenge value
            set_random,       // set random number as part of challenge value
          _step2_,
            generate_checkvalue, // generate challenge check value and secure it
            get_checkvalue,   // readout generated challenge check value
            set_checkvalue,   // readout generated check value and set it
          _step3_,
            send_challenge,   // send marked challenge
            get_response,     // readout generated response in single octets
          _step4_,
            set_response,     // set response value from a single octets
          _step5_,
            verify_response,  // verify s = F(r) by recalculation of M
            /// <summary>
            /// In a loop test, finished rewinds the table while loops remain. Otherwise it ends the
            /// run like a marker.
            /// </summary>
            finished,
            /// <summary>
            /// Only the worker sets this state, after 2 s without an answer.
            /// </summary>
            _timeout_
        }

        /// <summary>
        /// These are static, so all instances of the page share one worker and one exiter.
        /// </summary>
        private static System.Threading.Thread worker = null;
        private static System.Threading.Thread exiter = null;

        // define delegates for NExtStep event
        private delegate void StepExecuter(Authentication step);

        /// <summary>
        /// Non-null while a sequence is running. The button handlers use this to refuse a second
        /// start.
        /// </summary>
        private Authentication[] processTab;
        private int processIndex;

        private Authentication currentState;

        private bool killWorkerThread;
        private int LoopCounter;
        private int LoopCounterTotal;
        private DateTime loopTestStart;

        // handling callbacks from outmost container component
        public NavigateBackCallback callback { get; set; }
        // handling status messages
        public StatusMessageCallback status { get; set; }
        // Local event definition
        private event StepExecuter NextStep;

        // handle flags
        private bool StepSuccess;
        /// <summary>
        /// This is the sum of device-reported step times in ms. The handlers reset it when they
        /// start a full sequence.
        /// </summary>
        private double totalTime;
        private double cycleStartTime;

        // communication with the device
        private OrigaCommunication oComm;
        private ComandEventHandler commandEvent;

        // public key settings
        private byte[] PublicKey;
        private int PublicKeyLength;
        /// <summary>
        /// This stays 0 until ResetAuthentication runs, and the set_ states use it as the parse
        /// length.
        /// </summary>
        private int PublicKeyLength_asByte;

        // thread synchronization
        private static System.Threading.EventWaitHandle ewh;
        private static bool Failed_PublicKey;
        private System.Threading.Mutex mutex;

        // default constructor
        public PageAuthetication2()
        {
            this.InitializeComponent();

            // make sure callback is lost on load
            this.callback = null;

            // same status callback lost on load
            this.status = null;

            // make sure that state is not_started at power on
            this.currentState = Authentication.not_started;

            // No worker is running yet. A true value here means nothing is left to stop.
            killWorkerThread = true;

            // registring event handler
            this.NextStep += this.ExecuteNextStep;

            // prepare Origa communication
            this.oComm = new OrigaCommunication();

            // register delegate for an event reported by background thread
            this.CommandEvent += ProcessAnswer;

            // prepare mutex for exclusive access to worker thread
            this.mutex = new Mutex();

            // reset all text fields
            this.textBoxODC.Text = "";
            this.textBoxChallenge.Text = "";
            this.textBoxCheck.Text = "";
            this.textBoxX.Text = "";
            this.textBoxZ.Text = "";
            this.textBoxRandom.Text = "";
            this.listBoxLog.Items.Clear();
            this.labelTotalTime.Content = "Total time: 0.0 ms  (*)";
            // Selecting index 0 raises SelectionChanged during construction. That loads the
            // default curve parameters through oComm, so oComm and ProcessAnswer must already be
            // set up above.
            this.CurveCombo.Items.Add("Load Default ECC Parameters");
            this.CurveCombo.SelectedIndex = 0;
            this.CurveCombo.Items.Add("Load Invalid ECC Parameters");
            this.labelFailedResult.Visibility = Visibility.Collapsed;
            this.labelPassedResult.Visibility = Visibility.Collapsed;

            // set frequency values
            if (App.OrigaBaud > 5) { App.OrigaBaud = 3; }
            this.comboBoxFrequency.Items.Add("1 MHz");
            this.comboBoxFrequency.Items.Add("2 MHz");
            this.comboBoxFrequency.Items.Add("4 MHz");
            this.comboBoxFrequency.Items.Add("16 MHz");
            // App.OrigaSpeed values 1 to 4 select the four frequency entries. Other values do not
            // map to an entry.
            this.comboBoxFrequency.SelectedIndex = App.OrigaSpeed - 1;

            // initialize waithandle for thread synchronization
            ewh = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);

            totalTime = 0;              // total processing time
            this.resetState();
            this.textBlockComment.Text = "";
        }


        private void SetButtonState(bool state)
        {
            this.buttonReadODC.IsEnabled = state;
            this.buttonVerifyODC.IsEnabled = state;
            this.buttonGenChallenge.IsEnabled = state;
            this.buttonGenCheck.IsEnabled = state;
            this.buttonLooptest.IsEnabled = state;
            // Reset always stays enabled, so a running sequence can still be aborted while the
            // other buttons are locked.
            this.buttonReset.IsEnabled = true;
            this.buttonSend.IsEnabled = state;
            this.buttonVerify.IsEnabled = state;
        }
        
        private void buttonBackClicked(object sender, RoutedEventArgs e)
        {
            clearfields(1);
            if (this.callback != null) this.callback(PageType.selection);
        }


        /// <summary>
        /// Provides feedback about application status.
        /// Call this function with supplied parameters to get feedback on indicators of the outmost container, if applicable.
        /// </summary>
        /// <param name="index">0 or 1 to identify the indicator which gets changed, others will be ignored.</param>
        /// <param name="text">text which is to be shown in the indicator, in case a status message callback is supplied by the outmost container (see "status" property).</param>
        private void StatusMessage(int index, string text)
        {
            if (this.status != null) this.status(index, text);
        }


        //////////////////////////////////////////////////////////
        //  functions related to Origa2 protocol processing
        //


        // process answer from serial controller and add answer to log list box
        private void ProcessAnswer(CommandRecord cr)
        {
            // The method returns here without setting the event. The worker therefore only ends by
            // its 2 s timeout after a lost connection.
            if(cr.result == OrigaCommunication.OC_WR_ERROR)
            {
                StatusMessage(0, "Connection lost"); StatusMessage(1, "Please connect again!");
                return; // no execution here
            }

            switch (cr.code)
            {
                case CommandRecord.CommandCode.odcRead:
                    _odcRead(cr);       // report generated challenge
                    break;

                case CommandRecord.CommandCode.odcVerify:
                    _odcVerify(cr);         // report generated challenge check value
                    break;

                case CommandRecord.CommandCode.randomChallenge:
                    _randomChallenge(cr);       // report generated challenge
                    break;

                case CommandRecord.CommandCode.genChallenge:
                    _genChallenge(cr);      // acknowledge generated challenge
                    break;

                case CommandRecord.CommandCode.challengeValue:
                    _challengeValue(cr);      // report generated challenge
                    break;

                case CommandRecord.CommandCode.genCheckValue:
                    _genCheckValue(cr);     // acknowledge generated challenge check value
                    break;

                case CommandRecord.CommandCode.checkValValue:
                    _checkValValue(cr);     // report generated challenge check value
                    break;

                case CommandRecord.CommandCode.sendChallenge:
                    _sendChallenge(cr);     // acknowledge sent challenge and challenge check value
                    break;

                case CommandRecord.CommandCode.responseValue:
                    _responseValue(cr);     // report response
                    // get_response reads two answers, 0x02 then 0x01. Only the second may release
                    // the worker, so the first returns without setting the event.
                    if (cr.data != null && cr.data[0] == 0x02)
                        return;
                    break;

                case CommandRecord.CommandCode.responseVerify:
                    _responseVerify(cr);        // report verification result
                    break;

                case CommandRecord.CommandCode.error:
                    string msg;
                    // The first data byte carries the error kind. Any value other than FC to FF is
                    // reported as an unknown error.
                    switch (cr.data[0])
                    {
                        case 0xFF:
                            msg = "ERROR: generic error occurred by " + cr.code;
                            break;
                        case 0xFE:
                            msg = "ERROR: command not allowed by " + cr.code;
                            break;
                        case 0xFD:
                            msg = "ERROR: unknown command by " + cr.code;
                            break;
                        case 0xFC:
                            msg = "ERROR: command execution failed by " + cr.code;
                            break;
                        default:
                            msg = "ERROR: unknown error occurred by " + cr.code;
                            break;
                    }
                    MessageBox.Show(msg);
                    // After MessageBox.Show returns, marking the step as failed makes the worker
                    // end the sequence or loop test.
                    this.StepSuccess = false;               // report execution failed, stop loop test
                    break;

                // These answers only release the worker through the event Set at the end of the
                // method. They add nothing to the log.
                case CommandRecord.CommandCode.swiBaud:
                    break;

                case CommandRecord.CommandCode.speed:
                    break;

                case CommandRecord.CommandCode.getPublicKey:
                    break;

                // Any unlisted command code counts as a failed step, so a loop test stops.
                default:
                    this.StepSuccess = false;               // report execution failed, stop loop test for "invalid command" and "unknown error"
                    break;
            }
            this.listBoxLog.Items.MoveCurrentToLast();
            this.listBoxLog.ScrollIntoView(this.listBoxLog.Items.CurrentItem);

            // This is reached for every answer except a lost connection and the first of the two
            // response answers, including the cases that do nothing. The worker waits on this Set
            // before it moves on.
            ewh.Set();    // set event to synchronize the thread for the next step
        }

        private void _getPublic(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                    this.listBoxLog.Items.Add("Public key: " + Util.ByteArrayToHex(cr.data, cr.data.Length, 0));
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error getting public key: " + cr.GetResult());
            }
        }

         private void _odcRead(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    // The first 4 data bytes hold the device-side time in ms. That time is added
                    // to the running sum, and the hex text is taken from offset 4.
                    double time = Util.Convert4BytesDouble(cr.data, 0);
                    totalTime += time;
                    this.listBoxLog.Items.Add(string.Format("Retrieving ODC: {0:F1} ms", time));
                    // The first ODC read after the box was emptied becomes the reference value.
                    // Later reads only go to the hidden box, and odc verify compares the two.
                    if (this.textBoxODC.Text.Length == 0)
                    {
                        this.textBoxODC.Text = Util.ByteArrayToHex(cr.data, cr.data.Length, 4);
                        this.textBoxODC_temp.Text = Util.ByteArrayToHex(cr.data, cr.data.Length, 4);
                    }
                    else
                        this.textBoxODC_temp.Text = Util.ByteArrayToHex(cr.data, cr.data.Length, 4);
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error retrieving ODC: " + cr.GetResult());
            }
           }
        private void _odcVerify(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    double time = Util.Convert4BytesDouble(cr.data, 0);
                    totalTime += time;
                    // This is a case-insensitive text comparison of the latest ODC read with the
                    // reference value. It and the chip's verdict in byte 4 (0x01 = genuine) decide
                    // the flag that the final verdict checks.
                    if (string.Compare(this.textBoxODC_temp.Text, this.textBoxODC.Text, true) == 0)
                    {
                        this.listBoxLog.Items.Add(string.Format("Verified ODC: {0:F1} ms", time));
                        if (cr.data[4] == 0x01)
                            this.listBoxLog.Items.Add(string.Format("Verified Public Key: Success."));
                        else
                            this.listBoxLog.Items.Add(string.Format("Verified Public Key: Failed."));
                        Failed_PublicKey = (cr.data[4] != 0x01);
                    }
                    else
                    {
                        this.listBoxLog.Items.Add(string.Format("Unable to verify Public Key."));
                        // This flag is static and is only changed by the verify ODC step. Its
                        // value is kept between runs and checked by _responseVerify.
                        Failed_PublicKey = true;
                    }
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Verify ODC: " + cr.GetResult());
            }
        }

        private void _randomChallenge(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    this.textBoxRandom.Text = Util.ByteArrayToHex(cr.data, cr.data.Length - 8, 4);
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error getting Random Number: " + cr.GetResult());
            }
        }

        private void _challengeValue(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    this.textBoxChallenge.Text = Util.ByteArrayToHex(cr.data, cr.data.Length - 8, 4);
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error getting Challenge value: " + cr.GetResult());
            }
        }

        private void _genChallenge(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                double time = Util.Convert4BytesDouble(cr.data, 0);
                totalTime += time;
                this.listBoxLog.Items.Add(string.Format("Generated challenge: {0:F1} ms", time));
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Generating Challenge: " + cr.GetResult());
            }
        }

        private void _checkValValue(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    this.textBoxCheck.Text = Util.ByteArrayToHex(cr.data, cr.data.Length - 8, 4);
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error getting Check Value: " + cr.GetResult());
            }
        }

        private void _genCheckValue(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                double time = Util.Convert4BytesDouble(cr.data, 0);
                totalTime += time;
                this.listBoxLog.Items.Add(string.Format("Generate check value: {0:F1} ms", time));
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Generating Check Value: " + cr.GetResult());
            }
        }

        private void _sendChallenge(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                double time = Util.Convert4BytesDouble(cr.data, 0);
                totalTime += time;
                this.listBoxLog.Items.Add(string.Format("Send challenge: {0:F1} ms", time));
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Sending challenge: " + cr.GetResult());
            }
        }

        private void _responseValue(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    // The leading byte tells which value the answer carries. 0x02 fills the X box
                    // and 0x01 fills the Z box, and the rest of the data after that byte is shown
                    // as hex.
                    if (cr.data[0] == 0x02)
                        this.textBoxX.Text = Util.ByteArrayToHex(cr.data, cr.data.Length - 1, 1);
                    else if (cr.data[0] == 0x01)
                        this.textBoxZ.Text = Util.ByteArrayToHex(cr.data, cr.data.Length - 1, 1);
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Getting Origa2 Response: " + cr.GetResult());
            }
        }

        private void _responseVerify(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                double time = Util.Convert4BytesDouble(cr.data, 0);
                totalTime += time;
                this.listBoxLog.Items.Add(string.Format("Verifying Origa2 Authenticity: {0:F1} ms", time));
                // Byte 4 holds the device's verdict, and 0x01 means authentic. Even then, the
                // result is shown as failed when the last ODC verify did not match or did not
                // find the chip genuine.
                if (cr.data[4] == 0x01)
                {
                    if (Failed_PublicKey != true)
                    {
                        this.listBoxLog.Items.Add(string.Format("Authenticate Origa2: Success."));
                        this.labelPassedResult.Visibility = Visibility.Visible;
                        this.labelFailedResult.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.listBoxLog.Items.Add(string.Format("Authenticate Origa2: Failed."));
                        this.labelPassedResult.Visibility = Visibility.Collapsed;
                        this.labelFailedResult.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    this.listBoxLog.Items.Add(string.Format("Authenticate Origa2: Failed."));
                    this.labelPassedResult.Visibility = Visibility.Collapsed;
                    this.labelFailedResult.Visibility = Visibility.Visible;
                }
            }
            else
            {
                this.StepSuccess = false;               // report execution failed, stop loop test
                // add failed result to log box
                this.listBoxLog.Items.Add("Error Verifying Origa2: " + cr.GetResult());
            }

            // The cycle start is cleared after each verification, whatever the result.
            cycleStartTime = 0;
        }


        // callback on thread termination occurred, passing the execution result of each commaand
        private void _commandCallback(CommandRecord cr)
        {
            // ProcessAnswer updates WPF controls, so the answer is marshalled to the page's
            // dispatcher. BeginInvoke returns without waiting for the handler.
            if (this.commandEvent != null) this.Dispatcher.BeginInvoke(this.commandEvent, cr);
        }


        /// <summary>
        /// Registration of delegate to pass event to owner
        /// </summary>
        public event ComandEventHandler CommandEvent
        {
            // This is a lock-free add. When another thread replaces the delegate between the read
            // and the CompareExchange, the combine is retried on the newer value.
            add
            {
                ComandEventHandler current = this.commandEvent;
                ComandEventHandler assumed;
                do
                {
                    assumed = current;
                    ComandEventHandler updated = (ComandEventHandler)Delegate.Combine(assumed, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.commandEvent, updated, assumed);
                } while (current != assumed);
            }
            // The remove works the same way, retrying until the delegate it removed from is still
            // the current one.
            remove
            {
                ComandEventHandler current = this.commandEvent;
                ComandEventHandler assumed;
                do
                {
                    assumed = current;
                    ComandEventHandler updated = (ComandEventHandler)Delegate.Remove(assumed, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.commandEvent, updated, assumed);
                } while (current != assumed);
            }
        }


        //////////////////////////////////////////////////////////
        //  functions related to Origa2 COMMAND handling
        //


        /// <summary>
        /// Bounds of the baud code that swiBaud sends; the other pages clamp it to 2..5 as well.
        /// </summary>
        enum SwiBaud
        {
            Swi200kbaud = 2,
            Swi10Mbaud = 5
        }

        /// <summary>
        /// _command_swiBaud()
        /// Send COMMAND to change SWI baudrate
        /// </summary>
        /// <param name="baud">new SWI baudrate (predefined values)</param>
        private void _command_swiBaud(int baud)
        {
            // The rate is clamped to the SwiBaud range before it is stored in the app setting and
            // sent as one byte.
            if (baud < (int)SwiBaud.Swi200kbaud) baud = (int)SwiBaud.Swi200kbaud;
            else if (baud > (int)SwiBaud.Swi10Mbaud) { baud = (int)SwiBaud.Swi10Mbaud; }
            App.OrigaBaud = baud;

            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.swiBaud;

            cr.data = new byte[1] { (byte)baud };
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_getPublic()
        /// Send COMMAND to get Origa public key
        /// </summary>
        /// <param name="data">command data</param>
        private void _command_getPublic(byte[] data = null)
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.getPublicKey;

            cr.data = data;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_odcRead()
        /// Send COMMAND to read out public key bytes from Origa ODC
        /// </summary>
        private void _command_odcRead()
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.odcRead;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_odcVerify()
        /// Send COMMAND to verify public key bytes from Origa ODC
        /// </summary>
        /// 
        private void _command_odcVerify()
        {
            CommandRecord cr = new CommandRecord();
            
            cr.code = CommandRecord.CommandCode.odcVerify;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }


        /// <summary>
        /// _command_randomChallenge()
        /// Send command to write the Challenge Value Random
        /// </summary>
        /// <param name="data">random value to set, null to read it out</param>
        private void _command_randomChallenge(byte[] data = null)
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.randomChallenge;

            cr.data = data;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_genChallenge()
        /// Send commadnd to generate random challenge value
        /// </summary>
        private void _command_genChallenge()
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.genChallenge;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_challengeValue()
        /// Send command to change the challenge value
        /// </summary>
        private void _command_challengeValue(byte[] b = null)
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.challengeValue;

            cr.data = b;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);


            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_genCheckValue()
        /// Send command to generate and secure challenge check value
        /// </summary>
        private void _command_genCheckValue()
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.genCheckValue;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_sendChallenge()
        /// Send command to send challenge to Origa2
        /// </summary>
        private void _command_sendChallenge()
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.sendChallenge;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        /// <summary>
        /// _command_checkValValue()
        /// Send command to set the challenge check value
        /// </summary>
        private void _command_checkValValue(byte[] b = null)
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.checkValValue;

            cr.data = b;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }
        

        /// <summary>
        /// _command_responseValue()
        /// Send command to set the value of the challenge secret
        /// </summary>
        private void _command_responseValue(byte[] x = null, byte[] z = null)
        {
            CommandRecord cr;

            // The read path sends two commands, 0x02 and then 0x01, so two answers come back;
            // ProcessAnswer sets the event only on the second.
            if (x == null)                      // no r-value given, ask for response value
            {
                cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.responseValue;
                cr.data = new byte[] { 0x02 };
                cr.address = 0;
                cr.callback = new CommandExecutedCallback(_commandCallback);

                // execute command
                this.oComm.Send(cr);

                cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.responseValue;
                cr.data = new byte[] { 0x01 };
                cr.address = 0;
                cr.callback = new CommandExecutedCallback(_commandCallback);

                // execute command
                this.oComm.Send(cr);
            }
            else                               // use given r, write it and ask for s-value
            {
                // The write path prefixes each value with the same selector byte used when
                // reading. X goes with 0x02 and Z with 0x01, which matches how set_response passes
                // the X and Z boxes. When x is given, z must not be null, because its Length is
                // read.
                cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.responseValue;
                // The buffer is 1 + value length. For example, a 17-byte value becomes 18 bytes,
                // with the selector in byte 0.
                cr.data = Util.PopulateByteArray(1 + x.Length, 0);
                cr.data[0] = 0x02;                                    // s-Value
                x.CopyTo(cr.data, 1);
                cr.address = 0;
                cr.callback = new CommandExecutedCallback(_commandCallback);

                // execute command
                this.oComm.Send(cr);

                cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.responseValue;
                cr.data = Util.PopulateByteArray(1 + z.Length, 0);
                cr.data[0] = 0x01;                                    // r-Value
                z.CopyTo(cr.data, 1);
                cr.address = 0;
                cr.callback = new CommandExecutedCallback(_commandCallback);

                // execute command
                this.oComm.Send(cr);
            }
        }

        /// <summary>
        /// _command_responseVerify()
        /// Send command to verify whether response value r is authentic
        /// </summary>
        private void _command_responseVerify()
        {
            CommandRecord cr = new CommandRecord();

            cr.code = CommandRecord.CommandCode.responseVerify;

            cr.data = null;
            cr.address = 0;
            cr.callback = new CommandExecutedCallback(_commandCallback);

            // execute command
            this.oComm.Send(cr);
        }

        // reset the panel window content to a defined state
        private void ResetWindowContent()
        {
            // abort current process
            if (this.processTab != null)
            {
                // The kill flag and the repeated Set wake a worker blocked in WaitOne. It then
                // sees the flag and ends its loop.
                this.killWorkerThread = true;
                // The wait spins until the worker thread has ended. The end-of-run step it posts
                // runs on this thread afterwards.
                while (worker != null && worker.IsAlive)
                {
                    ewh.Set();    // set event to synchronize the thread, if blocked
                    Thread.Yield();
                }
            }

            // reset all text fields
            this.textBoxODC.Text = "";
            this.textBoxChallenge.Text = "";
            this.textBoxCheck.Text = "";
            this.textBoxX.Text = "";
            this.textBoxZ.Text = "";
            this.textBoxRandom.Text = "";
            this.labelTotalTime.Content = "Total time: 0.0 ms  (*)";
            this.labelFailedResult.Visibility = Visibility.Collapsed;
            this.labelPassedResult.Visibility = Visibility.Collapsed;
            this.listBoxLog.Items.Clear();
            this.SetButtonState(true);
            this.buttonLooptest.IsEnabled = true;
        }
        private void clearfields(int fields)
        {
            switch (fields)
            {
                // Only this case empties the ODC box, and with it the reference value used by the
                // ODC comparison.
                case 1: // Back, Read ODC
                    // reset all text fields
                    this.textBoxODC.Text = "";
                    this.textBoxChallenge.Text = "";
                    this.textBoxCheck.Text = "";
                    this.textBoxX.Text = "";
                    this.textBoxZ.Text = "";
                    this.textBoxRandom.Text = "";
                    break;
                case 2: // Verify ODC 
                    this.textBoxChallenge.Text = "";
                    this.textBoxCheck.Text = "";
                    this.textBoxX.Text = "";
                    this.textBoxZ.Text = "";
                    this.textBoxRandom.Text = "";
                    break;
                case 3: // Generate Challenge 
                    this.textBoxChallenge.Text = "";
                    this.textBoxCheck.Text = "";
                    this.textBoxX.Text = "";
                    this.textBoxZ.Text = "";
                    this.textBoxRandom.Text = "";
                    break;
                case 4: // Generate Check Value, Send Challenge
                    this.textBoxX.Text = "";
                    this.textBoxZ.Text = "";
                    break;
                case 5:
                    this.textBoxX.Text = "";
                    this.textBoxZ.Text = "";
                    break;
                case 6: // Verify Response Value 
                    break;
            }
            // Every case also clears the log and the verdict labels and re-enables the buttons,
            // before the caller disables them again.
            this.labelTotalTime.Content = "Total time: 0.0 ms  (*)";
            this.labelFailedResult.Visibility = Visibility.Collapsed;
            this.labelPassedResult.Visibility = Visibility.Collapsed;
            this.listBoxLog.Items.Clear();
            this.SetButtonState(true);
            this.buttonLooptest.IsEnabled = true;
        }

 
    

        // reset the authentication currentState to initial value
        private void resetState()
        {
            this.currentState = Authentication.not_started;
            this.labelPassedResult.Visibility = Visibility.Collapsed;
            this.labelFailedResult.Visibility = Visibility.Collapsed;
           textBoxLoopCount.Text = LoopCounter.ToString();
        }

        // executer is stepping to next step of the current FSM, according to the given step value
        private void ExecuteNextStep(Authentication step)
        {
            textBoxLoopCount.Text = LoopCounter.ToString();
            this.labelTotalTime.Content = string.Format("End-to-End time: {0:F1} ms", totalTime);

            // The worker posts _timeout_ only after leaving its loop. Mapping it to finished runs
            // the same cleanup as a normal end.
            if (step == Authentication._timeout_)
            {
                this.listBoxLog.Items.Add("ERROR: command execution timeout detected");
                step = Authentication.finished;
            }

            // StepSuccess is only set back to true when a worker starts. Once a step fails, this
            // line is logged for every later step of that run.
            if (!this.StepSuccess)
            {
                this.listBoxLog.Items.Add("ERROR: command execution error");
            }

            this.listBoxLog.Items.MoveCurrentToLast();
            this.listBoxLog.ScrollIntoView(this.listBoxLog.Items.CurrentItem);

            // this is FSM part
            switch (step)
            {
                // Marker and end states send no device command. They end the sequence on the UI
                // side by releasing the buttons and clearing the table, so the next click is
                // allowed to build a new one.
                case Authentication._step0_:
                case Authentication._step1_:
                case Authentication._step2_:
                case Authentication._step3_:
                case Authentication._step4_:
                case Authentication._step5_:
                case Authentication.finished:
                    this.buttonLooptest.Content = "Start Loop Test";
                    this.SetButtonState(true);
                    // end of one cycle
                    worker = null;
                    processIndex = 0;
                    processTab = null;
                    // The handlers compare this stored value with _stepN_ to decide between
                    // resuming and running the full sequence again.
                    this.currentState = step;
                    this.listBoxLog.Items.MoveCurrentToLast();
                    this.listBoxLog.ScrollIntoView(this.listBoxLog.Items.CurrentItem);
                    break;

                case Authentication.begin_cycle:
                    // Remembers the running time sum at the start of each loop cycle.
                    cycleStartTime = totalTime;
                    // The public key goes to the kit first; its answer releases the worker.
                    this._command_getPublic(this.PublicKey);
                    break;

                case Authentication.odc_read:
                    // The cycle number is counted from the remaining loops. For example, with a
                    // total of 5 it shows 1 when LoopCounter is 5 and 5 when LoopCounter is 1.
                    this.listBoxLog.Items.Add(string.Format(">>>>> begin {0} cycle <<<<<", LoopCounterTotal - LoopCounter + 1));
                    this._command_odcRead();
                    break;

                case Authentication.odc_verify:
                    this._command_odcVerify();
                    break;

                case Authentication.generate_challenge:
                    this._command_genChallenge();
                    break;

                case Authentication.get_challenge:
                    this._command_challengeValue(null);
                    break;

                case Authentication.get_random:
                    this._command_randomChallenge(null);
                    break;

                case Authentication.set_random:
                    // The hex text is parsed to the key length in bytes, so the set_ states depend
                    // on ResetAuthentication having set that length.
                    this._command_randomChallenge(Util.HexToByteArray(this.textBoxRandom.Text, this.PublicKeyLength_asByte));
                    break;

                case Authentication.set_challenge:
                    this._command_challengeValue(Util.HexToByteArray(this.textBoxChallenge.Text, this.PublicKeyLength_asByte));
                    break;

                case Authentication.generate_checkvalue:
                    this._command_genCheckValue();
                    break;

                case Authentication.get_checkvalue:
                    this._command_checkValValue(null);
                    break;

                case Authentication.set_checkvalue:
                    this._command_checkValValue(Util.HexToByteArray(this.textBoxCheck.Text, this.PublicKeyLength_asByte));
                    break;

                case Authentication.send_challenge:
                    this._command_sendChallenge();
                    break;

                case Authentication.get_response:
                    this._command_responseValue();     // no data means reading
                    break;

                case Authentication.set_response:
                    this._command_responseValue(Util.HexToByteArray(this.textBoxX.Text, this.PublicKeyLength_asByte), Util.HexToByteArray(this.textBoxZ.Text, this.PublicKeyLength_asByte));
                    break;

                case Authentication.verify_response:
                    this._command_responseVerify();
                    break;
            }

        }


        // thread function to control authentication sequence without blocking the GUI
        private void WorkerThread()
        {
            Thread.Yield();

            StepSuccess = true;         // set initial value
            // Runs one table entry per pass. It stops when the loop counter reaches 0, on a
            // timeout, or when the kill flag is set; the kill flag is only tested here, so a stop
            // request takes effect at the next pass.
            while ((!killWorkerThread) && (LoopCounter > 0))
            {
                currentState = processTab[processIndex];
                // Every device answer sets this event. Clearing it here drops any Set left over
                // from a previous step, so the wait below only counts answers to the step posted
                // in this pass.
                ewh.Reset();

                // ask for processing the next state
                if (this.NextStep == null)
                    break;

                // The step handler touches WPF controls and sends the device command, so it must
                // run on the dispatcher thread. BeginInvoke queues it, and this thread goes on to
                // wait for the answer.
                this.Dispatcher.BeginInvoke(this.NextStep, processTab[processIndex]);       // pass current state to owner thread to execute it

                // Blocking mechanism - wait for the foreground event to occur
                if (!ewh.WaitOne(2000))       // timeout after 2 sec.
                {
                    // The event is set by ProcessAnswer after a device reply, for begin_cycle too
                    // (it sends the public key). With no Set within 2 s, the sequence ends with
                    // _timeout_, which the step handler logs and turns into finished.
                    this.currentState = Authentication._timeout_;       // report timeout error
                    break;
                }

                // Every table must end with a _stepN_ or finished entry. The switch below stops or
                // rewinds on those entries; without one, the index would run past the end of the
                // array.
                this.processIndex++;                                        // select next state

                switch (processTab[processIndex])
                {
                    case Authentication._step0_:
                    case Authentication._step1_:
                    case Authentication._step2_:
                    case Authentication._step3_:
                    case Authentication._step4_:
                    case Authentication._step5_:
                        currentState = processTab[processIndex];
                        // A _stepN_ entry ends a manual sequence after one pass. Posting the
                        // marker below stores it as the current state, and the next button press
                        // checks that state to resume from there.
                        LoopCounter = 0;
                        break;

                    case Authentication.finished:
                        // For example, a loop test of 3 reaches finished three times. The first
                        // two rewind to index 0, which is begin_cycle. The third leaves
                        // LoopCounter at 0, so the loop exits and finished is posted.
                        LoopCounter--;                                          // decrement loop counter
                        if (LoopCounter > 0) processIndex = 0;
                        currentState = processTab[processIndex];
                        break;

                    // error cases
                    default:
                        // Any failed step or stop request turns the rest of the sequence into
                        // finished. The step that just completed was already executed, so no
                        // further device command is sent.
                        if (this.StepSuccess == false || this.killWorkerThread == true)
                        {
                            currentState = Authentication.finished;
                            LoopCounter = 0;
                        }
                        break;
                }
            }

            // This is always posted, even after a timeout or a stop. The marker and finished cases
            // of ExecuteNextStep clear worker and processTab, and no new sequence can start until
            // they are cleared.
            this.Dispatcher.BeginInvoke(this.NextStep, currentState);       // pass current state to owner thread
            LoopCounter = 0;
        }

        // exiter thread function to wait for end of worker thread to stop application but not blocking GUI
        private void ExiterThread()
        {
            Thread.Yield();
            // The exiter waits for the worker on its own thread so the GUI thread is never blocked
            // by Join.
            worker.Join();
            Thread.Sleep(100);
            exiter.Abort();
        }



        private void ApplyManualChanges(Object sender, RoutedEventArgs e)
        {
            // A click is dropped when the mutex cannot be taken within 100 ms. A click is also
            // ignored while a sequence is running, because processTab is then non-null.
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    SetButtonState(false);

                    switch (this.currentState)
                    {
                        // When the response was already read (state _step4_), only the
                        // verification runs. Any other state restarts from the ODC read and clears
                        // the time sum.
                        case Authentication._step4_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.verify_response,       // verify GET_RESPONSE and ODC
                                                    Authentication._step5_ };
                            break;

                        default:
                            this.totalTime = 0;             // reset time summing 
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_random,          // readout random number
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication.generate_checkvalue, // generate check value
                                                    Authentication.get_checkvalue,      // readout check value
                                                    Authentication.send_challenge,      // send challenge
                                                    Authentication.get_response,        // readout response
                                                    Authentication.verify_response,     // verify GET_RESPONSE and ODC
                                                    Authentication._step5_ };
                            break;
                    }

                    this.processIndex = 0;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    this.currentState = Authentication.not_started;

                    Thread.Sleep(200);
                    this.startWorker();
                }
                this.mutex.ReleaseMutex();
            }
        }




        //
        // empty event handler does nothing
        //
        private void AnswerReceived(CommandRecord cr)
        {

        }

        //
        // event handler for ODC-READ button
        //
        private void ReadODC(Object sender, RoutedEventArgs e)
        {
            // Clearing the ODC box makes the coming read the new reference value for later ODC
            // checks.
            clearfields(1);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    this.totalTime = 0;             // reset time summing 
                    SetButtonState(false);
                    this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication._step0_ };           // stop
                    this.processIndex = 0;
                    this.currentState = Authentication.not_started;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;

                    this.startWorker();
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
        }



        //
        // event handler for ODC-VERIFY / INPUT button
        //
        private void VerifyODC(Object sender, RoutedEventArgs e)
        {
            // The ODC box is kept here so the verification compares a fresh read against the value
            // already shown.
            clearfields(2);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    SetButtonState(false);
                    switch (this.currentState)
                    {
                        // Resuming after Read ODC keeps the stored ODC as the reference and only
                        // runs the verification. Otherwise the ODC is read again first.
                        case Authentication._step0_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication._step1_ };           // stop
                            break;

                        default:
                            this.totalTime = 0;             // reset time summing 
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication._step1_ };           // stop
                            break;
                    }

                    this.processIndex = 0;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    this.currentState = Authentication.not_started;

                    this.startWorker();
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
        }


        //
        // event handler for GEN-CHALLENGE / GET-CHALLENGE button
        //
        private void GenerateChallenge(Object sender, RoutedEventArgs e)
        {
            clearfields(3);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    // Unlike the other buttons, this one restarts the time sum even when it
                    // resumes from _step1_.
                    this.totalTime = 0;             // reset time summing 
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    SetButtonState(false);
                    switch (this.currentState)
                    {
                        // Resuming after Verify ODC reads the challenge before the random number.
                        // The full sequence reads them the other way round.
                        case Authentication._step1_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication.get_random,          // readout random number
                                                    Authentication._step2_ };           // stop
                            break;

                        default:
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_random,          // readout random number
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication._step2_ };           // stop
                            break;
                    }

                    this.processIndex = 0;
                    this.currentState = Authentication.not_started;

                    this.startWorker();
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
        }

        //
        // event handler for GEN-CHECK / GET-CHECK button
        //
        private void GenerateCheck(Object sender, RoutedEventArgs e)
        {
            clearfields(4);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    SetButtonState(false);
                    switch (this.currentState)
                    {
                        // Resuming after Generate Challenge only generates and reads the check
                        // value. The time sum keeps growing from the earlier steps.
                        case Authentication._step2_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.generate_checkvalue, // generate check value
                                                    Authentication.get_checkvalue,      // readout check value
                                                    Authentication._step3_ };           // stop
                            break;

                        default:
                            this.totalTime = 0;             // reset time summing 
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_random,          // readout random number
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication.generate_checkvalue, // generate check value
                                                    Authentication.get_checkvalue,      // readout check value
                                                    Authentication._step3_ };           // stop
                            break;
                    }

                    this.processIndex = 0;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    this.currentState = Authentication.not_started;
                    this.startWorker();
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
        }


        //
        // event handler for SET-CHALLENGE / SEND-CHALLENGE button
        //
        private void Response(Object sender, RoutedEventArgs e)
        {
            clearfields(4);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    SetButtonState(false);
                    switch (this.currentState)
                    {
                        // Resuming after Generate Check Value only sends the challenge and reads
                        // the response.
                        case Authentication._step3_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.send_challenge,      // send challenge
                                                    Authentication.get_response,        // readout response
                                                    Authentication._step4_ };           // stop
                            break;

                        default:
                            this.totalTime = 0;             // reset time summing 
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_random,          // readout random number
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication.generate_checkvalue, // generate check value
                                                    Authentication.get_checkvalue,      // readout check value
                                                    Authentication.send_challenge,      // send challenge
                                                    Authentication.get_response,        // readout response
                                                    Authentication._step4_ };           // stop
                            break;
                    }

                    this.processIndex = 0;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    this.currentState = Authentication.not_started;

                    this.startWorker();
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
        }


        //
        // event handler for VERIFY RESPONSE button
        //
        private void Verify(Object sender, RoutedEventArgs e)
        {
            clearfields(6);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    SetButtonState(false);
                    switch (this.currentState)
                    {
                        // Resuming after Send Challenge only verifies. The full path ends at
                        // _step5_, so the next manual step restarts from the ODC read.
                        case Authentication._step4_:
                            this.processTab = new Authentication[] { 
                                                    Authentication.verify_response,     // verify GET_RESPONSE and ODC
                                                    Authentication._step5_ };           // stop
                            break;

                        default:
                            this.totalTime = 0;             // reset time summing 
                            this.processTab = new Authentication[] { 
                                                    Authentication.odc_read,            // readout public key
                                                    Authentication.odc_verify,          // verify public key
                                                    Authentication.generate_challenge,  // create random challenge
                                                    Authentication.get_random,          // readout random number
                                                    Authentication.get_challenge,       // readout challenge value
                                                    Authentication.generate_checkvalue, // generate check value
                                                    Authentication.get_checkvalue,      // readout check value
                                                    Authentication.send_challenge,      // send challenge
                                                    Authentication.get_response,        // readout response
                                                    Authentication.verify_response,     // verify GET_RESPONSE and ODC
                                                    Authentication._step5_ };           // stop
                            break;
                    }

                    this.processIndex = 0;
                    LoopCounter = 1;
                    LoopCounterTotal = 1;
                    this.cycleStartTime = 0;
                    this.currentState = Authentication.not_started;

                    Thread.Sleep(200);
                    this.startWorker();
                }
                this.mutex.ReleaseMutex();
            }
        }


        void BaudrateChanged(object sender, RoutedEventArgs e)
        {
        }

        /// \internal
        /// Method for starting worker and exit thread for evaluating thread completion
        private void startWorker()
        {
            // The loop test button measures the 2 s stop guard from this moment.
            loopTestStart = DateTime.Now;

            // The state goes back to not_started, and the loop count box shows the value just set
            // by the caller.
            this.resetState();
            this.buttonGenChallenge.IsEnabled = false;
            // This must be cleared before the worker starts, because the worker's loop condition
            // tests it first.
            this.killWorkerThread = false;

            ThreadStart ts = new ThreadStart(WorkerThread);
            worker = new Thread(ts);

            ts = new ThreadStart(ExiterThread);
            exiter = new Thread(ts);
            try
            {
                worker.Start();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Cannot start authentication thread:\n" + ex.Message);
                worker.Abort();
                worker = null;
            }

            Thread.Sleep(10);

            // The exiter is started only when the worker started. If the exiter fails to start,
            // the kill flag stops the worker at its next pass.
            if (worker != null)
            {
                try
                {
                    exiter.Start();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Cannot start control thread:\n" + ex.Message);
                    exiter.Abort();
                    this.killWorkerThread = true;
                }
            }

            Thread.Sleep(10);
        }

        /// <summary>
        /// event handler for Save-List-Button : saves displayed list to text file 
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event parameter</param>
        private void listSave(Object sender, RoutedEventArgs e)
        {
            // This is a save dialog with CheckFileExists off, so a new file name can be chosen.
            // StreamWriter then replaces any existing file of that name.
            SaveFileDialog dlg = new SaveFileDialog();

            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.FileName = "authentication";
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Text (.txt)|*.txt";           // Filter files by extension

            var result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = dlg.FileName;

                int i;
                try
                {
                    using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileName))
                    {
                        for (i = 0; i < this.listBoxLog.Items.Count; i++)
                        {
                            file.WriteLine(this.listBoxLog.Items[i].ToString());
                        }

                        file.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Write error on file " + fileName + "\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// event handler for Clear-List-Button : clears displayed list
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event parameter</param>
        private void listClear(Object sender, RoutedEventArgs e)
        {
            this.listBoxLog.Items.Clear();
        }


        //
        // event handler for LOOP TEST button
        //
        private void startLoopTest(Object sender, RoutedEventArgs e)
        {
            labelFailedResult.Visibility = Visibility.Collapsed;
            labelPassedResult.Visibility = Visibility.Collapsed;
            SetButtonState(false);
            Boolean start = false;

            Thread.Sleep(100);
            if (this.mutex.WaitOne(100))
            {
                // start entire FSM
                if (this.processTab == null)
                {
                    // A failed parse leaves LoopCounter at 0. With a count of 0 or less nothing
                    // starts, and the buttons are re-enabled at the end.
                    if (int.TryParse(textBoxLoopCount.Text, out LoopCounter) == true)
                    {
                        // The total is kept apart from the counter, which counts down, so the
                        // cycle number can be shown in the log.
                        int.TryParse(textBoxLoopCount.Text, out LoopCounterTotal);

                        if (LoopCounter > 0)
                        {
                            // A loop test table starts with begin_cycle and ends with finished.
                            // This lets the worker rewind to index 0 for each cycle instead of
                            // stopping at a marker.
                            this.processTab = new Authentication[] { 
                                            Authentication.begin_cycle,         // mark beginning of a cycle
                                            Authentication.odc_read,            // readout public key
                                            Authentication.odc_verify,          // verify public key
                                            Authentication.generate_challenge,  // create random challenge
                                            Authentication.get_random,          // readout random number
                                            Authentication.get_challenge,       // readout challenge value
                                            Authentication.generate_checkvalue, // generate check value
                                            Authentication.get_checkvalue,      // readout check value
                                            Authentication.send_challenge,      // send challenge
                                            Authentication.get_response,        // readout response
                                            Authentication.verify_response,     // verify GET_RESPONSE and ODC
                                            Authentication.finished };          // stop
                            this.processIndex = 0;
                            this.totalTime = 0;             // reset time summing
                            cycleStartTime = 0;
                            this.currentState = Authentication.not_started;

                            this.startWorker();

                            // change button captions
                            start = true;
                            // The same button stops the test while it runs, so it stays enabled
                            // with a new caption.
                            this.buttonLooptest.Content = "Stop Loop Test";
                            this.buttonLooptest.IsEnabled = true;
                        }
                    }
                }
                else
                {
                    // abort running cycle if any
                    if (DateTime.Now.Subtract(loopTestStart).TotalSeconds > 2.0)
                    {
                        // A stop click within 2 s of the start is ignored. An accepted stop ends
                        // the run at the worker's next pass.
                        this.killWorkerThread = true;
                        start = true;           // change button captions
                    }
                }
                Thread.Sleep(200);
                this.mutex.ReleaseMutex();
            }
            // When a test was started or stopped, the buttons stay locked until the finished step
            // re-enables them.
            if (start != true) SetButtonState(true);
        }


        // IMPLEMENTATION of init method called from main frame when entering this window
        public void Init(int selectedORIGA)
        {
            // detect activation of dedicated window
            this.ResetWindowContent();
        }


        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool t = this.Visibility == System.Windows.Visibility.Visible;
        }


        // Reset the Authentication Test
        private void ResetAuthentication(object sender, RoutedEventArgs e)
        {
            // Only an Origa2 selection loads the key and resets the page. For other devices the
            // Reset button does nothing.
            if (App.selectedOriga.IsOriga2) // Origa2 device
            {
                this.PublicKey = Util.GetPublicKey(OrigaDescriptor.OrigaType.ORIGA2, out this.PublicKeyLength);
                // A key length of 0 means no key is configured. In that case the 17-byte default
                // is used with a length of 131 bits.
                if (this.PublicKeyLength == 0)
                {
                    MessageBox.Show("CONFIGURATION ERROR: public key is not defined!\n\nThe application will use the default key setting." );
                    this.PublicKey = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };
                    this.PublicKeyLength = 131;
                }
                // This rounds the bit length up to whole bytes. For example, 131 bits gives (131 +
                // 7) / 8 = 17 bytes, which matches the 17-byte default key.
                this.PublicKeyLength_asByte = (PublicKeyLength + 7) / 8;

                this.ResetWindowContent();
            }
        }

        // Change the selection of ODC values to read
        private void CurveCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any sequence still running is stopped and the page is cleared before the new
            // parameters are sent.
            ResetWindowContent();
            System.Threading.Thread.Sleep(100);

            switch (this.CurveCombo.SelectedIndex)
            {
                case 0: // Default ECC Parameters
                    listBoxLog.Items.Add(string.Format("Loaded default ECC curve parameters."));
                    Util.LoadDefaultParam(App.selectedOriga.IsOriga2, new CommandExecutedCallback(_commandCallback), this.oComm);
                    break;
                case 1:
                    listBoxLog.Items.Add(string.Format("Loaded invalid ECC curve parameters."));
                    Util.LoadNonWorkingParam(App.selectedOriga.IsOriga2, new CommandExecutedCallback(_commandCallback), this.oComm);
                    break;
            }
        }

    }
}
