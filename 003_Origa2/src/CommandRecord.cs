/*
 * Models one command or answer exchanged with the Origa device and turns it into a byte frame. A
 * CommandRecord carries the command code, payload buffer and length, state, result and callback.
 * Callers set code, data and DataLength, then call BuildCommand, or BuildCommand(offset) when
 * WithOffset reports that the code needs a three-byte address. Either call replaces RawData with
 * the frame to send. GetCat maps the code, and for some codes whether data is null, to a
 * CommandCat value. GetResult and ErroText turn the numeric result and the first byte of an error
 * answer into text.
 */
using System;
using System.Linq;

namespace Origa2
{
    /// <summary>
    /// command or answer record from Origa
    /// </summary>
    public class CommandRecord
    {
        /// <summary>
        /// Lifecycle of a record; the constructor starts every record at init.
        /// </summary>
        public enum CommandState
        {
            init,
            wait,
            busy,
            ready
        }

        /// <summary>
        /// Category returned by GetCat for each code; codes GetCat does not list stay invalid, and
        /// tbd is assigned to tempThreshold and nvmData.
        /// </summary>
        public enum CommandCat
        {
            l0l0,
            l0l1,
            l0l2,
            l0l3,
            l0l4,
            l0l8,
            l1l0,
            l1l1,
            l1l5,
            l2l0,
            l4l0,
            l0ln,
            lnl0,
            l1ln,
            lnl1,
            tbd,
            invalid
        }

        /// <summary>
        /// Byte values of the commands. Members without an explicit value continue from the
        /// previous one, so detectUID, uniqueID and selectOriga are 1, 2 and 3, and the ECCE group
        /// runs from 0x24 to 0x2C.
        /// </summary>
        public enum CommandCode
        {
            invalid = 0,

            /// <summary>
            /// dummy shares 0 with invalid, so a freshly constructed record's code compares equal
            /// to both.
            /// </summary>
            dummy = 0,
            xmcVersion = 0x81,
            xmcReset = 0x83,

            detectUID = 1, // 0x01
            uniqueID,
            selectOriga,

            /// <summary>
            /// pwrRead and powerTrain follow as 0x12 and 0x13, and speed after swiBaud is 0x22.
            /// </summary>
            power = 0x11,
            pwrRead,
            powerTrain,
            swiBaud = 0x21,
            speed,
            ECCEgetPublicKey = 0x24,
            ECCEgenChallenge,
            ECCErandomChallenge,
            ECCEchallengeValue,
            ECCEgenCheckValue,
            ECCEcheckValValue,
            ECCEsendChallenge,
            ECCEresponseValue,
            ECCEresponseVerify,
            /// <summary>
            /// This group runs from 0x31 to macData at 0x3C; performAuthentication is set
            /// separately to 0x3D, the next value after it.
            /// </summary>
            getPublicKey = 0x31,
            genChallenge,
            randomChallenge,
            challengeValue,
            genCheckValue,
            checkValValue,
            sendChallenge,
            responseValue,
            responseVerify,
            odcRead,
            odcVerify,
            macData,
            /// <summary>
            /// The ADC group runs from 0x41 to tempThreshold at 0x49.
            /// </summary>
            adcReadValue = 0x41,
            adcType,
            adcCurrent,
            adcResolution,
            adcAveraging,
            adcMeasureMode,
            adcStart,
            adcStop,
            tempThreshold,
            performAuthentication = 0x3d,

            writeProtectedNVM = 0x55,
            readVPID = 0x52,
            readNVM = 0x51,
            nvmData = 0x53,
            writeNVM = 0x54,
            writeNVM_with_MAC_verify = 0x5A,
            lockNVM = 0x56,
            lockResetNVM = 0x57,

            /// <summary>
            /// lifespanRead to lifespanReset take 0x61 to 0x64, and transitionRead and
            /// transitionIncrement take 0x65 and 0x66.
            /// </summary>
            lifespanRead = 0x61,
            lifespanDecrement,
            lifespanIncrement,
            lifespanReset,
            transitionRead,
            transitionIncrement,
            configuration = 0x71,
            setPassword = 0x58,
            syncFrame = 0x84,
            error = 0x88,

