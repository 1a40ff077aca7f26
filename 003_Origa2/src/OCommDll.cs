using System;
using System.Runtime.InteropServices;

namespace Origa2
{
    /// <summary>
    /// Entry points return uint, while the status codes are int constants, so comparisons need a
    /// cast.
    /// </summary>
    public class OCommDll
    {
        private const int MAX_FRAME_DATA_LENGTH = 61;
        /// <summary>
        /// A standard packet carries the frame payload less two bytes: 61 - 2 = 59.
        /// </summary>
        private const int MAX_STANDARD_PACKET_DATA_LENGTH = MAX_FRAME_DATA_LENGTH - 2;
        private const int MAX_EXTENDED_PACKET_DATA_LENGTH = 56;


        public const int OC_SUCCESS = 0;        /*!< The API function is completd with success. */
        public const int OC_NODEVICE = 1;       /*!< Device could not be found during Open or OpenFrame calls. */
        public const int OC_RD_ERROR = 2;       /*!< Read error occurs in the underneath layer. */
        public const int OC_WR_ERROR = 3;       /*!< Write error occurs in the underneath layer. */
        public const int OC_OPEN_ERROR = 4;     /*!< Open fails or Close is called before open. */
        public const int OC_EMPTY = 0x11;       /*!< OC_Read is called and there is no packet in the cache or the cache is not large enough to copy the complete packet. */
        public const int OC_RD_PART = 0x12;     /*!< OC_Read is called and the packet only read part of it due to the small cache from the caller. */
        public const int OC_BUSY = 0x21;        /*!< The adaptor is busy and in simulation mode, only one initialization is supported for each target. */
        public const int OC_WRONG_ANSWER = 0x30;/*!< The trusted IC does not transmit the correct answer back to the reader. */

        public const uint OC_MAX_LENGTH = 1024; /*!< The maximum data length that can be written to the target is 1024-byte. */

        private const uint OC_FLAG_SIMULATE = 1;    /*!< Simulation mode is turn on if bit 0 is 1 for OC_Set() API. */


		[DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern uint OC_Open(UInt16 vid, UInt16 pid, UInt16 ifNumber);

		[DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern uint OC_Close();

		/// <summary>
		/// The native side writes into s, so the array must hold at least length bytes; a smaller
		/// buffer gives OC_RD_PART or OC_EMPTY.
		/// </summary>
		[DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern uint OC_Read(UInt16 length, Byte[] s);

		/// <summary>
		/// length must not exceed OC_MAX_LENGTH (1024) and s must hold at least length bytes.
		/// </summary>
		[DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern uint OC_Write(UInt16 length, Byte[] s);

		[DllImport("OCommDLL.dll", CharSet = CharSet.Unicode)]
        public static extern void OC_Set(UInt32 flag);
    }
}
