/*
 * Calls Communicator's private answer checks through reflection, each on a fresh Communicator,
 * with frames built by hand. IsMisaligned is expected to reject a frame whose check byte or
 * declared length does not fit. It reads the three offset bytes only when noOffset is false.
 * IsErrorAnswer must find an error frame at the start of a 64-byte buffer.
 */
using System.Reflection;
using Xunit;

namespace O2cmd.Tests
{
    /// <summary>
    /// Communicator's checks of an answer frame, called as its Execute paths call them.
    /// </summary>
    public class FrameCheckTests
    {
        static bool IsMisaligned(byte[] frame, bool noOffset)
        {
            // If the method is renamed or its signature changes, GetMethod returns null and the
            // Invoke below throws, failing every test that uses it.
            MethodInfo method = typeof(Communicator).GetMethod("IsMisaligned", BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)method.Invoke(new Communicator(), new object[] { frame, noOffset });
        }

        static bool IsErrorAnswer(byte[] frame)
        {
            // The parameter-type array picks the overload that takes one byte[].
            MethodInfo method = typeof(Communicator).GetMethod("IsErrorAnswer", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(byte[]) });
            return (bool)method.Invoke(new Communicator(), new object[] { frame });
        }

        [Fact]
        public void IsMisalignedChecksLengthAndCheckByte()
        {
            Assert.False(IsMisaligned(new byte[] { 0x00, 0x07, 0x51, 0x02, 0x01, 0x02, 0x50 }, false));
            Assert.True(IsMisaligned(new byte[] { 0x00, 0x07, 0x51, 0x02, 0x01, 0x02, 0x51 }, false));
            // The check byte is right, but the declared length 8 disagrees with the seven bytes
            // that the data length 2 implies.
            Assert.True(IsMisaligned(new byte[] { 0x00, 0x08, 0x51, 0x02, 0x01, 0x02, 0x50, 0x00 }, false));
            Assert.True(IsMisaligned(new byte[64], false));
        }

        [Fact]
        public void IsMisalignedReadsTheOffsetLayoutOfNvmDataUnlessTold()
        {
            byte[] chunk = { 0x00, 0x09, 0x53, 0x00, 0x00, 0x38, 0x01, 0xAA, 0x53 ^ 0x38 ^ 0x01 ^ 0xAA };
            Assert.False(IsMisaligned(chunk, false));
            // Read without the offset bytes, the 0x00 at index 3 becomes the data length, and the
            // frame no longer adds up.
            Assert.True(IsMisaligned(chunk, true));
            byte[] acknowledge = { 0x00, 0x07, 0x53, 0x02, 0x00, 0x38, 0x53 ^ 0x02 ^ 0x38 };
            Assert.False(IsMisaligned(acknowledge, true));
        }

        [Fact]
        public void IsErrorAnswerTakesAnErrorFrameInALargerBuffer()
        {
            byte[] answer = new byte[64];
            new byte[] { 0x00, 0x07, 0x88, 0x02, 0xFE, 0x54, 0x88 ^ 0x02 ^ 0xFE ^ 0x54 }.CopyTo(answer, 0);
            Assert.True(IsErrorAnswer(answer));
            answer[2] = 0x54;
            Assert.False(IsErrorAnswer(answer));
        }
    }
}