            // GUI internal UID use
            readUnprotectedNVM_GUI = 0x89,
            /// <summary>
            /// Continues from 0x89, giving 0x8A, then 0x8B, and read_only 0x8C.
            /// </summary>
            readProtectedNVM_GUI,
            readUnprotectedNVMMAC_GUI,
            read_only,
            /// <summary>
            /// These reuse 0x54 and 0x5A, so they are the same values as writeNVM and
            /// writeNVM_with_MAC_verify. As a result, programNVM_Origa1 gets writeNVM's category in
            /// GetCat, while verifyNVM_Origa1 has no case there and gets invalid.
            /// </summary>
            programNVM_Origa1 = 0x54,
            verifyNVM_Origa1 = 0x5A
        }
        /// <summary>
        /// Raw byte values of the protocol commands; each equals the CommandCode member for the
        /// same command. For example, CMD_NVM_DATA 0x53 is nvmData and CMD_ERROR_ANSWER 0x88 is
        /// error.
        /// </summary>
        const byte CMD_DUMMY = 0;
        const byte CMD_DETECT_UNIQUE_ID = 0x01;
        const byte CMD_GET_UNIQUE_ID = 0x02;
        const byte CMD_SELECT_ORIGA = 0x03;
        const byte CMD_ORIGA_POWER = 0x11;
        const byte CMD_GET_ACT_PWR = 0x12;
        const byte CMD_PWR_TRAIN = 0x13;
        const byte CMD_SWI_BAUDRATE = 0x21;
        const byte CMD_ORIGA_WORKING_SPEED = 0x22;
        const byte CMD_ECCE_GET_PUBLIC_KEY = 0x24;
        const byte COM_ECCE_GEN_CHALLENGE = 0x25;
        const byte COM_ECCE_CHALLENGE_RANDOM = 0x26;
        const byte COM_ECCE_CHALLENGE_VALUE = 0x27;
        const byte COM_ECCE_GEN_CHECKVAL = 0x28;
        const byte COM_ECCE_GET_CHECKVAL_VALUE = 0x29;
        const byte COM_ECCE_SEND_CHALLENGE = 0x2A;
        const byte COM_ECCE_RESPONSE_VALUE = 0x2B;
        const byte COM_ECCE_VERIFY_RESPONSE = 0x2C;
        const byte CMD_GET_PUBLIC_KEY = 0x31; // public key of Optiga (using client )
        const byte CMD_GEN_CHALLENGE = 0x32; // generate a authentication challenge for Optiga (using client )
        const byte CMD_CHALLENGE_RANDOM = 0x33; // get random value of challenge for Optiga (using client )
        const byte CMD_CHALLENGE_VALUE = 0x34; // get compete challenge value for Optiga (using client )
        const byte CMD_GEN_CHECKVAL = 0x35;    // generate check value for Optiga response (using client )
        const byte CMD_GET_CHECKVAL_VALUE = 0x36;  // get check value for Optiga (using client )
        const byte CMD_SEND_CHALLENGE = 0x37;  // send challenge to Optiga (using client )
        const byte CMD_RESPONSE_VALUE = 0x38;  // get response to Optiga (using client )
        const byte CMD_VERIFY_RESPONSE = 0x39;  // verify Optigas response (using client )
        const byte CMD_ODC_READ = 0x3A;  // get public key (odc)
        const byte CMD_ODC_VERIFY = 0x3B; // verify signature data (odc)
        const byte CMD_MAC_DATA = 0x3C; // request MAC data and value
        const byte CMD_PERFORM_AUTH = 0x3d; // Perform authentication
        const byte CMD_ADC_READ_VALUE = 0x41;  // get sensor value
        const byte CMD_ADC_TYPE = 0x42;
        const byte CMD_ADC_CURRENT = 0x43;
        const byte CMD_ADC_RESOLUTION = 0x44;
        const byte CMD_ADC_AVERAGING = 0x45;
        const byte CMD_ADC_MEASURE_MODE = 0x46;
        const byte CMD_ADC_START_MEASUREMENT = 0x47;
        const byte CMD_ADC_STOP_MEASUREMENT = 0x48;
        const byte CMD_ADC_TEMP_THRESHOLD = 0x49;
        const byte CMD_NVM_READ = 0x51;
        const byte CMD_VENDOR_PRODUCT_ID = 0x52;
        const byte CMD_NVM_DATA = 0x53;
        const byte CMD_NVM_WRITE = 0x54;
        const byte CMD_PROT_NVM_WRITE = 0x55;
        const byte CMD_NVM_LOCK = 0x56;
        const byte CMD_NVM_LOCKRESET = 0x57;
        const byte CMD_SET_PASSWORD = 0x58;
        const byte CMD_NVM_WRITE_WITH_MAC = 0x5A;
        const byte CMD_CONFIGURATION = 0x71;
        const byte CMD_VERSION = 0x81;
        const byte CMD_RESET = 0x83;
        const byte CMD_SYNCFRAME = 0x84;
        const byte CMD_ERROR_ANSWER = 0x88;
        const byte CMD_LIFESPANCOUNTER_VALUE = 0x61;
        const byte CMD_LIFESPANCOUNTER_DECREMENT = 0x62;
        const byte CMD_LIFESPANCOUNTER_INCREMENT = 0x63;
        const byte CMD_LIFESPANCOUNTER_RESET = 0x64;
        const byte CMD_TRANSITIONCOUNTER_VALUE = 0x65;
        const byte CMD_TRANSITIONCOUNTER_INCREMENT = 0x66;

