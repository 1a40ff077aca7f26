/*
 * Drives an Origa evaluation kit from console commands, with each public method printing its own
 * progress and returning true on success. A session opens the kit through the shared Communicator.
 * UidSearch then scans channel 1 or 2, fills the device list and sets the Origa1/Origa2 mode, and
 * Select picks a device by its 1-based index, loads parameters and a public key from Config.xml
 * beside the executable, and sets power and ADC mode. Each device command then checks that a
 * device is selected, builds a CommandRecord, sends it with ExecuteCommand and passes the answer
 * to IsErrorAnswer. The fields cr and ans hold the last request and answer and are overwritten by
 * each command.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using Origa2;
using System.Threading;
using System.IO.Ports;

namespace O2cmd
{
    class Commander
    {
        /// <summary>
        /// Static, so every Commander shares one connection flag and one Communicator; the
        /// constructor sets both again.
        /// </summary>
        static bool _connected = false;
        static Communicator com = null;
        /// <summary>
        /// Last request built by a command; most commands replace it with a new record, while
        /// UidSearch reuses one record for all its per-device queries.
        /// </summary>
        private CommandRecord cr;
        /// <summary>
        /// Last answer from ExecuteCommand, set by each command and then checked with
        /// IsErrorAnswer.
        /// </summary>
        private CommandRecord ans;
        /// <summary>
        /// Devices found by the last UidSearch, in the order the kit reports them; cleared at the
        /// start of every scan.
        /// </summary>
        private List<OrigaInfo> origas = null;
        /// <summary>
        /// Zero-based position in origas of the selected device, or -1 when none is selected;
        /// UidSearch and the start of Select reset it, and Select sets it only after all its setup
        /// commands succeed, so the device commands test it before sending anything.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// True after a scan of channel 2; it chooses the ReadNVM mode, the Config.xml section and
        /// the public key, and gates the commands that only Origa2 supports.
        /// </summary>
        private bool isOriga2 = false;

        /// <summary>
        /// One found device: its UID as uppercase hex text, the raw UID bytes, and the type taken
        /// from the scanned channel.
        /// </summary>
        private class OrigaInfo
        {
            public enum Type { Origa1, Origa2 }
            public string UID;
            public byte[] UIDdata;
            public Type type;
        }

        /// <summary>
        /// Resets the shared static state, so a new Commander starts disconnected with a fresh
        /// Communicator; the static DefaultTimeout is set to 1000, the value the authentication
        /// steps restore after raising it.
        /// </summary>
        public Commander()
        {
            _connected = false;
            com = new Communicator();
            Communicator.DefaultTimeout = 1000;
            origas = new List<OrigaInfo>();
        }

        /// <summary>
        /// Returns at once when already connected, so repeated calls do not open the kit twice; on
        /// failure it prints a message and returns false.
        /// </summary>
        public bool Open()
        {
            if (_connected) return true;
            if (com.Open()) _connected = true;
            else Console.WriteLine("OPEN : No Origa2 Evaluation kit found");
            return _connected;
        }

        /// <summary>
        /// Closes only an open connection and returns true in every case, so it may be called in
        /// any state.
        /// </summary>
        public bool Close()
        {
            if (_connected)
            {
                com.Close();
                _connected = false;
            }
            return true;
        }

        /// <summary>
        /// Sends the reset marked sendOnly, then closes and reopens the link after a 100 ms pause;
        /// the result of the reopen is not part of the return value, and the device list and
        /// selection are left as they were.
        /// </summary>
        public bool Reset()
        {
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.xmcReset;
            cr.sendOnly = true;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Close();
            Thread.Sleep(100);       
            Open();                  
            Console.WriteLine("Origa evaluation kit is reset.");
            return true;
        }

        /// <summary>
        /// Scans one channel, where 1 means Origa1 devices and 2 means Origa2; any other value, or
        /// text that is not a number, is rejected before any state changes.
        /// </summary>
        public bool UidSearch(string channel)
        {
            int channelNumber=-1;
            if (!Int32.TryParse(channel, out channelNumber)) channelNumber = -1;
            if (channelNumber != 1 && channelNumber != 2)
            {
                Console.WriteLine("ERROR: invalid channel '" + channel + "'");
                return false;
            }
            // Mode, selection and list are reset before the scan, so after a failed scan no device
            // is selected and the mode still follows the requested channel.
            isOriga2 = channelNumber == 2;
            selectedIndex = -1;
            origas.Clear();
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.detectUID;
            // detectUID takes the channel number as its single data byte, and the first byte of
            // its answer is the number of devices found.
            cr.data = new byte[] { (byte)channelNumber };
            cr.address = 0;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            int origaCount = ans.data[0];
            // For each device the same record is reused with code uniqueID and the device number,
            // 0 to count-1, as data, while address stays 0. A failed query ends the scan, leaving
            // the devices read so far in origas.
            for ( int i=0; i<origaCount; i++)
            {
                cr.code = CommandRecord.CommandCode.uniqueID;
                cr.data = new byte[] { (byte)i };
                ans = com.ExecuteCommand(cr);
                if (IsErrorAnswer(ans)) return false;
                OrigaInfo info = new OrigaInfo();
                info.type = (channelNumber == 1) ? OrigaInfo.Type.Origa1 : OrigaInfo.Type.Origa2;
                // UIDdata gets its own copy of the answer bytes, since ans is reassigned by the
                // next query.
                info.UIDdata = new byte[ans.data.Length];
                ans.data.CopyTo(info.UIDdata, 0);
                // The UID text is two uppercase hex digits per byte with no separators; for
                // example, bytes 0x0A 0xFF give "0AFF".
                StringBuilder uidText = new StringBuilder();
                foreach (byte uidByte in info.UIDdata)
                {
                    uidText.Append(string.Format("{0:X2}",uidByte));
                }
                info.UID = uidText.ToString();
                origas.Add(info);
            }
            if (origas.Count == 0)
            {
                Console.WriteLine("Not found Origas on channel " + channel);
                return false;
            }
            Console.WriteLine( "Found " + origas.Count + " Origas on channel " + channel);
            Console.WriteLine("Index UID");
            Console.WriteLine("----- ------------------------------------------------------------");
            // The list is 1-based, the numbering Select and ToIndex expect. The first row is
            // written literally and the rest are padded to width 4, so index 2 prints as "   2  ",
            // the same width as "   1  ".
            Console.WriteLine("   1  " + origas[0].UID);
            for (int i = 1; i < origas.Count; i++) Console.WriteLine(string.Format("{0,4}  ", i + 1) + origas[i].UID);
            return true;
        }

        /// <summary>
        /// Selects a device by the 1-based index shown by UidSearch and prepares it. The steps run
        /// in this order: the kit switches to the device, parameters from Config.xml are loaded,
        /// power and ADC mode are set, the public key is sent, and then getPublicKey is sent again
        /// with empty data. Any failing command returns false with selectedIndex still -1.
        /// </summary>
        public bool Select(string index)
        {
            Console.Write("select "+index+" :               ");
            int position= ToIndex(index);
            // Cleared before validation, so an invalid or failed select leaves no device selected,
            // even if one was selected before.
            selectedIndex = -1;
            if ( position<0 || position>=origas.Count)
            {
                Console.WriteLine("ERROR: invalid index " + index);
                return false;
            }
            if (!com.Select(position)) return false;
            // Returns nothing, so a bad Config.xml entry is only printed and the commands below
            // are still sent.
            LoadDefaultParam();
            
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.powerTrain;
            // powerTrain takes two data bytes, both 1.
            cr.data = new byte[2] { 0x01, 0x01 };
            ans = com.ExecuteCommand(cr);

            if (IsErrorAnswer(ans)) return false;

            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.adcMeasureMode;
            // adcMeasureMode with a single 0 byte; TempRead on Origa2 later reads the ADC value in
            // this mode.
            cr.data = new byte[1] { 0 };
            ans = com.ExecuteCommand(cr);
            
            if (IsErrorAnswer(ans)) return false;

            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.getPublicKey;
            int dummy=0;
            // The key bytes come from Config.xml for the current mode (KEY1 or KEY2), and the bit
            // size is discarded; if no key was read, the data is null.
            cr.data = GetPublicKey(out dummy);
            ans = com.ExecuteCommand(cr);

            if (IsErrorAnswer(ans)) return false;

            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.getPublicKey;
            // The second getPublicKey goes out with no data and no callback.
            cr.data = null;
            cr.callback = null;
            ans = com.ExecuteCommand(cr);

            if (IsErrorAnswer(ans)) return false;
            // Only reached when every step above succeeded.
            selectedIndex = position;
            Console.WriteLine("success");  
            return true;
        }

        /// <summary>
        /// Reads size bytes from the selected device's NVM starting at addr and prints them as a
        /// hex dump. Both numbers go through Util.ToUint, and isOriga2 is passed so ReadNVM follows
        /// the mode of the last scan.
        /// </summary>
        public bool NvmRead(string addr, string size)
        {
            Console.Write("read-nvm "+addr+" "+size+" : ");      
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            uint saddr, size32bit;
            if (!Util.ToUint(addr, out saddr))
            {
                Console.WriteLine("ERROR: invalid address used by NVM read " + addr);
                return false;
            }
            if (!Util.ToUint(size, out size32bit))
            {
                Console.WriteLine("ERROR: invalid size used by NVM read " + size);
                return false;
            }
            byte[] ret = com.ReadNVM(isOriga2, saddr,  size32bit);       
            if (ret == null)
            {
                Console.WriteLine("ERROR: cannot read NVM area");
                return false;
            }
            Console.WriteLine("");
            // Each row starts with the address of its first byte, at least three hex digits,
            // followed by up to 16 bytes in groups of 4. For example, addr 0x10 with 20 bytes
            // gives a row "0x010 " with 16 bytes, then a row "0x020 " with 4 bytes; saddr advances
            // per byte so that each row label is right.
            int column=0;
            foreach (byte b in ret)
            {
                if (column == 0) Console.Write( string.Format("0x{0:X3} ", saddr));
                Console.Write(string.Format("{0:X2}", b));
                saddr++;
                column++;
                if ((column & 3) == 0) Console.Write(" ");
                if (column == 16)
                {
                    Console.WriteLine("");
                    column = 0;
                }
            }
            Console.WriteLine("");
            return true;
        }

        /// <summary>
        /// Writes hex data to the selected device's NVM at addr; nothing is read back.
        /// </summary>
        public bool NvmWrite(string addr, string data)
        {
            Console.Write("write-nvm "+addr+" "+data+" : ");      
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            uint uaddr;
            if (!Util.ToUint(addr, out uaddr))
            {
                Console.WriteLine("ERROR: invalid address used by NVM write " + addr);
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.writeNVM;
            cr.address = uaddr;
            // The byte count passed to Util.HexToByteArray is half the character count of data,
            // rounded down, so "A1B2C3" gives 3 and a 7-character string also gives 3.
            cr.data = Util.HexToByteArray(data, data.Length/2);
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");      
            return true;
        }

        /// <summary>
        /// Builds the same request as NvmWrite but with the MAC-verified write code, and is refused
        /// unless the last scan was of channel 2.
        /// </summary>
        public bool NvmVerify(string addr, string data)
        {
            Console.Write("write-nvm-verify " + addr + " " + data + " : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            // isOriga2 is the mode of the last scan, the same scan that produced the selected
            // device.
            if (!isOriga2)
            {
                Console.WriteLine("ERROR: Origa does not support MAC");
                return false;
            }
            uint uaddr;
            if (!Util.ToUint(addr, out uaddr))
            {
                Console.WriteLine("ERROR: invalid address used by NVM write " + addr);
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.writeNVM_with_MAC_verify;
            cr.data = Util.HexToByteArray(data, data.Length / 2);
            cr.address = uaddr;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");
            return true;
        }
        
        /// <summary>
        /// Reads the ADC value of an Origa2 device, relying on the measure mode that Select already
        /// set.
        /// </summary>
        public bool TempRead()
        {
            Console.Write("read-temp :              ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            if (!isOriga2)
            {
                Console.WriteLine("ERROR: Origa does not support temperature measurement");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.adcReadValue;
            cr.data = null;
            CommandRecord ret = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ret)) return false;
            // The converted value is cast to short, so it is signed, and it counts tenths of a
            // degree: 0x00FA is 250 and prints "25.0°C / 0x00FA", while 0xFFF6 is -10 and prints
            // "-1.0°C / 0xFFF6".
            short temp = (short)Util.ConvertBytes(ret.data,2, 1);
            double ctemp = temp/10.0;
            Console.WriteLine( string.Format( "{0:F1}°C / 0x{1:X4}",ctemp,temp));
            return true;
        }

        public bool SetTempPeriod(string period)
        {
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            CommandRecord request = new CommandRecord();
            request.code = CommandRecord.CommandCode.xmcReset;
            ans = com.ExecuteCommand(request);
            Console.WriteLine("ERROR: " + com.ErrorText(request.result));
            return false;
        }

        /// <summary>
        /// Runs an authentication sequence on the selected device and prints each step with its
        /// time. The bit count is parsed as a decimal uint; Origa2 devices go to Authenticate2 with
        /// the same arguments, and Origa1 devices take the steps below.
        /// </summary>
        public bool Authenticate(string id, string sbits)
        {
            Console.Write("authenticate "+id+" "+sbits+" : ");      
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            uint bitSize;
            if (!uint.TryParse(sbits,out bitSize))
            {
                Console.WriteLine("ERROR: invalid bit counter " + sbits);
                return false;
            }
            if (isOriga2) return Authenticate2(id,bitSize);

            Console.WriteLine("");
            double allCycle = 0;
            double cycle;
            Console.Write(" - send public key:      ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.getPublicKey;
            // id is read as hex into (bitSize + 7) / 8 bytes, so 163 bits give 21 bytes; id is
            // then rebuilt from those bytes, so the printed key is the one actually sent.
            cr.data = Util.HexToByteArray("0x" + id, (int)((bitSize + 7) / 8));
            id = Util.ByteArrayToHex(cr.data, cr.data.Length);
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(id);

            Console.Write(" - generate challenge:   ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.genChallenge;
            cr.data = null;
            // Challenge generation gets a larger timeout of 6000. DefaultTimeout is static and
            // shared, so it is set back to 1000 before the answer is checked, and later commands
            // use the normal value again.
            Communicator.DefaultTimeout = 6000;
            ans = com.ExecuteCommand(cr);
            Communicator.DefaultTimeout = 1000;
            if (IsErrorAnswer(ans)) return false;
            // The first 4 answer bytes of each timed step give a time in ms. allCycle adds the
            // four timed steps: challenge generation, check value generation, sending the
            // challenge and verifying the response.
            cycle = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cycle;
            Console.WriteLine(string.Format("{0:F1} ms", cycle));

            Console.Write(" - get random:           ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.randomChallenge;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));
         
            Console.Write(" - get challenge:        ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.challengeValue;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - generate check value: ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.genCheckValue;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cycle = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cycle;
            Console.WriteLine(string.Format("{0:F1} ms", cycle));

            Console.Write(" - get check value:      ");
            cr = new CommandRecord();
            cr.data = null;
            cr.code = CommandRecord.CommandCode.checkValValue;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - send challenge:       ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.sendChallenge;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cycle = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cycle;
            Console.WriteLine(string.Format("{0:F1} ms", cycle));

            Console.Write(" - get response X value: ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseValue;
            // responseValue picks the part of the response by its data byte: 0 for X and 1 for Z,
            // while Authenticate2 asks for 2, the MAC.
            cr.data = new byte[1] { 0 };
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - get response Z value: ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseValue;
            cr.data = new byte[1] { 1 };
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - verify response:      ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseVerify;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cycle = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cycle;
            Console.WriteLine(string.Format("{0:F1} ms", cycle));
            Console.WriteLine(string.Format(" total cycle time:       {0:F1} ms", allCycle));      
            return true;
        }

        /// <summary>
        /// Origa2 path: it reads and verifies the device certificate (ODC), then runs the challenge
        /// and response steps of the Origa1 path, asking for the MAC instead of the X value. Its
        /// own local cr leaves the field cr unchanged, while ans is still the shared field. The
        /// total adds six timed steps, including both ODC steps.
        /// </summary>
        public bool Authenticate2(string id, uint bitcount)
        {
            CommandRecord cr;
            double allCycle = 0;
            Console.WriteLine("");
            Console.Write(" - ODC read:             ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.odcRead;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            double cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
            // The certificate is printed from the same answer whose first 4 bytes hold the time,
            // with 4 as the last argument to Util.ByteArrayToHex.
            Console.WriteLine(" - certificate:          " + Util.ByteArrayToHex(ans.data, ans.data.Length,4));

            Console.Write(" - ODC verify:           ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.odcVerify;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
            // The verify answer has the time in bytes 0 to 3 and the result in byte 4, where 1
            // means success; any other value prints failed, and the sequence still goes on.
            Console.WriteLine(" - certificate:          " + ((ans.data[4] == 1) ? "success" : "failed"));

            Console.Write(" - generate challenge:   ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.genChallenge;
            cr.data = null;
            Communicator.DefaultTimeout = 6000;
            ans = com.ExecuteCommand(cr);
            Communicator.DefaultTimeout = 1000;
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));

            Console.Write(" - get random:           ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.randomChallenge;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - get challenge:        ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.challengeValue;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - generate check value: ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.genCheckValue;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));

            Console.Write(" - get check value:      ");
            cr = new CommandRecord();
            cr.data = null;
            cr.code = CommandRecord.CommandCode.checkValValue;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - send challenge:       ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.sendChallenge;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
                        
            Console.Write(" - get response MAC:     ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseValue;
            cr.data = new byte[1] { 2};
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - get response Z value: ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseValue;
            cr.data = new byte[1] { 1 };
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine(Util.ByteArrayToHex(ans.data, ans.data.Length));

            Console.Write(" - verify response:      ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.responseVerify;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
            Console.WriteLine(string.Format(" total cycle time:       {0:F1} ms", allCycle));
            return true;
        }

        /// <summary>
        /// Runs only the two ODC steps of Authenticate2 and prints their times and total.
        /// </summary>
        public bool Odc()
        {
            Console.Write("odc : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            // Checks the stored type of the selected device, which UidSearch set from the channel,
            // so it agrees with isOriga2 whenever a device is selected.
            if (origas[selectedIndex].type != OrigaInfo.Type.Origa2)
            {
                Console.WriteLine("ERROR: not an ORIGA2 device selected");
                return false;
            }
            double allCycle = 0;
            Console.WriteLine("");
            Console.Write(" - ODC read:             ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.odcRead;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            double cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
            Console.WriteLine(" - certificate:          " + Util.ByteArrayToHex(ans.data, ans.data.Length, 4));

            Console.Write(" - ODC verify:           ");
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.odcVerify;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            cyc = Util.Convert4BytesDouble(ans.data, 0);
            allCycle += cyc;
            Console.WriteLine(string.Format("{0:F1} ms", cyc));
            Console.WriteLine(" - Verify Certificate:          " + ((ans.data[4] == 1) ? "success" : "failed"));
            Console.WriteLine(string.Format(" total cycle time:       {0:F1} ms", allCycle));
            return true;
        }

        /// <summary>
        /// Prints the lifespan counter of the selected device through ReadCounter.
        /// </summary>
        public bool Lifespan()
        {
            Console.Write("show-lifespan :          ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            return ReadCounter(CommandRecord.CommandCode.lifespanRead);
        }

        /// <summary>
        /// Decrements the lifespan counter; if the decrement fails, nothing is read.
        /// </summary>
        public bool LifespanDec()
        {
            Console.Write("dec-lifespan :           ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.lifespanDecrement;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            // The counter is read again after the change, as the NVM pages do.
            return ReadCounter(CommandRecord.CommandCode.lifespanRead);
        }

        /// <summary>
        /// Works like LifespanDec but with the increment command.
        /// </summary>
        public bool LifespanInc()
        {
            Console.Write("inc-lifespan :           ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.lifespanIncrement;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            return ReadCounter(CommandRecord.CommandCode.lifespanRead);
        }

        /// <summary>
        /// Increments the transition counter and reads back the transition counter, not the
        /// lifespan one.
        /// </summary>
        public bool TransitionInc()
        {
            Console.Write("inc-transition :         ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.transitionIncrement;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            return ReadCounter(CommandRecord.CommandCode.transitionRead);
        }

        public bool LifespanLock()
        {
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            CommandRecord request = new CommandRecord();
            request.code = CommandRecord.CommandCode.xmcReset;
            ans = com.ExecuteCommand(request);
            Console.WriteLine("ERROR: " + com.ErrorText(request.result));
            return false;
        }

        /// <summary>
        /// Resets the lifespan counter. The password is a number that ToPassword turns into 4
        /// bytes, and a bad password returns false before anything is sent.
        /// </summary>
        public bool LifespanReset(string password)
        {
            Console.Write("reset-lifespan " + password + " : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.lifespanReset;
            cr.data = new byte[4];
            if (!ToPassword(password, cr.data, 0)) return false;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");
            return true;
        }

        /// <summary>
        /// Sends the NVM lock command with the offset as its 4 data bytes; an offset that
        /// Util.ToUint rejects ends the command before any record is built.
        /// </summary>
        public bool NvmLock(string offset)
        {
            Console.Write("lock-nvm " + offset + " : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            uint uoffset;
            if (!Util.ToUint(offset, out uoffset))
            {
                Console.WriteLine("ERROR: invalid offset used by NVM lock " + offset);
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.lockNVM;
            // The offset goes out as 4 bytes in the order Util.ConvertToBytes writes, the order the
            // NVM page uses for the lock too.
            cr.data = new byte[4];
            Util.ConvertToBytes(uoffset, cr.data, 4, 0);
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");
            return true;
        }

        /// <summary>
        /// Sends lockResetNVM with the password as 4 data bytes; an invalid password prints its own
        /// error inside ToPassword and returns before sending.
        /// </summary>
        public bool NvmUnlock(string password)
        {
            Console.Write("unlock-nvm " + password + " : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.lockResetNVM;
            cr.data = new byte[4];
            if (!ToPassword(password, cr.data, 0)) return false;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");
            return true;
        }

        /// <summary>
        /// Changes the device password. If either password fails to parse, the || stops at the
        /// first failure and nothing is sent.
        /// </summary>
        public bool SetPassword(string oldPassword, string newPassword)
        {
            Console.Write("setpwd " + oldPassword + " " + newPassword + " : ");
            if (selectedIndex == -1)
            {
                Console.WriteLine("ERROR: no ORIGA device selected");
                return false;
            }
            cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.setPassword;
            // The old password comes first, then the new one, 4 bytes each.
            cr.data = new byte[8];
            if (!ToPassword(oldPassword, cr.data, 0) || !ToPassword(newPassword, cr.data, 4)) return false;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            Console.WriteLine("success");
            return true;
        }

        /// <summary>
        /// Sends a counter read and prints the 4-byte answer, read big-endian.
        /// </summary>
        private bool ReadCounter(CommandRecord.CommandCode code)
        {
            cr = new CommandRecord();
            cr.code = code;
            cr.data = null;
            ans = com.ExecuteCommand(cr);
            if (IsErrorAnswer(ans)) return false;
            // The value is written on the same line that the calling command began with
            // Console.Write.
            Console.WriteLine(Util.ConvertBytes(ans.data, 4, 0));
            return true;
        }

        /// <summary>
        /// Puts a password, a number as the other parameters, into data at offset as 4 bytes in
        /// the order Util.ConvertToBytes writes, the order of the lock offset.
        /// </summary>
        private bool ToPassword(string password, byte[] data, int offset)
        {
            uint value;
            // Parsing goes through Util.ToUint, as for addresses; on failure data is left as it
            // was, and each caller returns without sending it.
            if (!Util.ToUint(password, out value))
            {
                Console.WriteLine("ERROR: invalid password " + password);
                return false;
            }
            Util.ConvertToBytes(value, data, 4, offset);
            return true;
        }

        /// <summary>
        /// Turns the 1-based index text from the UidSearch list into a position in origas: "1"
        /// gives 0, "3" with two devices gives -1, and text that is not a number gives -1.
        /// </summary>
        private int ToIndex(string index)
        {
            int position;
            if ( !Int32.TryParse(index, out position)) position = -1;
            if ( position<1 || position>origas.Count )
            {
                position = -1;
            }
            else position--;
            return position;
        }


        /// <summary>
        /// Covers two kinds of failure: a transport result other than OC_SUCCESS, printed through
        /// com.ErrorText, and an answer whose code is error, printed with the answer's own text.
        /// Either one prints a single ERROR line and returns true.
        /// </summary>
        private bool IsErrorAnswer(CommandRecord ans)
        {
            if ( ans.result!=Communicator.OCommDll.OC_SUCCESS)
            {
                Console.WriteLine("ERROR: " + com.ErrorText(ans.result));
                return true;
            }
            if (ans.code == CommandRecord.CommandCode.error)
            {
                Console.WriteLine("ERROR: " + ans.ErroText());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the device parameters listed in Config.xml beside the executable, taken from the
        /// first Origa2 or Origa1 element according to the mode.
        /// </summary>
        private void LoadDefaultParam()
        {
            string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string xmlFile = System.IO.Path.Combine(dir, "Config.xml");
            // open the xml file
            XmlDocument xmlDoc = null;
            XmlTextReader xmlReader = null;
            xmlDoc = new XmlDocument();
            try
            {
                xmlReader = new XmlTextReader(xmlFile);
                // With no XmlResolver set, external resources the document refers to are not
                // resolved.
                xmlReader.XmlResolver = null;
                xmlDoc.Load(xmlReader);
                xmlReader.Close();
            }
            catch (Exception )
            {
                // Any load error, including a missing file, sets xmlReader to null, which then
                // signals that nothing is sent; after a good load the reader is closed but stays
                // non-null.
                if (xmlReader != null) xmlReader.Close();
                xmlReader = null;
            }
            // read all nodes

            if (xmlReader != null)
            {
                XmlNodeList nodes;
                if (isOriga2) nodes = xmlDoc.SelectNodes("//Origa2");
                else nodes = xmlDoc.SelectNodes("//Origa1");
                // Each child element must carry ID, Value and Length attributes. The first
                // parameter that fails stops the loop, after the ones before it have already been
                // sent, and each sent parameter is followed by a 100 ms pause.
                if ( nodes.Count > 0 )
                {
                    XmlNodeList boardNodes = nodes[0].ChildNodes;
                    foreach ( XmlNode node in boardNodes)
                    {
                        string length, value, paramID;
                        paramID = node.Attributes["ID"].Value;
                        value = node.Attributes["Value"].Value;
                        length = node.Attributes["Length"].Value;
                        if (!LoadConfigParameter(length, value, paramID)) break;
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Checks one parameter and sends it as a configuration command, with the parameter code in
        /// byte 0 followed by the key bytes. The length is the key size in bits, turned into (bits
        /// + 7) / 8 bytes, so 131 gives 17, 163 gives 21 and 193 gives 25. Returns false on an
        /// invalid definition or a failed send.
        /// </summary>
        public bool LoadConfigParameter(string keyLength, string key, string name)
        {
            const byte unknownParam = 0;
            // The 163-bit and 131-bit forms share codes 1 and 2, so the same code goes out with
            // either 21 or 17 key bytes; the 193-bit codes run from 3 to 7.
            const byte xP_163 = 1;
            const byte xP_131 = 1;
            const byte coeff_sqrt_b_163 = 2;
            const byte coeff_sqrt_b_131 = 2;
            const byte xP_193 = 3;
            const byte yP_193 = 4;
            const byte coeff_a_193 = 5;
            const byte order_193 = 7;
            const byte coeff_sqrt_b_193 = 6;
            byte code = unknownParam;
            bool success = true;
            int keyBitSize = 0;
            if (!Int32.TryParse(keyLength, out keyBitSize)) keyBitSize = 0;
            int keyByteLength = (keyBitSize + 7) / 8;
            bool invalidData = false;
            byte[] keyData = null;
            if (keyByteLength != 0)
            {
                keyData = new byte[keyByteLength];
                // Value is hex with no prefix, and byte b comes from characters 2b and 2b+1;
                // characters past the key length are ignored. If the text is too short or not hex,
                // keyBitSize becomes 0, which no case below accepts, so the entry is reported as
                // invalid.
                for (int b = 0; b < keyByteLength; b++)
                {
                    int bb = 0;
                    try
                    {
                        bb = int.Parse(key.Substring(2 * b, 2), System.Globalization.NumberStyles.HexNumber);
                        keyData[b] = (byte)bb;
                    }
                    catch (Exception )
                    {
                        keyBitSize = 0;
                        keyData = null;
                        break;
                    }
                }
                switch (name)
                {
                    case "xP_163":
                        if (keyBitSize != 163) invalidData = true;
                        else code = xP_163;
                        break;
                    case "xP_131":
                        if (keyBitSize != 131) invalidData = true;
                        else code = xP_131;
                        break;
                    case "coeff_sqrt_b_163":
                        if (keyBitSize != 163) invalidData = true;
                        else code = coeff_sqrt_b_163;
                        break;
                    case "coeff_sqrt_b_131":
                        if (keyBitSize != 131) invalidData = true;
                        else code = coeff_sqrt_b_131;
                        break;
                    // The 193-bit parameters are accepted only in Origa2 mode; in Origa1 mode they
                    // count as invalid.
                    case "xP_193":
                        if ((!isOriga2) || (keyBitSize != 193)) invalidData = true;
                        else code = xP_193;
                        break;
                    case "yP_193":
                        if ((!isOriga2) || (keyBitSize != 193)) invalidData = true;
                        else code = yP_193;
                        break;
                    case "coeff_a_193":
                        if ((!isOriga2) || (keyBitSize != 193)) invalidData = true;
                        else code = coeff_a_193;
                        break;
                    case "coeff_sqrt_b_193":
                        if ((!isOriga2) || (keyBitSize != 193)) invalidData = true;
                        else code = coeff_sqrt_b_193;
                        break;
                    case "order_193":
                        if ((!isOriga2) || (keyBitSize != 193)) invalidData = true;
                        else code = order_193;
                        break;
                    default:
                        invalidData = true;
                        break;
                }
            }
            else invalidData = true;
            // Reached for an unknown ID, a length that does not fit the ID, a zero or non-numeric
            // length, or bad hex; nothing is sent in these cases.
            if (invalidData)
            {
                Console.WriteLine("PARAMETER ERROR: invalid definition:\n" +
                            "<Parameter ID=\"" + name + "\" " +
                                        "VALUE=\"" + key + "\" " +
                                        "LENGTH=\"" + keyLength + "\"/>");
                success = false;
            }
            else
            {
                cr = new CommandRecord();
                cr.code = CommandRecord.CommandCode.configuration;
                // For xP_163 with 163 bits, the data is 22 bytes: code 1 followed by the 21 key
                // bytes.
                cr.data = new byte[1 + keyByteLength];
                cr.data[0] = code;
                keyData.CopyTo(cr.data, 1);
                cr.callback = null;
                ans = com.ExecuteCommand(cr);
                // This check is the Communicator's own, not this class's IsErrorAnswer.
                if (com.IsErrorAnswer(ans)) return false;
            }
            return success;
        }

        /// <summary>
        /// Reads the public keys from the first Configurations element of Config.xml: KEY1 serves
        /// Origa1 mode and KEY2 serves Origa2 mode, returned with its bit size in bitSize. Returns
        /// null with 0 bits when the file cannot be loaded or the key for the current mode is
        /// missing or has bad hex.
        /// </summary>
        public byte[] GetPublicKey(out int bitSize)
        {
            byte[] publicKeyOrigaI = null;
            byte[] publicKeyOrigaII = null;
            byte[] ret = null;
            int orgI_bits = 0;
            int orgII_bits = 0;
            string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string xmlFile = System.IO.Path.Combine(dir, "Config.xml");
            // open the xml file
            XmlDocument xmlDoc = null;
            XmlTextReader xmlReader = null;
            xmlDoc = new XmlDocument();
            try
            {
                xmlReader = new XmlTextReader(xmlFile);
                xmlReader.XmlResolver = null;
                xmlDoc.Load(xmlReader);
                xmlReader.Close();
            }
            catch (Exception)
            {
                if (xmlReader != null) xmlReader.Close();
                xmlReader = null;
            }
            // read public keys
            if (xmlReader != null)
            {
                XmlNodeList nodes = xmlDoc.SelectNodes("//Configurations");
                if (nodes.Count > 0)
                {
                    XmlNodeList boardNodes = nodes[0].ChildNodes;
                    foreach (XmlNode node in boardNodes)
                    {
                        string length, value, paramID;
                        paramID = node.Attributes["ID"].Value;
                        value = node.Attributes["Value"].Value;
                        length = node.Attributes["Length"].Value;
                        // Length and Value follow the same rules as in LoadConfigParameter; bad
                        // hex leaves a null key with 0 bits, and that is still stored for its ID.
                        int inLen= 0;
                        if (!Int32.TryParse(length, out inLen)) inLen = 0;
                        int keyLen = (inLen + 7) / 8;
                        if (keyLen != 0)
                        {
                            byte[] keyData = new byte[keyLen];
                            for (int b = 0; b < keyLen; b++)
                            {
                                int bb = 0;
                                try
                                {
                                    bb = int.Parse(value.Substring(2 * b, 2), System.Globalization.NumberStyles.HexNumber);
                                    keyData[b] = (byte)bb;
                                }
                                catch (Exception)
                                {
                                    inLen = 0;
                                    keyData = null;
                                    break;
                                }
                            }
                            // Other IDs are skipped, and when an ID appears twice the later entry
                            // replaces the earlier one.
                            if (paramID == "KEY1")
                            {
                                publicKeyOrigaI = keyData;
                                orgI_bits = inLen;
                            }
                            else if (paramID == "KEY2")
                            {
                                publicKeyOrigaII = keyData;
                                orgII_bits = inLen;
                            }
                        }
                        else
                        {
                            // Only a zero or non-numeric length is reported here.
                            Console.WriteLine("CONFIGURATION ERROR: invalid definition in the configuration file:\n" +
                                        "<Configuration ID=\"" + paramID + "\" " +
                                                    "VALUE=\"" + value + "\" " +
                                                    "LENGTH=\"" + length + "\"/>");
                        }
                    }
                }
                else
                {
                    // Printed when the file loads but has no Configurations element; a file that
                    // fails to load prints nothing here.
                    Console.WriteLine("CONFIGURATION ERROR: cannot find the configuration file\n" + xmlFile + "\nThe application will use the default key settings.");
                }
            }
            // The mode of the last scan decides which of the two keys is returned.
            if (isOriga2)
            {
                ret = publicKeyOrigaII;
                bitSize = orgII_bits;
            }
            else
            {
                ret = publicKeyOrigaI;
                bitSize = orgI_bits;
            }
            return ret;
        }

    }
}
