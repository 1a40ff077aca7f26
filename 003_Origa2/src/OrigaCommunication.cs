/*
 * Drives an Origa device through the OCommDll functions. Callers queue CommandRecord objects with
 * Send, and one background worker thread takes them in order, frames and writes each one, reads
 * and checks the answer, fills in result, data and state, then calls the record's callback on that
 * thread. The queue, wait handle, worker, flags and log window are static, so every instance
 * shares them, and only the first constructor call sets them up. Open must succeed first, since it
 * opens the link and starts the worker. Answers failing the length and XOR check trigger a sync
 * frame and a limited repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;

using System.Threading;
using System.Windows;
using System.Diagnostics;

namespace Origa2
{
    /// <summary>
    /// Instances are thin handles: apart from debugFactor, every field the communication uses is
    /// static, so a second instance drives the same link, queue and worker as the first.
    /// </summary>
    public class OrigaCommunication
    {      
        /// <summary>
        /// Result codes written to CommandRecord.result by the handlers below; OC_SUCCESS is also
        /// the value OC_Open returns on success.
        /// </summary>
        public const Int32 OC_SUCCESS = 0;
        public const Int32 OC_NODEVICE = 1;
        public const Int32 OC_RD_ERROR = 2;
        public const Int32 OC_WR_ERROR = 3;
        public const Int32 OC_OPEN_ERROR = 4;
        public const Int32 OC_EMPTY = 17;
        public const Int32 OC_RD_PART = 18;
        public const Int32 OC_BUSY = 33;
        public const Int32 OC_WRONG_ANSWER = 48; // wrong answer received

        /// <summary>
        /// Sizes the buffer of the read_only test command: 61 + 3 gives the 64 bytes every read
        /// here uses.
        /// </summary>
        private const Int32 MAX_FRAME_DATA_LENGTH = 61;     // max frame size of Origa1/2
        /// <summary>
        /// _readAnswer caps each returned length at this plus 5, which is 64 bytes.
        /// </summary>
        private const Int32 MAX_STANDARD_PACKET_DATA_LENGTH = 59;      // length of data field of short packet length
        /// <summary>
        /// _writeNVM sends data in chunks of this many bytes, so a 130-byte write goes out as 56,
        /// 56 and 18 bytes.
        /// </summary>
        private const Int32 MAX_EXTENDED_PACKET_DATA_LENGTH = 56; 

        public const UInt32 OC_MAX_LENGTH = 1024;				// maximal possible bytes length of one command

        
        /// <summary>
        /// Passed to OC_Set by Open when the /NOCOMM switch was given; otherwise Open passes 0.
        /// </summary>
        private const UInt32 OC_FLAG_SIMULATE = 1;	//if device is not available one can configure a simulation of the device

        /// <summary>
        /// Byte offsets in a short frame: [1] length, [2] command code, [3] data length, [4..]
        /// data, then the XOR checksum; byte 0 is not examined by IsMisaligned.
        /// </summary>
        private const int POS_LEN = 1;
        private const int POS_CODE = 2;
        private const int POS_DATALEN = 3;
        private const int POS_DATA = 4;
        /// <summary>
        /// Total length of the hand-built sync frame: bytes 0 to 4 plus the checksum at index 5,
        /// with one data byte.
        /// </summary>
        private const byte LEN_SYNCCMD = 6;

        /// <summary>
        /// Read by the worker loop on every pass; Close sets it so the worker leaves its loop, and
        /// Open clears it before starting a new worker.
        /// </summary>
        static bool killWorkerThread = false;

      
        /// <summary>
        /// Set by Open after OC_Open succeeds and cleared by Close.
        /// </summary>
        private static bool _connected = false;
       
        /// <summary>
        /// The single worker thread; Open starts one only while this is null, and Close sets it
        /// back to null.
        /// </summary>
        private static Thread worker = null;
        /// <summary>
        /// Manual-reset event that Send sets after queuing; the worker waits on it for at most 50
        /// ms while the queue is empty.
        /// </summary>
        private static EventWaitHandle ewh = null;
        /// <summary>
        /// FIFO of pending commands; Send enqueues and the worker dequeues, both holding the lock
        /// on the queue itself.
        /// </summary>
        private static Queue<CommandRecord> commands;
        private static Random r = new Random(4711);

        /// <summary>
        /// Taken from the /NOCOMM switch; Open then puts the DLL into its simulation mode.
        /// </summary>
        private static bool simulate;

        /// <summary>
        /// When false, _readAnswer logs only as many bytes as the frame's own length byte gives.
        /// </summary>
        private static bool fullPacketLog = false;               // debug var to indicate whether all data or length are read and logged
        /// <summary>
        /// Enabled by /LOG with the value 1; the logging paths test it before touching logWindow,
        /// which exists only when it is true.
        /// </summary>
        private static bool loggingActive = false;
        private static LoggingWindow logWindow = null;

        public bool connected
        {
            get
            {
                return _connected;
            }
        }

        /// <summary>
        /// Base answer timeout in milliseconds, 1000 after the first construction; Execute
        /// multiplies it for slow commands and the variable-length handlers use it as is.
        /// </summary>
        public static int DefaultTimeout { get; set; }

        /// <summary>
        /// Scales the 1000 ms idle limit of both NVM read loops, giving 2000 ms between frames.
        /// </summary>
        private int debugFactor = 2;
        public OrigaCommunication()
        {
            // Only the first construction finds ewh null and initialises the shared state; later
            // instances reuse the queue, flags and log window as they are.
            if (ewh == null)
            {
                _connected = false;
                DefaultTimeout = 1000;
                ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
                // /NOCOMM anywhere in the arguments switches Open into simulation mode.
                simulate = App.CommandLineArgs.Contains("/NOCOMM");
                if (App.CommandLineArgs.Contains("/LOG"))
                {
                    // Logging is on only when the /LOG value is the string 1; the window is
                    // created once and then shown.
                    loggingActive = (App.CommandLineArgs["/LOG"].ToString() == "1");
                    if (loggingActive)
                    {
                        if (logWindow == null)
                        {
                            logWindow = new LoggingWindow();
                        }
                        logWindow.Show();
                        logWindow.AddMessage("communication thread starting...", MessageType.info);
                    }
                }
                else
                {
                    loggingActive = false;
                }
                // The queue is created here, so at least one instance must be constructed before
                // Send is used.
                commands = new Queue<CommandRecord>();
            }
        }

        /// <summary>
        /// Forwards to the log window only while logging is active, so callers need not check the
        /// flag themselves.
        /// </summary>
        public void Log(string s, MessageType type)
        {
            if (loggingActive)
            {
                logWindow.AddMessage(s, type);
            }
        }

        /// <summary>
        /// Configures the DLL, opens the serial link and starts the worker on the first successful
        /// open; the return value is whether the link is connected.
        /// </summary>
        public bool Open()
        {      
            // OC_Set is the first DLL call, so a DLL that cannot be loaded surfaces here as an
            // exception, shown in a message box, and Open returns false.
            try
            {
                if (simulate)
                {
                    OCommDll.OC_Set(OC_FLAG_SIMULATE); // for tests only
                }
                else
                {
                    OCommDll.OC_Set(0); // default  
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("ERROR: cannot load the communication DLL \"OCommDLL.dll\"!\n" + e.Message +
                    "\nPlease check your environment!");
                return false;
            }
            System.Diagnostics.Trace.WriteLine("OCommDLL.dll is loaded");
            // Opening while already connected does nothing further and still reports success.
            if (_connected)
            {
                if (loggingActive)
                {
                    logWindow.AddMessage("OPEN : already connected!", MessageType.warning);
                }
                System.Diagnostics.Trace.WriteLine("OPEN : already connected!", ToString());
                return true;
            }
            // default values according to Origa1 Flex 2 which is attached via serial to USB converter
            // do not support more options, but may be changed according to the used converter
            // serial connected to Origa2
            // baudrate = 1600, ReceiveDelay = 50 (ms), linemode = 2
            if (OCommDll.OC_Open(1600, 50, 2) == OC_SUCCESS)
            {
                // Reached when OC_Open with baud rate 1600, receive delay 50 ms and line mode 2
                // returns OC_SUCCESS.
                if (loggingActive)
                {
                    logWindow.AddMessage("OPEN success ...", MessageType.info);
                }
                System.Diagnostics.Trace.WriteLine("OPEN : success", ToString());
                _connected = true;
                // After Close has cleared worker, a new Open starts a fresh thread; while one
                // exists, no second thread is started.
                if (worker == null)
                {
                    // Cleared first, because a preceding Close left it true and the new thread
                    // would leave its loop at once.
                    killWorkerThread = false;
                    System.Threading.ThreadStart threadDelegate = new System.Threading.ThreadStart(this.WorkerThread);
                    worker = new System.Threading.Thread(threadDelegate);
                    worker.Start();
                }
            }
            else
            {
                if (loggingActive)
                {
                    logWindow.AddMessage("OPEN error ...", MessageType.error);

                }
                System.Diagnostics.Trace.WriteLine("OPEN : error", ToString());
            }
            return _connected;
        }

        /// <summary>
        /// Stops the worker and closes the link when connected, or in any case when shutdownThread
        /// is true, which also closes the log window and turns logging off; the return value is
        /// true in every case.
        /// </summary>
        public bool Close(bool shutdownThread = false)
        {
            if (connected || shutdownThread)
            {
                killWorkerThread = true;
                // Gives the worker up to 100 ms to see the flag and leave its loop before it is
                // aborted.
                System.Threading.Thread.Sleep(100);
                if (worker != null)
                {
                    worker.Abort();
                }
                OCommDll.OC_Close();
                if (loggingActive)
                {
                    logWindow.AddMessage("CLOSE success ...", MessageType.info);
                }
                System.Diagnostics.Trace.WriteLine("CLOSE : success", ToString());
                _connected = false;
                worker = null;
                // Only a full shutdown tears down logging; a plain Close keeps the window for a
                // later Open.
                if (shutdownThread)
                {
                    if (logWindow != null)
                    {
                        logWindow.Close();
                    }
                    logWindow = null;
                    loggingActive = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Marks the record waiting and queues it; the outcome arrives later in the record itself
        /// and through cr.callback on the worker thread, not as a return value.
        /// </summary>
        public void Send(CommandRecord cr)
        {
            cr.state = CommandRecord.CommandState.wait;
            lock (commands)
            {
                commands.Enqueue(cr);
                // Setting the event inside the lock wakes a worker that is waiting on an empty
                // queue.
                ewh.Set();
            }
        }

        /// <summary>
        /// Runs until killWorkerThread is set, taking one command at a time in queue order, running
        /// the handler picked by its code or category and then calling its callback. Commands are
        /// fully serialised: each answer is read before the next command is written.
        /// </summary>
        private void WorkerThread()
        {
            System.Diagnostics.Trace.WriteLine("enter worker thread", ToString());
            while (killWorkerThread == false)
            {
                // With nothing queued the worker waits up to 50 ms for Send's signal and checks
                // again, so while idle it sees the kill flag at least that often.
                if (commands.Count == 0)
                {
                    ewh.WaitOne(50);
                    continue;
                }
                CommandRecord cr;
                lock (commands)
                {
                    cr = commands.Dequeue();
                }
                // The record is busy from here until its handler marks it ready.
                cr.state = CommandRecord.CommandState.busy;
                System.Diagnostics.Trace.WriteLine("execute " + cr.code.ToString(), ToString());
                switch (cr.code)
                {
                    // invalid: the frame is written with no data and no answer is read; the record
                    // is reported as a success with no data.
                    case CommandRecord.CommandCode.invalid:
                        cr.DataLength = 0;
                        _writeCommand(cr);
                        cr.state = CommandRecord.CommandState.ready;
                        cr.result = OC_SUCCESS;
                        cr.RawData = null;
                        cr.data = null;
                        break;
                    // detectUID sends one data byte and expects one back, and Execute doubles the
                    // timeout for it.
                    case CommandRecord.CommandCode.detectUID:
                        Execute(cr, 1, 1);
                        break;
                    // read_only sends nothing: it reads one frame with a 10 ms timeout and decodes
                    // it into the record.
                    case CommandRecord.CommandCode.read_only:
                        // this is only for testing!!
                        // ensure enough space in byte array for read result!
                        cr.RawData = new byte[MAX_FRAME_DATA_LENGTH + 3]; // 64;
                        // _readAnswer returns 0 on timeout, which is below 3 and ends as
                        // OC_RD_ERROR.
                        int len = _readAnswer(64, cr.RawData, 10);
                        cr.state = CommandRecord.CommandState.ready;
                        if (len < 3)
                        {
                            cr.result = OC_RD_ERROR;
                        }
                        else
                        {
                            cr.result = OC_SUCCESS;
                            cr.sendOnly = false;
                            // The record takes on the code of the received frame, so the callback
                            // sees what arrived rather than read_only.
                            cr.code = (CommandRecord.CommandCode)cr.RawData[2];
                            if (cr.RawData[1] > 5)
                            {
                                // At most 60, the bytes after the 4 header bytes of the
                                // 64-byte buffer.
                                cr.DataLength = Math.Min(cr.RawData[1] - 5, 60);
                                // For a length byte of 9 this gives 4 data bytes, copied from
                                // RawData[4] to RawData[7].
                                cr.data = new byte[cr.DataLength];
                                for (int i = 0; i < cr.DataLength; i++)
                                {
                                    cr.data[i] = cr.RawData[4 + i];
                                }
                            }
                            else
                            {
                                // A length byte of 5 or less means the frame carries no data.
                                cr.DataLength = 0;
                                cr.data = null;
                            }
                        }
                        break;
                    // readNVM goes to the streaming reader, which expects the protection selector
                    // in cr.data[0].
                    case CommandRecord.CommandCode.readNVM:
                        _command_readNVM(cr);
                        break;
                    // The GUI read codes go to _readNVM, which derives the selector from the code
                    // itself.
                    case CommandRecord.CommandCode.readUnprotectedNVM_GUI:
                    case CommandRecord.CommandCode.readProtectedNVM_GUI:
                    case CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI:
                        _readNVM(cr);
                        break;
                    // Both write codes go to _writeNVM, which sends the data in chunks and
                    // finishes with the record's code.
                    case CommandRecord.CommandCode.writeNVM:
                    case CommandRecord.CommandCode.writeNVM_with_MAC_verify:
                        _writeNVM(cr);
                        break;
                    // With no data the threshold is read (0 bytes out, 4 back); with data, 4 bytes
                    // are written and no data is expected back.
                    case CommandRecord.CommandCode.tempThreshold:
                        if (cr.data == null)
                        {
                            Execute(cr, 0, 4);
                        }
                        else
                        {
                            Execute(cr, 4, 0);
                        }
                        break;
                    // Same split as tempThreshold: null data reads 4 bytes, otherwise 4 bytes are
                    // written.
                    case CommandRecord.CommandCode.lockNVM:
                        if (cr.data == null)
                        {
                            Execute(cr, 0, 4);
                        }
                        else
                        {
                            Execute(cr, 4, 0);
                        }
                        break;
                    // writeProtectedNVM and every code without its own case are routed by GetCat;
                    // each fixed category lXlY is sent as Execute(cr, X, Y), so l1l5 sends one
                    // byte and expects five.
                    case CommandRecord.CommandCode.writeProtectedNVM:         // cannot be Origa1
                    default:
                        switch (cr.GetCat())
                        {
                            case CommandRecord.CommandCat.l0l0:
                                Execute(cr, 0, 0);
                                break;
                            case CommandRecord.CommandCat.l0l1:
                                Execute(cr, 0, 1);
                                break;
                            case CommandRecord.CommandCat.l0l2:
                                Execute(cr, 0, 2);
                                break;
                            case CommandRecord.CommandCat.l0l3:
                                Execute(cr, 0, 3);
                                break;
                            case CommandRecord.CommandCat.l0l4:
                                Execute(cr, 0, 4);
                                break;
                            case CommandRecord.CommandCat.l0l8:
                                Execute(cr, 0, 8);
                                break;
                            case CommandRecord.CommandCat.l1l0:
                                Execute(cr, 1, 0);
                                break;
                            case CommandRecord.CommandCat.l1l1:
                                Execute(cr, 1, 1);
                                break;
                            case CommandRecord.CommandCat.l1l5:
                                Execute(cr, 1, 5);
                                break;
                            case CommandRecord.CommandCat.l2l0:
                                Execute(cr, 2, 0);
                                break;
                            case CommandRecord.CommandCat.l4l0:
                                Execute(cr, 4, 0);
                                break;
                            // The variable-length categories have their own handlers, which take
                            // the length from cr.data or from the answer.
                            case CommandRecord.CommandCat.l0ln:
                                Executel0ln(cr);
                                break;
                            case CommandRecord.CommandCat.lnl0:
                                Executelnl0(cr);
                                break;
                            case CommandRecord.CommandCat.lnl1:
                                Executelnl1(cr);
                                break;
                            case CommandRecord.CommandCat.l1ln:
                                Executel1ln(cr);
                                break;
                            case CommandRecord.CommandCat.tbd:
                                Executetbd(cr);
                                break;
                            // A category with no handler is reported as -9999 and marked ready
                            // without any I/O.
                            default:
                                cr.result = -9999;
                                cr.state = CommandRecord.CommandState.ready;
                                break;
                        }
                        break;
                }

                System.Diagnostics.Trace.WriteLine("result " + cr.result, ToString());

                // call here the callback
                if (cr.callback != null)
                {
                    // The callback runs on the worker thread, so code touching WPF controls in it
                    // must dispatch to the UI thread, and the next command waits until it returns.
                    cr.callback(cr);
                }
            }
            System.Diagnostics.Trace.WriteLine("exit worker thread", ToString());
        }


        //=================================================================
        // high level functions
        //=================================================================
        public void ReadNVM_MAC(bool user, UInt32 address, UInt32 len, CommandExecutedCallback cb, bool mac_verify)
        {
            // mac_verify takes precedence over user and selects the MAC-verified unprotected read;
            // the log line shows the range from 0 to len - 1 whatever address is.
            Log(string.Format("READ {1} NVM 0 - 0x{0:X4}", len - 1, user ? "unprotected" : "protected"), MessageType.info);
            CommandRecord cr = new CommandRecord();
            cr.data = Util.PopulateByteArray((int)len, 0);
            cr.address = address;
            cr.callback = cb;
            cr.state = CommandRecord.CommandState.wait;
            if (mac_verify)
            {
                cr.code = CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI;
            }
            else
            {
                cr.code = user ? CommandRecord.CommandCode.readUnprotectedNVM_GUI : CommandRecord.CommandCode.readProtectedNVM_GUI;
            }
            Send(cr);
        }
        /// <summary>
        /// Same as ReadNVM_MAC without the MAC variant: user picks the unprotected or the protected
        /// read.
        /// </summary>
        public void ReadNVM(bool user, UInt32 address, UInt32 len, CommandExecutedCallback cb)
        {
            Log(string.Format("READ {1} NVM 0 - 0x{0:X4}", len - 1, user ? "unprotected" : "protected"), MessageType.info);
            CommandRecord cr = new CommandRecord();
            cr.data = Util.PopulateByteArray((int)len, 0);
            cr.address = address;
            cr.code = user ? CommandRecord.CommandCode.readUnprotectedNVM_GUI : CommandRecord.CommandCode.readProtectedNVM_GUI;
            cr.callback = cb;
            cr.state = CommandRecord.CommandState.wait;
            Send(cr);
        }

        /// <summary>
        /// Streams an NVM read: sends readNVM with the selector from cr.data[0], hands each nvmData
        /// frame to the callback as it arrives, and on the closing readNVM echo merges all frames
        /// into cr.data from the first frame's address on.
        /// </summary>
        private void _command_readNVM(CommandRecord cr)
        {
            int rlen;
            int len = 0;
            // Frames are placed by their device address, so only addresses 0 to 1023 are kept;
            // bytes beyond that still reach the callback in their own frame.
            byte[] answer = new byte[1024];
            CommandExecutedCallback cb = cr.callback;
            bool success;
            int offset = 0;
            DateTime dt;
            // cr.data must hold the selector byte; it is read here, before cr.data is cleared.
            byte prot = cr.data[0];
            cr.address = 0;
            CommandRecord cr2 = new CommandRecord();
            // cr2 only carries the request frame; the caller's record cr receives the assembled
            // result.
            cr2.code = CommandRecord.CommandCode.readNVM; cr2.DataLength = 1; cr2.data = new byte[] { prot }; cr2.callback = cb;
            if (!_writeCommand(cr2))
            {
                cr.result = OC_WR_ERROR;
                cr.data = null;
                cr.state = CommandRecord.CommandState.ready;
                return;
            }
            success = false;
            dt = DateTime.Now;
            // The result stays OC_RD_PART until the closing readNVM frame arrives; the idle
            // timeout replaces it with OC_RD_ERROR.
            cr.result = OC_RD_PART;
            cr.data = null;
            cr.RawData = null;
            while (success == false)
            {
                CommandRecord cr1 = new CommandRecord();
                cr1.RawData = new byte[64];
                cr1.callback = cb;
                // A 10 ms pause precedes each read poll of up to 200 ms.
                System.Threading.Thread.Sleep(10);
                rlen = _readAnswer(64, cr1.RawData, 200);
                // Decoded before rlen is checked; after a timeout the fresh buffer is all zero.
                cr1.code = (CommandRecord.CommandCode)cr1.RawData[2];
                if (rlen > 0)
                {
                    if (cr1.code == CommandRecord.CommandCode.nvmData)
                    {
                        // A data frame needs the 7 header bytes plus at least one data byte;
                        // shorter frames are dropped without a callback.
                        if (rlen < 8) continue;
                        // The idle timer restarts on each data frame, so the 2000 ms limit counts
                        // from the last frame, not from the request.
                        dt = DateTime.Now;
                        // The three bytes from index 3 give the frame's NVM address; byte 6 holds
                        // its data count and the data starts at byte 7.
                        UInt32 rtadress = Util.ConvertBytes(cr1.RawData, 3, 3);

                        // offset stays 0 until a frame lands past address 0, so the first data
                        // frame fixes the start address of the result.
                        if (offset == 0)
                        {
                            cr.address = rtadress;
                        }
                        // offset keeps the highest end address seen, so frames that arrive out of
                        // order or overlap never lower it.
                        if (offset < rtadress + cr1.RawData[6])
                        {
                            offset = (int)(rtadress + cr1.RawData[6]);
                        }
                        cr1.address = rtadress;
                        cr1.data = new byte[cr1.RawData[6]];
                        for (int i = 0; i < cr1.RawData[6]; i++)
                        {
                            cr1.data[i] = cr1.RawData[7 + i];
                            if ((rtadress + i) < answer.Length)
                                answer[rtadress + i] = cr1.RawData[7 + i];
                        }

                        // len sums the data bytes of all frames; with frames at 0x000 and 0x038 of
                        // 56 bytes each, the result is the 112 bytes from address 0.
                        len += cr1.RawData[6];
                        cr1.result = OC_SUCCESS;

                        // Each frame is reported on its own, with its own address and data, so the
                        // caller can follow progress.
                        cb(cr1);
                    }
                    else if (cr1.RawData[2] == (byte)CommandRecord.CommandCode.readNVM)
                    {
                        // The device ends the stream by echoing readNVM; that frame is kept as
                        // cr.RawData.
                        success = true;
                        cr.result = OC_SUCCESS;
                        // Takes len bytes of the image starting at the first frame's address.
                        cr.data = answer.Skip((int)cr.address).Take(len).ToArray();
                        cr.RawData = cr1.RawData;
                    }
                    else
                    {
                        Log(string.Format("unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed", cr1.RawData[2], (byte)CommandRecord.CommandCode.nvmData, (byte)CommandRecord.CommandCode.readNVM), MessageType.error);
                        cr1.result = OC_RD_ERROR;
                        cb(cr1);
                    }
                }
                // More than 1000 * debugFactor ms since the request or the last data frame ends
                // the read with OC_RD_ERROR and no data, since cr.data was cleared earlier.
                if (DateTime.Now.Subtract(dt).TotalMilliseconds > 1000 * debugFactor)
                {
                    cr.result = OC_RD_ERROR;
                    break;
                }
            }
            cr.state = CommandRecord.CommandState.ready;
        }

        // main read command. 
        private void _readNVM(CommandRecord cr)
        {

            // Reads a whole NVM area for the GUI: sends readNVM with a selector derived from the
            // code, places the nvmData frames by address and, on the closing readNVM echo, returns
            // the bytes from the first frame's address on. A misaligned frame abandons the
            // attempt, sends a sync and restarts from the request.
            uint adr = cr.address;
            int rlen;
            int len = 0;
            int offset = 0;
            bool success = false;
            bool misaligned = false;
            int repeatMisaligned = 3;

            // Selector sent as the single data byte of the request: 0 unprotected, 1 protected, 2
            // unprotected with MAC verify.
            byte prot = 0;
            switch (cr.code)
            {
                case CommandRecord.CommandCode.readUnprotectedNVM_GUI: prot = 0; break;
                case CommandRecord.CommandCode.readProtectedNVM_GUI: prot = 1; break;
                case CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI: prot = 2; break;
            }

            do
            {
                // After this decrement the counter is 2, 1, 0 and then -1; a resync is allowed
                // while it is not negative, so three resyncs give at most four attempts.
                repeatMisaligned--;
                CommandRecord cr2 = new CommandRecord();
                cr2.code = CommandRecord.CommandCode.readNVM; cr2.DataLength = 1; cr2.data = new byte[] { prot }; cr2.callback = cr.callback;
                if (!_writeCommand(cr2))
                {
                    cr.result = OC_WR_ERROR;
                    cr.data = null;
                    cr.state = CommandRecord.CommandState.ready;
                    return;
                }
                success = false;
                DateTime dt = DateTime.Now;
                cr.RawData = null;
                // A fresh 1024-byte image per attempt keeps frames of an abandoned attempt out of
                // the result.
                byte[] answer = new byte[1024];
                cr.address = 0;
                // Each request counts its own frames, so a resent read starts its block afresh.
                len = 0;
                offset = 0;
                CommandRecord cr1 = null;
                while (success == false)
                {
                    cr1 = new CommandRecord();
                    cr1.RawData = new byte[64];
                    cr1.callback = cr.callback;
                    System.Threading.Thread.Sleep(10);
                    rlen = _readAnswer(64, cr1.RawData, 200);
                    if (rlen > 0)
                    {
                        // Frames here are checked in the layout their own code selects, with or
                        // without address bytes; any failing frame ends this attempt.
                        misaligned = IsMisaligned(cr1.RawData, false);
                        if (misaligned)
                        {
                            break;
                        }
                        if (cr1.RawData[2] == (byte)CommandRecord.CommandCode.nvmData)
                        {
                            // Frames too short to hold data are reported to the callback as
                            // OC_RD_ERROR and skipped; the read goes on and the idle timer keeps
                            // running.
                            if (rlen < 8)
                            {
                                cr1.result = OC_RD_ERROR;
                                cr.callback(cr1);
                                continue;
                            }
                            dt = DateTime.Now;
                            uint rtadress = Util.ConvertBytes(cr1.RawData, 3,3);
                            // Frames that would write past the 1024-byte image or read past the
                            // 64-byte buffer are skipped the same way; a frame at 1000 with 30
                            // bytes ends at 1030 and is rejected.
                            if (rtadress + cr1.RawData[6] > (uint)answer.Length || 7 + cr1.RawData[6] > cr1.RawData.Length)
                            {
                                cr1.result = OC_RD_ERROR;
                                cr.callback(cr1);
                                continue;
                            }

                            // The first accepted frame fixes the start address of the result, as
                            // in _command_readNVM.
                            if (offset == 0)
                            {
                                cr.address = rtadress;
                            }
                            if (offset < rtadress + cr1.RawData[6])
                            {
                                offset = (int)(rtadress + cr1.RawData[6]);
                            }
                            for (int i = 0; i < cr1.RawData[6]; i++)
                            {
                                answer[rtadress + i] = cr1.RawData[0x7 + i];
                            }

                            // Unlike _command_readNVM, good frames are not passed to the callback;
                            // only rejected ones are.
                            len += cr1.RawData[6];
                        }
                        else if (cr1.RawData[2] == (byte)CommandRecord.CommandCode.readNVM)  // readFinished
                        {
                            success = true;
                        }
                        else
                        {
                            Log(string.Format("unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed", cr1.RawData[2], (byte)CommandRecord.CommandCode.nvmData, (byte)CommandRecord.CommandCode.readNVM), MessageType.error);
                            cr1.result = OC_RD_ERROR;
                            cr.callback(cr1);
                        }
                    }
                    // 1000 * debugFactor ms without a data frame ends the attempt without success.
                    if (DateTime.Now.Subtract(dt).TotalMilliseconds > 1000 * debugFactor)
                    {
                        break;
                    }
                }
                // A misaligned attempt with resyncs left syncs on the bad frame and starts over;
                // continue jumps to the while condition, which holds because misaligned is still
                // true.
                if (misaligned && repeatMisaligned >= 0)
                {
                    MisalignmentHandled(cr1);
                    continue;
                }
                // From here on the loop ends: the attempt finished, timed out or used up its
                // resyncs.
                misaligned = false;

                if (success)
                {
                    // A finished read is an error when it brought no data, fewer than 8 bytes, or
                    // a range past the image; 112 bytes from 0x000 pass and are copied out.
                    if (len == 0)
                    {
                        cr.result = OC_RD_ERROR;
                        cr.data = null;
                    }
                    else
                    {
                        if (len < 8 || (long)cr.address + len > answer.Length)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                        }
                        else
                        {
                            cr.data = new byte[len];
                            for (int i = 0; i < len; i++)
                            {
                                cr.data[i] = answer[cr.address + i];
                            }
                            cr.result = OC_SUCCESS;
                        }
                    }
                }
                else
                {
                    // A timeout or a fourth misaligned attempt ends here with no data.
                    cr.data = null;
                    cr.result = OC_RD_ERROR;
                }
            } while (misaligned);
            cr.state = CommandRecord.CommandState.ready;
        }

        /// <summary>
        /// Writes cr.data to NVM from cr.address in nvmData chunks, each carrying its target
        /// address and acknowledged before the next, then sends a finish command and checks its
        /// echo. A misaligned acknowledgement or finish answer restarts the whole write from the
        /// first chunk after a sync, up to three times; running out gives OC_WR_ERROR.
        /// </summary>
        void _writeNVM(CommandRecord cr)
        {

            int rlen;
            bool success = false;
            bool misaligned = false;
            int repeatMisaligned = 3;
            CommandRecord cr2 = null;

            do
            {
                repeatMisaligned--;
                byte[] answer = new byte[64];
                DateTime dt;
                success = false;
                int offset = 0;
                dt = DateTime.Now;
                // With empty data no chunk is sent, success stays false and the finish command is
                // skipped, leaving cr.result as it was.
                while (offset < cr.data.Length)
                {
                    // Chunks are at most 56 bytes: 130 bytes go out as 56, 56 and 18.
                    int l = Math.Min(cr.data.Length - offset, MAX_EXTENDED_PACKET_DATA_LENGTH);

                    cr2 = new CommandRecord();
                    cr2.data = new byte[l];
                    for (int i = 0; i < l; i++) cr2.data[i] = cr.data[offset + i];
                    cr2.DataLength = l;
                    cr2.code = CommandRecord.CommandCode.nvmData;
                    success = false;
                    // The address overload puts cr.address + offset into each frame, so three
                    // chunks from 0x0100 go to 0x0100, 0x0138 and 0x0170.
                    if (_writeCommand(cr2, (uint)(cr.address + offset)))
                    {
                        rlen = _readAnswer(64, answer, 1000);
                        // The answer, not the sent chunk, is what a resync looks at.
                        cr2.RawData = answer;

                        // Acknowledgements of nvmData carry no address, so they are checked in the
                        // short layout; a bad one ends this attempt before the success test.
                        misaligned = IsMisaligned(answer, true);
                        if (misaligned)
                        {
                            break;
                        }
                        // A chunk counts only with at least 7 bytes back and the nvmData code
                        // echoed; only then does offset advance.
                        if (rlen >= 7 && answer[2] == (byte)CommandRecord.CommandCode.nvmData)
                        {
                            offset += l;
                            success = true;
                        }
                    }
                    // Every chunk is followed by a 200 ms pause, acknowledged or not.
                    System.Threading.Thread.Sleep(200);
                    // A chunk that fails to write or is not acknowledged stops the write with
                    // OC_WR_ERROR, and no finish command is sent.
                    if (!success)
                    {
                        if (loggingActive)
                        {
                            logWindow.AddMessage(string.Format("WRITE NVM ERROR at 0x{0:X4}", (cr.address + offset)), MessageType.error);
                        }
                        cr.result = OC_WR_ERROR;

                        break;
                    }

                }
                if (success)                                           // if all nvmData commands were successful send the finish command with address of first nvmData
                {
                    cr2 = new CommandRecord();
                    // Origa1 finishes with programNVM_Origa1 when writing from address 0 and
                    // verifyNVM_Origa1 otherwise; other devices get the record's own code,
                    // writeNVM or writeNVM_with_MAC_verify, echoed back.
                    if (App.selectedOriga.IsOriga1)
                    {
                        cr2.code = cr.address == 0 ? CommandRecord.CommandCode.programNVM_Origa1 : CommandRecord.CommandCode.verifyNVM_Origa1;
                    }
                    else
                    {
                        cr2.code = cr.code;
                    }
                    cr2.data = null;
                    if (_writeCommand(cr2))
                    {
                        cr2.RawData = new byte[64];
                        // The finish command gets 2000 ms for its answer.
                        rlen = _readAnswer(64, cr2.RawData, 2000);   // wait for answer of the finish command
                        // A missing answer leaves the fresh buffer's length byte at 0, which fails
                        // the check and leads to a resync rather than OC_WR_ERROR.
                        misaligned= IsMisaligned(cr2.RawData, false);
                        if (!misaligned)
                        {
                            // Success needs at least 7 bytes and the echo of the finish code.
                            if (rlen >= 7 && cr2.RawData[2] == (byte)cr2.code)
                            {
                                cr.result = OC_SUCCESS;
                                if (loggingActive)
                                {
                                    logWindow.AddMessage("WRITE NVM FINISHED", MessageType.info);
                                }
                            }
                            else if (IsErrorAnswer(cr2.RawData))
                            {
                                // A device error answer is passed up as OC_SUCCESS with code error
                                // and the cause byte from RawData[4] as data, the same convention
                                // Execute and Executelnl0 use.
                                cr.result = OC_SUCCESS;
                                cr.code = CommandRecord.CommandCode.error;
                                cr.data = new byte[] { cr2.RawData[4] };
                            }
                            else
                            {
                                // Any other answer is OC_WR_ERROR; the log tells an unexpected
                                // frame from no answer at all.
                                if (rlen > 0)
                                {
                                    if (loggingActive)
                                    {
                                        logWindow.AddMessage(string.Format("Unexpected answer CMD=0x{0:X2}, L=0x{1:X2}. Expected command 0x{2:X2}", cr2.RawData[2], rlen, (int)cr2.code), MessageType.error);
                                    }
                                    cr.result = OC_WR_ERROR;
                                }
                                else
                                {
                                    if (loggingActive)
                                    {
                                        logWindow.AddMessage("read timeout / no answer", MessageType.error);
                                    }
                                    cr.result = OC_WR_ERROR;
                                }
                            }
                        }
                    }
                    else
                    {
                        // misaligned is false here, because success required every chunk to be
                        // acknowledged; a failed finish write is OC_WR_ERROR.
                        if (!misaligned)
                        {
                            if (loggingActive)
                            {
                                logWindow.AddMessage("WRITE NVM ERROR", MessageType.error);
                            }
                            cr.result = OC_WR_ERROR;
                            success = false;
                        }
                    }
                }
                // MisalignmentHandled uses cr2.code to pick the layout, so chunk acknowledgements
                // (code nvmData) are checked without address bytes and the finish answer by its
                // own code.
                if (misaligned && repeatMisaligned >= 0)
                {
                    MisalignmentHandled(cr2);
                    continue;
                }
                else
                {
                    // Resyncs used up: the write failed.
                    if (misaligned)
                    {
                        // The write has already been sent but the last answer was still
                        // misaligned, so it is reported as failed.
                        cr.result = OC_WR_ERROR;
                    }
                    misaligned = false;
                }
            } while (misaligned);
        }

        //=================================================================
        // low level functions
        //=================================================================
        bool _writeCommand(byte[] cmd)
        {
            // Writes an already framed byte array as it is; the sync frame, built by hand in
            // MisalignmentHandled, goes out this way.
            _log(cmd, cmd.Length, false);
            // OC_Write packs an error code into the upper 16 bits of its result and the byte count
            // into the lower 16, as the error message splits it.
            UInt32 ret = OCommDll.OC_Write((ushort)cmd.Length, cmd);
            if (checkReturnValue(ret) == false)
            {
                if (loggingActive)
                {
                    logWindow.AddMessage(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}", (ret >> 16), ret & 0xFFFF, cmd.Length), MessageType.error);
                }
                return false;
            }
            return true;
        }

        bool _writeCommand(CommandRecord cr)
        {
            // exec the protocol build operation to get correct header adresse, len, and crc
            cr.BuildCommand();
            // The command code is logged before the raw frame, so the log pairs each frame with
            // its name.
            _log(cr.code);
            _log(cr.RawData, cr.RawData.Length, false);
            UInt32 ret = OCommDll.OC_Write((ushort)cr.RawData.Length, cr.RawData);
            if (checkReturnValue(ret) == false)
            {
                if (loggingActive)
                {
                    logWindow.AddMessage(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}", (ret >> 16), ret & 0xFFFF, cr.RawData.Length), MessageType.error);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used by _writeNVM so each nvmData chunk carries the NVM address it is written to.
        /// </summary>
        bool _writeCommand(CommandRecord cr, UInt32 offset)
        {
            // exec the protocol build operation to get correct header adresse, len, and crc
            cr.BuildCommand(offset);
            _log(cr.code);
            _log(cr.RawData, cr.RawData.Length, false);
            UInt32 ret = OCommDll.OC_Write((ushort)cr.RawData.Length, cr.RawData);
            if (checkReturnValue(ret) == false)
            {
                if (loggingActive)
                {
                    logWindow.AddMessage(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}", (ret >> 16), ret & 0xFFFF, cr.RawData.Length), MessageType.error);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls OC_Read until it reports data or timeout ms have passed, retrying a failed poll at
        /// once with no pause; returns the byte count, 0 on timeout.
        /// </summary>
        int _readAnswer(ushort len, byte[] b, int timeout)
        {
            int l = 0;
            DateTime t = DateTime.Now;
            double ms = 0;
            while (ms < timeout)
            {
                UInt32 rl = OCommDll.OC_Read(len, b);
                if (checkReturnValue(rl))
                {

                    if (fullPacketLog)
                    {
                        _log(b, l, true);
                    }
                    else
                    {
                        _log(b, b[1], true);
                    }
                    // Any frame with the error code is decoded into the log by logError; it is
                    // still returned to the caller for its own handling.
                    if (b[2] == (byte)CommandRecord.CommandCode.error) logError(b);

                    // The lower 16 bits of the OC_Read result are the byte count.
                    l = (int)(rl & 0xFFFF);
                    break;
                }
                ms = DateTime.Now.Subtract(t).TotalMilliseconds;
            }
            // The cap is 59 + 5 = 64, the size of every buffer passed in.
            if (l > MAX_STANDARD_PACKET_DATA_LENGTH + 5) l = MAX_STANDARD_PACKET_DATA_LENGTH + 5;
            return l;
        }

        /// <summary>
        /// Writes the frame checksum at index length byte - 1: the XOR of the code byte and each
        /// byte after it up to that index. For a 6-byte frame it stores cmd[2] ^ cmd[3] ^ cmd[4] in
        /// cmd[5], the same value MisalignmentHandled computes by hand.
        /// </summary>
        private void _setCRC(byte[] cmd)
        {
            int l = cmd[1] - 3;
            byte crc = cmd[2];
            for (int i = 1; i < l; i++)
            {
                crc = (byte)(crc ^ cmd[2 + i]);
            }
            cmd[2 + l] = crc;
        }

        /// <summary>
        /// True only for a zero error code and a nonzero count: 0x00000040 passes, while 0x00000000
        /// (nothing transferred) and 0x00030000 fail.
        /// </summary>
        private bool checkReturnValue(UInt32 val)
        {
            if (((val >> 16) == 0) && ((val & 0xFFFF) != 0))  // one -> means no data processed)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes a device error frame for the log: byte 4 holds the cause and byte 5 the command
        /// that failed.
        /// </summary>
        private void logError(byte[] answer)
        {
            if (!loggingActive) return;
            CommandRecord.CommandCode cmd = (CommandRecord.CommandCode)answer[5];
            switch (answer[4])
            {
                case 0xff: logWindow.AddMessage("ERROR: generic error occurred by " + cmd.ToString(), MessageType.error); break;
                case 0xFE: logWindow.AddMessage("ERROR: command not allowed by " + cmd.ToString(), MessageType.error); break;
                case 0xFD: logWindow.AddMessage("ERROR: unknown command by " + cmd.ToString(), MessageType.error); break;
                case 0xFC: logWindow.AddMessage("ERROR: command execution failed by " + cmd.ToString(), MessageType.error); break;
                default: logWindow.AddMessage("ERROR: unknown error occurred by " + cmd.ToString(), MessageType.error); break;
            }
        }

        private void _log(CommandRecord.CommandCode code)
        {
            if (!loggingActive) return;
            logWindow.AddMessage("*** " + code.ToString() + "***", MessageType.info);
        }

        /// <summary>
        /// Hex dump of up to len bytes, never reading past the array, tagged as input or output.
        /// </summary>
        private void _log(byte[] b, int len, bool input)
        {
            if (!loggingActive) return;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Math.Min(len, b.Length); i++)
            {
                if (i > 0)
                {
                    sb.Append(string.Format(" {0:X2}", b[i]));
                }
                else
                {
                    sb.Append(string.Format("{0:X2}", b[i]));
                }
            }
            logWindow.AddMessage(sb.ToString(), input ? MessageType.input : MessageType.output);
        }

        /// <summary>
        /// Scans for the first nonzero byte and returns its index + 1 if it is 0xFF, otherwise 0.
        /// For 00 00 FF ... it returns 3 and MisalignmentHandled sends 2; a result of 0 wraps to a
        /// sync position of 0xFF there.
        /// </summary>
        private byte CalcSyncPos(byte[] lastData)
        {
            for (byte i = 0; i < lastData.Length; i++)
            {
                if (lastData[i] != 0)          // 0 needed as filler up to 64 bytes
                {
                    if (lastData[i] == 0xFF)   // FF needed as we don't know what was transmitted last
                    {
                        return (byte)(i + 1);
                    }
                    else
                        break;
                }
            }
            return 0x0; // 0 means failure
        }

        /// <summary>
        /// The handlers use this to turn device error frames into a result with code error, and
        /// MisalignmentHandled uses it to skip the resync for them.
        /// </summary>
        private bool IsErrorAnswer(byte[] data)
        {
            // Counts as an error answer when the frame, as long as its length byte says, fits in the
            // buffer.
            if (data[2] == (byte)CommandRecord.CommandCode.error && data[1] <= data.Length)
            {
                // error answer && not misaligned
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when the length byte lies in 5..64, equals the length implied by the
        /// data-length byte, and the last byte equals the XOR from the code byte up to it. A short
        /// frame with data length 1 must have length 6 and carry cmd[2] ^ cmd[3] ^ cmd[4] at index
        /// 5; a zero-filled buffer fails at once.
        /// </summary>
        private bool IsMisaligned(byte[] data, bool noOffset)
        {
            int len = data[POS_LEN];                  // record length

            int datalen = data[POS_DATALEN];                    // data length                       
            int idx = datalen + 5;       // last data idx
            // With noOffset false and an address-carrying code, three address bytes move the data
            // length to byte 6 and add 3 to the expected length.
            if (!noOffset && CommandRecord.WithOffset(data[POS_CODE]))
            {
                datalen = data[POS_DATALEN + 3];             // data length
                idx = datalen + 5 + 3;        // last data idx
            }
            bool ret = true;
            if (len >= 5 && len <= 64 && len == idx)
            {
                byte crc = 0;
                for (int i = POS_CODE; i < idx - 1; i++)
                {
                    crc ^= data[i];
                }
 
                if (data[idx - 1] == crc)
                {
                    // len is inside expected range, len is same as last data idx, checksum is ok        
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns true when it sent a sync, which happens for a frame that is not a device error
        /// answer but fails the length and checksum check. The sync frame carries the position of
        /// the first 0xFF found in the bad frame.
        /// </summary>
        private bool MisalignmentHandled(CommandRecord cr)
        {
            if (IsErrorAnswer(cr.RawData))
            {
                return false;           // do not handle misalignment in error cases
            }
            // Records with code nvmData are checked in the short layout; others in the layout the
            // frame's code selects.
            bool ret = IsMisaligned(cr.RawData, cr.code == CommandRecord.CommandCode.nvmData);
            if (ret)
            {
                // send sync command
                byte[] cmd = new byte[LEN_SYNCCMD];
                cmd[POS_LEN] = LEN_SYNCCMD;
                cmd[POS_CODE] = (byte)CommandRecord.CommandCode.syncFrame;    // command code for syncpos command
                cmd[POS_DATALEN] = 1;
                cmd[POS_DATA] = (byte)(CalcSyncPos(cr.RawData) - 1);                   // syncpos position
                // Same XOR as _setCRC over bytes 2 to 4.
                cmd[POS_DATA + 1] = (byte)(cmd[2] ^ cmd[3] ^ cmd[4]);           // crc
                _writeCommand(cmd);
                cmd = new byte[64];
                // The reply to the sync is read into a scratch buffer with a 100 ms timeout and
                // dropped, so it is not taken as the answer of the repeated command.
                _readAnswer(64, cmd, 100);
            }
            return ret;
        }
        /// <summary>
        /// slen is the number of data bytes sent, rlen the number expected back. The loop repeats
        /// the whole write and read only after MisalignmentHandled sent a sync, and as in
        /// Executel1ln only once: a second misaligned answer ends with OC_RD_ERROR. A continue in a
        /// do-while jumps to the condition, so every other continue ends the loop with the result
        /// already set.
        /// </summary>
        void Execute(CommandRecord cr, int slen, int rlen)
        {
            // l first holds the received byte count and later the number of data bytes copied out.
            int l = 0;
            int tmo = DefaultTimeout;
            bool success = true;
            int retry = 2;
            // detectUID waits 2 × and performAuthentication 3 × DefaultTimeout, 2000 and 3000 ms
            // by default.
            switch (cr.code)
            {
                case CommandRecord.CommandCode.detectUID:
                    tmo = 2 * DefaultTimeout;
                    break;
                case CommandRecord.CommandCode.performAuthentication:
                    tmo = 3 * DefaultTimeout;
                    break;
            }
            do
            {
                success = true;
                // Reset on every pass so a repeated send frames the same slen bytes.
                cr.DataLength = slen;
                cr.BuildCommand();
                if (_writeCommand(cr))
                {
                    // Send-only records end after a successful write, without reading an answer.
                    if (cr.sendOnly)
                    {
                        cr.result = OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                        return;
                    }
                    cr.RawData = new byte[64];
                    l = _readAnswer(64, cr.RawData, tmo);
                    // Only an answer of 5 or more bytes can trigger a resync; shorter ones are
                    // judged below.
                    if (l >= 5 && MisalignmentHandled(cr))
                    {
                        success = false;
                        if (--retry <= 0)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            success = true;
                        }
                        continue;
                    }
                    if (l < 5)
                    {
                        // A 4-byte answer is accepted only when no data is expected (rlen 0) and
                        // then ends as OC_SUCCESS with no data; anything else under 5 bytes is
                        // OC_RD_ERROR.
                        if (!(l == 4 && rlen == 0))
                        {
                            cr.result = OC_RD_ERROR;
                            cr.RawData = null;
                            continue;
                        }
                    }
                    if (l > 4)
                    {
                        // The data count is the answer's data-length byte when it is below the
                        // received length, else 60: with 10 bytes received and a data length of 4,
                        // l becomes 4; with a data length of 12 it becomes 60.
                        if (cr.RawData[POS_DATALEN] < l)
                        {
                            l = cr.RawData[POS_DATALEN];
                        }
                        else
                        {
                            l = 60;
                        }

                        // Error answers report OC_SUCCESS with the code error and the error payload
                        // (cause, command) in data.
                        if (IsErrorAnswer(cr.RawData))
                        {
                            // For an error frame the data-length byte alone decides how much is
                            // copied.
                            l = cr.RawData[3]; 
                            cr.result = OC_SUCCESS;
                            cr.code = CommandRecord.CommandCode.error;
                        }
                        else
                        {
                            // An answer carrying another command's code is OC_WRONG_ANSWER.
                            if (cr.RawData[2] != (byte)cr.code)
                            {
                                cr.result = OC_WRONG_ANSWER;
                            }
                            else
                            {
                                // With the Debug setting, at least rlen data bytes pass; otherwise
                                // the count must be exactly rlen, so expecting 4 and getting 5
                                // succeeds only under Debug.
                                if (Origa2.Properties.Settings.Default.Debug)
                                {
                                    if (rlen <= l)
                                    {
                                        cr.result = OC_SUCCESS;
                                    }
                                    else
                                    {
                                        cr.result = OC_WRONG_ANSWER;
                                    }

                                }
                                else
                                {
                                    if (rlen == l)
                                    {
                                        cr.result = OC_SUCCESS;
                                    }
                                    else
                                    {
                                        cr.result = OC_WRONG_ANSWER;
                                    }
                                }
                            }
                        }
                        // Data is copied from POS_DATA even for a wrong answer, so callers can
                        // inspect what came back.
                        cr.data = new byte[l];
                        for (int i = 0; i < l; i++)
                        {
                            cr.data[i] = cr.RawData[POS_DATA + i];
                        }
                    }
                    else
                    {
                        cr.result = OC_SUCCESS;
                        cr.data = null;
                    }
                }
                else
                {
                    // A failed write is not retried: success is still true, so the loop ends.
                    cr.result = OC_WR_ERROR;
                }
            } while (!success);
        }
        /// <summary>
        /// Sends one data byte and accepts a reply of any length, whose data-length byte decides
        /// how many bytes land in cr.data. Runs at most twice, and the second pass happens only
        /// after a resync.
        /// </summary>
        void Executel1ln(CommandRecord cr)
        {
            int retry = 2;
            while (retry-- > 0)
            {
                int l = 0;
                cr.DataLength = 1;
                cr.BuildCommand();
                if (_writeCommand(cr))
                {
                    if (cr.sendOnly)
                    {
                        cr.result = OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                        return;
                    }
                    cr.RawData = new byte[64];
                    l = _readAnswer(64, cr.RawData, DefaultTimeout);
                    // Called on every answer, including one after a timeout; a frame that fails
                    // the check leads to a sync and the second pass, and failing again gives
                    // OC_RD_ERROR.
                    if (MisalignmentHandled(cr))
                    {
                        if (retry <= 0)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else
                    {

                        if (l < 5)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        // Switching cr.code to error makes the code comparison below succeed, so a
                        // device error comes back as OC_SUCCESS with code error and the error
                        // payload in data.
                        if (IsErrorAnswer(cr.RawData))
                        {
                            cr.code = CommandRecord.CommandCode.error;
                        }
                        if (cr.RawData[2] != (byte)cr.code)
                        {
                            cr.result = OC_WRONG_ANSWER;
                        }
                        else
                        {
                            cr.result = OC_SUCCESS;
                        }
                        // The length comes from byte 3: a data-length byte of 5 copies RawData[4]
                        // to RawData[8].
                        l = cr.RawData[3];
                        cr.data = new byte[l];
                        for (int i = 0; i < l; i++)
                        {
                            cr.data[i] = cr.RawData[4 + i];
                        }
                        return;
                    }
                }
                else
                {

                    cr.result = OC_WR_ERROR;
                    return;
                }
            }
        }
        /// <summary>
        /// Same as Executel1ln, with no data sent. Unlike the other handlers, a failed write does
        /// not return: the loop writes once more, and a second failure leaves OC_WR_ERROR.
        /// </summary>
        void Executel0ln(CommandRecord cr)
        {
            int retry = 2;
            while (retry-- > 0)
            {
                int l = 0;
                cr.DataLength = 0;
                cr.BuildCommand();
                if (_writeCommand(cr))
                {
                    if (cr.sendOnly)
                    {
                        cr.result = OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                        return;
                    }
                    cr.RawData = new byte[64];
                    l = _readAnswer(64, cr.RawData, DefaultTimeout);
                    if (MisalignmentHandled(cr))
                    {
                        if (retry <= 0)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else
                    {

                        if (l < 5)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        if (IsErrorAnswer(cr.RawData))
                        {
                            cr.code = CommandRecord.CommandCode.error;
                        }
                        if (cr.RawData[2] != (byte)cr.code)
                        {
                            cr.result = OC_WRONG_ANSWER;
                        }
                        else
                        {
                            cr.result = OC_SUCCESS;
                        }
                        l = cr.RawData[3];
                        cr.data = new byte[l];
                        for (int i = 0; i < l; i++)
                        {
                            cr.data[i] = cr.RawData[4 + i];
                        }
                        return;
                    }
                }
                else
                {

                    cr.result = OC_WR_ERROR;
                }
            }
        }
        /// <summary>
        /// Sends all of cr.data, which must not be null, and expects only an acknowledgement; the
        /// answer decides the result, and cr.data is cleared unless the code is odcVerify or an
        /// error came back.
        /// </summary>
        void Executelnl0(CommandRecord cr)
        {
            int retry = 2;
            while (retry-- > 0)
            {
                int l = 0;
                cr.DataLength = cr.data.Length;
                cr.BuildCommand();
                if (_writeCommand(cr))
                {
                    cr.RawData = new byte[64];
                    l = _readAnswer(64, cr.RawData, DefaultTimeout);
                    if (MisalignmentHandled(cr))
                    {
                        if (retry <= 0)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else
                    {
                        if (l < 4)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        // The result set here is replaced by the code check below in every case;
                        // for odcVerify this branch keeps the sent bytes in cr.data.
                        if ((byte)cr.code == (byte)CommandRecord.CommandCode.odcVerify)
                        {
                            cr.result = OC_SUCCESS;
                        }
                        else
                        {
                            cr.data = null;
                        }
                        // An error answer leaves only its cause byte in data and, through the code
                        // switch, ends as OC_SUCCESS.
                        if (IsErrorAnswer(cr.RawData))
                        {
                            cr.code = CommandRecord.CommandCode.error;
                            cr.data = new byte[] { cr.RawData[4] };
                        }
                        if (cr.RawData[2] == (byte)cr.code)
                        {
                            cr.result = OC_SUCCESS;

                            return;
                        }
                        else
                        {
                            cr.result = OC_WRONG_ANSWER;
                            return;
                        }
                    }
                }
                else
                {

                    cr.result = OC_WR_ERROR;
                    return;
                }
            }
        }
        /// <summary>
        /// Sends all of cr.data, which must not be null, and expects an answer of at least 6 bytes;
        /// on a matching code, the byte at RawData[4] becomes cr.data.
        /// </summary>
        void Executelnl1(CommandRecord cr)
        {
            int retry = 2;
            while (retry-- > 0)
            {
                int l = 0;
                cr.DataLength = cr.data.Length;
                cr.BuildCommand();
                if (_writeCommand(cr))
                {
                    cr.RawData = new byte[64];
                    l = _readAnswer(64, cr.RawData, DefaultTimeout);
                    if (MisalignmentHandled(cr))
                    {
                        if (retry <= 0)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else
                    {
                        if (l < 6)
                        {
                            cr.result = OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        cr.data = null;
                        if (IsErrorAnswer(cr.RawData))
                        {
                            // As in the other handlers, switching to the error code makes the
                            // comparison pass, so an error answer ends as OC_SUCCESS with its
                            // cause byte as data.
                            cr.code = CommandRecord.CommandCode.error;
                        }
                        if (cr.RawData[2] == (byte)cr.code)
                        {
                            cr.result = OC_SUCCESS;
                            cr.data = new byte[] { cr.RawData[4] }; // actual state options
                            return;
                        }
                        else
                        {
                            cr.result = OC_WRONG_ANSWER;
                            return;
                        }
                    }
                }
                else
                {

                    cr.result = OC_WR_ERROR;
                    return;
                }
            }
        }
        /// <summary>
        /// Category tbd sends nothing and is reported as OC_WRONG_ANSWER.
        /// </summary>
        void Executetbd(CommandRecord cr)
        {
            cr.result = OC_WRONG_ANSWER;
        }
    }
}