        /// <summary>
        /// callback delegate
        /// </summary>
        public CommandExecutedCallback callback;

        /// <summary>
        /// Gets or sets the state of the CommandRecord.
        /// </summary>
        /// <value>
        /// The state of the CommandRecord.
        /// </value>
        public CommandState state { get; set; }

        /// <summary>
        /// Gets or sets the code of the CommandRecord.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        public CommandCode code { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public byte[] data { get; set; }

        /// <summary>
        /// Gets or sets the length of the data.
        /// </summary>
        /// <value>
        /// The length of the data.
        /// </value>
        public int DataLength { get; set; }

        public uint address { get; set; }

        /// <summary>
        /// Gets or sets the result of bus communication
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public int result { get; set; }

        /// <summary>
        /// command without client answer
        /// </summary>
        public bool sendOnly { get; set; }

        /// <summary>
        /// the raw formatted command sent to Optiga Shield
        /// </summary>
        public byte[] RawData { get; set; }

        /// <summary>
        /// initialize a command record
        /// </summary>
        public CommandRecord()
        {
            // Defaults: result -1 reads as "unknown(-1)" in GetResult. data and RawData start as
            // 64-byte buffers, so data is non-null and DataLength is 0 until a caller sets them.
            state = CommandState.init;
            code = CommandCode.invalid;
            data = new byte[64];
            RawData = new byte[64];
            DataLength = 0;
            address = 0;
            result = -1;
            callback = null;
            sendOnly = false;
        }

