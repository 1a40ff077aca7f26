/*
 * Drives measurements on the selected ORIGA device: current readings with a min/max range,
 * temperature readings with a min/max range and a threshold alarm, and controls for bus baud rate,
 * frequency, power state and temperature thresholds. Each request is a CommandRecord passed to
 * OrigaCommunication.Send. Answers come back through _commandCallback, which queues ProcessAnswer
 * on the dispatcher so that all control updates happen on the UI thread. A background STA worker
 * thread, started in the constructor, applies power-state changes that UI handlers request through
 * the static powerState field, sets up and polls the ADC for temperature, and runs a small state
 * machine that reads power. Senders take turns through CommMutex, and the static
 * commandInExecution flag is set before a send and cleared by ProcessAnswer so the worker can wait
 * for answers. Init resets the page for the chosen device and must run after selection;
 * CloseThread stops the worker.
 */
namespace Origa2
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media.Animation;




    public partial class PageMeasurement : Page
    {
        /// <summary>
        /// Connection used by the UI-thread send helpers; their oComm.connected checks read this
        /// instance. The worker thread creates and uses its own local instance instead.
        /// </summary>
        private OrigaCommunication oComm;
        /// <summary>
        /// Backing delegate for CommandEvent. The constructor subscribes ProcessAnswer, and
        /// _commandCallback raises this delegate through the dispatcher.
        /// </summary>
        private ComandEventHandler commandEvent;
        /// <summary>
        /// Created unowned. Every send path loops on WaitOne(100) until it holds the mutex, sends,
        /// and then releases it, so only one thread builds and sends a record at a time.
        /// </summary>
        private System.Threading.Mutex CommMutex;
        /// <summary>
        /// Milliseconds between power-read cycles in the worker. It can be overridden by /PM with a
        /// floor of 100, and it also sets the worker's timeout of three times this value.
        /// </summary>
        private int refreshRate = 200;

        /// <summary>
        /// Called by the Back button with PageType.selection; when it is null, Back does nothing.
        /// </summary>
        public NavigateBackCallback callback { get; set; }

        /// <summary>
        /// Invoked without a null check with index 0 and 1 for two message lines when a write error
        /// arrives, so it must be set before any command is sent.
        /// </summary>
        public StatusMessageCallback status { get; set; }

        /// <summary>
        /// This is a custom accessor over the commandEvent delegate. _commandCallback raises
        /// commandEvent for every answer that carries a callback.
        /// </summary>
        public event ComandEventHandler CommandEvent
        {
            add { commandEvent += value; }
            remove { commandEvent -= value; }
        }

        public PageMeasurement()
        {
            InitializeComponent();
            oComm = new OrigaCommunication();
            // Every answer that carries _commandCallback ends up in ProcessAnswer through this
            // subscription.
            CommandEvent += new ComandEventHandler(ProcessAnswer);
            CommMutex = new System.Threading.Mutex(false);
            powerDownSate = false;

            // optional power measurement refresh rate from the command line
            if (App.CommandLineArgs.Contains("/PM"))
            {
                int rate;
                // A value that doesn't parse keeps the 200 ms default. A value below 100 is raised
                // to 100: "/PM 50" gives 100 and "/PM 500" gives 500.
                if (int.TryParse(App.CommandLineArgs["/PM"].ToString(), out rate))
                {
                    refreshRate = (rate < 100) ? 100 : rate;
                }
            }
            callback = null;

            gridAlarm.Visibility = Visibility.Hidden;

            // handleStartMeasurement strips the trailing "s" and multiplies by 1000, so "20s"
            // becomes 20000 ms. Index 1 selects "2s" as the default.
            comboBoxCycletime.Items.Add("1s");
            comboBoxCycletime.Items.Add("2s");
            comboBoxCycletime.Items.Add("5s");
            comboBoxCycletime.Items.Add("10s");
            comboBoxCycletime.Items.Add("20s");
            comboBoxCycletime.Items.Add("50s");
            comboBoxCycletime.Items.Add("100s");
            comboBoxCycletime.Items.Add("200s");
            comboBoxCycletime.Items.Add("300s");
            comboBoxCycletime.Items.Add("389s");
            comboBoxCycletime.SelectedIndex = 1;
            // A cycle time of 0 means no periodic temperature reads in the worker.
            tempCycleTime = 0;

            // List position maps to App.OrigaBaud as index + 2, so "125 kBit/s" is 2 and "10
            // kBit/s" is 5. The selection is set before the SelectionChanged handler is attached,
            // so construction sends no swiBaud.
            comboBoxBaudrate.Items.Add("125 kBit/s");
            comboBoxBaudrate.Items.Add("100 kBit/s");
            comboBoxBaudrate.Items.Add("50 kBit/s");
            comboBoxBaudrate.Items.Add("10 kBit/s");
            comboBoxBaudrate.SelectedIndex = App.OrigaBaud - 2;
            comboBoxBaudrate.SelectionChanged += new SelectionChangedEventHandler(baudrateChanged);

            labelTempDegrees.Content = "";
            labelTempValue.Content = "";
            labelTempRange.Content = "";

            // List position maps to App.OrigaSpeed as index + 1, so "1 MHz" is 1 and "16 MHz" is
            // 4.
            comboBoxFrequency.Items.Add("1 MHz");
            comboBoxFrequency.Items.Add("2 MHz");
            comboBoxFrequency.Items.Add("4 MHz");
            comboBoxFrequency.Items.Add("16 MHz");
            comboBoxFrequency.SelectedIndex = App.OrigaSpeed - 1;

            buttonTempStart.IsEnabled = true;
            buttonTempStop.IsEnabled = false;
            checkAuthenticationOn.IsChecked = false;
            authenticationEnabled = false;

            progressCurrent.Minimum = 0;
            progressCurrent.Maximum = 1;
            progressCurrent.Value = 0;
            // amperValid starts false, so the first reading replaces these values whatever they
            // are.
            minAmper = 1;
            maxAmper = 0;

            progressVoltage.Minimum = 0;
            progressVoltage.Maximum = 5;
            progressVoltage.Value = 0;

            // Thresholds are shown with one decimal from the stored settings; the same format is
            // used wherever the boxes are rewritten.
            textBoxThresholdHigh.Text = String.Format("{0:F1}", Origa2.Properties.Settings.Default.TempThresholdHigh);
            textBoxThresholdLow.Text = String.Format("{0:F1}", Origa2.Properties.Settings.Default.TempThresholdLow);

            // start worker thread
            killWorkerThread = false;
            // The thread runs for the life of the page until CloseThread sets killWorkerThread.
            // While no device is selected, the page is hidden or the connection is down, it only
            // sleeps.
            System.Threading.ThreadStart start = new System.Threading.ThreadStart(WorkerThread);
            worker = new System.Threading.Thread(start);
            worker.SetApartmentState(System.Threading.ApartmentState.STA);
            worker.Start();

            temp_task_running = false;
            buttonTempStart.IsEnabled = true;
            buttonTempStop.IsEnabled = false;
        }

        /// <summary>
        /// Resets every reading and range for the device type in App.selectedOriga, rebuilds the
        /// baud list, and sends getPublicKey with the key for that type.
        /// </summary>
        public void Init(int selectedORIGA)
        {
            // Clearing the list while baudrateChanged is attached drops the selection to -1, which
            // that handler skips. Setting SelectedIndex afterwards can raise it again and send
            // swiBaud.
            comboBoxBaudrate.Items.Clear();
            if (App.selectedOriga.IsOriga1)
            {
                // The current bar is scaled in mA: 2 for Origa1 and 4 otherwise.
                progressCurrent.Maximum = 2;
            }
            else
            {
                progressCurrent.Maximum = 4;
            }
            // Keeps the index at most 3: a stored 6 becomes 5, which selects "10 kBit/s".
            if (App.OrigaBaud > 5) App.OrigaBaud = 5;

            comboBoxBaudrate.Items.Add("125 kBit/s");
            comboBoxBaudrate.Items.Add("100 kBit/s");
            comboBoxBaudrate.Items.Add("50 kBit/s");
            comboBoxBaudrate.Items.Add("10 kBit/s");
            comboBoxBaudrate.SelectedIndex = App.OrigaBaud - 2;

            progressCurrent.Minimum = 0;
            progressCurrent.Value = 0;
            amperValid = false;
            // With amperValid false, the first reading overwrites both bounds.
            minAmper = 0;
            maxAmper = 0;
            labelCurrentRange.Content = "";

            progressVoltage.Minimum = 0;
            progressVoltage.Maximum = 5;
            progressVoltage.Value = 0;
            labelVoltageRange.Content = "";

            progressTemp.Minimum = 0;
            progressTemp.Maximum = 90;
            progressTemp.Value = 0;
            // The inverted bounds (100 and 0) and tempValid = false make the first sample set both
            // min and max.
            tempMin = 100;
            tempMax = 0;
            labelTempRange.Content = "";
            tempValid = false;

            CommandRecord cr = new CommandRecord
            {
                code = CommandRecord.CommandCode.getPublicKey
            };
            int keyLength = 0;
            // Origa2 shows the temperature group and Standby and hides the baud selector. Other
            // devices show the baud selector and hide the other two. The public key is fetched for
            // the matching type.
            if (App.selectedOriga.IsOriga2)
            {
                groupTempMeasurement.Visibility = Visibility.Visible;
                buttonStandby.Visibility = Visibility.Visible;
                labelBaudrate.Visibility = comboBoxBaudrate.Visibility = Visibility.Hidden;
                cr.data = Util.GetPublicKey(OrigaDescriptor.OrigaType.ORIGA2, out keyLength);
            }
            else
            {
                groupTempMeasurement.Visibility = Visibility.Hidden;
                buttonStandby.Visibility = Visibility.Hidden;
                labelBaudrate.Visibility = comboBoxBaudrate.Visibility = Visibility.Visible;
                cr.data = Util.GetPublicKey(OrigaDescriptor.OrigaType.ORIGA1, out keyLength);
            }
            cr.callback = _commandCallback;
            // GetPublicKey may return null; DataLength is only set when there is key data.
            if (cr.data != null)
            {
                cr.DataLength = cr.data.Length;
            }
            // ProcessAnswer has no case for getPublicKey, so this answer only clears
            // commandInExecution.
            oComm.Send(cr);
        }

        /// <summary>
        /// Does not join the worker. The worker notices killWorkerThread at the top of its next
        /// loop and then runs its exit power step; the 10 ms sleep gives it only a short head
        /// start.
        /// </summary>
        public void CloseThread()
        {
            temp_task_running = false;
            killWorkerThread = true;
            System.Threading.Thread.Sleep(10);
        }

        #region Private Methods



        /// <summary>
        /// This runs on the dispatcher thread, queued by _commandCallback. A result of
        /// OC_WR_ERROR is reported as a lost connection.
        /// </summary>
        private void ProcessAnswer(CommandRecord cr)
        {

            // A write error is reported through both status lines, and the answer is not
            // dispatched by code.
            if (cr.result == OrigaCommunication.OC_WR_ERROR)
            {
                status(0, "Connection lost");
                status(1, "Please connect again!");
            }
            else
            {
                // Codes without a case here (adcType, adcCurrent, adcStart, adcStop, speed,
                // getPublicKey) are only acknowledged.
                switch (cr.code)
                {
                     case CommandRecord.CommandCode.power:
                        _powertrain(cr);
                        break;
                    case CommandRecord.CommandCode.pwrRead:
                        _origaPowerRead(cr);
                        break;
                    case CommandRecord.CommandCode.adcReadValue:
                        _origaAdcValue(cr);
                        break;
                    case CommandRecord.CommandCode.performAuthentication:
                        _performAuthentication(cr);
                        break;
                    case CommandRecord.CommandCode.swiBaud:
                        // The baud answer stores the combo position + 2 in App.OrigaBaud, matching
                        // the mapping used when the list is filled.
                        App.OrigaBaud = comboBoxBaudrate.SelectedIndex + 2;
                        break;
                    case CommandRecord.CommandCode.tempThreshold:
                        _tempThresholdSet(cr);
                        break;
                }
            }
            // Cleared for every code and result. This releases the worker's 500 ms wait loops and
            // lets its power state machine take its next step.
            commandInExecution = false;

        }

        /// <summary>
        /// Only failures are acted on; a successful threshold answer needs no UI change.
        /// </summary>
        private void _tempThresholdSet(CommandRecord cr)
        {
            if (cr.result != OrigaCommunication.OC_SUCCESS)
            {
                oComm.Log("CMD_ADC_TEMP_THRESHOLD sent with error " + cr.result.ToString(), MessageType.error);
            }
        }

        /// <summary>
        /// Success sets authenticationFinished, which the worker's wait_for_authentication state
        /// polls. Failure sets restartPowerMeasurement so the worker resets its state machine to
        /// not_started.
        /// </summary>
        private void _performAuthentication(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                authenticationFinished = true;
            }
            else
            {
                oComm.Log("CMD_PERFORM_AUTH sent with error " + cr.result.ToString(), MessageType.error);
                restartPowerMeasurement = true;
            }
        }

        private void _powertrain(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
            }
            else
            {
                oComm.Log("CMD_ORIGA_POWER sent with error " + cr.result.ToString(), MessageType.error);
            }
        }

        /// <summary>
        /// The two bytes that Util.ConvertBytes takes from the answer with arguments 2 and 1 are
        /// cast to a signed short and read as tenths of a degree. For example 0x00FA is 250, giving
        /// 25.0°C, and 0xFF9C is -100, giving -10.0°C.
        /// </summary>
        private void _origaAdcValue(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                short sample = (short)Util.ConvertBytes(cr.data, 2, 1);
                double temp = ((double)sample) / 10.0;

                progressTemp.Value = temp;
                labelTempDegrees.Content = String.Format("{0:F1}°C", temp);
                labelTempValue.Content = String.Format("0x{0:X4}", sample);

                // The range label is rewritten only when the range changes or on the first valid
                // sample.
                if (tempValid == false || temp < tempMin || temp > tempMax)
                {
                    // sample valid? temp lower min temp? temp higher max temp?
                    if (tempValid == false || temp < tempMin) tempMin = temp;
                    if (tempValid == false || temp > tempMax) tempMax = temp;

                    // print min/max temperature values
                    labelTempRange.Content = String.Format("{0:F1}°C - {1:F1}°C", tempMin, tempMax);
                    tempValid = true;
                }

                // check alarm
                if (tempMin < Origa2.Properties.Settings.Default.TempThresholdLow ||
                    tempMax > Origa2.Properties.Settings.Default.TempThresholdHigh)
                {
                    gridAlarm.Visibility = Visibility.Visible;
                }
                else
                {
                    gridAlarm.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                oComm.Log("CMD_ADC_READ_VALUE sent with error " + cr.result.ToString(), MessageType.error);
            }
        }



        /// <summary>
        /// The raw value times 1.22 is in microamps, and dividing by 1000 gives mA. Raw 1000 gives
        /// 1220 uA, shown as "1.22 mA". Raw 500 gives 610 uA, shown as "610.00 uA" with the bar at
        /// 0.61. The bar is in mA in both branches.
        /// </summary>
        private void _origaPowerRead(CommandRecord cr)
        {
            if (cr.result == OrigaCommunication.OC_SUCCESS)
            {
                UInt32 power = Util.ConvertBytes(cr.data, 2, 0);
                double current = ((power) * 1.22);
                double current_mA = current / 1000.0;
                if (current > 1000.0)
                {
                    progressCurrent.Value = current_mA;
                    labelCurrentA.Content = String.Format("{0:F2} mA", current_mA);
                }
                else
                {
                    progressCurrent.Value = current / 1000.0;
                    labelCurrentA.Content = String.Format("{0:F2} uA", current);
                }

                // amper valid? amper lower min amper? amper higher max amper?
                if (amperValid == false || minAmper > current_mA || maxAmper < current_mA)
                {
                    // is lower min power or first sample?
                    if (amperValid == false || minAmper > current_mA) minAmper = current_mA;

                    // is higher max power or first sample?
                    if (amperValid == false || maxAmper < current_mA) maxAmper = current_mA;

                    // print min/max current values
                    labelCurrentRange.Content = String.Format("{0:F2}mA - {1:F2}mA", minAmper, maxAmper);
                    amperValid = true;
                }
            }
            else
            {
                oComm.Log("CMD_GET_ACT_PWR sent with error " + cr.result.ToString(), MessageType.error);
            }
        }

        private void buttonBackClicked(object sender, RoutedEventArgs e)
        {
            if (callback != null)
            {
                callback(PageType.selection);

            }
        }

        /// <summary>
        /// Public so the host can resync the temperature group's visibility after the selected
        /// device changes.
        /// </summary>
        public void refreshMeasuerement()
        {
            if (App.selectedOriga.IsOriga2)
            {
                groupTempMeasurement.Visibility = Visibility.Visible;
            } 
            else
            {
                groupTempMeasurement.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Locks the controls, stops any running temperature task, and only records the request in
        /// powerState. The worker sees the change and sends the power command with data 0. The two
        /// sleeps block the UI thread for about 200 ms.
        /// </summary>
        private void handlePowerDown(object sender, RoutedEventArgs e)
        {
            // disable buttons
            buttonStandby.IsEnabled = false;
            buttonPowerDown.IsEnabled = false;
            buttonPowerDown.IsEnabled = false;
            checkAuthenticationOn.IsEnabled = false;
            buttonStandby.IsEnabled = false;
            comboBoxCycletime.IsEnabled = false;
            comboBoxBaudrate.IsEnabled = false;
            buttonTempGet.IsEnabled = false;
            comboBoxTempAveraging.IsEnabled = false;
            buttonTempStart.IsEnabled = false;
            buttonTempStop.IsEnabled = false;
            textBoxThresholdHigh.IsEnabled = false;
            textBoxThresholdLow.IsEnabled = false;
            gridAlarm.Visibility = Visibility.Hidden;
            MeasureBackBtn.IsEnabled = false;

            // Temperature runs only on Origa2. handleStopMeasurement sends adcStop and resets the
            // display before power goes down.
            if (App.selectedOriga.IsOriga2 && temp_task_running)
            {
                // stop temperature measurement
                handleStopMeasurement(sender, e);
                temp_task_running = false;
            }

            // power down
            System.Threading.Thread.Sleep(100);
            // The worker compares this with its last applied state and sends the matching power
            // command.
            powerState = PowerManagement.power_down;
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Re-enables the controls. Stop stays disabled because no temperature task is restarted.
        /// The worker then sends power with data 1 and clears powerDownSate.
        /// </summary>
        private void handlePowerUp(object sender, RoutedEventArgs e)
        {
            // enable button
            buttonStandby.IsEnabled = true;
            buttonPowerDown.IsEnabled = true;
            buttonPowerDown.IsEnabled = true;
            checkAuthenticationOn.IsEnabled = true;
            buttonStandby.IsEnabled = true;
            comboBoxCycletime.IsEnabled = true;
            comboBoxBaudrate.IsEnabled = true;
            buttonTempGet.IsEnabled = true;
            comboBoxTempAveraging.IsEnabled = true;
            buttonTempStart.IsEnabled = true;
            buttonTempStop.IsEnabled = false;
            textBoxThresholdHigh.IsEnabled = true;
            textBoxThresholdLow.IsEnabled = true;
            gridAlarm.Visibility = Visibility.Hidden;
            MeasureBackBtn.IsEnabled = true;

            //power on
            powerState = PowerManagement.power;
            System.Threading.Thread.Sleep(100);
        }

        private void handleAuthenticationOn(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Resets the temperature range first, then refuses to start while powerDownSate is set,
        /// which the worker sets after power down or standby.
        /// </summary>
        private void handleStartMeasurement(object sender, RoutedEventArgs e)
        {
            gridAlarm.Visibility = Visibility.Hidden;
            tempMin = 100;
            tempMax = 0;
            if (powerDownSate == true)
            {
                MessageBox.Show("The Origa2 is not fully powered.\n" +
                                "Please press first the button \"Power Up\"!", "Not available");
                return;
            }

            int cycleTimeMs;
            // Drops the trailing "s", so "389s" becomes 389 and then 389000 ms. Text that doesn't
            // parse leaves the task stopped.
            string timeString = comboBoxCycletime.Text.Substring(0, comboBoxCycletime.Text.Length - 1);
            if (int.TryParse(timeString, out cycleTimeMs))
            {
                // start temperature measurement
                temp_task_running = true;
                // A non-zero cycle time turns on periodic reads in the worker. Because
                // startPowerMeasurement is still false, the worker also runs its ADC setup
                // sequence.
                tempCycleTime = cycleTimeMs * 1000;
                // adcStop is sent before adcStart so the ADC starts from a stopped state; both are
                // sent from the UI thread.
                _command_measurement(false);
                _command_measurement(true);
                buttonTempStart.IsEnabled = false;
                buttonTempStop.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears the temperature display, collapses the range to 25 for both bounds, and sends
        /// adcStop. tempCycleTime = 0 stops the worker's periodic reads.
        /// </summary>
        private void handleStopMeasurement(object sender, RoutedEventArgs e)
        {
            // stop temperature measurement
            progressTemp.Value = 0;
            labelTempDegrees.Content = String.Format("{0:F1}°C", 0);
            labelTempValue.Content = String.Format("0x{0:X4}", 0);
            labelTempRange.Content = String.Format("{0:F1}°C - {1:F1}°C", 0, 0);
            tempMin = 25;
            tempMax = 25;
            _command_measurement(false);
            buttonTempStart.IsEnabled = true;
            buttonTempStop.IsEnabled = false;
            temp_task_running = false;
            tempCycleTime = 0;
        }

        /// <summary>
        /// Single temperature read; its answer is shown by _origaAdcValue like the periodic reads.
        /// </summary>
        private void refreshMeasurement(object sender, RoutedEventArgs e)
        {
            _command_adcRead();
        }

        /// <summary>
        /// Parses both boxes and clamps each to -40..100; text that doesn't parse falls back to the
        /// stored setting. The values are stored and rewritten with one decimal, then sent to the
        /// device.
        /// </summary>
        private void handleSetThreshold(object sender, RoutedEventArgs e)
        {
            gridAlarm.Visibility = Visibility.Hidden;
            double thresholdHigh;
            if ( double.TryParse(textBoxThresholdHigh.Text, out thresholdHigh) )
            {
                // check that it is in the range
                if (thresholdHigh < -40.0) thresholdHigh = -40.0;
                if (thresholdHigh > 100.0) thresholdHigh = 100.0;
            }
            else
            {
                thresholdHigh = Origa2.Properties.Settings.Default.TempThresholdHigh;
            }
            double thresholdLow;
            if (double.TryParse(textBoxThresholdLow.Text, out thresholdLow))
            {
                // check that it is in the range
                if (thresholdLow < -40.0) thresholdLow = -40.0;
                if (thresholdLow > 100.0) thresholdLow = 100.0;
            }
            else
            {
                thresholdLow = Origa2.Properties.Settings.Default.TempThresholdLow;
            }

            // check which is bigger to prevent an invalid setting
            if (thresholdLow > thresholdHigh) thresholdLow = thresholdHigh;

            Origa2.Properties.Settings.Default.TempThresholdLow = thresholdLow;
            Origa2.Properties.Settings.Default.TempThresholdHigh = thresholdHigh;
            textBoxThresholdHigh.Text = String.Format("{0:F1}", Origa2.Properties.Settings.Default.TempThresholdHigh);
            textBoxThresholdLow.Text = String.Format("{0:F1}", Origa2.Properties.Settings.Default.TempThresholdLow);

            // alsow set the thresholds in the Origa2
            short lowSetting = (short)(Origa2.Properties.Settings.Default.TempThresholdLow * 10);
            short highSetting = (short)(Origa2.Properties.Settings.Default.TempThresholdHigh * 10);

            // Waits in 100 ms slices until the worker or another handler releases the mutex; this
            // blocks the UI thread meanwhile.
            while (CommMutex.WaitOne(100) == false)
            {

            }

            commandInExecution = true;
            CommandRecord cr = new CommandRecord
            {
                code = CommandRecord.CommandCode.tempThreshold,
                data = new byte[] {
                                (byte)(highSetting >> 8), (byte)(highSetting),
                                (byte)(lowSetting >> 8), (byte)(lowSetting )
                          },
                callback = _commandCallback
            }; oComm.Send(cr);

            CommMutex.ReleaseMutex();
        }

        /// <summary>
        /// Same lockout as power down, but requests standby. The worker sends power with data 2 and
        /// sets powerDownSate, which blocks temperature setup and reads.
        /// </summary>
        private void handleStandby(object sender, RoutedEventArgs e)
        {
            // disable buttons
            buttonPowerDown.IsEnabled = false;
            checkAuthenticationOn.IsEnabled = false;
            buttonStandby.IsEnabled = false;
            comboBoxCycletime.IsEnabled = false;
            comboBoxBaudrate.IsEnabled = false;
            buttonTempGet.IsEnabled = false;
            comboBoxTempAveraging.IsEnabled = false;
            buttonTempStart.IsEnabled = false;
            buttonTempStop.IsEnabled = false;
            textBoxThresholdHigh.IsEnabled = false;
            textBoxThresholdLow.IsEnabled = false;
            gridAlarm.Visibility = Visibility.Hidden;
            MeasureBackBtn.IsEnabled = false;

            // stop temp measurement
            if (App.selectedOriga.IsOriga2 && temp_task_running)
            {
                // stop temperature measurement
                handleStopMeasurement(sender, e);
                // Pause after adcStop before the standby request is recorded.
                System.Threading.Thread.Sleep(100);
                temp_task_running = false;
            }

            // standby
            powerState = PowerManagement.standby;
            System.Threading.Thread.Sleep(100);
        }


        /// <summary>
        /// Positions 0..3 become baud codes 2..5. -1 occurs when the list is cleared and is
        /// skipped.
        /// </summary>
        private void baudrateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxBaudrate.SelectedIndex >= 0)
            {
                _command_swiBaud(comboBoxBaudrate.SelectedIndex + 2);
            }
        }

        /// <summary>
        /// Positions 0..3 become speed codes 1..4. A missing selection gives 0, which
        /// _command_speed replaces with 2.
        /// </summary>
        private void frequencyChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _command_speed(comboBoxFrequency.SelectedIndex + 1);
        }

        /// <summary>
        /// Queues the answer with BeginInvoke, so ProcessAnswer and its control updates run later
        /// on the page's dispatcher thread. Without a subscriber the answer is dropped and
        /// commandInExecution stays as it is.
        /// </summary>
        private void _commandCallback(CommandRecord cr)
        {
            if (commandEvent != null)
            {
                Dispatcher.BeginInvoke(commandEvent, cr);
            }
        }

        /// <summary>
        /// Unlike the helpers below, this sends without checking oComm.connected.
        /// </summary>
        private void _command_adcRead()
        {
            while (CommMutex.WaitOne(100) == false)
            {
            }

            CommandRecord cr = new CommandRecord()
            {
                code = CommandRecord.CommandCode.adcReadValue,
                data = null
            };

            commandInExecution = true;
            cr.callback = _commandCallback;
            oComm.Send(cr);

            CommMutex.ReleaseMutex();
        }

        /// <summary>
        /// Sends performAuthentication from the UI side under the mutex, only while connected. This
        /// record sets no callback.
        /// </summary>
        private void _command_perfAuth()
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {

                }
                commandInExecution = true;

                CommandRecord cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.performAuthentication,
                    data = null
                }; oComm.Send(cr);

                CommMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Sends adcStart when start is true and adcStop otherwise. The answer reaches
        /// ProcessAnswer, which clears commandInExecution.
        /// </summary>
        private void _command_measurement(bool start)
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {

                }
                commandInExecution = true;

                CommandRecord cr = new CommandRecord
                {
                    code = (start ? CommandRecord.CommandCode.adcStart : CommandRecord.CommandCode.adcStop),
                    data = null,
                    callback = _commandCallback
                }; oComm.Send(cr);

                CommMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Thresholds are scaled to hundredths of a degree and written as 4-byte values: low at
        /// offset 0 and high at offset 4 of the 8-byte buffer. 25.5 gives 2550.
        /// </summary>
        private void _command_threshold(double lowTemp, double highTemp)
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {
                }
                commandInExecution = true;

                UInt32 lowTempInt = (UInt32)(lowTemp * 100);
                UInt32 highTempInt = (UInt32)(highTemp * 100);

                CommandRecord cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.tempThreshold,
                    data = new byte[8]
                };
                Util.ConvertToBytes(lowTempInt, cr.data, 4, 0);
                Util.ConvertToBytes(highTempInt, cr.data, 4, 4);
                oComm.Send(cr);

                CommMutex.ReleaseMutex();
            }
        }




        /// <summary>
        /// Sends power 1 or 0 without a callback, then updates powerDownSate after the send.
        /// Enabling waits 100 ms before clearing it.
        /// </summary>
        private void _commandPower(bool enable)
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {

                }
                commandInExecution = true;

                CommandRecord cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.power,
                    data = new byte[] { (byte)(enable ? 1 : 0) }
                }; oComm.Send(cr);

                CommMutex.ReleaseMutex();
                if (enable == true)
                {
                    System.Threading.Thread.Sleep(100);
                    powerDownSate = false;
                }
                else
                {
                    powerDownSate = true;
                }

                // power up or down finished
            }
        }

        /// <summary>
        /// Clamps the code to 2..5 and stores it in App.OrigaBaud before the answer arrives.
        /// ProcessAnswer stores the combo-derived value again when the answer comes back.
        /// </summary>
        private void _command_swiBaud(int baud)
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {

                }
                commandInExecution = true;
                if (baud < 2) baud = 2;
                else if (baud > 5) baud = 5;
                App.OrigaBaud = baud;
                CommandRecord cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.swiBaud,
                    data = new byte[] { (byte)(baud) },
                    address = 0,
                    callback = _commandCallback
                }; oComm.Send(cr);

                CommMutex.ReleaseMutex();
            }
        }

        private void _command_speed(int freq)
        {
            if (oComm.connected)
            {
                while (CommMutex.WaitOne(100) == false)
                {

                } commandInExecution = true;
                // Any code outside 1..4 becomes 2, which is the "2 MHz" entry.
                if (freq < 1 || freq > 4) freq = 2;
                App.OrigaSpeed = freq;
                CommandRecord cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.speed,
                    data = new byte[] { (byte)(freq) },
                    address = 0,
                    callback = _commandCallback
                };
                oComm.Send(cr);

                CommMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Polling loop run about every 10 ms. It applies power-state changes and sets up the ADC
        /// (adcType, adcCurrent, adcStart) when a temperature task is running. It reads temperature
        /// on its cycle and steps a three-state power-read machine every refreshRate ms. Every send
        /// goes through CommMutex, and the waits rely on ProcessAnswer clearing commandInExecution.
        /// </summary>
        private void WorkerThread()
        {
            DateTime startTime, powerStartTime, dataTime;
            // The temperature, power and command timers start 50 ms apart from each other.
            startTime = DateTime.Now;
            System.Threading.Thread.Sleep(50);
            powerStartTime = DateTime.Now;
            System.Threading.Thread.Sleep(50);
            dataTime = DateTime.Now;
            // This local instance shadows the field, so the connected checks and sends in this
            // loop use it rather than the page's oComm.
            OrigaCommunication oComm = new OrigaCommunication();
            PowerMeasurementState powerMeasurementState = PowerMeasurementState.not_started;
            bool startPowerMeasurement = false;
            bool doTempMeasurement = false;
            bool doTempRead = false;
            PowerManagement oldPowerState = powerState;
            commandInExecution = false;
            CommandRecord cr;
            // Power-read timeout: with the default 200 ms it is 600 ms, after which the state
            // machine restarts if authentication is off.
            int maxRepetition = refreshRate * 3;
            while (killWorkerThread == false)
            {
                // Without a selected device the loop idles and forgets that the ADC was set up, so
                // setup runs again later.
                if (App.OrigaSelected == false)
                {
                    System.Threading.Thread.Sleep(100);
                    startPowerMeasurement = false;
                    continue;
                }
                // While hidden or disconnected, all timers are reset each pass so elapsed times
                // start from zero when work resumes.
                if (this.IsVisible == false || oComm.connected == false)
                {
                    powerStartTime = startTime = dataTime = DateTime.Now;
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                double time_start, time_power, time_command;
                time_start = (DateTime.Now.Subtract(startTime)).TotalMilliseconds;
                time_power = (DateTime.Now.Subtract(powerStartTime)).TotalMilliseconds;
                time_command = (DateTime.Now.Subtract(dataTime)).TotalMilliseconds;
                // With no cycle time, power tracking is reset too. Otherwise setup is requested
                // only until the ADC has been started once. The setup block below also requires
                // temp_task_running.
                if (tempCycleTime == 0)
                {
                    doTempMeasurement = true;
                    startPowerMeasurement = false;
                }
                else if (startPowerMeasurement == false)
                {
                    doTempMeasurement = true;
                }
                // handle power state
                if (oldPowerState != powerState)
                {
                    while (CommMutex.WaitOne(100) == false)
                    {
                    }

                    commandInExecution = true;

                    cr = new CommandRecord
                    {
                        code = CommandRecord.CommandCode.power
                    };

                    switch (powerState)
                    {
                        case PowerManagement.power:

                            cr.data = new byte[] { (byte)(1) };
                            powerDownSate = false;
                            startPowerMeasurement = false;
                            break;
                        case PowerManagement.power_down:
                            cr.data = new byte[] { (byte)(0) };
                            powerDownSate = true;
                            break;
                        case PowerManagement.standby:
                            cr.data = new byte[] { (byte)(2) };
                            powerDownSate = true;
                            break;
                    }

                    // send command and wait for sending
                    cr.callback = _commandCallback;
                    oComm.Send(cr);
                    CommMutex.ReleaseMutex();

                    // wait for command execution
                    DateTime waitCall = DateTime.Now;
                    // Polls every 20 ms, about 25 times at most, for ProcessAnswer to clear the
                    // flag.
                    while (commandInExecution == true)
                    {
                        System.Threading.Thread.Sleep(20);
                        if ((DateTime.Now.Subtract(waitCall)).TotalMilliseconds >= 500)
                            break;
                    }
                    oldPowerState = powerState;
                }

                // first do temp and the power measurement
                if ((doTempMeasurement == true) && (powerDownSate == false) && (temp_task_running == true))
                {
                    // send temp measurement settings
                    //ORIGA_ADC_TYPE
                    cr = new CommandRecord
                    {
                        code = CommandRecord.CommandCode.adcType,
                        data = new byte[] { (byte)3 }
                    };

                    while (CommMutex.WaitOne(100) == false)
                    {
                    }

                    commandInExecution = true;
                    cr.callback = _commandCallback;
                    oComm.Send(cr);

                    CommMutex.ReleaseMutex();

                    // wait for command execution
                    DateTime waitCall = DateTime.Now;
                    while (commandInExecution == true)
                    {
                        System.Threading.Thread.Sleep(20);
                        if ((DateTime.Now.Subtract(waitCall)).TotalMilliseconds >= 500)
                            break;
                    }

                    if (commandInExecution == true)
                    {
                        commandInExecution = false;
                        continue;
                    }
                    //ORIGA_ADC_CURRENT
                    cr = new CommandRecord
                    {
                        code = CommandRecord.CommandCode.adcCurrent,
                        data = new byte[] { (byte)1, (byte)0 }
                    };

                    while (CommMutex.WaitOne(100) == false)
                    {
                    }

                    commandInExecution = true;
                    cr.callback = _commandCallback;
                    oComm.Send(cr);
                    CommMutex.ReleaseMutex();

                    // wait for command execution
                    waitCall = DateTime.Now;
                    while (commandInExecution == true)
                    {
                        System.Threading.Thread.Sleep(20);
                        if ((DateTime.Now.Subtract(waitCall)).TotalMilliseconds >= 500)
                            break;
                    }
                    if (commandInExecution == true)
                    {
                        commandInExecution = false;
                        continue;
                    }
                    //ORIGA_ADC_START
                    cr = new CommandRecord
                    {
                        code = CommandRecord.CommandCode.adcStart,
                        data = null
                    };

                    while (CommMutex.WaitOne(100) == false)
                    {
                    }
                    commandInExecution = true;
                    cr.callback = _commandCallback;
                    oComm.Send(cr);
                    CommMutex.ReleaseMutex();
                    // After adcStart the power and command timers are set 50 and 100 ms into the
                    // future, so their elapsed times start negative. doTempRead triggers an
                    // immediate first read on the next pass.
                    startTime = DateTime.Now;
                    powerStartTime = startTime.AddMilliseconds(50);
                    dataTime = startTime.AddMilliseconds(100);

                    startPowerMeasurement = true;
                    doTempRead = true;
                    doTempMeasurement = false;
                    continue;
                }
                // While powered down, setup stays requested so it runs again once power returns.
                if (powerDownSate == true)
                {
                    doTempMeasurement = true;
                }
                // Periodic read: with a 2 s cycle, a read is due once more than 2000 ms have
                // passed and no answer is pending.
                if ((commandInExecution == false) && (tempCycleTime > 0) && (time_start > tempCycleTime))
                {
                    doTempRead = true;
                }
                if (doTempRead == true)
                {
                    //ORIGA_ADC_READ_VALUE
                    if (powerDownSate == false)
                    {
                        while (CommMutex.WaitOne(100) == false)
                        {
                        }

                        cr = new CommandRecord
                        {
                            code = CommandRecord.CommandCode.adcReadValue,
                            data = null
                        };

                        commandInExecution = true;
                        cr.callback = _commandCallback;
                        oComm.Send(cr);

                        CommMutex.ReleaseMutex();
                    }
                    startTime = DateTime.Now;
                    doTempRead = false;
                }

                // The command timer restarts only when it has passed refreshRate with no answer
                // pending.
                if ((!commandInExecution) && (time_command > refreshRate))
                {
                    dataTime = DateTime.Now;
                }
                // powerStartTime resets only when pwrRead is sent or after a restart, so once
                // refreshRate has passed, each later pass with no pending answer advances one
                // state. With 200 ms this goes not_started, wait_for_authentication,
                // wait_for_power, then pwrRead on successive passes.
                if (time_power > refreshRate)
                {
                    // Timeout applies only with authentication off: past 600 ms at the default
                    // rate, the machine is restarted.
                    if ((authenticationEnabled == false) && (time_power > maxRepetition))
                    {
                        oComm.Log("Measurement timeout in state " + powerMeasurementState.ToString(), MessageType.error);
                        restartPowerMeasurement = true;
                    }

                    // A restart resets the timer and the state and clears commandInExecution, so a
                    // lost answer doesn't stall the machine.
                    if (restartPowerMeasurement == true)
                    {
                        oComm.Log("Restart measurement after " + time_power + "ms in state " + powerMeasurementState.ToString(), MessageType.error);
                        powerStartTime = DateTime.Now;
                        powerMeasurementState = PowerMeasurementState.not_started;
                        restartPowerMeasurement = false;
                        commandInExecution = false;
                    }
                    else if (commandInExecution == false)
                    {
                        // ORIGA_ACTIVE_POWER
                        switch (powerMeasurementState)
                        {
                            // power measurement has not started yet, so start authentication
                            case PowerMeasurementState.not_started:

                                // start performe authentication to aquire more power
                                if ((authenticationEnabled == true) && (powerDownSate == false))
                                {
                                    // authenticationFinished is cleared before sending so the next
                                    // state waits for _performAuthentication to set it.
                                    authenticationFinished = false;

                                    while (CommMutex.WaitOne(100) == false)
                                    {
                                    }
                                    commandInExecution = true;
                                    // DefaultTimeout is static and shared, so it is raised to 2000
                                    // ms only around this send and restored after a 100 ms pause.
                                    int timeout = OrigaCommunication.DefaultTimeout;
                                    OrigaCommunication.DefaultTimeout = 2000;
                                    cr = new CommandRecord
                                    {
                                        code = CommandRecord.CommandCode.performAuthentication,
                                        data = null
                                    }; cr.callback = _commandCallback;
                                    oComm.Send(cr);
                                    System.Threading.Thread.Sleep(100);
                                    OrigaCommunication.DefaultTimeout = timeout;
                                    CommMutex.ReleaseMutex();
                                }
                                else
                                {
                                    // With authentication off or power down, the wait state passes
                                    // straight through.
                                    authenticationFinished = true;
                                }
                                powerMeasurementState = PowerMeasurementState.wait_for_authentication;
                                break;

                            // wait for authentication to finish
                            case PowerMeasurementState.wait_for_authentication:
                                if (authenticationFinished == false)
                                {
                                    break;
                                }
                                powerMeasurementState = PowerMeasurementState.wait_for_power;
                                break;

                            // read the power consumption
                            case PowerMeasurementState.wait_for_power:
                                // The power timer restarts here, which sets when the next cycle
                                // begins.
                                powerStartTime = DateTime.Now;
                                while (CommMutex.WaitOne(100) == false)
                                {
                                }

                                commandInExecution = true;
                                cr = new CommandRecord
                                {
                                    code = CommandRecord.CommandCode.pwrRead,
                                    data = null
                                }; cr.callback = _commandCallback;
                                oComm.Send(cr);
                                CommMutex.ReleaseMutex();
                                // After each read the machine goes back to not_started, so
                                // authentication (if enabled) repeats every cycle.
                                powerMeasurementState = PowerMeasurementState.not_started;
                                break;

                        }
                    }
                }
                System.Threading.Thread.Sleep(10);
            }
            // On exit, if the last applied state was not power, the command for the current
            // powerState is sent. That may be data 1 if power was requested after the last applied
            // change. It is sent only if the mutex is taken within 100 ms.
            if (oldPowerState != PowerManagement.power)
            {
                cr = new CommandRecord
                {
                    code = CommandRecord.CommandCode.power
                };

                switch (powerState)
                {
                    case PowerManagement.power:

                        cr.data = new byte[] { (byte)(1) };
                        powerDownSate = false;
                        doTempMeasurement = true;
                        startPowerMeasurement = false;
                        break;
                    case PowerManagement.power_down:
                        cr.data = new byte[] { (byte)(0) };
                        powerDownSate = true;
                        break;
                    case PowerManagement.standby:
                        cr.data = new byte[] { (byte)(2) };
                        powerDownSate = true;
                        break;
                }

                // send command and wait for sending
                if (CommMutex.WaitOne(100) == true)
                {
                    cr.callback = _commandCallback;
                    oComm.Send(cr);
                    CommMutex.ReleaseMutex();
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        // thread stuff

        private static System.Threading.Thread worker = null;
        private static bool killWorkerThread;
        private static bool commandInExecution; //command is received an answer is not yet received
        /// <summary>
        /// Set by _performAuthentication on success and polled by the worker's
        /// wait_for_authentication state.
        /// </summary>
        private static bool authenticationFinished = false;
        /// <summary>
        /// Mirrors the authentication checkbox. When true, the worker sends performAuthentication
        /// before each power read and skips the power-read timeout.
        /// </summary>
        private static bool authenticationEnabled = false;
        /// <summary>
        /// Set by a failed authentication or a timeout; the worker consumes it by resetting its
        /// state machine.
        /// </summary>
        private static bool restartPowerMeasurement = false;

        //power variables
        private double minAmper;
        private double maxAmper;
        private bool amperValid;

        private double tempMin;
        private double tempMax;
        private bool tempValid;

        /// <summary>
        /// True after power_down or standby is applied. It blocks starting a temperature task, ADC
        /// setup and temperature reads.
        /// </summary>
        private bool powerDownSate;
        private bool temp_task_running;
        /// <summary>
        /// Temperature cycle in milliseconds; 0 means periodic reads are off.
        /// </summary>
        private int tempCycleTime;

        /// <summary>
        /// Written by the UI handlers and read by the worker. Starting at power means the first
        /// pass sends nothing.
        /// </summary>
        private static PowerManagement powerState = PowerManagement.power;

        /// <summary>
        /// Power-read cycle of the worker, in order: not_started, then wait_for_authentication,
        /// then wait_for_power, then back to not_started.
        /// </summary>
        private enum PowerMeasurementState
        {
            not_started = 0,
            wait_for_authentication = 1,
            wait_for_power = 2
        }
        /// <summary>
        /// The enum values are not the bytes sent: power sends 1, power_down sends 0 and standby
        /// sends 2.
        /// </summary>
        private enum PowerManagement
        {
            power = 0,
            power_down = 1,
            standby = 2,
        }

        #endregion

        private void authenticationChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value assumes a two-state checkbox; a null state would throw here.
            authenticationEnabled = checkAuthenticationOn.IsChecked.Value;
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Resyncs the baud list with App.OrigaBaud on each show. If the position differs, this
            // raises baudrateChanged and sends swiBaud.
            if (Visibility == System.Windows.Visibility.Visible)
            {
                comboBoxBaudrate.SelectedIndex = App.OrigaBaud-2;
            }
        }

        /// <summary>
        /// Clamps the edited box to -64..191, or restores the stored value when the text doesn't
        /// parse, then stores and reformats it. It neither orders low against high nor sends
        /// anything to the device.
        /// </summary>
        private void TempThresholdChanged(object sender, RoutedEventArgs e)
        {
            // check valid Temp threshold input
            TextBox tb = sender as TextBox;
            double value;
            switch (tb.Name)
            {
                case "textBoxThresholdHigh":
                    // "200" becomes 191.0 and "abc" falls back to the stored high threshold.
                    if ( double.TryParse(textBoxThresholdHigh.Text, out value) )
                    {
                        // check that it is in the range
                        if (value < -64.0) value = -64.0;
                        if (value > 191.0) value = 191.0;
                    }
                    else
                    {
                        value = Origa2.Properties.Settings.Default.TempThresholdHigh;
                    }
                    Origa2.Properties.Settings.Default.TempThresholdHigh = value;
                    textBoxThresholdHigh.Text = String.Format("{0:F1}", value);
                    break; 
                case "textBoxThresholdLow":
                    if (double.TryParse(textBoxThresholdLow.Text, out value))
                    {
                        // check that it is in the range
                        if (value < -64.0) value = -64.0;
                        if (value > 191.0) value = 191.0;
                    }
                    else
                    {
                        value = Origa2.Properties.Settings.Default.TempThresholdLow;
                    }
                    Origa2.Properties.Settings.Default.TempThresholdLow = value;
                    textBoxThresholdLow.Text = String.Format("{0:F1}", value);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Runs on every text change, so the stored low threshold follows the box as typed, without
        /// the clamping that TempThresholdChanged and handleSetThreshold apply.
        /// </summary>
        private void ValueChange(object sender, TextChangedEventArgs e)
        {
            double lowValue;


            // Partial text such as "" or "-" does not parse and leaves the stored low threshold.
            if (double.TryParse(textBoxThresholdLow.Text, out lowValue))
                Origa2.Properties.Settings.Default.TempThresholdLow = lowValue;

        }
        /// <summary>
        /// Runs on every text change and stores the high threshold as typed, unclamped.
        /// </summary>
        private void HighValueChange(object sender, TextChangedEventArgs e)
        {
            double highValue;



            // Same rule as ValueChange: text that doesn't parse leaves the stored high threshold.
            if (double.TryParse(textBoxThresholdHigh.Text, out highValue))
                Origa2.Properties.Settings.Default.TempThresholdHigh= highValue;
        }

    }
}
