/***********************************************************************************/
/*! @file   pageauthetication.xaml.cs
 *  @brief  Page 'Authentication' for the GUI of the demo application
 */
/***********************************************************************************/

using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Origa2 {

	/// <summary>
	/// Class to show and control the Authentication process
	/// </summary>
	public partial class PageAuthetication : Page {
		/// <summary>
		/// Static, so these are shared by all instances of the page.
		/// </summary>
		static Thread worker = null;
		static Thread exiter = null;

		private delegate void StepExecuter(Authentication step);
		/// <summary>
		/// A _stepN_ entry ends a partial run, and the page keeps it in currentState so the next
		/// button can continue from it. The worker sets _timeout_ when an answer is late.
		/// </summary>
		protected enum Authentication {
			not_started,		///< Initial state
			begin_cycle,		///< Next cycle
			setSWI,				///< Set bit rate to the ORIGA
			send_public,		///< Send Public Key to ORIGA
			_step1_,			///< Step1 for Loop Test  
			generate_challenge, ///< Generate Random Value at ORIGA
			get_challenge,		///< Get Challenge Value from ORIGA
			get_random, 	    ///< Get Random Value from ORIGA
			set_challenge,		///< Set Challenge Value to ORIGA
			set_random,			///< Set Random Value to ORIGA
			_step2_,			///< Step2 for Loop Test  
			generate_checkvalue,///< Generate Check Value
			get_checkvalue,     ///< Get Check Value
			set_checkvalue, 	///< Set Check Value to ORIGA
			_step3_,			///< Step3 for Loop Test  
			send_challenge,		///< Send Challenge to ORIGA
			get_response,     	///< Get Response from ORIGA
			set_response,		///< Send Response to ORIGA
			_step4_,			///< Step4 for Loop Test  
			verify_response,	///< Verify Response
			finished,			///< Last step
			_timeout_			///< Command execution timeout
		}

		/// <summary>
		/// Step table of the current run. A null table means no run is active, which every start
		/// handler checks.
		/// </summary>
		private Authentication[] processTab;
		private int processIndex;
		private Authentication currentState;
		private bool killWorkerThread;
		private int LoopCounter;
		private int LoopCounterTotal;
		private DateTime loopTestStart;
		private bool StepSuccess;
		private double totalTime;
		private double cycleStartTime;
		private bool CommandExecuting;
		private OrigaCommunication oComm;
		private byte[] PublicKey;
		private int PublicKeyLength;
		private int PublicKeyLength_asByte;
		private static System.Threading.EventWaitHandle ewh;
		private System.Threading.Mutex mutex;

		public NavigateBackCallback callback { get; set; }
		public StatusMessageCallback status  { get; set; }
		private event StepExecuter NextStep;

		/// <summary>Event raised when command is executed</summary>
		public event ComandEventHandler CommandEvent;

		/// <summary>Constructor of class</summary>
		public PageAuthetication() {
			this.InitializeComponent();

			callback = null;
			status   = null;

			currentState = Authentication.not_started;
			// Stays true until startWorker clears it, so WorkerThread's loop cannot run before a
			// table is set up.
			killWorkerThread = true;

			NextStep += ExecuteNextStep;

			oComm = new OrigaCommunication();
			CommandEvent += ProcessAnswer;

			mutex = new System.Threading.Mutex();

			ECCS_textBoxChallenge.Text = "";
			ECCS_textBoxCheck.Text     = "";
			ECCS_textBoxX.Text         = "";
			ECCS_textBoxZ.Text         = "";
			ECCS_textBoxRandom.Text    = "";
			ECCS_labelTotalTime.Content = "Total time: 0.0 ms  (*)";
			ECCS_listBoxLog.Items.Clear();

			ECCS_comboBoxBaud.Items.Add("125 kBit/s");
			ECCS_comboBoxBaud.Items.Add("100 kBit/s");
			ECCS_comboBoxBaud.Items.Add("50 kBit/s");
			ECCS_comboBoxBaud.Items.Add("10 kBit/s");
			// Baud combo index 0..3 maps to App.OrigaBaud 2..5, hence the offset of 2 here and in
			// every swiBaud call.
			ECCS_comboBoxBaud.SelectedIndex = App.OrigaBaud-2;
			// Attached after the initial selection, so building the page sends no baud command.
			ECCS_comboBoxBaud.SelectionChanged += BaudrateChanged;

			ECCS_comboBoxFrequency.Items.Add("1 MHz");
			ECCS_comboBoxFrequency.Items.Add("2 MHz");
			ECCS_comboBoxFrequency.Items.Add("4 MHz");
			ECCS_comboBoxFrequency.Items.Add("16 MHz");
			// Frequency combo index 0..3 maps to App.OrigaSpeed 1..4.
			ECCS_comboBoxFrequency.SelectedIndex = App.OrigaSpeed-1;

			// Auto-reset: each Set releases one waiting WaitOne and then clears itself. The field
			// is static, so constructing another page replaces the event for every instance.
			ewh = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
			ECCS_textBlockComment.Text = "";
		}

		/// <summary>
		/// Callback function to show messages on the StatusBar.
		/// </summary>
		/// <param name="index">Text field number on the StatusBar</param>
		/// <param name="text">Message text</param>
		private void StatusMessage(int index, string text) {
			if (status != null) 
				status (index, text);
		}

		/// <summary>
		/// Callback function to indicate the end of the command execution
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void ProcessAnswer(CommandRecord cr) {
			bool callFinished = true;

			System.Diagnostics.Trace.WriteLine("Answer   : " + cr.code);
			// On a lost connection ewh is not set, so a running worker ends by timeout rather than
			// moving on to the next step.
			if (cr.result == OrigaCommunication.OC_WR_ERROR) {
				StatusMessage(0, "Connection lost");
				StatusMessage(1, "Please connect again!");
				return;
			}
			switch (cr.code) {
				case CommandRecord.CommandCode.getPublicKey:      _getPublic(cr);      break;
				case CommandRecord.CommandCode.randomChallenge:   _randomChallenge(cr);break;
				case CommandRecord.CommandCode.genChallenge:      _genChallenge(cr);   break;
				case CommandRecord.CommandCode.challengeValue:    _challengeValue(cr); break;
				case CommandRecord.CommandCode.genCheckValue:     _genCheckValue(cr);  break;
				case CommandRecord.CommandCode.checkValValue:     _checkValValue(cr);  break;
				case CommandRecord.CommandCode.sendChallenge:     _sendChallenge(cr);  break;
				case CommandRecord.CommandCode.responseValue:	
					_responseValue(cr); 
					// A response is read as two commands: the X part, whose first data byte is 0,
					// then the Z part. Only the second answer may release the worker, so the X
					// answer leaves ewh unset and the worker keeps waiting for Z.
					if (cr.data != null && cr.data[0] == 0)
						callFinished = false;
					break;
				case CommandRecord.CommandCode.responseVerify:    _responseVerify(cr); break;
				case CommandRecord.CommandCode.swiBaud:			
					// On the reply, App.OrigaBaud is taken from the combo again; for example,
					// index 1 gives 3.
					App.OrigaBaud = ECCS_comboBoxBaud.SelectedIndex+2;
					break;
				case CommandRecord.CommandCode.error: {
					string msg;
					// The first data byte selects the message text.
					switch(cr.data[0]) {
						case 0xFF : msg = "ERROR: generic error occurred by " + cr.code; break;
						case 0xFE : msg = "ERROR: command not allowed by " + cr.code; break;
						case 0xFD : msg = "ERROR: unknown command by " + cr.code; break;
						case 0xFC : msg = "ERROR: command execution failed by " + cr.code; break;
						default   : msg = "ERROR: unknown error occurred by " + cr.code; break;
					}
					MessageBox.Show(msg);
					break;
				}
				case CommandRecord.CommandCode.speed:		break;
				// An answer with an unhandled code marks the current step as failed, which ends a
				// running sequence.
				default: 
					StepSuccess = false;
					break;
			
			}
			ECCS_listBoxLog.Items.MoveCurrentToLast();
			ECCS_listBoxLog.ScrollIntoView(ECCS_listBoxLog.Items.CurrentItem);
			// ewh is auto-reset, so each Set lets WorkerThread advance exactly one step.
			if (callFinished)
				ewh.Set();
		}

		/// <summary>
		/// Callback function for getting the Public Key of the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _getPublic(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				if (cr.data != null) {
					ECCS_listBoxLog.Items.Add("- public key: " + Util.ByteArrayToHex(cr.data, cr.data.Length, 0));
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- random challenge: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for getting the Random Challenge value from the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _randomChallenge(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				if (cr.data != null) {
					// Printed as five groups. Four groups of four bytes are each shown in the
					// order 2,3,0,1, so the 16-bit halves are swapped, then byte 16 stands alone.
					// Bytes 0..3 = 11 22 33 44 print as 0x33441122. The data must hold at least 17
					// bytes.
					ECCS_textBoxRandom.Text  = "0x" + Util.ByteArrayToHex(cr.data,1,2) + Util.ByteArrayToHex(cr.data,1,3) +  Util.ByteArrayToHex(cr.data,1,0) +  Util.ByteArrayToHex(cr.data,1,1) +
											         ",0x" + Util.ByteArrayToHex(cr.data,1,6) + Util.ByteArrayToHex(cr.data,1,7) +  Util.ByteArrayToHex(cr.data,1,4) +  Util.ByteArrayToHex(cr.data,1,5) +
											         ",0x" + Util.ByteArrayToHex(cr.data,1,10) + Util.ByteArrayToHex(cr.data,1,11) +  Util.ByteArrayToHex(cr.data,1,8) +  Util.ByteArrayToHex(cr.data,1,9) +
											         ",0x" + Util.ByteArrayToHex(cr.data,1,14) + Util.ByteArrayToHex(cr.data,1,15) +  Util.ByteArrayToHex(cr.data,1,12) +  Util.ByteArrayToHex(cr.data,1,13) +
											         ",0x" + Util.ByteArrayToHex(cr.data,1,16);
					ECCS_listBoxLog.Items.Add("- random value: " + ECCS_textBoxRandom.Text);
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- random challenge: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for getting the Challange value from the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _challengeValue(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				if (cr.data != null) {
					// Same 17-byte grouping as the random value.
					ECCS_textBoxChallenge.Text  = "0x" + Util.ByteArrayToHex(cr.data,1,2) + Util.ByteArrayToHex(cr.data,1,3) +  Util.ByteArrayToHex(cr.data,1,0) +  Util.ByteArrayToHex(cr.data,1,1) +
											              ",0x" + Util.ByteArrayToHex(cr.data,1,6) + Util.ByteArrayToHex(cr.data,1,7) +  Util.ByteArrayToHex(cr.data,1,4) +  Util.ByteArrayToHex(cr.data,1,5) +
											              ",0x" + Util.ByteArrayToHex(cr.data,1,10) + Util.ByteArrayToHex(cr.data,1,11) +  Util.ByteArrayToHex(cr.data,1,8) +  Util.ByteArrayToHex(cr.data,1,9) +
											              ",0x" + Util.ByteArrayToHex(cr.data,1,14) + Util.ByteArrayToHex(cr.data,1,15) +  Util.ByteArrayToHex(cr.data,1,12) +  Util.ByteArrayToHex(cr.data,1,13) +
											              ",0x" + Util.ByteArrayToHex(cr.data,1,16);
					ECCS_listBoxLog.Items.Add("- challenge value: " + ECCS_textBoxChallenge.Text);
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- challenge value: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for generating the Challenge value in the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _genChallenge(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				// The first four reply bytes are converted to a time and summed into totalTime for
				// the total-time label.
				double time = Util.Convert4BytesDouble(cr.data, 0);
				totalTime += time;
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- generate challenge: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for getting the Challenge Check value from the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _checkValValue(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				if (cr.data != null) {
					// Same 17-byte grouping as the random value.
					ECCS_textBoxCheck.Text  = "0x" + Util.ByteArrayToHex(cr.data,1,2) + Util.ByteArrayToHex(cr.data,1,3) +  Util.ByteArrayToHex(cr.data,1,0) +  Util.ByteArrayToHex(cr.data,1,1) +
											         ",0x" +  Util.ByteArrayToHex(cr.data,1,6) + Util.ByteArrayToHex(cr.data,1,7) +  Util.ByteArrayToHex(cr.data,1,4) +  Util.ByteArrayToHex(cr.data,1,5) +
											         ",0x" +  Util.ByteArrayToHex(cr.data,1,10) + Util.ByteArrayToHex(cr.data,1,11) +  Util.ByteArrayToHex(cr.data,1,8) +  Util.ByteArrayToHex(cr.data,1,9) +
											         ",0x" +  Util.ByteArrayToHex(cr.data,1,14) + Util.ByteArrayToHex(cr.data,1,15) +  Util.ByteArrayToHex(cr.data,1,12) +  Util.ByteArrayToHex(cr.data,1,13) +
											         ",0x" +  Util.ByteArrayToHex(cr.data,1,16);
					ECCS_listBoxLog.Items.Add("- check value: " + ECCS_textBoxCheck.Text);
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- get check value: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for generating the Check value in the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _genCheckValue(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				double time = Util.Convert4BytesDouble(cr.data, 0);
				totalTime += time;
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- generate check value: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for sending the Challenge value to the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _sendChallenge(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				double time = Util.Convert4BytesDouble(cr.data, 0);
				totalTime += time;
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- send challenge: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for getting the Response value from the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _responseValue(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				if (cr.data != null) {
					if (cr.data[0] == 0) {
						// Same grouping shifted by one (bytes 1..17), because byte 0 tells X (0)
						// from Z.
						ECCS_textBoxX.Text = "0x" + Util.ByteArrayToHex(cr.data,1,3) + Util.ByteArrayToHex(cr.data,1,4) + Util.ByteArrayToHex(cr.data,1,1) +  Util.ByteArrayToHex(cr.data,1,2) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,7) + Util.ByteArrayToHex(cr.data,1,8) + Util.ByteArrayToHex(cr.data,1,5) +  Util.ByteArrayToHex(cr.data,1,6) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,11) + Util.ByteArrayToHex(cr.data,1,12) + Util.ByteArrayToHex(cr.data,1,9) +  Util.ByteArrayToHex(cr.data,1,10) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,15) + Util.ByteArrayToHex(cr.data,1,16) + Util.ByteArrayToHex(cr.data,1,13) +  Util.ByteArrayToHex(cr.data,1,14) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,17);
						ECCS_listBoxLog.Items.Add("- response X: " + ECCS_textBoxX.Text);
					}
					else {
						ECCS_textBoxZ.Text = "0x" + Util.ByteArrayToHex(cr.data,1,3) + Util.ByteArrayToHex(cr.data,1,4) + Util.ByteArrayToHex(cr.data,1,1) +  Util.ByteArrayToHex(cr.data,1,2) +
											        ",0x" +  Util.ByteArrayToHex(cr.data,1,7) + Util.ByteArrayToHex(cr.data,1,8) + Util.ByteArrayToHex(cr.data,1,5) +  Util.ByteArrayToHex(cr.data,1,6) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,11) + Util.ByteArrayToHex(cr.data,1,12) + Util.ByteArrayToHex(cr.data,1,9) +  Util.ByteArrayToHex(cr.data,1,10) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,15) + Util.ByteArrayToHex(cr.data,1,16) + Util.ByteArrayToHex(cr.data,1,13) +  Util.ByteArrayToHex(cr.data,1,14) +
											        ",0x" + Util.ByteArrayToHex(cr.data,1,17);
						ECCS_listBoxLog.Items.Add ("- response Z: " + ECCS_textBoxZ.Text );
					}
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- result: error " + cr.GetResult() );
			}
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function for verify the Response value in the ORIGA
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _responseVerify(CommandRecord cr) {
			if (cr.result == OrigaCommunication.OC_SUCCESS) {
				double time = Util.Convert4BytesDouble(cr.data, 0);
				totalTime += time;
				// Byte 4, after the four time bytes, holds the verdict. Only the value 1 counts as
				// PASS; any other value shows FAIL.
				ECCS_listBoxLog.Items.Add (string.Format("- result: {0}",(cr.data[4]==1 ? "PASS" : "FAIL")));
				if (cr.data[4] == 1) {
					ECCS_labelResult.Visibility = Visibility.Visible;
					ECCS_labelResultFailed.Visibility = Visibility.Hidden;
					ECCS_PassImage.Visibility = Visibility.Visible;
					ECCS_FailedImage.Visibility = Visibility.Hidden;
				}
				else {
					ECCS_labelResult.Visibility = Visibility.Hidden;
					ECCS_labelResultFailed.Visibility = Visibility.Visible;
					ECCS_PassImage.Visibility = Visibility.Hidden;
					ECCS_FailedImage.Visibility = Visibility.Visible;
				}
			}
			else {
				StepSuccess = false;
				ECCS_listBoxLog.Items.Add ("- verify response: error " + cr.GetResult() );
			}
			cycleStartTime =  0;
			this.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Callback function when command execution finished
		/// </summary>
		/// <param name="cr">Result of the execution</param>
		private void _commandCallback(CommandRecord cr) {
			if (CommandEvent != null) {
				// BeginInvoke queues the handlers on the page's dispatcher, so ProcessAnswer and
				// the step handlers touch the controls on the UI thread, and the sender is not
				// blocked.
				this.Dispatcher.BeginInvoke(CommandEvent, cr);
			}
		}
		
		/// <summary>
		/// Method to set the Communication speed of the ORIGA
		/// </summary>
		/// <param name="baud">Baudrate index</param>
		private void _command_swiBaud(int baud) {
			// Clamped to 2..5, the range the combo index offset produces. The value is stored in
			// App.OrigaBaud before the command is sent.
			if (baud<2)
				baud = 2;
			else if (baud>5)
				baud= 5;
			App.OrigaBaud = baud;
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.swiBaud;
			cr.data = new byte[] {(byte)baud};
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to send Public Key to the ORIGA
		/// </summary>
		/// <param name="data">Here the Public Key is stored</param>
		private void _command_getPublic(byte[] data = null) {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.getPublicKey;
			cr.data = data;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to get Random Challange from the ORIGA
		/// </summary>
		/// <param name="data">Here the Random Challenge is filled</param>
		private void _command_randomChallenge(byte[] data = null) {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.randomChallenge;
			cr.data = data;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to generate new Challange in the ORIGA
		/// </summary>
		private void _command_genChallenge() {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.genChallenge;
			cr.data = null;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to get Challange Value from the ORIGA
		/// </summary>
		/// <param name="b">Here the Challange Value is filled</param>
		private void _command_challengeValue(byte[] b = null) {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.challengeValue;
			cr.data = b;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to generate new Check value in the ORIGA
		/// </summary>
		private void _command_genCheckValue() {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.genCheckValue;
			cr.data = null;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to send Challenge value to the ORIGA
		/// </summary>
		private void _command_sendChallenge() {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.sendChallenge;
			cr.data = null;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to get Check Value from the ORIGA
		/// </summary>
		/// <param name="b">Here the Check value will be stored</param>
		private void _command_checkValValue(byte[] b = null) {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.checkValValue;
			cr.data = b;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to get response value from the ORIGA. Here always is created two commands to get the X and Z value.
		/// and have to be read one by one but in this way this is one step for the test optionally it is possible separete
		/// </summary>
		/// <param name="x">Here the X value of the Response will be stored</param>
		/// <param name="z">Here the Z value of the Response will be stored</param>
		private void _command_responseValue(byte[] x=null, byte[] z=null) {
			// Without arguments, the response is read as two commands, selector 0x00 then 0x01.
			// ProcessAnswer releases the worker only on the second answer, so both count as one
			// step.
			byte [] dataTotal = null;
			if (x == null) {
				//create a command with 1byte data out 0x00
				CommandRecord cr = new CommandRecord();
				cr.code = CommandRecord.CommandCode.responseValue;
				cr.data = new byte[]{0x00};
				cr.address = 0x00;
				cr.callback = _commandCallback;
				oComm.Send(cr);
				//create a command with 1byte data out 0x01
				cr = new CommandRecord();
				cr.code = CommandRecord.CommandCode.responseValue;
				cr.data = new byte[]{0x01};
				cr.address = 0x00;
				cr.callback = _commandCallback;
				oComm.Send(cr);
				return;
			}

			// Each record carries the selector byte followed by the value bytes.
			CommandRecord cr2 = new CommandRecord();
			cr2.code = CommandRecord.CommandCode.responseValue;
			cr2.data = new byte[1+x.Length];
			cr2.data[0] = 0x00;
			x.CopyTo (cr2.data, 1);
			cr2.address = 0x00;
			cr2.callback = _commandCallback;
			oComm.Send(cr2);

			//create a command with first data byte 0x01
			cr2 = new CommandRecord();
			cr2.code = CommandRecord.CommandCode.responseValue;
			cr2.data = new byte[1+z.Length];
			cr2.data[0] = 0x01;
			z.CopyTo (cr2.data, 1);
			cr2.address = 0x00;
			cr2.callback = _commandCallback;
			oComm.Send(cr2);

			dataTotal = new byte[x.Length+z.Length];
			z.CopyTo(dataTotal, x.Length);
		}

		/// <summary>
		/// Method to verify response value in the ORIGA. 
		/// </summary>
		private void _command_responseVerify() {
			CommandRecord cr = new CommandRecord();
			cr.code = CommandRecord.CommandCode.responseVerify;
			cr.data = null;
			cr.address = 0x00;
			cr.callback = _commandCallback;
			oComm.Send(cr);
		}

		/// <summary>
		/// Method to reset the test state and labels
		/// </summary>
		private void resetState() {
			currentState = Authentication.not_started;
			ECCS_labelResult.Visibility       = Visibility.Hidden;
			ECCS_labelResultFailed.Visibility = Visibility.Hidden;
			ECCS_PassImage.Visibility         = Visibility.Hidden;
			ECCS_FailedImage.Visibility       = Visibility.Hidden;
			ECCS_textBoxLoopCount.Text        = LoopCounter.ToString();
		}

		/// <summary>
		/// Event handler for command run loop test 
		/// </summary>
		/// <param name="step">Name of the current test step</param>
		private void ExecuteNextStep(Authentication step) {
			// Runs on the UI thread for every step the worker posts. Command steps return at once,
			// and the worker waits for the answer.
			ECCS_textBoxLoopCount.Text = LoopCounter.ToString();
			ECCS_labelTotalTime.Content = string.Format("Total time: {0:F1} ms  (*)", totalTime);
			if (step == Authentication._timeout_) {
				ECCS_listBoxLog.Items.Add("ERROR: command execution timeout detected");
				step = Authentication.finished;
			}

			if (!StepSuccess)
				ECCS_listBoxLog.Items.Add("ERROR: command execution error");

			ECCS_listBoxLog.Items.MoveCurrentToLast();
			ECCS_listBoxLog.ScrollIntoView(ECCS_listBoxLog.Items.CurrentItem);

			System.Diagnostics.Trace.WriteLine("Next step: " + step);			
			switch (step) {
				// Clearing worker and processTab lets the start handlers, which all require
				// processTab == null, accept the next click. Keeping the _stepN_ value in
				// currentState lets the next button continue from that step instead of starting
				// over.
				case Authentication._step1_:
				case Authentication._step2_:
				case Authentication._step3_:
				case Authentication._step4_:
				case Authentication.finished:
					ECCS_buttonLooptest.Content = "Start Loop Test";
					SetButtonState(true);
					worker = null;
					processIndex = 0;
					processTab   = null;
					currentState = step;
					ECCS_listBoxLog.Items.MoveCurrentToLast();
					ECCS_listBoxLog.ScrollIntoView(ECCS_listBoxLog.Items.CurrentItem);
					break;

				case Authentication.begin_cycle:
					// No command is sent for begin_cycle, so ewh is set here directly.
					// cycleStartTime records totalTime at the start of the cycle.
					cycleStartTime = totalTime;
					ewh.Set();
					break;
				case Authentication.setSWI:
					// The cycle number counts up: with LoopCounterTotal 5, LoopCounter 5 shows
					// cycle 1 (5-5+1) and LoopCounter 3 shows cycle 3.
					ECCS_listBoxLog.Items.Add(string.Format(">>>>> begin {0} cycle <<<<<",LoopCounterTotal-LoopCounter+1));
					_command_swiBaud(ECCS_comboBoxBaud.SelectedIndex+2);
					break;
				case Authentication.send_public:
					_command_getPublic(PublicKey);
					break;
				case Authentication.generate_challenge:
					ECCS_listBoxLog.Items.Add("Generating Challenge...");
					_command_genChallenge();
					break;
				case Authentication.get_challenge:
					_command_challengeValue();
					break;
				case Authentication.get_random:
					_command_randomChallenge();
					break;
				case Authentication.set_random:
					// The text is parsed back into PublicKeyLength_asByte bytes, which is 17 for a
					// length of 131.
					_command_randomChallenge(Util.HexToByteArray(ECCS_textBoxRandom.Text, PublicKeyLength_asByte));
					break;
				case Authentication.set_challenge:
					_command_challengeValue(Util.HexToByteArray(ECCS_textBoxChallenge.Text, PublicKeyLength_asByte));
					break;
				case Authentication.generate_checkvalue:
					ECCS_listBoxLog.Items.Add("Generating Check Value...");
					_command_genCheckValue();
					break;
				case Authentication.get_checkvalue:
					_command_checkValValue();
					break;
				case Authentication.set_checkvalue:
					_command_checkValValue(Util.HexToByteArray(ECCS_textBoxCheck.Text, PublicKeyLength_asByte));
					break;
				case Authentication.send_challenge:
					ECCS_listBoxLog.Items.Add("Sending Challenge Receiving Response...");
					_command_sendChallenge();
					break;
				case Authentication.get_response:
					_command_responseValue();
					break;
				case Authentication.set_response:
					_command_responseValue(Util.HexToByteArray(ECCS_textBoxX.Text, PublicKeyLength_asByte),
											   Util.HexToByteArray(ECCS_textBoxZ.Text, PublicKeyLength_asByte));
					break;
				case Authentication.verify_response:
					ECCS_listBoxLog.Items.Add("Verifying response...");
					_command_responseVerify();
					break;
			}
		}

		/// <summary>
		/// Thread to execute commands
		/// </summary>
		private void WorkerThread() {
			Thread.Yield();
			StepSuccess = true;
			// Wait per step in milliseconds: 100000 with the Debug setting, 2000 otherwise.
			int tmo = Properties.Settings.Default.Debug ? 100000 : 2000;


			// Runs one table entry per pass. It posts the entry to the UI thread, waits for
			// ProcessAnswer (or begin_cycle) to set ewh, then advances processIndex.
			while (!killWorkerThread && LoopCounter > 0) {
				currentState = processTab[processIndex];
				// Cleared before the step is posted, so a leftover Set from an earlier answer
				// cannot count as this step's answer.
				ewh.Reset();
				
				if (NextStep == null)
					break;
				this.Dispatcher.BeginInvoke(NextStep, processTab[processIndex]);

				// With no answer in time, the run stops with _timeout_. ExecuteNextStep logs this
				// and then treats it as finished.
				if (!ewh.WaitOne(tmo)) {
					currentState = Authentication._timeout_;		///< Timeout detected
					break;
				}
				if (processTab != null) {
					// Every table here ends in a _stepN_ or finished entry. Those are the only
					// entries that stop the loop or rewind processIndex, so the increment never
					// reads past the end.
					processIndex ++;
					switch (processTab[processIndex]) {
						case Authentication._step1_:
						case Authentication._step2_:
						case Authentication._step3_:
						case Authentication._step4_:
							currentState = processTab[processIndex];
							LoopCounter = 0;
							break;

						case Authentication.finished:
							LoopCounter--;
							// Another cycle remains, so rewind to entry 0, which in the loop-test
							// table is begin_cycle.
							if (LoopCounter>0) {
								processIndex = 0;
							}
							currentState = processTab[processIndex];
							break;

						default:
							// StepSuccess is set true only when the thread starts, so one failed
							// step ends the whole run, including any remaining loop cycles. A stop
							// request also takes effect here, after the current step's answer.
							if (!StepSuccess || killWorkerThread) {
								currentState = Authentication.finished;
								LoopCounter = 0;
							}
							break;
					}
				}
			}
			// Posts the state reached when the loop ended. ExecuteNextStep turns a _stepN_,
			// finished or _timeout_ state into the end-of-run UI reset.
			this.Dispatcher.BeginInvoke(NextStep, currentState);
			LoopCounter = 0;
		}

		/// <summary>
		/// Thread to after the Worker thread finished disable the Worker thread
		/// </summary>
		private void ExiterThread() {
			Thread.Yield();
			// Waits for the worker to end, then pauses briefly before this thread ends itself.
			worker.Join();		// waiting for Worker thread finished
			Thread.Sleep(100);
			exiter.Abort();		// terminate this thread
		}

		/// <summary>
		/// Methode to set the enable of the buttons on the GUI
		/// </summary>
		/// <param name="state">The state of the buttons</param>
		private void SetButtonState(bool state) {
			ECCS_buttonGenChallenge.IsEnabled = state;
			ECCS_buttonGenCheck.IsEnabled     = state;
			ECCS_buttonLooptest.IsEnabled     = state;
			// Reset stays enabled in every state, so a run can always be abandoned.
			ECCS_buttonReset.IsEnabled        = true;
			ECCS_buttonSend.IsEnabled         = state;
			ECCS_buttonSave.IsEnabled         = state;
			ECCS_buttonVerify.IsEnabled       = state;
		}

		/// <summary>
		/// Event handlers
		/// </summary>
		/// <param name="sender">standard parameters of the event</param>
		/// <param name="e">standard parameters of the event</param>
		private void buttonBackClicked(object sender,RoutedEventArgs e) {
			if (callback != null) {
				callback(PageType.selection);
			}
		}
			
		private void resetAuthentication(object sender,RoutedEventArgs e) {
			ResetWindowContent();
		}
		
		private void ResetWindowContent() {
			// While a run is active, set the stop flag and keep pulsing ewh until the worker thread
			// has ended, so a worker blocked in WaitOne wakes and sees killWorkerThread. The
			// end-of-run step it posts runs on this thread afterwards.
			if (processTab != null) {
				killWorkerThread = true;
				while (worker != null && worker.IsAlive) {
					ewh.Set();
					Thread.Yield();
				}
			}
			ECCS_textBoxChallenge.Text = "";
			ECCS_textBoxCheck.Text     = "";
			ECCS_textBoxX.Text         = "";
			ECCS_textBoxZ.Text         = "";
			ECCS_textBoxRandom.Text    = "";
			ECCS_labelTotalTime.Content = "Total time: 0.0 ms  (*)";
			ECCS_listBoxLog.Items.Clear();
			SetButtonState(true);
			ECCS_buttonLooptest.IsEnabled = true;

			ECCS_FailedImage.Visibility = Visibility.Hidden;
			ECCS_PassImage.Visibility = Visibility.Hidden;
			ECCS_labelResult.Visibility = Visibility.Hidden;
			ECCS_labelResultFailed.Visibility = Visibility.Hidden;
		}

		private void generateChallenge(object sender,RoutedEventArgs e) {
			ResetWindowContent();

			this.Cursor = System.Windows.Input.Cursors.Wait;
			// The start handlers share this mutex, and a click that cannot take it within 100 ms
			// is dropped. A non-null processTab means a run is active, so the click does nothing.
			if (mutex.WaitOne(100)) {
				if (processTab == null) {
					totalTime = 0;
					SetButtonState(false);
					processTab   = new Authentication[] {
								Authentication.setSWI,
								Authentication.send_public,
								Authentication.generate_challenge, Authentication.get_random, Authentication.get_challenge,
								Authentication._step1_ };
					processIndex = 0;
					currentState = Authentication.not_started;
					LoopCounter  = 1;
					LoopCounterTotal = 1;
					cycleStartTime = 0;
				    startWorker();
				}
				mutex.ReleaseMutex();
			}
		}

		private void generateCheck(object sender,RoutedEventArgs e) {
			// Continuing after _step1_ keeps its values and log on the page, as verifyResponse does.
			if (currentState != Authentication._step1_)
				ResetWindowContent();

			this.Cursor = System.Windows.Input.Cursors.Wait;
			if (mutex.WaitOne(100)) {
				if (processTab == null) {
					SetButtonState(false);
					// After a run that ended at _step1_, continue with the values already on the
					// chip. Any other state reruns everything from setSWI up to the check value.
					if (currentState == Authentication._step1_) {
						processTab   = new Authentication[] {
									Authentication.generate_checkvalue, Authentication.get_checkvalue,
									Authentication._step2_ };
					} else {
						totalTime = 0;
						LoopCounter  = 1;
						LoopCounterTotal = 1;
						cycleStartTime = 0;
						processTab   = new Authentication[] {
									Authentication.setSWI,
									Authentication.send_public,
									Authentication.generate_challenge, Authentication.get_random, Authentication.get_challenge,
									Authentication.generate_checkvalue, Authentication.get_checkvalue,
									Authentication._step2_ };
					}
					processIndex = 0;
					currentState = Authentication.not_started;
					LoopCounter  = 1;
				    startWorker();
				}
				mutex.ReleaseMutex();
			}
		}

		private void sendChallenge(object sender,RoutedEventArgs e) {
			if (currentState != Authentication._step2_)
				ResetWindowContent();
			this.Cursor = System.Windows.Input.Cursors.Wait;
			if (mutex.WaitOne(100)) {
				if (processTab == null) {
					SetButtonState(false);
					// Same continuation rule, after a run that ended at _step2_.
					if (currentState == Authentication._step2_) {
						processTab   = new Authentication[] {
									Authentication.send_challenge,
									Authentication.get_response,
									Authentication._step3_ };
					} else {
						totalTime = 0;
						LoopCounter  = 1;
						LoopCounterTotal = 1;
						cycleStartTime = 0;
						processTab   = new Authentication[] {
								Authentication.setSWI,
								Authentication.send_public,
								Authentication.generate_challenge, Authentication.get_random, Authentication.get_challenge,
								Authentication.generate_checkvalue, Authentication.get_checkvalue,
								Authentication.send_challenge,
								Authentication.get_response,
								Authentication._step3_ };
					}
					processIndex = 0;
					currentState = Authentication.not_started;
					LoopCounter  = 1;
				    startWorker();
				}
				mutex.ReleaseMutex();
			}
		}

		private void verifyResponse(object sender,RoutedEventArgs e) {
			this.Cursor = System.Windows.Input.Cursors.Wait;
			if (mutex.WaitOne(100)) {
				if (processTab == null) {
					SetButtonState(false);
					// Continuation after _step3_. The window is not reset here, so the values
					// shown stay.
					if (currentState == Authentication._step3_) {
						processTab   = new Authentication[] {
									Authentication.verify_response,
									Authentication._step4_ };
					} else {
						// Starting over clears the window, which re-enables the buttons, so they
						// are disabled again.
						ResetWindowContent();
						SetButtonState(false);
						totalTime = 0;
						LoopCounter  = 1;
						LoopCounterTotal = 1;
						cycleStartTime = 0;
						processTab   = new Authentication[] {
											Authentication.setSWI,
											Authentication.send_public,
											Authentication.generate_challenge, Authentication.get_random, Authentication.get_challenge,
											Authentication.generate_checkvalue, Authentication.get_checkvalue,
											Authentication.send_challenge,
											Authentication.get_response,
											Authentication.verify_response,
											Authentication._step4_ };
						}
					processIndex = 0;
					currentState = Authentication.not_started;
					LoopCounter  = 1;
				    startWorker();
				}
				mutex.ReleaseMutex();
			}
		}

		private void startLoopTest(object sender,RoutedEventArgs e) {
			ResetWindowContent();

			if (mutex.WaitOne(100)) {
				if (processTab == null ) {
					// The loop count box must hold a positive integer, or nothing starts. It is
					// parsed twice so that LoopCounterTotal keeps the starting count for the cycle
					// numbers in the log.
					if (int.TryParse(ECCS_textBoxLoopCount.Text, out LoopCounter)) {
						int.TryParse(ECCS_textBoxLoopCount.Text, out LoopCounterTotal);
						if (LoopCounter > 0) {
							SetButtonState(false);

							processTab   = new Authentication[] {
										Authentication.begin_cycle,		// target for the --x cycle
										Authentication.setSWI,			// set ORIGA speed
										Authentication.send_public,		// send public key
										Authentication.generate_challenge, Authentication.get_random, Authentication.get_challenge,	// step1
										Authentication.generate_checkvalue, Authentication.get_checkvalue,															// step2
										Authentication.send_challenge, Authentication.get_response,																	// step3
										Authentication.verify_response,																									// step4
										Authentication.finished};
							processIndex = 0;
							totalTime = 0;
							currentState = Authentication.not_started;
							startWorker();
							ECCS_buttonLooptest.Content = "Stop Loop Test";
							// Kept enabled after SetButtonState(false) so the same button can stop
							// the loop.
							ECCS_buttonLooptest.IsEnabled = true;
						}
					}
				}
				else if ((DateTime.Now - loopTestStart).TotalSeconds > 2) {
					SetButtonState(false);
					killWorkerThread = true;
				}
				mutex.ReleaseMutex();
			}
		}

		private void startWorker() {
			// loopTestStart feeds the 2 s guard against stopping right after start. resetState
			// writes LoopCounter into the loop count box.
			loopTestStart = DateTime.Now;
			resetState();
		    ECCS_buttonGenChallenge.IsEnabled = false;
			// Must be cleared before the thread starts, or WorkerThread's loop exits at once.
			killWorkerThread = false;
			var ts  = new ThreadStart(WorkerThread);
		    worker  = new Thread(ts);
			ts      = new ThreadStart(ExiterThread);
		    exiter  = new Thread(ts);
		    worker.Start();
		    Thread.Sleep(10);
		    exiter.Start();
		    Thread.Sleep(10);
		}

		private void listSave(object sender,RoutedEventArgs e) {
			// CheckFileExists is false so a new file name can be chosen. StreamWriter overwrites
			// an existing file, one log entry per line.
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.CheckFileExists = false;
			dlg.CheckPathExists = true;
			dlg.FileName = "authentication";
			dlg.DefaultExt = ".txt";
			dlg.Filter = "Text (.txt)|*.txt";
			bool? result = dlg.ShowDialog();
			string filename;
			if (result == true) {
				filename = dlg.FileName;
				try {
					using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename)) {
						for (int i=0;i<ECCS_listBoxLog.Items.Count; i++){
							sw.WriteLine(ECCS_listBoxLog.Items[i].ToString());
						}
						sw.Close();
					}
				} catch (Exception ex) {
					MessageBox.Show("Write error on file " + filename + "\n" + ex.Message);
				}
			}
		}

		private void listClear(object sender,RoutedEventArgs e) {
			ECCS_listBoxLog.Items.Clear();
		}

		private void BaudrateChanged(object sender,RoutedEventArgs e) {
			if (ECCS_comboBoxBaud.SelectedIndex >= 0) {
				_command_swiBaud(ECCS_comboBoxBaud.SelectedIndex+2);
			}
		}

		private void pageLoaded(object sender,RoutedEventArgs e) {

		}

		/// <summary>
		/// Method to initialize the GUI
		/// </summary>
		/// <param name="selectedORIGA">Selected ORIGA</param>
		public void Init(int selectedORIGA) {
			if (App.selectedOriga.IsOriga1) {
				totalTime = 0;
				resetState();
				// Only an ORIGA1 selection sets up the key. If the returned length is 0, a fixed
				// 17-byte key with length 131 is used instead.
				PublicKey = Util.GetPublicKey(OrigaDescriptor.OrigaType.ORIGA1, out PublicKeyLength);
				if (PublicKeyLength == 0) {
					PublicKey = new byte[] { 0x00,0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08,0x09,0x0A,0x0B,0x0C,0x0D,0x0E,0x0F,0x10};
					PublicKeyLength = 131;
				}
				// Rounds up to whole bytes: 131 gives (131+7)/8 = 17.
				PublicKeyLength_asByte = (PublicKeyLength+7)/8;
				ResetWindowContent();
			}
		}

		/// <summary>
		/// Applys the changes in case of manual change the commands
		/// </summary>
		/// If the user modified the values in the 6 command text fields manually
		/// and push the Apply button then the commands will be executed with these 
		/// new values...
		/// <param name="sender">standard parameters of the event</param>
		/// <param name="e">standard parameters of the event</param>
		private void ApplyManualChanges(object sender, RoutedEventArgs e) {
			ECCS_buttonLooptest.IsEnabled = false;
			_command_getPublic(PublicKey);
			//create commands for...
			for (int i=0; i<6; i++) {
				string text = "";
				switch (i) {
					case 0: break;				// 0
					case 1: text = ECCS_textBoxChallenge.Text; break;	// 1
					case 2: text = ECCS_textBoxRandom.Text; break;		// 2
					case 3: text = ECCS_textBoxCheck.Text; break;		// 3
					case 4: text = ECCS_textBoxX.Text; break;			// 4
					case 5: text = ECCS_textBoxZ.Text; break;			// 5
				}
				CommandRecord cr = new CommandRecord();
				byte [] response = null;
				if (i == 0) {			// set public key
					cr.data = PublicKey;
				}
				else if (i<4) {			// call ORIGA commands
					text = text.Trim();
					// A challenge, random or check value text without the 0x prefix ends the loop,
					// so later fields are not sent.
					if (!text.StartsWith("0x"))		// not valid hex value
						break;
					cr.data = Util.HexToByteArray(text,17);
				}
				else {					// Set response values X or Z
					// From index 4 on, values are sent as 18 bytes: a selector byte (0 for index
					// 4, 1 otherwise) followed by 17 value bytes.
					response = Util.HexToByteArray(text,17);
					cr.data = new byte[18];
					response.CopyTo(cr.data, 1);
					cr.data[0] = (byte) (i==4 ? 0 : 1);
				}
				switch (i) {
					case 0: cr.code = CommandRecord.CommandCode.getPublicKey;  break;
					case 1: cr.code = CommandRecord.CommandCode.challengeValue;
							// Writes the parsed bytes back as one hex string, showing exactly what
							// was sent.
							ECCS_textBoxChallenge.Text = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
							break;
					case 2: cr.code = CommandRecord.CommandCode.randomChallenge;
							ECCS_textBoxRandom.Text    = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
							break;
					case 3: cr.code = CommandRecord.CommandCode.checkValValue;
							ECCS_textBoxCheck.Text     = "0x" + Util.ByteArrayToHex(cr.data, cr.data.Length, 0);
							break;
					case 4: cr.code = CommandRecord.CommandCode.responseValue;
							ECCS_textBoxX.Text         = "0x" + Util.ByteArrayToHex(response, response.Length, 0);
							break;
					case 5: cr.code = CommandRecord.CommandCode.responseValue;
							ECCS_textBoxZ.Text         = "0x" + Util.ByteArrayToHex(response, response.Length, 0);
							break;
				}
				CommandExecuting = true;
				// AnswerReceived bypasses ProcessAnswer, so these answers do not set ewh, write to
				// the log or update fields.
				cr.callback = AnswerReceived;
				oComm.Send(cr);
				// Polls every 20 ms until AnswerReceived clears the flag.
				while (CommandExecuting) {
					Thread.Sleep(20);
				}
				// The first unsuccessful command stops the remaining fields.
				if (cr.result != OrigaCommunication.OC_SUCCESS)
					break;
			}
			ECCS_buttonLooptest.IsEnabled = true;
		}
		
		/// <summary>
		/// Callback for command Send having with the same parameters as the standard commands
		/// </summary>
		/// In this way it is possible to execute commands without direct impact to the 
		/// current executed commands timing.
		/// <param name="cr"></param>
		private void AnswerReceived(CommandRecord cr) {
			CommandExecuting = false;
		}
		
		/// <summary>
		/// Handles the VisibleChanged event of the StandardAuthenticationPage control.
		/// </summary>
		private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (StandardAuthenticationPage.Visibility == Visibility.Visible) {
				// Re-syncs the combo with App.OrigaBaud. A different index raises
				// SelectionChanged, which sends a swiBaud command.
				ECCS_comboBoxBaud.SelectedIndex = App.OrigaBaud-2;
			}
		}
	}
}