        /// <summary>
        /// get command functionality
        /// </summary>
        /// <returns></returns>
        public CommandCat GetCat()
        {
            // Codes without a case, such as writeProtectedNVM, error or the GUI codes, return
            // invalid.
            CommandCat cat = CommandCat.invalid;

            switch (code)
            {
                case CommandCode.xmcVersion: cat = CommandCat.l0ln; break;
                case CommandCode.xmcReset: cat = CommandCat.l0l0; break;
                case CommandCode.detectUID: cat = CommandCat.l1l1; break;
                case CommandCode.uniqueID: cat = CommandCat.l1ln; break;
                case CommandCode.selectOriga: cat = CommandCat.l1l0; break;
                case CommandCode.power: cat = CommandCat.l1l1; break;
                case CommandCode.pwrRead: cat = CommandCat.l0l2; break;
                case CommandCode.powerTrain: cat = CommandCat.l2l0; break;
                case CommandCode.swiBaud: cat = CommandCat.l1l0; break;
                case CommandCode.speed: cat = CommandCat.l1l0; break;
                case CommandCode.ECCEgetPublicKey:
                // For this and the other null-tested codes, a null data array selects l0ln and any
                // array selects lnl0, including the constructor's 64-byte buffer.
                case CommandCode.getPublicKey: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.ECCEgenChallenge:
                case CommandCode.genChallenge: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.ECCErandomChallenge:
                case CommandCode.randomChallenge: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.ECCEchallengeValue:
                case CommandCode.challengeValue: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.ECCEgenCheckValue:
                case CommandCode.genCheckValue: cat = CommandCat.l0l4; break;
                case CommandCode.ECCEcheckValValue:
                case CommandCode.checkValValue: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.ECCEsendChallenge:
                case CommandCode.sendChallenge: cat = CommandCat.l0l4; break;
                case CommandCode.ECCEresponseValue:
                // Here the choice rests on the array length: exactly one byte selects l1ln and any
                // other length selects lnl0. data must not be null, because Length is read.
                case CommandCode.responseValue: cat = (data.Length == 1) ? CommandCat.l1ln : CommandCat.lnl0; break;
                case CommandCode.ECCEresponseVerify:
                case CommandCode.responseVerify: cat = CommandCat.l0ln; break;
                case CommandCode.odcRead: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.odcVerify: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.macData: cat = (data == null) ? CommandCat.l0ln : CommandCat.lnl0; break;
                case CommandCode.adcReadValue: cat = CommandCat.l0l3; break;
                case CommandCode.adcType: cat = CommandCat.l1l0; break;
                case CommandCode.adcCurrent: cat = CommandCat.l2l0; break;
                case CommandCode.adcResolution: cat = CommandCat.l1l0; break;
                case CommandCode.adcAveraging: cat = CommandCat.l1l0; break;
                case CommandCode.adcMeasureMode: cat = CommandCat.l1l0; break;
                case CommandCode.adcStart: cat = CommandCat.l0l0; break;
                case CommandCode.adcStop: cat = CommandCat.l0l1; break;
                case CommandCode.tempThreshold: cat = CommandCat.tbd; break;

                case CommandCode.readVPID: cat = CommandCat.l0l4; break;
                case CommandCode.readNVM: cat = CommandCat.l0l0; break;
                case CommandCode.nvmData: cat = CommandCat.tbd; break;
                case CommandCode.writeNVM: cat = CommandCat.l0l0; break;
                case CommandCode.lockNVM: cat = CommandCat.l4l0; break;
                case CommandCode.lockResetNVM: cat = CommandCat.lnl0; break;

                case CommandCode.lifespanRead: cat = CommandCat.l0l4; break;
                case CommandCode.lifespanDecrement: cat = CommandCat.l0l0; break;
                case CommandCode.lifespanIncrement: cat = CommandCat.l0l0; break;
                case CommandCode.lifespanReset: cat = CommandCat.lnl0; break;
                case CommandCode.transitionIncrement: cat = CommandCat.l0l0; break;
                case CommandCode.transitionRead: cat = CommandCat.l0l4; break;

                case CommandCode.setPassword: cat = CommandCat.lnl0; break;
                case CommandCode.performAuthentication: cat = CommandCat.l0l0; break;
                case CommandCode.configuration: cat = CommandCat.lnl1; break;
               case CommandCode.syncFrame: cat = CommandCat.l1l0; break;
            }
            return cat;
        }

        /// <summary>
        /// translate result code as string
        /// </summary>
        /// <returns></returns>
        public string GetResult()
        {
            string text = null;

            // Known values map to fixed texts. Values without a case, including the constructor's
            // -1, format as unknown(n), e.g. unknown(-1).
            switch (result)
            {
                case 0: text = "success"; break;
                case 1: text = "no device connected"; break;
                case 2: text = "read error"; break;
                case 3: text = "write error"; break;
                case 4: text = "open error"; break;
                case 17: text = "no data read (empty)"; break;
                case 18: text = "not all bytes read"; break;
                case 33: text = "no data written (full)"; break;
                case 48: text = "unexpected command code in the answer"; break;
                default: text = string.Format("unknown({0})", result); break;
            }
            return text;
        }

