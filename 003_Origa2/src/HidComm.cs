/*
 * Wraps the native OCommDLL.dll through P/Invoke to open and close a HID device. Open first makes
 * a harmless OC_Set call, so a DLL that cannot be loaded shows a message and returns false instead
 * of throwing. It then opens the device with fixed vendor and product IDs and the given interface
 * number. _connected records success, and Close always calls OC_Close and resets it.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;

namespace Origa2
{
    public class HidComm
    {
        /// <summary>
        /// Status codes for native results; Open treats anything other than OC_SUCCESS as failure.
        /// </summary>
        public const int OC_SUCCESS = 0;
        public const int OC_NODEVICE = 1;
        public const int OC_RD_ERROR = 2;
        public const int OC_WR_ERROR = 3;
        public const int OC_OPEN_ERROR = 4;
        public const int OC_EMPTY = 0x11;       //  17
        public const int OC_RD_PART = 0x12;     //  18
        public const int OC_BUSY = 0x21;      //  33
        public const int OC_WRONG_ANSWER = 0x30;      //  48

        private const int MAX_FRAME_DATA_LENGTH = 61;
        private const int MAX_STANDARD_PACKET_DATA_LENGTH = 59;
        private const int MAX_EXTENDED_PACKET_DATA_LENGTH = 56;

        public const uint OC_MAX_LENGTH = 1024;
        private const uint OC_FLAG_SIMULATE = 0x01;

        /// <summary>
        /// Set only by a successful Open and cleared by Close.
        /// </summary>
        private bool _connected;
        
        [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern uint OC_Open(UInt16 vid, UInt16 pid, UInt16 ifNumber);
        [DllImport( "OCommDLL.dll", CharSet = CharSet.Unicode )]
        public static extern uint OC_Close();
        [DllImport( "OCommDLL.dll", CharSet = CharSet.Unicode )]
        public static extern uint OC_Read( UInt16 length, byte[] s );
        [DllImport( "OCommDLL.dll", CharSet = CharSet.Unicode )]
        public static extern uint OC_Write( UInt16 length, byte[] s );
        [DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern void OC_Set(UInt32 flag);


        public HidComm()
        {
          _connected = false;
        }

        public bool Open(UInt16 ifNo)
        {
            try
            {
              // The first native call, so a missing or unloadable DLL fails here; passing 0 sets
              // no flag bits, so OC_FLAG_SIMULATE (0x01) is off.
              OC_Set(0);
            }
            catch (Exception)
            {
                MessageBox.Show("HID ERROR: cannot load the communication DLL \"OCommDLL.dll\"! Please check your environment!");
                return false;
            }

            if (OC_Open(0x640, 0x32, ifNo) == OC_SUCCESS)
                _connected = true;
            return _connected;
        }

        /// <summary>
        /// Calls OC_Close whatever the state, ignores its status and always reports true.
        /// </summary>
        public bool Close( bool shutdownThread = false )
        {
            OC_Close();
            _connected = false;
            return true;
        }
    }
}
