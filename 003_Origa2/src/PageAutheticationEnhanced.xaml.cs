/*
 * Runs an ECCE challenge and response exchange with a chip, one step at a time, through
 * OrigaCommunication, and shows each value and a pass or fail result on a WPF page. A button
 * handler fills processTab with a list of Authentication steps and starts a worker thread. For
 * each step the worker posts ExecuteNextStep to the UI dispatcher, which sends one command, and
 * then the worker waits on the shared wait handle ewh. Answers come back through _commandCallback
 * and reach ProcessAnswer on the UI thread, which updates the text boxes and the log and then sets
 * ewh so the worker moves on. When the worker stops it posts one last step, which enables the
 * buttons again and clears processTab; that marks the page as idle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Origa2.Properties;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Origa2
{
	public partial class PageAutheticationEnhanced : Page
	{
        /// <summary>
        /// Step list of the current run. While it is non-null a run is active, and every start
        /// handler refuses to begin a new run until ExecuteNextStep clears it at a step marker or
        /// at finished.
        /// </summary>
        Authentication[] processTab;
        /// <summary>
        /// Index into processTab of the step the worker is running; set to 0 for each new run and
        /// at the start of each loop cycle.
        /// </summary>
        int processIndex;
        /// <summary>
        /// Step the worker last posted or stopped on. When a run ends, ExecuteNextStep stores the
        /// final marker here, which lets the next step button continue from that point instead of
        /// starting over.
        /// </summary>
        Authentication currentState;
        /// <summary>
        /// Stop request for the worker thread. It starts as true, and startWorker clears it. The
        /// worker reads it in its loop condition and again after each completed step.
        /// </summary>
        bool killWorkerThread;
        /// <summary>
        /// Cycles still to run. The worker decrements it at each finished step and sets it to 0 to
        /// end the loop.
        /// </summary>
        int LoopCounter;
        /// <summary>
        /// Number of cycles requested; used only to work out the cycle number written to the log.
        /// </summary>
        int LoopCounterTotal;
        /// <summary>
        /// Start time of the current run; the loop button ignores stop requests made within 2
        /// seconds of it.
        /// </summary>
        DateTime loopTestStart;
        /// <summary>
        /// Cleared by any answer handler that gets a failed result, or by an answer with an
        /// unexpected code. It is set back to true only when a worker thread starts, so once false
        /// it ends the run after the current step.
        /// </summary>
        bool StepSuccess;
        /// <summary>
        /// Sum of the execution times read from the first 4 bytes of timed answers, shown in
        /// milliseconds on labelTotalTime.
        /// </summary>
        double totalTime;
        /// <summary>
        /// Value of totalTime at the start of a loop cycle; set by begin_cycle and set back to 0
        /// whenever a verify answer arrives.
        /// </summary>
        double cycleStartTime;
        /// <summary>
        /// Set before each command in ApplyManualChanges and cleared by AnswerReceived; the loop
        /// there polls it to wait for each answer.
        /// </summary>
        bool CommandExecuting;
        OrigaCommunication oComm;
        /// <summary>
        /// Public key loaded by Init and sent to the chip by the send_public step and by the verify
        /// and manual handlers.
        /// </summary>
        byte[] ECCEPublicKey;
        int PublicKeyLength;
        /// <summary>
        /// Key length rounded up to whole bytes (see Init); it is the byte count used when the set_
        /// steps turn text boxes back into bytes.
        /// </summary>
        int PublicKeyLength_asByte;
        /// <summary>
        /// Auto-reset handle shared with the worker. ProcessAnswer, or the begin_cycle step, sets
        /// it when a step is done, and the worker's WaitOne consumes the signal. The field is
        /// static, so each new page instance replaces it.
        /// </summary>
        static EventWaitHandle ewh;
        /// <summary>
        /// Guards the step and loop handlers; each one waits at most 100 ms for it and does nothing
        /// if it cannot get it.
        /// </summary>
        Mutex mutex;

        /// <summary>
        /// Raised on the UI thread by _commandCallback for each command answer; the constructor
        /// attaches ProcessAnswer to it.
        /// </summary>
        public event ComandEventHandler CommandEvent;

		/// <summary>
		/// Constructor for PageAutheticationEnhanced Class
		/// </summary>
		public PageAutheticationEnhanced()
		{
            InitializeComponent();
            // The page starts idle: no callbacks, state not_started, and the stop flag set so no
            // worker is treated as running.
            callback = null;
            status = null;
            currentState = Authentication.not_started;
            killWorkerThread = true;
            // Steps posted by the worker arrive through this event, so ExecuteNextStep runs on the
            // UI thread where it can touch the controls.
            NextStep += new StepExecuter(ExecuteNextStep);
            oComm = new OrigaCommunication();
            this.CommandEvent += new ComandEventHandler(ProcessAnswer);
            this.mutex = new Mutex();
            textBoxPublicKey.Text = "";
            textBoxChallenge.Text = "";
            textBoxCheck.Text = "";
            textBoxX.Text = "";
            textBoxZ.Text = "";
            textBoxRandom.Text = "";
            this.labelTotalTime.Content = "Total time: 0.0 ms  (*)";
            listBoxLog.Items.Clear();

            comboBoxBaud.Items.Add("125 kBit/s");
            comboBoxBaud.Items.Add("100 kBit/s");
            comboBoxBaud.Items.Add("50 kBit/s");
			comboBoxBaud.Items.Add("10 kBit/s");
			// The baud entries map to App.OrigaBaud values 2 to 5, so the index is the value minus
			// 2; for example, OrigaBaud 4 selects "50 kBit/s". The handler is attached only after
			// this line, so the initial selection sends no command.
			comboBoxBaud.SelectedIndex = App.OrigaBaud - 2;
			comboBoxBaud.SelectionChanged += new SelectionChangedEventHandler(BaudrateChanged);


            comboBoxFrequency.Items.Add("1 MHz");
            comboBoxFrequency.Items.Add("2 MHz");
            comboBoxFrequency.Items.Add("4 MHz");
            comboBoxFrequency.Items.Add("16 MHz");
            // The frequency entries map to App.OrigaSpeed values 1 to 4, so the index is the value
            // minus 1.
            comboBoxFrequency.SelectedIndex = App.OrigaSpeed - 1;
            ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
            textBlockComment.Text = "";
            // Until Init loads a key, only Reset and Verify are enabled.
            buttonVerifyPublicKey.IsEnabled = false;
            buttonGenChallenge.IsEnabled = false;
            buttonGenCheck.IsEnabled = false;
            buttonLooptest.IsEnabled = false;
            buttonReset.IsEnabled = true;
            buttonSend.IsEnabled = false;
            buttonSave.IsEnabled = false;
            buttonVerify.IsEnabled = true;
		}

        /// <summary>
        /// Called with PageType.selection when the back button is clicked; may be null.
        /// </summary>
        public NavigateBackCallback callback
        {
            get;
            set;
        }

        /// <summary>
        /// Receives status lines; StatusMessage skips the call when it is null.
        /// </summary>
        public StatusMessageCallback status { get; set; }

        /// <summary>
        /// The worker that walks processTab and a helper thread that waits for it to end. Both
        /// fields are static, so all instances of the page share them.
        /// </summary>
        private static Thread worker = null;
        private static Thread exiter = null;

		/// <summary>
		/// Steps of an authentication run. The values _step1_ to _step4_ and finished are end
		/// markers: the worker stops at a step marker, and at finished it either starts the next
		/// loop cycle or stops. _timeout_ is set only by the worker, when an answer does not arrive
		/// in time. The set_ values send text box contents to the chip instead of fetching values.
		/// </summary>
		protected enum Authentication
		{
            not_started,
            begin_cycle,
            setSWI,
			send_public,
			_step1_,
			generate_challenge,
			get_challenge,
            get_random,
			set_challenge,
			set_random,
			_step2_,
			generate_checkvalue,
			get_checkvalue,
			set_checkvalue,
			_step3_,
			send_challenge,
			get_response,
			set_response,
			_step4_,
			verify_response,
            finished,
            _timeout_,
        }

		/// <summary>
		/// Signature of the step handler that the worker posts to the dispatcher; NextStep is bound
		/// to ExecuteNextStep in the constructor.
		/// </summary>
		delegate void StepExecuter(Authentication step);
		event StepExecuter NextStep;

        /// <summary>
        /// Passes a status line to the status callback if one is set; index selects the line, and
        /// this page uses 0 and 1.
        /// </summary>
        void StatusMessage(int index, string text)
        {
            if (status != null)
            {
                status(index, text);
            }
        }

		/// <summary>
		/// Runs on the UI thread for every command answer. It routes the answer by code to its
		/// handler, which fills the text boxes and the log, then scrolls the log and sets ewh so
		/// the waiting worker moves on. The ECCE codes and the plain codes lead to the same
		/// handlers.
		/// </summary>
		void ProcessAnswer(CommandRecord cr)
		{
            Trace.WriteLine("Answer   : " + cr.code.ToString());
            // Stays true except for the first of the two response-value answers, so the worker
            // waits until both X and Z have arrived.
            bool execNext = true;
            // On a write error ewh is not set, so a waiting worker gives up at its timeout and the
            // run ends as _timeout_.
            if (cr.result == OrigaCommunication.OC_WR_ERROR)
            {
                StatusMessage(0, "Connection lost");
                StatusMessage(1, "Please connect again!");
                return;
            }
			switch (cr.code)
			{
                case CommandRecord.CommandCode.ECCEgetPublicKey:
					_getPublic(cr);
					break;

                case CommandRecord.CommandCode.ECCEgenChallenge:
					_genChallenge(cr);
					break;

                case CommandRecord.CommandCode.ECCErandomChallenge:
                    _randomChallenge(cr);
                    break;

                case CommandRecord.CommandCode.ECCEchallengeValue:
					_challengeValue(cr);
					break;

                case CommandRecord.CommandCode.ECCEgenCheckValue:
					_genCheckValue(cr);
					break;

                case CommandRecord.CommandCode.ECCEcheckValValue:
					_checkValValue(cr);
					break;

                case CommandRecord.CommandCode.ECCEsendChallenge:
					_sendChallenge(cr);
					break;

                case CommandRecord.CommandCode.ECCEresponseValue:
					_responseValue(cr);
                    // Selector 0 marks the X answer; the Z answer that follows releases the
                    // worker.
                    if (cr.data != null && cr.data[0] == 0)
                        execNext = false;
					break;

                case CommandRecord.CommandCode.ECCEresponseVerify:
					_responseVerify(cr);
					break;

                case CommandRecord.CommandCode.randomChallenge:
                    _randomChallenge(cr);
                    break;
                case CommandRecord.CommandCode.genChallenge:
                    _genChallenge(cr);
                    break;
                case CommandRecord.CommandCode.challengeValue:
                    _challengeValue(cr);
                    break;
                case CommandRecord.CommandCode.genCheckValue:
                    _genCheckValue(cr);
                    break;
                case CommandRecord.CommandCode.checkValValue:
                    _checkValValue(cr);
                    break;
                case CommandRecord.CommandCode.sendChallenge:
                    _sendChallenge(cr);
                    break;
                case CommandRecord.CommandCode.responseValue:
                    _responseValue(cr);
                    if (cr.data != null && cr.data[0] == 0)
                        execNext = false;
                    break;
                case CommandRecord.CommandCode.responseVerify:
                    _responseVerify(cr);
                    break;
				case CommandRecord.CommandCode.swiBaud:
					// The chip has answered the baud switch, so the stored rate follows the combo
					// box: index plus 2.
					App.OrigaBaud = comboBoxBaud.SelectedIndex + 2;
					break;
				case CommandRecord.CommandCode.error:
					string error;
					// The first data byte gives the error class. 0xFF, 0xFE, 0xFD and 0xFC each
					// have their own text, and any other value is reported as unknown. The step
					// still counts as answered, because ewh is set after the message box closes.
					switch (cr.data[0])
					{
						case 0xFF:
							error = "ERROR: generic error occurred by " + cr.code;
							break;
						case 0xFE:
							error = "ERROR: command not allowed by " + cr.code;
							break;
						case 0xFD:
							error = "ERROR: unknown command by " + cr.code;
							break;
						case 0xFC:
							error = "ERROR: command execution failed by " + cr.code;
							break;
						default:
							error = "ERROR: unknown error occurred by " + cr.code;
							break;
					}
					MessageBox.Show(error);
					break;

				case CommandRecord.CommandCode.speed:
					break;

				default:
					// Any code not listed above marks the step as failed.
					StepSuccess = false;
					break;
			}
			// Keeps the newest log entry in view after each answer.
			listBoxLog.Items.MoveCurrentToLast();
			listBoxLog.ScrollIntoView(listBoxLog.Items.CurrentItem);
            if (execNext == true)
				ewh.Set();
		}

		/// <summary>
		/// Handles the public-key answer. On success it shows ODCPass and, if data came back, logs
		/// the whole key and writes the first 17 bytes to textBoxPublicKey in grouped form. On
		/// failure it hides ODCPass and marks the step as failed.
		/// </summary>
		void _getPublic(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				ODCPass.Visibility = Visibility.Visible;
				if (cr.data != null)
				{
					listBoxLog.Items.Add("- public key: " + Util.ByteArrayToHex(cr.data, cr.data.Length, 0));
                    // Each call here adds one byte, taken from the offset in the last argument.
                    // Each four-byte group is written with its halves swapped (bytes 2 and 3, then
                    // 0 and 1), and byte 16 follows on its own. For example, data starting 11 22
                    // 33 44 begins the text with 0x33441122.
                    textBoxPublicKey.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 2) + Util.ByteArrayToHex(cr.data, 1, 3) + 
                                                    Util.ByteArrayToHex(cr.data, 1, 0) + Util.ByteArrayToHex(cr.data, 1, 1) +
                                                    ",0x" + Util.ByteArrayToHex(cr.data, 1, 6) + Util.ByteArrayToHex(cr.data, 1, 7) + 
                                                    Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 5) +
                                                    ",0x" + Util.ByteArrayToHex(cr.data, 1, 10) + Util.ByteArrayToHex(cr.data, 1, 11) + 
                                                    Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 9) +
                                                    ",0x" + Util.ByteArrayToHex(cr.data, 1, 14) + Util.ByteArrayToHex(cr.data, 1, 15) + 
                                                    Util.ByteArrayToHex(cr.data, 1, 12) + Util.ByteArrayToHex(cr.data, 1, 13) +
                                                    ",0x" + Util.ByteArrayToHex(cr.data, 1, 16);
				}
			}
            else
            {
                ODCPass.Visibility = Visibility.Hidden;
                StepSuccess = false;
                listBoxLog.Items.Add("- public key: error " + cr.GetResult());
            }
		}

        /// <summary>
        /// Handles the random-value answer. On success with data it shows the 17 bytes in the same
        /// grouped form as the public key and logs the text; on failure it marks the step as
        /// failed.
        /// </summary>
        void _randomChallenge(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                if (cr.data != null)
                {
                    textBoxRandom.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 2) + Util.ByteArrayToHex(cr.data, 1, 3) +
                                                Util.ByteArrayToHex(cr.data, 1, 0) + Util.ByteArrayToHex(cr.data, 1, 1) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 6) + Util.ByteArrayToHex(cr.data, 1, 7) +
                                                Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 5) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 10) + Util.ByteArrayToHex(cr.data, 1, 11) +
                                                Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 9) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 14) + Util.ByteArrayToHex(cr.data, 1, 15) +
                                                Util.ByteArrayToHex(cr.data, 1, 12) + Util.ByteArrayToHex(cr.data, 1, 13) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 16);
                    listBoxLog.Items.Add("- random value: " + textBoxRandom.Text);
                }
            }
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- random challenge: error " + cr.GetResult());
            }
        }

        /// <summary>
        /// Same handling for the challenge value, written to textBoxChallenge.
        /// </summary>
        void _challengeValue(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				if (cr.data != null)
				{
                    textBoxChallenge.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 2) + Util.ByteArrayToHex(cr.data, 1, 3) +
                                                Util.ByteArrayToHex(cr.data, 1, 0) + Util.ByteArrayToHex(cr.data, 1, 1) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 6) + Util.ByteArrayToHex(cr.data, 1, 7) +
                                                Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 5) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 10) + Util.ByteArrayToHex(cr.data, 1, 11) +
                                                Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 9) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 14) + Util.ByteArrayToHex(cr.data, 1, 15) +
                                                Util.ByteArrayToHex(cr.data, 1, 12) + Util.ByteArrayToHex(cr.data, 1, 13) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 16);
                    listBoxLog.Items.Add("- challenge value: " + textBoxChallenge.Text);
                }
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- challenge value: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Timed answer: Util.Convert4BytesDouble turns the first 4 data bytes into a time, which
		/// is added to totalTime.
		/// </summary>
		void _genChallenge(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				double tExec = Util.Convert4BytesDouble(cr.data, 0);
				this.totalTime += tExec;
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- generate challenge: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Same grouped display for the check value, written to textBoxCheck.
		/// </summary>
		void _checkValValue(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				if (cr.data != null)
				{
                    textBoxCheck.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 2) + Util.ByteArrayToHex(cr.data, 1, 3) +
                                                Util.ByteArrayToHex(cr.data, 1, 0) + Util.ByteArrayToHex(cr.data, 1, 1) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 6) + Util.ByteArrayToHex(cr.data, 1, 7) +
                                                Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 5) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 10) + Util.ByteArrayToHex(cr.data, 1, 11) +
                                                Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 9) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 14) + Util.ByteArrayToHex(cr.data, 1, 15) +
                                                Util.ByteArrayToHex(cr.data, 1, 12) + Util.ByteArrayToHex(cr.data, 1, 13) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 16);
                    listBoxLog.Items.Add("- check value: " + textBoxCheck.Text);
                }
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- get check value: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Same time accounting as _genChallenge, for check-value generation.
		/// </summary>
		void _genCheckValue(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				double tExec = Util.Convert4BytesDouble(cr.data, 0);
				this.totalTime += tExec;
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- generate check value: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Same time accounting, for sending the challenge.
		/// </summary>
		void _sendChallenge(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				double tExec = Util.Convert4BytesDouble(cr.data, 0);
				this.totalTime += tExec;
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- send challenge: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Handles one of the two response-value answers; data[0] says which one. Selector 0 is X:
		/// eight bytes after the selector, shown as two groups with swapped halves. Any other
		/// selector is Z: 17 bytes after the selector, shown as four groups plus a final byte.
		/// </summary>
		void _responseValue(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				if (cr.data != null)
				{
                    if (cr.data[0] == 0)
                    {
                        // Offsets start at 1 because byte 0 is the selector. For X, bytes 3, 4, 1,
                        // 2 form the first group and bytes 7, 8, 5, 6 form the second.
                        textBoxX.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 3) + Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 1) + Util.ByteArrayToHex(cr.data, 1, 2) +
                                                ",0x" + Util.ByteArrayToHex(cr.data, 1, 7) + Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 5) + Util.ByteArrayToHex(cr.data, 1, 6);
                        listBoxLog.Items.Add("- response X: " + textBoxX.Text);
                    }
                    else
                    {
                        textBoxZ.Text = "0x" + Util.ByteArrayToHex(cr.data, 1, 3) + Util.ByteArrayToHex(cr.data, 1, 4) + Util.ByteArrayToHex(cr.data, 1, 1) + Util.ByteArrayToHex(cr.data, 1, 2) +
                                            ",0x" + Util.ByteArrayToHex(cr.data, 1, 7) + Util.ByteArrayToHex(cr.data, 1, 8) + Util.ByteArrayToHex(cr.data, 1, 5) + Util.ByteArrayToHex(cr.data, 1, 6) +
                                            ",0x" + Util.ByteArrayToHex(cr.data, 1, 11) + Util.ByteArrayToHex(cr.data, 1, 12) + Util.ByteArrayToHex(cr.data, 1, 9) + Util.ByteArrayToHex(cr.data, 1, 10) +
                                            ",0x" + Util.ByteArrayToHex(cr.data, 1, 15) + Util.ByteArrayToHex(cr.data, 1, 16) + Util.ByteArrayToHex(cr.data, 1, 13) + Util.ByteArrayToHex(cr.data, 1, 14) +
                                            ",0x" + Util.ByteArrayToHex(cr.data, 1, 17);
                        listBoxLog.Items.Add("- response Z: " + textBoxZ.Text);
                    }
				}
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- result: error " + cr.GetResult());
            }
		}

		/// <summary>
		/// Handles the verify answer. Besides the 4-byte time it reads data[4]: 0x01 means PASS and
		/// any other value means FAIL. It shows the matching label and image and hides the other
		/// pair.
		/// </summary>
		void _responseVerify(CommandRecord cr)
		{
			if (cr.result == OrigaCommunication.OC_SUCCESS)
			{
				double tExec = Util.Convert4BytesDouble(cr.data, 0);
				this.totalTime += tExec;

				listBoxLog.Items.Add(String.Format("- result: {0}", (cr.data[4] == 0x01) ? "PASS" : "FAIL"));
                if (cr.data[4] == 0x01)
                {
                    labelResultPass.Visibility = System.Windows.Visibility.Visible;
                    labelResultFail.Visibility = System.Windows.Visibility.Hidden;
                    PassImage.Visibility = System.Windows.Visibility.Visible;
                    FailedImage.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    labelResultPass.Visibility = System.Windows.Visibility.Hidden;
                    labelResultFail.Visibility = System.Windows.Visibility.Visible;
                    PassImage.Visibility = System.Windows.Visibility.Hidden;
                    FailedImage.Visibility = System.Windows.Visibility.Visible;
                }
			}
            else
            {
                StepSuccess = false;
                listBoxLog.Items.Add("- verify response: error " + cr.GetResult());
            }
            // Runs on success and on failure alike, clearing the cycle's time mark.
            cycleStartTime = 0;
		}

		/// <summary>
		/// Completion callback for commands sent by the step code. It posts the answer to the
		/// page's dispatcher, so ProcessAnswer runs on the UI thread whichever thread oComm calls
		/// back on.
		/// </summary>
		void _commandCallback(CommandRecord cr)
		{
			if (CommandEvent != null)
			{
                Dispatcher.BeginInvoke(CommandEvent, cr);
			}
		}

		/// <summary>
		/// Asks the chip to switch baud rate. The value is clamped to 2 to 5, the range the combo
		/// box maps to: 5 stays 5, and 7 becomes 5. App.OrigaBaud is set before the send and set
		/// again when the answer arrives.
		/// </summary>
		void _command_swiBaud(int baud)
		{
			if (baud < 2)
				baud = 2;
			else if (baud > 5)
				baud = 5;
			App.OrigaBaud = baud;
			CommandRecord cc = new CommandRecord();
			cc.code = CommandRecord.CommandCode.swiBaud;
			cc.data = new byte[1];
			cc.data[0] = (byte)baud;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		/// <summary>
		/// Sends ECCEgetPublicKey with the given payload. send_public passes ECCEPublicKey, and
		/// verifyPublicKey also sends it with no payload.
		/// </summary>
		void _command_getPublic(byte[] data = null)
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEgetPublicKey;
			cc.data = data;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

        /// <summary>
        /// Same pattern for the random challenge: no payload for get_random, and the text box bytes
        /// for set_random.
        /// </summary>
        void _command_randomChallenge(byte[] data = null)
        {
            CommandRecord cc = new CommandRecord();

            cc.code = CommandRecord.CommandCode.ECCErandomChallenge;
            cc.data = data;
            cc.address = 0x00;
            cc.callback = new CommandExecutedCallback(this._commandCallback);
            oComm.Send(cc);
        }

        /// <summary>
        /// Commands without a payload; their answers carry an execution time that is added to
        /// totalTime.
        /// </summary>
        void _command_genChallenge()
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEgenChallenge;
			cc.data = null;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		/// <summary>
		/// No payload for get_challenge; set_challenge passes the bytes parsed from
		/// textBoxChallenge.
		/// </summary>
		void _command_challengeValue(byte[] b = null)
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEchallengeValue;
			cc.data = b;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		void _command_genCheckValue()
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEgenCheckValue;
			cc.data = null;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		void _command_sendChallenge()
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEsendChallenge;
			cc.data = null;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		/// <summary>
		/// No payload for get_checkvalue; set_checkvalue passes the bytes parsed from textBoxCheck.
		/// </summary>
		void _command_checkValValue(byte[] b = null)
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEcheckValValue;
			cc.data = b;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

		/// <summary>
		/// Without arguments it requests both response parts: one command with selector 0x00 (X)
		/// and one with 0x01 (Z), queued one after the other. With arguments, each part is sent as
		/// its selector byte followed by its bytes, and z must be given whenever x is.
		/// </summary>
		void _command_responseValue(byte[] x = null, byte[] z = null)
        {
			if (x == null)
			{
                CommandRecord cc = new CommandRecord();
                cc.code = CommandRecord.CommandCode.ECCEresponseValue;
				cc.data = new byte[1];
				cc.data[0] = 0x00;
				cc.address = 0x00;
				cc.callback = new CommandExecutedCallback(this._commandCallback);
				oComm.Send(cc);

                cc = new CommandRecord();
                cc.code = CommandRecord.CommandCode.ECCEresponseValue;
                cc.data = new byte[1];
                cc.data[0] = 0x01;
                cc.address = 0x00;
                cc.callback = new CommandExecutedCallback(this._commandCallback);
                oComm.Send(cc);
                return;
			}
            
            CommandRecord c = new CommandRecord();
             
            c.code = CommandRecord.CommandCode.ECCEresponseValue;
            // The buffer is one byte longer than x so the selector fits at index 0; a 17-byte x
            // gives an 18-byte payload.
            c.data = Util.PopulateByteArray(1+x.Length, 0x00);
			c.data[0] = 0x00;
			x.CopyTo(c.data, 1);
			c.address = 0x00;
			c.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(c);

            c = new CommandRecord();
            c.code = CommandRecord.CommandCode.ECCEresponseValue;
            c.data = Util.PopulateByteArray(1 + z.Length, 0x00);
            c.data[0] = 0x01;
            z.CopyTo(c.data, 1);
            c.address = 0x00;
            c.callback = new CommandExecutedCallback(this._commandCallback);
            oComm.Send(c);
		}

		/// <summary>
		/// Asks the chip to verify the response; _responseVerify reads the time and the pass flag
		/// from the answer.
		/// </summary>
		void _command_responseVerify()
		{
			CommandRecord cc = new CommandRecord();
             
            cc.code = CommandRecord.CommandCode.ECCEresponseVerify;
			cc.data = null;
			cc.address = 0x00;
			cc.callback = new CommandExecutedCallback(this._commandCallback);
			oComm.Send(cc);
		}

        /// <summary>
        /// Puts the page back to its idle look without clearing the values or the log: it hides the
        /// result marks and ODCPass and shows the remaining loop count.
        /// </summary>
        void resetState()
        {
            currentState = Authentication.not_started;
            labelResultPass.Visibility = Visibility.Hidden;
            labelResultFail.Visibility = Visibility.Hidden;
            PassImage.Visibility = Visibility.Hidden;
            FailedImage.Visibility = Visibility.Hidden;
            ODCPass.Visibility = Visibility.Hidden;

            textBoxLoopCount.Text = LoopCounter.ToString();
        }

		/// <summary>
		/// Runs on the UI thread for each step the worker posts, and for the final step after the
		/// worker leaves its loop. Most steps send one command and leave it to ProcessAnswer to set
		/// ewh. begin_cycle sends nothing and sets ewh itself. Markers and finished end the run.
		/// </summary>
		void ExecuteNextStep(Authentication step)
		{
            textBoxLoopCount.Text = LoopCounter.ToString();
            this.labelTotalTime.Content = String.Format("Total time: {0:F1} ms  (*)", this.totalTime);

            // A timeout is logged and then handled like finished, so the buttons come back.
            if (step == Authentication._timeout_)
            {
                listBoxLog.Items.Add("ERROR: command execution timeout detected");
                step = Authentication.finished;
            }
            // StepSuccess stays false for the rest of the run, so this line is added for each step
            // posted after a failure.
            if (!StepSuccess)
            {
                listBoxLog.Items.Add("ERROR: command execution error");
            }
            listBoxLog.Items.MoveCurrentToLast();
            listBoxLog.ScrollIntoView(listBoxLog.Items.CurrentItem);
            Trace.WriteLine("Next step: " + step.ToString());
            
            switch (step){
				// End of a run: restores the loop button text, enables the buttons and clears
				// processTab so a new run can start. The marker is kept in currentState so the
				// next step button can continue from it.
				case Authentication._step1_:
				case Authentication._step2_:
				case Authentication._step3_:
				case Authentication._step4_:
				case Authentication.finished:
                    buttonLooptest.Content = "Start Loop Test";
                    SetButtonState(true);
                    worker = null;
					processIndex = 0;
					processTab = null;
					currentState = step;
                    listBoxLog.Items.MoveCurrentToLast();
                    listBoxLog.ScrollIntoView(listBoxLog.Items.CurrentItem);
					break;

                // No command is sent for this step, so ewh is set here to let the worker go on.
                case Authentication.begin_cycle:
                    cycleStartTime = totalTime;
                    ewh.Set();
                    break;
				case Authentication.setSWI:
                    // The cycle number counts up as LoopCounter counts down: with LoopCounterTotal
                    // 5 and LoopCounter 3 the log shows cycle 3.
                    listBoxLog.Items.Add(String.Format(">>>>> begin ECCE {0} cycle <<<<<", this.LoopCounterTotal-this.LoopCounter+1));
					// Each cycle starts by applying the selected baud rate again, index plus 2.
					_command_swiBaud(comboBoxBaud.SelectedIndex+2);
					break;

				case Authentication.send_public:
					_command_getPublic(this.ECCEPublicKey);
					break;

                case Authentication.generate_challenge:
                    listBoxLog.Items.Add("Generating ECCE Challenge...");
					_command_genChallenge();
					break;

				case Authentication.get_challenge:
					_command_challengeValue();
					break;

                case Authentication.get_random:
                    _command_randomChallenge();
                    break;

                // The set_ steps parse a text box into PublicKeyLength_asByte bytes and send them
                // to the chip.
                case Authentication.set_random:
                    _command_randomChallenge(Util.HexToByteArray(textBoxRandom.Text, PublicKeyLength_asByte));
                    break;

                case Authentication.set_challenge:
					_command_challengeValue(Util.HexToByteArray(textBoxChallenge.Text, PublicKeyLength_asByte));
					break;

				case Authentication.generate_checkvalue:
                    listBoxLog.Items.Add("Generating ECCE Check Value...");
					_command_genCheckValue();
					break;

				case Authentication.get_checkvalue:
					_command_checkValValue();
					break;

				case Authentication.set_checkvalue:
					_command_checkValValue(Util.HexToByteArray(textBoxCheck.Text, PublicKeyLength_asByte));
					break;

				case Authentication.send_challenge:
                    listBoxLog.Items.Add("Sending ECCE Challenge Receiving Response...");
					_command_sendChallenge();
					break;

				// Requests both response parts; ProcessAnswer holds ewh back until the second
				// answer arrives.
				case Authentication.get_response:
					_command_responseValue();
					break;

                case Authentication.set_response:
					_command_responseValue(Util.HexToByteArray(textBoxX.Text, PublicKeyLength_asByte), Util.HexToByteArray(textBoxZ.Text, PublicKeyLength_asByte));
					break;

				case Authentication.verify_response:
                    listBoxLog.Items.Add("Verifying ECCE Response...");
					_command_responseVerify();
					break;
			}
		}

		/// <summary>
		/// Runs the steps of processTab off the UI thread. For each step it clears ewh, posts the
		/// step to the UI thread and waits for ewh. It then looks at the next entry to decide
		/// whether to stop, restart the list or go on. After the loop it posts currentState once
		/// more so ExecuteNextStep can end the run.
		/// </summary>
		void WorkerThread()
		{
			Thread.Yield();
			StepSuccess = true;
            int timeout_ms;
            // Answer timeout: 100 s when the Debug setting is on, otherwise 2 s.
            if (Settings.Default.Debug)
                timeout_ms = 100000;
            else
                timeout_ms = 2000;

			while (killWorkerThread == false && LoopCounter > 0)
			{
                currentState = processTab[processIndex];
                // Clears any signal left by answers the worker was not waiting for, such as those
                // from verifyPublicKey or ResetWindowContent, so only this step's answer can end
                // the wait.
                ewh.Reset();
                if (NextStep == null)
                    break;
                // BeginInvoke returns at once; the step runs on the UI thread while this thread
                // waits below.
                Dispatcher.BeginInvoke(NextStep, processTab[processIndex]);
                
                // inf wait caused by deadlock in COMM layer, abandon it for timeout wait 
                if (ewh.WaitOne(timeout_ms) == false)
                {
                    // No answer in time: the run ends, and ExecuteNextStep logs the timeout.
                    currentState = Authentication._timeout_;
                    break;
                }
                else
                {
                    if (this.processTab != null)
                    {
                        processIndex++;
                        // The next entry is checked before it is posted. A marker ends the run
                        // here, so markers are never run inside the loop.
                        switch (this.processTab[processIndex])
                        {
                            case Authentication._step1_:
                            case Authentication._step2_:
                            case Authentication._step3_:
                            case Authentication._step4_:
                                currentState = processTab[processIndex];
                                LoopCounter = 0;
                                break;

							// One cycle is done. If cycles remain, the index goes back to 0
							// (begin_cycle); if none remain, the loop condition ends the run with
							// finished. For example, LoopCounter 2 becomes 1 and the list repeats,
							// while 1 becomes 0 and the run stops.
							case Authentication.finished:
                                LoopCounter--;
                                if (LoopCounter > 0)
                                {
                                    processIndex = 0;
                                }
                                currentState = processTab[processIndex];
                                break;

                            // A failed step or a stop request ends the run as finished, but only
                            // after the current step has been answered.
                            default:
                                if (StepSuccess == false | killWorkerThread == true)
                                {
                                    currentState = Authentication.finished;
                                    LoopCounter = 0;
                                }
                                break;
                        }
                    }
                    else
                        break;
                }
			}

            // Posts the final step to the UI thread: a marker, finished or _timeout_.
            Dispatcher.BeginInvoke(NextStep, currentState);
            LoopCounter = 0;
        }

        /// <summary>
        /// Waits for the worker to end, pauses 100 ms, then calls Abort on the thread held in
        /// exiter, normally the thread running this method.
        /// </summary>
        void ExiterThread()
        {
            Thread.Yield();
            worker.Join();
            Thread.Sleep(100);
            exiter.Abort();
        }

        /// <summary>
        /// Enables or disables the step, loop, send, save and verify buttons together; Reset stays
        /// enabled in both cases.
        /// </summary>
        void SetButtonState(bool state)
        {
            buttonVerifyPublicKey.IsEnabled = state;
            buttonGenChallenge.IsEnabled = state;
            buttonGenCheck.IsEnabled = state;
            buttonLooptest.IsEnabled = state;
            buttonReset.IsEnabled = true;


            buttonSend.IsEnabled = state;
            buttonSave.IsEnabled = state;
            buttonVerify.IsEnabled = state;
        }

		void buttonBackClicked(object sender, RoutedEventArgs e)
		{
            if (this.callback != null)
            {
                this.callback(PageType.selection);
            }
		}
                   
		/// <summary>
		/// Reset button: stops any running worker and clears the page.
		/// </summary>
		void resetAuthentication(object sender, RoutedEventArgs e)
		{
            this.ResetWindowContent();
		}

        /// <summary>
        /// Clears all values, the log and the result marks, and enables the buttons. It does not
        /// clear processTab; that happens when the worker's final step runs on the UI thread after
        /// this handler returns. So a start handler that calls this during a run still finds
        /// processTab set and does not start.
        /// </summary>
        void ResetWindowContent()
        {
            if (processTab != null)
            {
                // Sets the stop flag and keeps signalling ewh until the worker thread has ended, so
                // a waiting worker wakes, sees the flag and leaves its loop. The end-of-run step it
                // posts runs on this thread afterwards.
                killWorkerThread = true;
                while (worker != null && worker.IsAlive)
                {
                    ewh.Set();
                    Thread.Yield();
                }
            }
            textBoxPublicKey.Text = "";
            textBoxChallenge.Text = "";
            textBoxCheck.Text = "";
            textBoxX.Text = "";
            textBoxZ.Text = "";
            textBoxRandom.Text = "";
            this.labelTotalTime.Content = "Total time: 0.0 ms  (*)";
            listBoxLog.Items.Clear();
            SetButtonState(true);
            labelResultFail.Visibility = Visibility.Hidden;
            labelResultPass.Visibility = Visibility.Hidden;
            PassImage.Visibility = Visibility.Hidden;
            FailedImage.Visibility = Visibility.Hidden;
            ODCPass.Visibility = Visibility.Hidden;
        }

		/// <summary>
		/// Sends the stored key, then sends the key command with no payload. Both go to oComm
		/// directly, without the worker, and their answers update the page through ProcessAnswer.
		/// </summary>
		void verifyPublicKey(object sender, RoutedEventArgs e)
		{
            this.ResetWindowContent();
			_command_getPublic(this.ECCEPublicKey);
			_command_getPublic();
		}

		// step 1
		void generateChallenge(object sender, RoutedEventArgs e)
		{
            this.ResetWindowContent();
			// Waits up to 100 ms for the mutex; if it is busy the click does nothing.
			if (this.mutex.WaitOne(100))
			{
				if (this.processTab == null)
				{
					totalTime = 0;
					this.SetButtonState(false);
					// Step 1 list: switch baud rate, send the key, generate the challenge, then
					// fetch the random value and the challenge. The run stops at _step1_.
					this.processTab = new Authentication[6] {   Authentication.setSWI,
															Authentication.send_public,
															Authentication.generate_challenge,
                                                            Authentication.get_random,
															Authentication.get_challenge,
															Authentication._step1_ };
					this.processIndex = 0;
					this.currentState = Authentication.not_started;
                    this.LoopCounter = 1;
                    this.LoopCounterTotal = 1;
                    cycleStartTime = 0;
					this.startWorker();
				}
				this.mutex.ReleaseMutex();
			}
		}

		// step 2
		void generateCheck(object sender, RoutedEventArgs e)
		{
            // Continuing after step 1 keeps its values and log on the page, as steps 3 and 4 do.
            if (this.currentState != Authentication._step1_)
                this.ResetWindowContent();
            if (this.mutex.WaitOne(100))
			{
				if (this.processTab == null)
				{
					this.SetButtonState(false);
					// After step 1 only the check value is still needed. Otherwise the whole list
					// up to step 2 runs from the start, with the timer and loop counts reset.
					if (this.currentState == Authentication._step1_)
					{
						this.processTab = new Authentication[3] { Authentication.generate_checkvalue,
															  Authentication.get_checkvalue,
															  Authentication._step2_ };
					}
					else
					{
						totalTime = 0;
                        this.LoopCounter = 1;
                        this.LoopCounterTotal = 1;
                        cycleStartTime = 0;
                        this.processTab = new Authentication[8] { 	Authentication.setSWI,
												Authentication.send_public,
                                                Authentication.generate_challenge,
                                                Authentication.get_random, 
                                                Authentication.get_challenge,
												Authentication.generate_checkvalue,
												Authentication.get_checkvalue,
												Authentication._step2_ };
					}
					this.processIndex = 0;
					this.currentState = Authentication.not_started;
                    this.LoopCounter = 1;
                    this.startWorker();
				}
				this.mutex.ReleaseMutex();
			}
		}

		// step 3
		void sendChallenge(object sender, RoutedEventArgs e)
		{
            if (this.mutex.WaitOne(100))
			{
				if (this.processTab == null)
				{
					this.SetButtonState(false);
					// After step 2 only sending the challenge and fetching the response remain.
					// Otherwise the page is cleared and the full list up to step 3 runs.
					if (this.currentState == Authentication._step2_)
					{
						this.processTab = new Authentication[3] { Authentication.send_challenge,
															  Authentication.get_response,
															  Authentication._step3_ };
					}
					else
					{
                        this.ResetWindowContent();
						totalTime = 0;
                        this.LoopCounter = 1;
                        this.LoopCounterTotal = 1;
                        cycleStartTime = 0;
						this.processTab = new Authentication[10] { Authentication.setSWI,
													Authentication.send_public,
													Authentication.generate_challenge,
                                                    Authentication.get_random,
													Authentication.get_challenge,
													Authentication.generate_checkvalue,
													Authentication.get_checkvalue,
													Authentication.send_challenge,
													Authentication.get_response,
													Authentication._step3_ };
					}
					this.processIndex = 0;
					this.currentState = Authentication.not_started;
                    this.LoopCounter = 1;
					this.startWorker();
				}
				this.mutex.ReleaseMutex();
			}
		}

		// step 4
		void verifyResponse(object sender, RoutedEventArgs e)
		{
            if (this.mutex.WaitOne(100))
			{
				if (this.processTab == null)
				{
					this.SetButtonState(false);
					// After step 3 only the verification remains. Otherwise the full list up to
					// step 4 runs from a cleared page.
					if (this.currentState == Authentication._step3_)
					{
						this.processTab = new Authentication[2] { Authentication.verify_response,
															  Authentication._step4_ };
					}
					else
					{
                        this.ResetWindowContent();
						totalTime = 0;
                        this.LoopCounter = 1;
                        this.LoopCounterTotal = 1;
                        cycleStartTime = 0;
						this.processTab = new Authentication[11] { Authentication.setSWI,
													Authentication.send_public,
													Authentication.generate_challenge,
                                                    Authentication.get_random, 
                                                    Authentication.get_challenge,
													Authentication.generate_checkvalue,
													Authentication.get_checkvalue,
													Authentication.send_challenge,
													Authentication.get_response,
													Authentication.verify_response,
													Authentication._step4_ };
					}
					this.processIndex = 0;
					this.currentState = Authentication.not_started;
                    this.LoopCounter = 1;
					this.startWorker();
				}
				this.mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Starts a loop test, or, if a run is active, asks it to stop. The count comes from
		/// textBoxLoopCount; text that is not a number, or a count of 0 or less, starts nothing.
		/// </summary>
		void startLoopTest(object sender, RoutedEventArgs e)
        {
			if (this.mutex.WaitOne(100))
			{
                if (this.processTab == null)
                {
                    if (Int32.TryParse(this.textBoxLoopCount.Text, out LoopCounter))
                    {
                        ResetWindowContent();
                        // Parses the same unchanged text as above, so LoopCounterTotal equals
                        // LoopCounter at the start.
                        Int32.TryParse(this.textBoxLoopCount.Text, out LoopCounterTotal);
                        if (LoopCounter > 0)
                        {
                            this.SetButtonState(false);
                            // The full list for each cycle, opened by begin_cycle and closed by
                            // finished, which the worker uses to count cycles.
                            this.processTab = new Authentication[12] { Authentication.begin_cycle,
													            Authentication.setSWI,
													            Authentication.send_public,
													            Authentication.generate_challenge,
                                                                Authentication.get_random,
													            Authentication.get_challenge,
													            Authentication.generate_checkvalue,
													            Authentication.get_checkvalue,
													            Authentication.send_challenge,
													            Authentication.get_response,
													            Authentication.verify_response,
                                                                Authentication.finished };
                            this.processIndex = 0;
                            totalTime = 0;
                            currentState = Authentication.not_started;
                            this.startWorker();
                            // The loop button stays enabled during the run so it can serve as the
                            // stop button.
                            this.buttonLooptest.Content = "Stop Loop Test";
                            this.buttonLooptest.IsEnabled = true;
                        }
                    }
                }
                else
                {
                    // Stop requests within 2 seconds of the start are ignored. Otherwise the
                    // worker sees the flag once the current step has been answered, ends as
                    // finished, and ExecuteNextStep restores the button text.
                    if (DateTime.Now.Subtract(loopTestStart).TotalSeconds > 2)
                    {
                        this.SetButtonState(false);
                        killWorkerThread = true;
                    }
                }
				this.mutex.ReleaseMutex();
			}
		}

        /// <summary>
        /// Shared start for every run: records the start time, resets the result marks, disables
        /// the step buttons, clears the stop flag, then starts the worker and after it the exit
        /// helper.
        /// </summary>
        void startWorker()
        {
            this.loopTestStart = DateTime.Now;
            resetState();
            this.buttonGenChallenge.IsEnabled = false;
            this.buttonVerifyPublicKey.IsEnabled = false;
            this.buttonGenCheck.IsEnabled = false;
            this.buttonSend.IsEnabled = false;
            this.buttonVerify.IsEnabled = false;
            // Must be cleared before the worker starts, because its loop checks the flag on entry.
            this.killWorkerThread = false;
			worker = new Thread(new ThreadStart(WorkerThread));
			exiter = new Thread(new ThreadStart(ExiterThread));
			worker.Start();
			Thread.Sleep(10);
			// The worker is already assigned and started when the helper starts, so the helper's
			// Join has a thread to wait on.
			exiter.Start();
			Thread.Sleep(10);


        }

		/// <summary>
		/// Saves the log as text, one line per entry in its ToString form; write errors are shown
		/// in a message box instead of being passed on.
		/// </summary>
		void listSave(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.CheckFileExists = false;
			dlg.CheckPathExists = true;
			dlg.FileName = "authentication";
			dlg.DefaultExt = ".txt";
			dlg.Filter = "Text (.txt)|*.txt";

			if (dlg.ShowDialog() == true)
			{
				string filename = dlg.FileName;
				try
				{
					using (System.IO.StreamWriter file = new System.IO.StreamWriter(filename))
					{
						for (int i = 0; i < listBoxLog.Items.Count; i++)
						{
							file.WriteLine(listBoxLog.Items[i].ToString());
						}

						file.Close();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("Write error on file " + filename + "\n" + ex.Message);
				}
			}
		}

		void listClear(object sender, RoutedEventArgs e)
		{
			listBoxLog.Items.Clear();
		}

		/// <summary>
		/// Sends the new baud selection to the chip at once; an index of -1 (no selection) sends
		/// nothing.
		/// </summary>
		void BaudrateChanged(object sender, RoutedEventArgs e)
		{
			if (comboBoxBaud.SelectedIndex >= 0)
				_command_swiBaud(comboBoxBaud.SelectedIndex + 2);
		}

		void pageLoaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Loads the public key from Config.xml and resets the page only when the selected chip
		/// reports IsOriga1.
		/// </summary>
		public void Init(int selectedORIGA)
		{
			// For any other chip type the key, the lengths and the page stay as they were.
			if (App.selectedOriga.IsOriga1 == true)
			{
				ECCEPublicKey = Util.GetPublicKey(OrigaDescriptor.OrigaType.ORIGA1, out PublicKeyLength);
				// Bit length rounded up to whole bytes: 131 bits gives (131 + 7) / 8 = 17 bytes,
				// and 136 bits also gives 17.
				PublicKeyLength_asByte = (PublicKeyLength + 7) / 8;
				totalTime = 0;
				resetState();
				this.ResetWindowContent();
			}
				
        }

        /// <summary>
        /// Writes the typed values to the chip in order: public key, challenge, random value, check
        /// value, X and Z. Each command is sent and waited for before the next one. The sequence
        /// stops at the first failed answer, and each sent value is written back to its box as hex.
        /// </summary>
        private void ApplyManualChanges(object sender, RoutedEventArgs e)
        {
            buttonLooptest.IsEnabled = false;
            // This first send uses the page callback, so its answer goes through ProcessAnswer;
            // the sends in the loop use AnswerReceived instead.
            _command_getPublic(ECCEPublicKey);
            for (int i = 0; i < 6; i++)
            {
                string str = "";
                switch (i)
                {
                    case 1: str = this.textBoxChallenge.Text; break;
                    case 2: str = this.textBoxRandom.Text;  break;
                    case 3: str = this.textBoxCheck.Text; break;
                    case 4: str = this.textBoxX.Text; break;
                    case 5: str = this.textBoxZ.Text; break;
                    default: break;
                }
                CommandRecord cr = new CommandRecord();
                byte [] response = null;
                if (i == 0)
                {
                    cr.data = ECCEPublicKey;
                }
                else if (i < 4)
                {
                    str = str.Trim(); 
                    // Challenge, random and check value must carry the 0x prefix; without it the
                    // remaining commands are not sent.
                    if (str.StartsWith("0x") == false)
                        break;
                    // Challenge, random value and check value are each converted to 17 bytes.
                    cr.data = Util.HexToByteArray(str, 17);
                }
                else
                {
                    response = Util.HexToByteArray(str, 17);
                    // Response payload: the selector at index 0 (0 for X, 1 for Z), followed by 17
                    // value bytes at indexes 1 to 17.
                    cr.data = new byte[18];
                    response.CopyTo(cr.data, 1);
                    cr.data[0] = (byte)((i==4)?0:1);
                }
                
                switch (i)
                {
                    case 0:
                        cr.code = CommandRecord.CommandCode.ECCEgetPublicKey; break;
                    case 1:
                        cr.code = CommandRecord.CommandCode.ECCEchallengeValue;
                        // The box is rewritten from the bytes actually sent, so it shows the
                        // converted value.
                        this.textBoxChallenge.Text = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
                        break;
                    case 2:
                        cr.code = CommandRecord.CommandCode.ECCErandomChallenge;
                        this.textBoxRandom.Text = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
                        break;
                    case 3:
                        cr.code = CommandRecord.CommandCode.ECCEcheckValValue;
                        this.textBoxCheck.Text = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
                        break;
                    case 4:
                        cr.code = CommandRecord.CommandCode.ECCEresponseValue;
                        this.textBoxX.Text = "0x" + Util.ByteArrayToHex(response, response.Length, 0);
                        break;
                    case 5:
                        cr.code = CommandRecord.CommandCode.ECCEresponseValue;
                        this.textBoxZ.Text = "0x" + Util.ByteArrayToHex(response, response.Length, 0);
                        break;
                    default:
                        break;

                }
                // Set before Send so that an answer arriving at once cannot be missed by the wait
                // below.
                this.CommandExecuting = true;
                cr.callback = new CommandExecutedCallback(AnswerReceived);
                this.oComm.Send(cr);
                // Polls every 20 ms until AnswerReceived clears the flag.
                while (this.CommandExecuting)
                    Thread.Sleep(20);
                // A failed answer ends the loop, and the later values are not sent.
                if (cr.result != OrigaCommunication.OC_SUCCESS)
                {
                    break;
                }
            }
            buttonLooptest.IsEnabled = true;
        }
        
        /// <summary>
        /// Callback for ApplyManualChanges; it only releases the polling loop and does not update
        /// the page.
        /// </summary>
        void AnswerReceived(CommandRecord cr)
            {
            this.CommandExecuting = false;
        }

        /// <summary>
        /// When the page is shown again, the baud box is synced to App.OrigaBaud; if that changes
        /// the selection, BaudrateChanged sends a baud switch to the chip.
        /// </summary>
        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                this.comboBoxBaud.SelectedIndex = App.OrigaBaud - 2;
            }
        }
    }
}