        /// <summary>
        /// build a normal command for Origa
        /// </summary>
        public void BuildCommand()
        {
            // Frame layout is 0x00, total frame length, code, DataLength, payload, then LRC. The
            // total counts every byte, including the leading zero and the checksum, so 2 payload
            // bytes give 7. The byte casts keep only the low 8 bits, so lengths above 255 wrap.
            // data must hold at least DataLength bytes.
            RawData = new byte[5 + DataLength];

            RawData[0] = 0x00;
            RawData[1] = (byte)(5 + DataLength);
            RawData[2] = (byte)code;
            RawData[3] = (byte)DataLength;
            // The LRC is the XOR of the code, DataLength and each payload byte, leaving out the
            // first two bytes. Example: code 0x51, DataLength 2 and data 10 20 give
            // 0x51^0x02=0x53, then ^0x10=0x43, then ^0x20=0x63. The frame is therefore 00 07 51 02
            // 10 20 63.
            byte lrc = (byte)(RawData[2] ^ RawData[3]);
            for (int index = 0; index < DataLength; index++)
            {
                RawData[4+index] = data[index];
                lrc ^= data[index];
            }
            // The checksum always sits at index 4 + DataLength, the final slot of the array.
            RawData[4 + DataLength] = lrc;
        }

        /// <summary>
        /// true if command is sent with an address offset
        /// </summary>
        /// <returns></returns>
        public static bool WithOffset(byte code)
        {
            // Only nvmData (0x53) reports true; any other byte gives false, including values with
            // no CommandCode member.
            bool offset = false;

            switch (code)
            {
                case (byte)CommandCode.nvmData: offset = true; break;
                default: break;
            }
            return offset;
        }
        /// <summary>
        /// Instance form of the same test, applied to this record's code.
        /// </summary>
        public bool WithOffset()
        {
            bool offset = false;

            switch (code)
            {
                case CommandCode.nvmData: offset = true; break;
                default: break;
            }
            return offset;
        }

        /// <summary>
        /// build command with a 3 bytes address
        /// </summary>
        /// <param name="offset"></param>
        public void BuildCommand(uint offset)
        {
            // Addressed frame layout is 0x00, total length, code, three address bytes from high to
            // low, DataLength, payload, then LRC. The total is 8 + DataLength, so an empty payload
            // gives 8.
            RawData = new byte[8 + DataLength];

            RawData[0] = 0x00;
            RawData[1] = (byte)(8 + DataLength);
            RawData[2] = (byte)code;
            // RawData[3] is still 0 in the new array here, so lrc starts as just the code byte.
            // The address bytes are then XORed in as they are written.
            byte lrc = (byte)(RawData[2] ^ RawData[3]);
            // Only the low 24 bits of offset are sent; higher bits are dropped by the shifts and
            // byte casts, e.g. 0x012345 becomes 01 23 45.
            RawData[3] = (byte)(offset >> 16);
            lrc ^= RawData[3];
            RawData[4] = (byte)(offset >> 8);
            lrc ^= RawData[4];
            RawData[5] = (byte)offset;
            lrc ^= RawData[5];
            RawData[6] = (byte)DataLength;
            lrc ^= RawData[6];
            for (int index = 0; index < DataLength; index++)
            {
                RawData[7 + index] = data[index];
                lrc ^= data[index];
            }
            // Example: code 0x53, offset 0x000100 and DataLength 0 give lrc
            // 0x53^0x00^0x01^0x00^0x00 = 0x52. The frame is 00 08 53 00 01 00 00 52.
            RawData[7 + DataLength] = lrc;
        }


        /// <summary>
        /// translate an error command
        /// </summary>
        /// <returns></returns>
        public string ErroText()
        {
            // Records whose code is not error yield "success" without reading data.
            String text ="success";

            if (code == CommandCode.error)
            {
                // The first data byte holds the error cause, so data needs at least one element
                // when code is error. Unlisted causes format as hex, e.g. 0x12 becomes "0x12 :
                // undefined error answer".
                switch (data[0])
                {
                    case 0xff: text = "0xFF : Generic error cause (nondeterministic)"; break;
                    case 0xfe: text = "0xFE : The command " + code + " is not allowed (e.g. variants)"; break;
                    case 0xfd: text = "0xFD : The command " + code + " does not exist"; break;
                    case 0xfc: text = "0xFC : The function execution failed"; break;
                    case 0xfb: text = "0xFB : Unknown error occurred"; break;
                    case 0xfa: text = "0xFA : Data is missing"; break;
                    case 0xf0: text = "0xF0 : The hardware version does not support this feature"; break;
                    default: text = string.Format("0x{0:X2} : undefined error answer", data[0]);break;
                }
            }
            return text;
        }
    }
}
