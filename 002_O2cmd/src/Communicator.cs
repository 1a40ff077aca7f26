/*
 * Drives a USB device through the native OCommDLL.dll functions: it opens the link, picks one of
 * two chips and turns CommandRecord requests into framed writes and reads. ExecuteCommand sends
 * each request either to a special routine or, by its command category, to Execute or one of the
 * Execute* variants. Each of these builds the frame, writes it with _writeCommand, reads the reply
 * with _readAnswer and checks the frame with IsMisaligned, sending a resync frame and retrying
 * when the reply is garbled. NVM reads gather chunk replies into a 1024-byte buffer until a
 * closing readNVM frame arrives, and NVM writes send chunks of at most 56 bytes followed by a
 * closing command. Open must succeed before Select does anything, and the static _connected flag
 * and DefaultTimeout are shared by every instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Origa2;
using System.Diagnostics;

namespace O2cmd
{
    /// <summary>
    /// Holds one device link. Every reply is read into a 64-byte buffer whose byte 1 is the frame
    /// length CL, byte 2 the command code and byte 3 the data length. The data starts at byte 4 and
    /// the last byte is the XOR of bytes 2 up to the one before it. Frames with an offset instead
    /// carry a 3-byte offset in bytes 3 to 5, the data length in byte 6 and the data from byte 7.
    /// </summary>
    class Communicator
    {
        /// <summary>
        /// P/Invoke bindings to the native DLL, plus the status codes it returns. OC_Read and
        /// OC_Write pack their result into 32 bits, with an error in the upper 16 bits and the
        /// number of bytes moved in the lower 16, which checkReturnValue decodes.
        /// </summary>
        public class OCommDll
        {
            public const int MAX_FRAME_DATA_LENGTH = 61;
            public const int MAX_STANDARD_PACKET_DATA_LENGTH = 59;
            /// <summary>
            /// Used by _writeNVM as the chunk size, so an NVM write of 130 bytes goes out as chunks
            /// of 56, 56 and 18 bytes.
            /// </summary>
            public const int MAX_EXTENDED_PACKET_DATA_LENGTH = 56;

            public const int OC_SUCCESS      = 0;   // function succeeds
            public const int OC_NODEVICE     = 1;   // USB device not exists
            public const int OC_RD_ERROR     = 2;   // Read error (time-out for example)
            public const int OC_WR_ERROR     = 3;   // Write error (time-out for example)
            public const int OC_OPEN_ERROR   = 4;   // Open device error (Not exists, or other process using this device)

            public const int OC_EMPTY        = 17;  // Nothing read ( receive buffer is empty when function "OC_Read" is called)

            public const int OC_RD_PART      = 18;  // Not all bytes read ( For example, 100 bytes needed, but only 11 received)

            public const int OC_BUSY         = 33;  // Not read yet  ( means the function "OC_Write" was not called before)

            public const int OC_WRONG_ANSWER = 48;  // received response data does not match expected result   

            public const UInt32 OC_MAX_LENGTH = 1024;

            // Other global variables
            private const UInt32 OC_FLAG_SIMULATE = 0x00000001;  // if use simulate mode

            // Import dlls functions

            // Open the USB device with vendor and Product ID and Interface number
            [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 OC_Open(ushort vid, ushort pid, ushort ifNumber);

            // This function close the USB device which has be opened by OC_Open
            [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 OC_Close();

            // Read length bytes from USB device and store to data
            [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 OC_Read(UInt16 length, byte[] s);

            // Write length bytes in data to USB device
            [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 OC_Write(UInt16 length, byte[] s);

            // Set some mode of operation. For example Simulation mode (OC_SIMULATE)
            [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
            public static extern void OC_Set(UInt32 flag);
        }

        // global variables & properties

        static private bool _connected;
        /// <summary>
        /// Static, so a change affects every instance. It is the wait in milliseconds for a reply
        /// in Execute and the Execute* variants, and the idle limit between NVM data chunks. Each
        /// constructor call sets it back to 1000.
        /// </summary>
        public static int DefaultTimeout { get; set; }
        /// <summary>
        /// Chip index of the last Select that succeeded, or -1 when none is known. The constructor,
        /// Open and detectUID reset it, so the next Select sends the SELECT frame again.
        /// </summary>
        int lastIndex;

        /// <summary>
        /// Because _connected and DefaultTimeout are static, creating an instance resets them for
        /// all instances.
        /// </summary>
        public Communicator()
        {
            _connected = false;
            DefaultTimeout = 1000;
            lastIndex = -1;
        }

        /// <summary>
        /// Returns true when the link is open after the call. It returns false if the DLL cannot be
        /// used or OC_Open does not return OC_SUCCESS.
        /// </summary>
        public bool Open()
        {
            try
            {
                // Also works as a probe of the DLL: any exception here, such as the library not
                // being found, ends Open with false before OC_Open is tried. Flag 0 leaves
                // OC_FLAG_SIMULATE unset.
                OCommDll.OC_Set(0);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: cannot load the communication DLL \"OCommDLL.dll\"!" + "\n" + ex.Message + "\n------ Please check your environment!");
                return false;
            }

            Trace.WriteLine("OCommDLL.dll is loaded");

            // An existing link is kept as it is and lastIndex is left untouched, because this path
            // returns before the reset below.
            if (_connected)
            {
                Trace.WriteLine("OPEN : already connected!", ToString());
                return true;
            }

            // Arguments are vendor ID, product ID and interface number, in OC_Open's order.
            if (OCommDll.OC_Open(1600, 50, 2) == OCommDll.OC_SUCCESS)
            {
                Trace.WriteLine("OPEN : success", ToString());
                _connected = true;

            }
            else
            {
                Trace.WriteLine("OPEN : error", ToString());
            }
            // Reset even when opening failed, so no chip counts as selected after any attempt that
            // reaches OC_Open.
            lastIndex = -1;
            return _connected;
        }
        /// <summary>
        /// Always returns true. The value returned by OC_Close is not checked, and calling Close
        /// when not connected does nothing.
        /// </summary>
        public bool Close()
        {
            if (_connected)
            {
                OCommDll.OC_Close();
                Trace.WriteLine("CLOSE : success", ToString());
                _connected = false;
            }

            return true;
        }

        /// <summary>
        /// Only chips 0 and 1 exist. SELECT is sent only when index differs from the last
        /// successful select, so selecting the current chip again sends nothing and succeeds.
        /// </summary>
        public bool Select(int index)
        {
            bool result = false;

            // Fails without sending anything when the link is closed or the index is outside 0..1,
            // and lastIndex stays unchanged.
            if (!_connected || index < 0 || index > 1)
            {
                return false;
            }

            if (lastIndex != index)
            {

                // The SELECT frame carries a single data byte, the chip index. It has no case of
                // its own in ExecuteCommand, so the category of its code decides how it is sent
                // and how long the reply must be.
                CommandRecord cr = new CommandRecord(); 
                cr.code = CommandRecord.CommandCode.selectOriga;
                cr.data = new byte[] { (byte)index };
                CommandRecord answer = ExecuteCommand(cr);
                if (answer.result == OCommDll.OC_SUCCESS)
                {
                    lastIndex = index;
                    result = true;
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Fills in result, data, RawData and state of the record it is given and returns that same
        /// record. Results are the OC_* codes, or -9999 for a category that has no handler.
        /// </summary>
        public CommandRecord ExecuteCommand(CommandRecord cr)
        {

            int len;
            int i;

            // Codes with a special protocol come first. Every other code falls through to the
            // category switch, whose case names give the sent length and then the reply length,
            // with n meaning variable, as the Execute arguments show.
            switch (cr.code)
            {
                // xmcReset is sent with no data and no reply is read. Its result is 0 whatever the
                // write returned.
                case CommandRecord.CommandCode.xmcReset:
                    // special case first byte in data is 0x00
                    cr.DataLength = 0;
                    // The result of the write is not used here, and no reply is awaited.
                    _writeCommand(cr);
                    cr.state = CommandRecord.CommandState.ready;
                    cr.result = OCommDll.OC_SUCCESS;
                    cr.RawData = null;
                    cr.data = null;
                    break;

                case CommandRecord.CommandCode.detectUID:
                    // Answer-Len = 1
                    Execute(cr, 1, 1);
                    // A new search forgets the selected chip, so the next Select always sends.
                    lastIndex = -1;
                    break;

                // With no data, a 4-byte reply is expected. With data, 4 bytes are sent and an
                // empty reply is expected. lockNVM follows the same rule.
                case CommandRecord.CommandCode.tempThreshold: // 73
                    // Data-Len = 4
                    // set-A and set-B or NVM page (0-3)
                    if (cr.data == null)
                    {
                        Execute(cr, 0, 4);
                    }
                    else
                    {
                        Execute(cr, 4, 0);
                    }
                    break;


                // Streaming NVM read. cr.data[0] must hold the area byte, and each chunk is handed
                // to cr.callback as soon as it arrives.
                case CommandRecord.CommandCode.readNVM:
                    _command_readNVM(cr);
                    break;

                // Nothing is sent. A single frame that arrives on its own is read with a 10 ms
                // wait, and the record takes its command code from that frame.
                case CommandRecord.CommandCode.read_only:
                    cr.RawData = new byte[64];
                    len = _readAnswer(64, cr.RawData, 10);
                    cr.state = CommandRecord.CommandState.ready;

                    // A reply shorter than 3 bytes does not reach the command byte, so it is
                    // reported as read error 2.
                    if (len < 3)
                    {
                        cr.result = OCommDll.OC_RD_ERROR;
                        break;
                    }

                    cr.result = OCommDll.OC_SUCCESS;
                    cr.sendOnly = false;
                    // The record now carries whatever command the device sent, which may differ
                    // from read_only.
                    cr.code = (CommandRecord.CommandCode)cr.RawData[2];

                    
                    // total length without CL and Command is Len - 5
                    // L >  5 => DATA > 0
                    // L == 5 => DATA = 0
                    if (cr.RawData[1] > 5) // data
                    {
                        // At most 60, the bytes after the 4 header bytes of the 64-byte buffer.
                        cr.DataLength = Math.Min(cr.RawData[1] - 5, 60);
                        // Example: CL 9 gives DataLength 4, so bytes 4 to 7 of the frame are
                        // copied.
                        cr.data = new byte[cr.DataLength];
                        for (i = 0; i < cr.DataLength; i++)
                        {
                            cr.data[i] = cr.RawData[4 + i];
                        }
                    }
                    else
                    {
                        cr.DataLength = 0;
                        cr.data = null;
                    }
                    break;

                // Buffered NVM reads with up to three resyncs; the record comes back with the
                // whole area in data.
                case CommandRecord.CommandCode.readUnprotectedNVM_GUI:
                case CommandRecord.CommandCode.readProtectedNVM_GUI:
                case CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI:
                    _readNVM(cr);
                    break;

                // cr.data must hold the bytes to write and cr.address the start address in NVM.
                case CommandRecord.CommandCode.writeNVM:
                case CommandRecord.CommandCode.writeNVM_with_MAC_verify:
                    _writeNVM(cr);
                    break;

                case CommandRecord.CommandCode.lockNVM: // 0x56
                    if (cr.data == null)
                    {
                        Execute(cr, 0, 4);
                    }
                    else
                    {
                        Execute(cr, 4, 0);
                    }

                    break;

                // writeProtectedNVM has no case of its own and uses the category dispatch.
                case CommandRecord.CommandCode.writeProtectedNVM: // 0x55
                default:
                    // Categories come from cr.GetCat(). l0ln and l1ln take the reply length from
                    // the reply itself, while lnl0 and lnl1 send all of cr.data.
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

                    default:
                        // -9999 matches no ErrorText case, so it is shown as "unknown error code
                        // (-9999)".
                        cr.result = -9999;
                        cr.state = CommandRecord.CommandState.ready;
                        break;
                }
                break;
            }


            // Logged for every path, including failures, before the same record is returned.
            Trace.WriteLine("result " +  cr.result, ToString());

            return cr;
        }

        /// <summary>
        /// The codes 0 to 4 have fixed texts with their number written into the string, and the
        /// other known codes append the value. For example, 48 gives "unexpected command code in
        /// the answer (48)".
        /// </summary>
        public string ErrorText(int code)
        {
            String text;

            switch (code)
            {
                case OCommDll.OC_SUCCESS:
                    text = "success"; break;

                case OCommDll.OC_NODEVICE:
                    text = "no device connected (1)";
                    break;

                case OCommDll.OC_RD_ERROR:
                    text = "read error (2)";
                    break;

                case OCommDll.OC_WR_ERROR:
                    text = "write error (3)";
                    break;

                case OCommDll.OC_OPEN_ERROR:
                    text = "open error (4)";
                    break;

                case OCommDll.OC_WRONG_ANSWER:
                    text = "unexpected command code in the answer (" + code +  ")";
                    break;

                case OCommDll.OC_BUSY:
                    text = "data not written (" + code + ")";
                    break;

                case OCommDll.OC_RD_PART:
                    text = "not all bytes read (" + code + ")";
                    break;

                case OCommDll.OC_EMPTY:
                    text = "data not read (" + code + ")";
                    break;

                default:
                    text = "unknown error code (" + code + ")";
                    break;
            }

            return text;
        }

        public byte[] ReadNVM_MAC(bool user, uint address, uint len, bool mac_verify)
        {
            byte[] result = null;

            _logInfo( string.Format("READ {1} NVM 0 - 0x{0:X4}", len-1, (user ? "unprotected" : "protected")));

            CommandRecord cr = new CommandRecord();
            cr.data = Util.PopulateByteArray((int)len, 0x00);
            cr.address = address;
            cr.callback = null;
            cr.state = CommandRecord.CommandState.busy;
            if (mac_verify)
                cr.code = CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI;

            return result;
        }

        /// <summary>
        /// address indexes the unprotected area followed directly by the protected one, which is
        /// read only when isOriga2 is false. Example: with 200 unprotected and 100 protected
        /// bytes, address 150 and len 100 return bytes 150..199 of the first area, then 0..49 of
        /// the second.
        /// </summary>
        public byte[] ReadNVM(bool isOriga2, uint address, uint len)
        {
            // Stays null on any failed read, so null means either an error or an address past the
            // end of both areas.
            byte[] result = null;

            _logInfo(string.Format("READ {2} NVM 0x{0:X4} - 0x{1:X4}", address, address + len -1, (isOriga2 ? "ORIGA2" : "ORIGA ")));

            CommandRecord cr = new CommandRecord();
            cr.data = null;
            cr.address = address;
            // Area 0 is read first. Only the address field is set, since _readNVM reads the whole
            // area and replaces the address with the offset of the first chunk.
            cr.code = CommandRecord.CommandCode.readUnprotectedNVM_GUI;
            cr.callback = null;
            cr.state = CommandRecord.CommandState.busy;

            // first unprotected area
            CommandRecord cr1 = _readNVM(cr);

            // failed?
            if (cr1.result != OCommDll.OC_SUCCESS || cr1.data == null)
                return result;

            // second protected area if not origa2
            CommandRecord cr2 = null;
            // The protected area is fetched only for the older chip type, and if that read fails
            // the whole call fails, even if the first area was read.
            if (!isOriga2)
            {
                cr = new CommandRecord();
                cr.data = null;
                cr.address = address;
                cr.code = CommandRecord.CommandCode.readProtectedNVM_GUI;
                cr.callback = null;
                cr.state = CommandRecord.CommandState.busy;

                cr2 = _readNVM(cr);

                // failed?
                if (cr2.result != OCommDll.OC_SUCCESS || cr2.data == null)
                    return result;
            }

            // The combined size of the areas read, used to clamp the request. Example: 200 + 100
            // gives 300.
            int total = cr1.data.Length;

            if (cr2 != null)
                total += cr2.data.Length;

            // out of memory
            if (address >= total)
                return null;

            // Trims a request that runs past the end. Example: address 250 and len 100 with a
            // total of 300 leave len at 50.
            if (address + len > total)
                len = (uint)total - address;

            // Working buffer sized to the clamped length; the copy below decides how much of it is
            // returned.
            byte[] extendedResult = new byte[(int)len];

            // add unprotected area to result array

            int j = 0;
            // Copies from the first area while the address is still inside it, advancing address
            // so that the protected copy can carry on from where this stops.
            while ((address < cr1.data.Length) && (j < len))
            {
                extendedResult[j++] = cr1.data[address++];
            }

            // add protected area to result array
            if (!isOriga2 && j < len)
            {
                // Rebases the address into the second area. Example: it stops at 200 after the
                // first area, and 200 - 200 = 0 is the first protected byte.
                address -= (uint)cr1.data.Length;
                while (address < cr2.data.Length && j < len)
                {
                    extendedResult[j++] = cr2.data[address++];
                }

            }
            // copy the received bytes, if not all bytes available in the unproteced and protected memory area
            // have beeen read
            result = new byte[j];
            // Returns only the j bytes actually filled, copied out of the working buffer.
            j = 0;
            for (; j < result.Length; j++)
            {
                result[j] = extendedResult[j];
            }

            return result;
        }

        /// <summary>
        /// Sends readNVM for the area in cr.data[0], then polls 64-byte frames every 10 ms. nvmData
        /// chunks are placed by offset into a 1024-byte buffer and passed to the callback, and a
        /// readNVM frame ends the transfer. Unlike _readNVM it sends no resync. If DefaultTimeout
        /// ms pass without a data chunk, the result is read error 2.
        /// </summary>
        private void _command_readNVM(CommandRecord cr)
        {
            CommandExecutedCallback callback = cr.callback;
            int bytesRead = 0;
            int ret;
            byte[] read = new byte[0x400];
            int bytesReceived = 0;
            // The area byte must be present, since it is read before anything is sent.
            byte area = cr.data[0];

            // Cleared so that the offset of the first chunk can become the base address of the
            // result.
            cr.address = 0;


            CommandRecord sendCr = new CommandRecord();
            sendCr.code = CommandRecord.CommandCode.readNVM;
            sendCr.DataLength = 0x01;
            sendCr.data = new byte[] { area };
            sendCr.callback = callback;
            if (!_writeCommand(sendCr))
            {
                cr.result = OCommDll.OC_WR_ERROR;
                cr.data = null;
                cr.state = CommandRecord.CommandState.ready;

                return;
            }

            bool finish = false;
            DateTime start = DateTime.Now;

            cr.result = OCommDll.OC_RD_PART;
            cr.data = null;
            cr.RawData = null;

            while (!finish)
            {
                CommandRecord readCr = new CommandRecord();
                readCr.RawData = new byte[64];

                readCr.callback = callback;

                System.Threading.Thread.Sleep(10);
                ret = _readAnswer(64, readCr.RawData, 200);
                // Taken from byte 2 even when nothing was read; the checks below act only when ret
                // is positive.
                readCr.code = ((CommandRecord.CommandCode)readCr.RawData[2]);

                if (ret > 0)
                {
                    if (readCr.code == CommandRecord.CommandCode.nvmData)
                    {
                        // A data frame needs 7 header bytes plus a checksum. A shorter one is
                        // dropped without a callback and without resetting the idle timer.
                        if (ret < 8)
                        {
                            continue;
                        }

                        // The idle timer restarts only on a data chunk, so any other replies do
                        // not extend the transfer.
                        start = DateTime.Now;

                        // Offset of this chunk within the area, taken from the three bytes
                        // starting at index 3.
                        uint addrOffset = Util.ConvertBytes(readCr.RawData, 3, 3);

                        // The offset of the first chunk becomes cr.address and the start of the
                        // copy out of the buffer when the transfer finishes.
                        if (bytesRead == 0)
                        {
                            cr.address = addrOffset;
                        }

                        // bytesRead tracks the highest end reached. Example: offset 0x38 with 56
                        // bytes gives 112; here it serves to mark whether a chunk has already
                        // arrived.
                        if (bytesRead < addrOffset + readCr.RawData[6])
                        {
                            bytesRead = (int)addrOffset + readCr.RawData[6];
                        }

                        readCr.address = addrOffset;
                        readCr.data = new byte[readCr.RawData[6]];
                        for (int i = 0; i < readCr.RawData[6]; i++)
                        {
                            readCr.data[i] = readCr.RawData[7 + i];
                            // Bytes past the 1024-byte buffer still reach the callback through
                            // readCr.data but are not stored.
                            if (addrOffset + i < read.Length)
                            {
                                read[addrOffset + i] = readCr.RawData[7 + i];
                            }
                        }

                        bytesReceived += readCr.RawData[6];
                        readCr.result = OCommDll.OC_SUCCESS;

                        callback(readCr);
                    }
                    else if (readCr.RawData[2] == (byte)CommandRecord.CommandCode.readNVM)
                    {
                        finish = true;
                        cr.result = OCommDll.OC_SUCCESS;
                        cr.data = new byte[bytesReceived];
                        // Copies bytesReceived bytes starting at the first offset. Example: chunks
                        // at 0x00 and 0x38 of 56 bytes each give 112 bytes from offset 0.
                        Array.Copy(read, cr.address, cr.data, 0, bytesReceived);
                        cr.RawData = readCr.RawData;
                    }
                    else
                    {
                        _logInfo(string.Format("ERROR: unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed",
                            readCr.RawData[2], (byte)CommandRecord.CommandCode.nvmData, (byte)CommandRecord.CommandCode.readNVM));
                        Console.WriteLine(string.Format("ERROR: unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed",
                            readCr.RawData[2], (byte)CommandRecord.CommandCode.nvmData, (byte)CommandRecord.CommandCode.readNVM));
                        readCr.result = OCommDll.OC_RD_ERROR;
                        callback(readCr);
                    }
                }

                // Checked after every poll, whatever it read, so a stream of unexpected frames
                // also ends after DefaultTimeout ms without data.
                if (DateTime.Now.Subtract(start).TotalMilliseconds > DefaultTimeout)
                {
                    cr.result = OCommDll.OC_RD_ERROR;
                    break;
                }
            }

            cr.state = CommandRecord.CommandState.ready;
        }

        /// <summary>
        /// Area 0 is readUnprotectedNVM_GUI, 1 is readProtectedNVM_GUI, 2 is readUnprotectedNVMMAC_GUI. readNVM is sent with that area,
        /// then data replies are collected until a 0x51 frame ends the transfer or no data reply
        /// comes for DefaultTimeout ms.
        /// </summary>
        private CommandRecord _readNVM(CommandRecord cr)
        {
            int bytesReceived = 0;
            int bytesRead = 0;
            uint addrOffset;
            int ret;
            byte[] read;
            int i;
            byte area = 0;
            Boolean misaligned = false;
            // Counts down at the start of each pass, giving 2, 1, 0 and then -1. A garbled frame
            // on the first three passes sends a resync and repeats, so there are at most four
            // passes, and a fourth garbled pass ends in read error 2.
            int tries = 3;

            // Any other code leaves area 0, the unprotected area.
            switch (cr.code)
            {
                case CommandRecord.CommandCode.readUnprotectedNVM_GUI:
                    area = 0;
                    break;
                case CommandRecord.CommandCode.readProtectedNVM_GUI:
                    area = 1;
                    break;
                case CommandRecord.CommandCode.readUnprotectedNVMMAC_GUI:
                    area = 2;
                    break;
            }

            do
            {
                tries--;

                CommandRecord sendCr = new CommandRecord();
                sendCr.code = CommandRecord.CommandCode.readNVM;
                sendCr.DataLength = 0x01;
                sendCr.data = new byte[] { area };
                sendCr.callback = cr.callback;
                if (!_writeCommand(sendCr))
                {
                    cr.result = OCommDll.OC_WR_ERROR;
                    cr.data = null;
                    cr.state = CommandRecord.CommandState.ready;

                    return cr;
                }



                bool finish = false;
                DateTime start = DateTime.Now;

                cr.RawData = null;
                // A fresh 1024-byte buffer and a zero base address for each pass, so chunks from a
                // pass that was dropped cannot leak into the result.
                read = new byte[0x400];
                cr.address = 0;
                // Each pass counts its own chunks, so a resent read starts its result afresh.
                bytesReceived = 0;
                bytesRead = 0;

                CommandRecord readCr = null;

                while (!finish)
                {
                    readCr = new CommandRecord();
                    readCr.RawData = new byte[64];

                    readCr.callback = cr.callback;

                    System.Threading.Thread.Sleep(10);
                    ret = _readAnswer(64, readCr.RawData, 200);

                    if (ret > 0)
                    {
                        // not misaligned, check badly flash
                        misaligned = IsMisaligned(readCr.RawData, false);
                        // Leaves the inner loop with finish still false; the check after the loop
                        // decides between a resync and a failure.
                        if (misaligned)
                            break;

                        if (readCr.RawData[2] == (byte)CommandRecord.CommandCode.nvmData)
                        {
                            // A data frame too short for its header is reported to the callback as
                            // read error 2 and skipped, without resetting the idle timer.
                            if (ret < 8)
                            {
                                readCr.result = OCommDll.OC_RD_ERROR;
                                cr.callback(readCr);
                                continue;
                            }
                            start = DateTime.Now;

                            // Offset from the three bytes starting at index 3; the data count is
                            // in byte 6 and the data from byte 7.
                            addrOffset = Util.ConvertBytes(readCr.RawData, 3, 3);

                            if (bytesRead == 0)
                            {
                                cr.address = addrOffset;
                            }

                            if (bytesRead < addrOffset + readCr.RawData[6])
                            {
                                bytesRead = (int)addrOffset + readCr.RawData[6];
                            }

                            for (i = 0; i < readCr.RawData[6]; i++)
                            {
                                // Stored at its offset, so chunks that arrive out of order still
                                // end up in place.
                                read[addrOffset + i] = readCr.RawData[7 + i];
                            }

                            bytesReceived += readCr.RawData[6];
                        }
                        else if (readCr.RawData[2] == (byte)CommandRecord.CommandCode.readNVM)
                        {
                            // The closing readNVM frame; the loop then ends without checking the
                            // timer.
                            finish = true;
                        }
                        else
                        {
                            _logInfo(
                                String.Format(
                                    "unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed",
                                    readCr.RawData[2], (byte)CommandRecord.CommandCode.nvmData,
                                    (byte)CommandRecord.CommandCode.readNVM));
                            Console.WriteLine(
                                String.Format(
                                    "unexpected command 0x{0:X2}. Only  0x{1:X2} and 0x{2:X2} are allowed",
                                    readCr.RawData[2], (byte)CommandRecord.CommandCode.nvmData,
                                    (byte)CommandRecord.CommandCode.readNVM));
                            readCr.result = OCommDll.OC_RD_ERROR;
                        }
                    }

                    // If more than DefaultTimeout ms pass since the last data chunk, or since the
                    // request when none came, the pass ends without finish set and fails with read
                    // error 2.
                    if (DateTime.Now.Subtract(start).TotalMilliseconds > DefaultTimeout)
                    {
                        break;
                    }
                }

                // A resync is sent only while passes remain. Once they are used up, misaligned is
                // cleared so the do-while stops and the pass counts as a failed read.
                if (misaligned && tries >= 0)
                {
                    MisalignmentHandled(readCr);
                }
                else
                {
                    misaligned = false;

                    if (finish)
                    {
                        // An empty transfer, or one under 8 bytes in total, counts as read error
                        // 2. Example: 5 bytes received gives error 2 and no data.
                        if (bytesReceived == 0)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                        }
                        else if (bytesReceived < 0x08)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                        }
                        else
                        {
                            cr.data = new byte[bytesReceived];

                            for (i = 0; i < bytesReceived; i++)
                            {
                                // Copies from the first offset. Example: a first chunk at 0x10
                                // makes data[0] the byte at read[0x10].
                                cr.data[i] = read[cr.address + i];
                            }

                            cr.result = OCommDll.OC_SUCCESS;
                        }
                    }
                    else
                    {
                        cr.data = null;
                        cr.result = OCommDll.OC_RD_ERROR;
                    }
                }

            } while (misaligned);

            // readUnprotectedNVMMAC_GUI (area 2) is reported back as readProtectedNVM_GUI.
            cr.code = area == 0 ? CommandRecord.CommandCode.readUnprotectedNVM_GUI : CommandRecord.CommandCode.readProtectedNVM_GUI;
            cr.state = CommandRecord.CommandState.ready;

            return cr;
        }

        /// <summary>
        /// Splits cr.data into chunks of at most 56 bytes and sends each as nvmData at cr.address
        /// plus its offset, waiting up to 1000 ms for an nvmData reply. After the last chunk it
        /// sends cr.code with no data and waits up to 2000 ms for the result. A garbled reply at
        /// any point sends a resync and restarts from offset 0. As in _readNVM, tries allows at
        /// most three resyncs before write error 3.
        /// </summary>
        private CommandRecord _writeNVM(CommandRecord cr)
        {
            byte[] buffer = new byte[64];
            int received;
            int offset = 0;
            bool finish = false;
            bool misaligned = false;
            // The last record sent, with its reply in RawData; it is what MisalignmentHandled
            // examines.
            CommandRecord answer = null;

            int tries = 3;

            do
            {
                tries--;

                // Each pass writes the whole buffer again from the start, since a resync leaves
                // unclear which chunks arrived.
                offset = 0;
                finish = false;
                DateTime start = DateTime.Now;

                while (offset < cr.data.Length)
                {
                    int length = Math.Min(cr.data.Length - offset, OCommDll.MAX_EXTENDED_PACKET_DATA_LENGTH);

                    // send WRITE command with at most 56 bytes of data
                    CommandRecord sendCr = new CommandRecord();
                    answer = sendCr;
                    sendCr.data = new byte[length];

                    for (int i = 0; i < length; i++)
                    {
                        sendCr.data[i] = cr.data[offset + i];
                    }

                    sendCr.DataLength = length;
                    sendCr.code = CommandRecord.CommandCode.nvmData;

                    finish = false;

                    // The offset goes into the frame through BuildCommand(offset). Example:
                    // address 0x100 and offset 56 give 0x138.
                    if (_writeCommand(sendCr, (uint)(cr.address + offset)))
                    {
                        // read DATA_REPLY
                        received = _readAnswer(0x40, buffer, 1000);
                        // The reply, not the sent chunk, is what a resync looks at.
                        sendCr.RawData = buffer;

                        // Chunk replies are checked with the short layout, the data length in byte
                        // 3.
                        misaligned = IsMisaligned(buffer, true);
                        // Leaves the chunk loop at once, skipping the pause and the error check,
                        // with finish false, so no closing command is sent and the resync branch
                        // below runs.
                        if (misaligned)
                            break;

                        // A reply counts as an acknowledgement only if it is at least 7 bytes long
                        // and carries nvmData. Anything else ends the write with error 3 below.
                        if (received >= 0x07 && buffer[2] == (byte)CommandRecord.CommandCode.nvmData)
                        {
                            offset += length;
                            finish = true;
                        }
                    }

                    // wait and repeat the write after error
                    System.Threading.Thread.Sleep(200);

                    // A missing or wrong acknowledgement stops the whole write, and the offset in
                    // the message is the chunk that failed.
                    if (!finish)
                    {
                        Console.WriteLine(string.Format("WRITE NVM ERROR at 0x{0:X4}",
                            (cr.address + offset)));
                        cr.result = OCommDll.OC_WR_ERROR;
                        break;
                    }
                }

                // all data written?
                if (finish)
                {
                    // send GET ANSWER CMD
                    answer = new CommandRecord();
                    // The closing command echoes the code of the request, writeNVM or
                    // writeNVM_with_MAC_verify, and the reply must carry the same code.
                    answer.code = cr.code;
                    answer.data = null;
                    if (_writeCommand(answer))
                    {
                        answer.RawData = new byte[0x40];
                        // read write result
                        received = _readAnswer(0x40, answer.RawData, 2000);
                        
                        // The final reply is checked with the offset layout when its command code
                        // uses one.
                        misaligned = IsMisaligned(answer.RawData, false);
                        if (!misaligned)
                        {
                            // Success needs a reply of at least 7 bytes whose command matches the
                            // closing code.
                            if ((received >= 0x07) && (answer.RawData[2] == (byte)answer.code))
                            {
                                cr.result = OCommDll.OC_SUCCESS;
                                _logInfo("WRITE NVM FINISHED");
                            }
                            else if (IsErrorAnswer(answer.RawData))
                            {
                                // An error reply is not a transport failure. The record returns
                                // result 0 with code error and the error code byte in data, and
                                // IsErrorAnswer(CommandRecord) reports it.
                                cr.result = OCommDll.OC_SUCCESS;
                                cr.code = CommandRecord.CommandCode.error;
                                cr.data = new byte[] { answer.RawData[4] };
                            }
                            else if (received > 0)
                            {
                                _logInfo(string.Format("Unexpected answer CMD=0x{0:X2}, L=0x{1:X2}. Expected command 0x{2:X2}",
                                    answer.RawData[2], received, (byte)answer.code));
                                Console.WriteLine(string.Format("Unexpected answer CMD=0x{0:X2}, L=0x{1:X2}. Expected command 0x{2:X2}",
                                    answer.RawData[2], received, (byte)answer.code));
                                cr.result = OCommDll.OC_WR_ERROR;
                            }
                            else
                            {

                                _logInfo("read timeout / no answer");
                                cr.result = OCommDll.OC_WR_ERROR;
                            }
                        }
                    }
                    else if (!misaligned)
                    {
                        // Reached when the closing command could not be written.
                        Trace.WriteLine("WRITE NVM ERROR");
                        cr.result = OCommDll.OC_WR_ERROR;
                        finish = false;
                    }
                }

                // Same retry rule as _readNVM: a resync is sent while tries is 0 or more,
                // otherwise the pass ends.
                if (misaligned && tries >= 0)
                {
                    MisalignmentHandled(answer);
                }
                else
                {
                    // Resyncs used up: the write failed.
                    if (misaligned)
                        cr.result = OCommDll.OC_WR_ERROR;
                    misaligned = false;
                }


            } while (misaligned);

            // Returns the record it was given; result holds 0 or an error, and code may have
            // changed to error.
            return cr;
        }

        /// <summary>
        /// Sends an already framed byte array without BuildCommand. MisalignmentHandled uses it for
        /// the resync frame.
        /// </summary>
        private bool _writeCommand(byte[] cmd)
        {
            _log(cmd, cmd.Length, false);
            UInt32 res = OCommDll.OC_Write((UInt16)cmd.Length, cmd);
            // Fails when the DLL reports an error in the upper 16 bits, or moved 0 bytes.
            if (!checkReturnValue(res))
            {
                Console.WriteLine(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}",
                                res >> 16, res & 0xFFFF, cmd.Length), MessageType.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds RawData from code, DataLength and data, logs the command name and bytes, then
        /// writes the whole frame.
        /// </summary>
        private bool _writeCommand(CommandRecord cr)
        {
            cr.BuildCommand();
            _log(cr.code);
            _log(cr.RawData, cr.RawData.Length, false);
            UInt32 res = OCommDll.OC_Write((UInt16)cr.RawData.Length, cr.RawData);
            if (!checkReturnValue(res))
            {
                Console.WriteLine(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}",
                                res >> 16, res & 0xFFFF, cr.RawData.Length), MessageType.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Like the plain overload, but the frame includes the NVM offset and nothing is logged
        /// before the write.
        /// </summary>
        private bool _writeCommand(CommandRecord cr, UInt32 offset)
        {
            cr.BuildCommand(offset);
            UInt32 res = OCommDll.OC_Write((UInt16)cr.RawData.Length, cr.RawData);
            if (!checkReturnValue(res))
            {
                Console.WriteLine(string.Format("WRITE ERROR {0}, written {1} bytes, expected {2}",
                                res >> 16, res & 0xFFFF, cr.RawData.Length), MessageType.error);
                return false;
            }

            return true;
        }

        private void _setCRC(byte[] cmd)
        {

            int n = cmd[1] - 3;
            byte crc = cmd[2];
            for (int i = 1; i < n; i++)
            {
                crc ^= cmd[2 + i];
            }
            cmd[2 + n] = crc;
        }
        /// <summary>
        /// True only when the upper 16 bits are zero and at least one byte moved. Example:
        /// 0x00000040 (64 bytes) is true, while 0x00020000 and 0 are false.
        /// </summary>
        private Boolean checkReturnValue(UInt32 val)
        {
            if (((val >> 16) == 0x0000) && ((val & 0xFFFF) != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// For error replies, byte 4 holds the error code and byte 5 the command that failed. 0xFC
        /// to 0xFF have their own messages, and any other value falls to the default.
        /// </summary>
        private void logError(byte[] answer)
        {
            int errorCode = answer[4];
            CommandRecord.CommandCode cmd = (CommandRecord.CommandCode)answer[5];

            switch (errorCode)
            {
                case 0xFF:
                    Console.WriteLine("ERROR: generic error occurred by " + cmd.ToString(), MessageType.error);
                    break;
                case 0xFE:
                    Console.WriteLine("ERROR: command not allowed by " + cmd.ToString(), MessageType.error);
                    break;
                case 0xFD:
                    Console.WriteLine("ERROR: unknown command by " + cmd.ToString(), MessageType.error);
                    break;
                case 0xFC:
                    Console.WriteLine("ERROR: command execution failed by " + cmd.ToString(), MessageType.error);
                    break;
                default:
                    Console.WriteLine("ERROR: unknown error occurred by " + cmd.ToString(), MessageType.error);
                    break;
            }
        }

        private void _log(CommandRecord.CommandCode code)
        {
            _logInfo(code.ToString());
        }

        private void _logInfo(string text)
        {
            Trace.WriteLine("*** " + text + "***");
        }

        /// <summary>
        /// Writes a single hex dump line, limited to the smaller of len and the buffer length, so a
        /// wrong CL cannot read past the array.
        /// </summary>
        private void _log(byte[] b, int len, Boolean input)
        {
            StringBuilder line = new StringBuilder();
            line.Append(input ? "<-RX " : "TX-> ");


            for (int i = 0; i < Math.Min(len, b.Length); i++)
            {
                if (i > 0)
                {
                    line.Append(String.Format(" {0:X2}", b[i]));
                }
                else
                {
                    line.Append(String.Format("{0:X2}", b[i]));
                }

            }

            Trace.WriteLine(line.ToString());
        }

        /// <summary>
        /// Calls OC_Read repeatedly, with no pause, until a read succeeds or timeout ms have
        /// passed. Returns the number of bytes, at most 64, or 0 on timeout; a timeout of 0 or less
        /// reads nothing.
        /// </summary>
        private int _readAnswer(UInt16 len, byte[] b, int timeout)
        {
            int count = 0;
            DateTime timestamp = DateTime.Now;
            double timeDiff = 0.0;

            while (timeDiff < timeout)
            {
                UInt32 answer = OCommDll.OC_Read(len, b);
                if (checkReturnValue(answer))
                {
                    // Logs CL bytes as given by byte 1 of the frame, which may differ from the
                    // count the DLL returned.
                    _log(b, b[1], true);

                    // Error replies are logged here, on every read, before the caller looks at
                    // them.
                    if (b[2] == (byte)CommandRecord.CommandCode.error)
                    {
                        logError(b);
                    }

                    count = (int)(answer & 0xFFFF);

                    break;
                }

                timeDiff = DateTime.Now.Subtract(timestamp).TotalMilliseconds;
            }

            // Capped at 64, the size of every buffer passed in, so callers can use the count as an
            // index bound.
            if (count > 64)
            {
                count = 64;
            }

            return count;
        }


        // find the byte position where resync should start at
        private byte CalcSyncPos(byte[] lastData)
        {
            for (byte i = 0; i < lastData.Length; i++)
            {
                if (lastData[i] != 0x00)
                {
                    if (lastData[i] == 0xFF)
                    {
                        return (byte)(i + 1);
                    }
                    break;
                }
            }

            return 0x00;
        }

        /// <summary>
        /// Counts as an error reply only when the command byte is 0x88 and the frame, CL bytes,
        /// fits in the buffer.
        /// </summary>
        private bool IsErrorAnswer(byte[] data)
        {
            if (data[2] == (byte)CommandRecord.CommandCode.error && data[1] <= data.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the frame fails its checks. With the short layout the length is DL +
        /// 5, with DL in byte 3. With the offset layout, used unless noOffset is set, it is DL + 8
        /// with DL in byte 6. CL must be 5 to 64 and equal that length, and the last byte must be
        /// the XOR of bytes 2 up to the one before it.
        /// </summary>
        private bool IsMisaligned(byte[] data, bool noOffset)
        {
            int CL = data[1];
            int DL = data[3];
            int Length = DL + 5;
            if (!noOffset && CommandRecord.WithOffset(data[2]))
            {
                DL = data[6];
                Length = DL + 5 + 3;
            }

            bool misaligned = true;

            // Example: CL 7 and DL 2 give length 7, so the XOR of bytes 2 to 5 must equal byte 6.
            // A buffer left all zero by a failed read has CL 0, so it always counts as misaligned.
            if (CL >= 5 && CL <= 64 && CL == Length)
            {

                byte crc = 0x00;
                for (int i = 2; i < Length - 1; i++)
                {
                    crc ^= data[i];
                }

                if (data[Length - 1] == crc)
                {
                    misaligned = false;
                }
            }

            return misaligned;
        }
        
        /// <summary>
        /// Returns true when the reply was garbled and a resync was sent. Error replies never
        /// trigger a resync, even if they fail the frame check.
        /// </summary>
        private bool MisalignmentHandled(CommandRecord cr)
        {
            if (IsErrorAnswer(cr.RawData))
            {
                return false;
            }
            
            // nvmData chunk replies carry no offset field, so they are checked with the short
            // layout.
            bool misaligned = IsMisaligned(cr.RawData, cr.code == CommandRecord.CommandCode.nvmData);
            
            if (misaligned)
            {
                // misalignment detected => sent RESYNC and ignore data

                byte[] buf = new byte[6];
                buf[0] = 0x00;
                buf[1] = 0x06;
                buf[2] = (byte)CommandRecord.CommandCode.syncFrame;
                buf[3] = 0x01;

                // get first found 0xFF position, as it can only be in the begining of the response,
                // having data '?? ?? ?? ?? ?? ?? ff', 0x44 <crc calc>
                // by setting byte to synchronize after to this pos helps to speed unsync
                buf[4] = (byte)(CalcSyncPos(cr.RawData) - 1);
                buf[5] = (byte)(buf[2] ^ buf[3] ^ buf[4]);

                _writeCommand(buf);

                buf = new byte[64];
                // Whatever comes back within 100 ms is read and thrown away, so it cannot be taken
                // for the reply to the next command.
                _readAnswer(0x40, buf, 100);
            }

            return misaligned;
        }

        /// <summary>
        /// slen is the number of data bytes sent and rlen the reply data length expected. For
        /// example, (0, 4) sends no data and needs a reply whose data length byte is 4. On success
        /// data holds the reply bytes, and when the lengths differ it still holds them, with result
        /// 48.
        /// </summary>
        private CommandRecord Execute(CommandRecord cr, int slen, int rlen)
        {
            int len = 0;
            int timeout = DefaultTimeout;

            // detectUID waits twice and performAuthentication three times the default: 2000 and 3000 ms
            // with the constructor's 1000.
            switch (cr.code)
            {
                case CommandRecord.CommandCode.detectUID:
                    timeout = 2 * DefaultTimeout;
                    break;
                case CommandRecord.CommandCode.performAuthentication:
                    timeout = 3 * DefaultTimeout;
                    break;
            }

            bool retry = true;
            // The loop repeats only when a reply of at least 5 bytes was garbled and a resync was
            // sent. As in Executel0ln there are two attempts: a second garbled reply ends with
            // read error 2.
            int count = 2;
            do
            {
                retry = true;

                // Set on every pass from slen, so any DataLength set by the caller is ignored.
                cr.DataLength = slen;

                cr.BuildCommand();

                if (_writeCommand(cr))
                {
                    // Records marked send-only succeed once written, and no reply is read.
                    if (cr.sendOnly)
                    {
                        cr.result = OCommDll.OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                    }
                    else
                    {
                        cr.RawData = new byte[64];
                        len = _readAnswer(0x40, cr.RawData, timeout);

                        // at least 5, CL + command + 2xCRC
                        if (len >= 5 && MisalignmentHandled(cr))
                        {
                            retry = false;
                            if (--count <= 0)
                            {
                                cr.result = OCommDll.OC_RD_ERROR;
                                cr.data = null;
                                retry = true;
                            }
                        }
                        else if (len < 5 && !(len == 4 && rlen == 0))
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.RawData = null;
                        }
                        else
                        {
                            if (len > 4)
                            {
                                // The length byte is trusted only when it is below the received
                                // count; otherwise 60 bytes, all the buffer holds after the
                                // header, are copied.
                                if (cr.RawData[3] < len)
                                {
                                    len = cr.RawData[3]; // no status bytes
                                }
                                else
                                {
                                    len = 60; // error on length
                                }
                                // An error reply ends with result 0 and the error code, and its
                                // bytes are placed in cr.data.
                                if (IsErrorAnswer(cr.RawData))
                                {
                                    // Takes the data length from the error reply; the bytes are
                                    // copied into data below.
                                    len = cr.RawData[3];
                                    cr.result = OCommDll.OC_SUCCESS;
                                    cr.code = CommandRecord.CommandCode.error;
                                }
                                else if (cr.RawData[2] == (byte)cr.code)
                                {
                                    // Example: Execute(cr, 0, 4) with a reply data length of 4
                                    // gives result 0. A length of 2 gives result 48 with those 2
                                    // bytes still in data.
                                    if (rlen == len)
                                    {
                                        cr.result = OCommDll.OC_SUCCESS;
                                    }
                                    else
                                    {
                                        cr.result = OCommDll.OC_WRONG_ANSWER;
                                    }
                                }
                                else
                                {
                                    cr.result = OCommDll.OC_WRONG_ANSWER;
                                }
                                cr.data = new byte[len];

                                for (int i = 0; i < len; i++)
                                {
                                    cr.data[i] = cr.RawData[4 + i];
                                }
                            }
                            else
                            {
                                cr.result = OCommDll.OC_SUCCESS;
                                cr.data = null;
                            }
                        }
                    }
                }
                else
                {
                    // A failed write leaves retry true, so the loop ends after one attempt.
                    cr.result = OCommDll.OC_WR_ERROR;
                }

            } while (!retry);

            return cr;
        }

        /// <summary>
        /// Sends no data and accepts a reply of any data length, taken from its length byte. Two
        /// passes: a garbled or empty reply sends a resync and repeats, and a second one ends in
        /// read error 2. A failed write is also tried once more, ending with write error 3 if it
        /// fails again.
        /// </summary>
        private void Executel0ln(CommandRecord cr)
        {
            int count = 2;

            while (count-- > 0)
            {
                int len = 0;

                cr.DataLength = 0;

                cr.BuildCommand();

                if (_writeCommand(cr))
                {
                    if (cr.sendOnly)
                    {
                        cr.result = OCommDll.OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                        return;
                    }
                    else
                    {
                        cr.RawData = new byte[64];
                        len = _readAnswer(0x40, cr.RawData, DefaultTimeout);

                        // at least 5 bytes expected
                        if (MisalignmentHandled(cr))
                        {
                            // count was already decremented by the loop test, so it is 1 on the
                            // first pass and 0 on the second; only a garbled second reply fails.
                            if (count <= 0)
                            {
                                cr.result = OCommDll.OC_RD_ERROR;
                                cr.data = null;
                                return;
                            }
                        }
                        else if (len < 5)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        else
                        {
                            // An error reply switches the code to error, so the comparison below
                            // accepts it with result 0 and its bytes go into data.
                            if (IsErrorAnswer(cr.RawData))
                            {
                                cr.code = CommandRecord.CommandCode.error;
                            }
                            if (cr.RawData[2] == (byte)cr.code)
                            {
                                cr.result = OCommDll.OC_SUCCESS;
                            }
                            else
                            {
                                cr.result = OCommDll.OC_WRONG_ANSWER;
                            }
                            // The data length comes from the reply's byte 3, not from the read
                            // count. Example: byte 3 = 8 copies bytes 4 to 11.
                            len = cr.RawData[3];
                            cr.data = new byte[len];

                            for (int i = 0; i < len; i++)
                            {
                                cr.data[i] = cr.RawData[4 + i];
                            }
                            return;
                        }
                    }
                }
                else
                {
                    cr.result = OCommDll.OC_WR_ERROR;
                }
            }
        }

        /// <summary>
        /// Same as Executel0ln, but one data byte is sent, and a failed write ends at once with
        /// write error 3 instead of being tried again.
        /// </summary>
        private void Executel1ln(CommandRecord cr)
        {
            int count = 2;

            while (count-- > 0)
            {
                int len = 0;

                cr.DataLength = 1;

                cr.BuildCommand();

                if (_writeCommand(cr))
                {
                    if (cr.sendOnly)
                    {
                        cr.result = OCommDll.OC_SUCCESS;
                        cr.RawData = null;
                        cr.state = CommandRecord.CommandState.ready;
                        return;
                    }
                    else
                    {
                        cr.RawData = new byte[64];
                        len = _readAnswer(0x40, cr.RawData, DefaultTimeout);

                        // at least 5, CL + command + data + 2xCRC
                        if (MisalignmentHandled(cr))
                        {
                            if (count <= 0)
                            {
                                cr.result = OCommDll.OC_RD_ERROR;
                                cr.data = null;
                                return;
                            }
                        }
                        else if (len < 5)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                        else
                        {
                            if (IsErrorAnswer(cr.RawData))
                            {
                                cr.code = CommandRecord.CommandCode.error;
                            }
                            if (cr.RawData[2] == (byte)cr.code)
                            {
                                cr.result = OCommDll.OC_SUCCESS;
                            }
                            else
                            {
                                cr.result = OCommDll.OC_WRONG_ANSWER;
                            }
                            len = cr.RawData[3];
                            cr.data = new byte[len];

                            for (int i = 0; i < len; i++)
                            {
                                cr.data[i] = cr.RawData[4 + i];
                            }
                            return;
                        }
                    }
                }
                else
                {
                    cr.result = OCommDll.OC_WR_ERROR;
                    return;
                }
            }
        }

        /// <summary>
        /// Sends all of cr.data, so data must not be null, and expects a reply with no data. The
        /// result is 0 only when the reply command equals cr.code, or when it is an error reply.
        /// </summary>
        private void Executelnl0(CommandRecord cr)
        {
            int count = 2;

            while (count-- > 0)
            {
                int len = 0;

                cr.DataLength = cr.data.Length;

                cr.BuildCommand();

                if (_writeCommand(cr))
                {
                    cr.RawData = new byte[64];
                    len = _readAnswer(0x40, cr.RawData, DefaultTimeout);

                    // at least 4, CL + command + 2xCRC
                    if (MisalignmentHandled(cr))
                    {
                        if (count <= 0)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else if (len < 4)
                    {
                        cr.result = OCommDll.OC_RD_ERROR;
                        cr.data = null;
                        return;
                    }
                    else
                    {
                        // Cleared first, so a plain acknowledgement returns with data null.
                        cr.data = null;

                        if (IsErrorAnswer(cr.RawData))
                        {
                            cr.code = CommandRecord.CommandCode.error;
                            // Keeps the error code byte so callers can read it through the record.
                            cr.data = new byte[] { cr.RawData[4] };
                        }
                        if (cr.RawData[2] == (byte)cr.code)
                        {
                            cr.result = OCommDll.OC_SUCCESS;
                            return;
                        }
                        else
                        {
                            cr.result = OCommDll.OC_WRONG_ANSWER;
                            return;
                        }
                    }
                }
                else
                {
                    cr.result = OCommDll.OC_WR_ERROR;
                    return;
                }
            }
        }

        /// <summary>
        /// Sends all of cr.data and expects a reply with one data byte, so replies under 6 bytes
        /// are read errors.
        /// </summary>
        private void Executelnl1(CommandRecord cr)
        {
            int count = 2;

            while (count-- > 0)
            {
                int len = 0;

                cr.DataLength = cr.data.Length;

                cr.BuildCommand();

                if (_writeCommand(cr))
                {
                    cr.RawData = new byte[64];
                    len = _readAnswer(0x40, cr.RawData, DefaultTimeout);

                    // at least 6, CL + command + 1 data byte + 2xCRC
                    if (MisalignmentHandled(cr))
                    {
                        if (count <= 0)
                        {
                            cr.result = OCommDll.OC_RD_ERROR;
                            cr.data = null;
                            return;
                        }
                    }
                    else if (len < 6)
                    {
                        cr.result = OCommDll.OC_RD_ERROR;
                        cr.data = null;
                        return;
                    }
                    else
                    {
                        cr.data = null;

                        if (IsErrorAnswer(cr.RawData))
                        {
                            cr.code = CommandRecord.CommandCode.error;
                        }
                        if (cr.RawData[2] == (byte)cr.code)
                        {
                            // Returns byte 4, the single reply data byte. For an error reply it is
                            // the error code, as in logError.
                            cr.data = new byte[] { cr.RawData[4] };

                            cr.result = OCommDll.OC_SUCCESS;
                            return;
                        }
                        else
                        {
                            cr.result = OCommDll.OC_WRONG_ANSWER;
                            return;
                        }
                    }
                }
                else
                {
                    cr.result = OCommDll.OC_WR_ERROR;
                    return;
                }
            }
        }

        /// <summary>
        /// tbd commands are never sent and always end with result 48.
        /// </summary>
        private void Executetbd(CommandRecord cr)
        {
            cr.result = OCommDll.OC_WRONG_ANSWER;
        }

        /// <summary>
        /// Prints and returns true for either a transport failure or an error reply from the
        /// device. It returns false only when result is 0 and code is not error.
        /// </summary>
        public bool IsErrorAnswer(CommandRecord cr)
        {
            // error through communcation
            if (cr.result != OCommDll.OC_SUCCESS)
                Console.WriteLine("ERROR: " + ErrorText(cr.result));

            // logical error
            else if (cr.code == CommandRecord.CommandCode.error)
                Console.WriteLine("ERROR: " + cr.ErroText());
            else
                return false;

            return true;
        }
    }
}
