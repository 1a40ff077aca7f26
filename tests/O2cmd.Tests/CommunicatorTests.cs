/*
 * Tests how Communicator reads and writes the kit's NVM and takes raw frames. The first test runs
 * the 002_O2cmd console tool through Tool.Run. The others open a Communicator in this process, and
 * its OCommDLL.dll calls land on ScriptedKit, a C kit that gcc compiles on first use. Each
 * in-process test calls Reset, then either scripts answers to written frames with Answer or queues
 * a frame with Queue. It checks the result and, through Writes, how many frames with a given code
 * byte were written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Origa2;
using Xunit;

namespace O2cmd.Tests
{
    /// <summary>
    /// Communicator's exchanges with the kit. The console jobs run against the kit stand-in; the
    /// answers a sound kit never gives (garbled frames, a refused chunk) come from a small scripted
    /// kit built here with gcc and loaded in place of OCommDLL.dll for this test assembly.
    /// </summary>
    public class CommunicatorTests
    {
        [Fact]
        public void ReadNvmOfAnOrigaReadsTheProtectedAreaAtItsOffset()
        {
            // ORIGA: 64 unprotected bytes, then the protected area at NVM 0x140, read from 0x40 on.
            string output = Tool.Run("002_O2cmd", "uid-search", "1", "select", "1", "write-nvm", "0x3C", "11223344", "write-nvm", "0x150", "A1B2C3D4",
                "read-nvm", "0x3C", "8", "read-nvm", "0x50", "4");
            // Eight bytes from 0x3C cover the last four unprotected bytes and the first four of
            // the protected area at 0x140, which are expected to read as zero.
            Assert.Contains("0x03C 11223344 00000000", output);
            // Offset 0x50 is 0x10 past the start of the protected view at 0x40, so it maps to NVM
            // 0x150, where A1B2C3D4 was written.
            Assert.Contains("0x050 A1B2C3D4", output);
        }

        [Fact]
        public void ANvmReadResentAfterAGarbledFrameReturnsTheSecondPassOnly()
        {
            // The nine bytes after the first chunk have length byte 9, so the kit delivers them as
            // one frame shaped like a one-byte nvmData chunk. Their last byte is 00, not the XOR
            // check 0x43.
            ScriptedKit.Reset();
            // First pass: one chunk, then a garbled frame. Second pass: the whole area.
            ScriptedKit.Answer(Chunk(0, Fill(8, 0x11)), new byte[] { 0x00, 0x09, 0x53, 0x00, 0x00, 0x00, 0x01, 0x11, 0x00 });
            // The second pass ends with a data-less frame of code 0x51. With it, the read is
            // expected to return only the 16 bytes of the two chunks, not the 64 asked for.
            ScriptedKit.Answer(Chunk(0, Fill(8, 0x22)), Chunk(8, Fill(8, 0x33)), Frame(0x51));
            byte[] data = ScriptedKit.Open().ReadNVM(true, 0, 64);
            Assert.Equal(Fill(8, 0x22).Concat(Fill(8, 0x33)).ToArray(), data);
            // Writes counts frames by their code byte, so 2 means the read command went out once
            // and was then resent once.
            Assert.Equal(2, ScriptedKit.Writes((byte)CommandRecord.CommandCode.readNVM));
        }

        [Fact]
        public void ARefusedChunkEndsTheWriteInAWriteError()
        {
            ScriptedKit.Reset();
            // This single scripted answer, code 0x88 with data FC 53, is used up by the first
            // frame the Communicator writes.
            ScriptedKit.Answer(Frame(0x88, 0xFC, 0x53));
            CommandRecord cr = WriteNvm(ScriptedKit.Open(), 0x10, 0xA1, 0xB2, 0xC3, 0xD4);
            Assert.Equal(3, cr.result);
            // A count of zero means no frame with the writeNVM code byte reached the kit before
            // the write ended in result 3.
            Assert.Equal(0, ScriptedKit.Writes((byte)CommandRecord.CommandCode.writeNVM));
        }

        [Fact]
        public void ReadOnlyTakesAFrameWhoseLengthByteRunsPastTheBuffer()
        {
            ScriptedKit.Reset();
            byte[] frame = new byte[64];
            // The length byte 0x50 is 80, which runs past the 64 bytes queued.
            frame[1] = 0x50;
            frame[2] = 0x49;
            frame[3] = 0x4B;
            ScriptedKit.Queue(frame);
            // No Answer is scripted, so the frame can come only from Queue, because a write would
            // push nothing onto the read queue.
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.read_only;
            ScriptedKit.Open().ExecuteCommand(cr);
            Assert.Equal(0, cr.result);
            // The data is expected to be four bytes shorter than the 64-byte buffer.
            Assert.Equal(60, cr.data.Length);
        }

        static CommandRecord WriteNvm(Communicator com, uint address, params byte[] data)
        {
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.writeNVM;
            cr.address = address;
            cr.data = data;
            return com.ExecuteCommand(cr);
        }

        static byte[] Fill(int count, byte value)
        {
            return Enumerable.Repeat(value, count).ToArray();
        }

        /// <summary>A frame in the short layout: 00, CL, code, DL, data, check byte.</summary>
        static byte[] Frame(byte code, params byte[] data)
        {
            byte[] f = new byte[data.Length + 5];
            // The length byte counts the whole frame, check byte included, and the scripted kit
            // splits answers by it.
            f[1] = (byte)f.Length;
            f[2] = code;
            f[3] = (byte)data.Length;
            data.CopyTo(f, 4);
            // The check byte is the XOR of the code through the last data byte, so Frame(0x51)
            // gives 00 05 51 00 51.
            f[f.Length - 1] = (byte)f.Skip(2).Take(f.Length - 3).Aggregate(0, (x, b) => x ^ b);
            return f;
        }

        /// <summary>An nvmData frame: 3-byte offset, DL, data, check byte.</summary>
        static byte[] Chunk(int offset, byte[] data)
        {
            byte[] f = new byte[data.Length + 8];
            f[1] = (byte)f.Length;
            f[2] = 0x53;
            // The offset is written big-endian over three bytes, so offset 8 gives 00 00 08.
            f[3] = (byte)(offset >> 16);
            f[4] = (byte)(offset >> 8);
            f[5] = (byte)offset;
            f[6] = (byte)data.Length;
            data.CopyTo(f, 7);
            f[f.Length - 1] = (byte)f.Skip(2).Take(f.Length - 3).Aggregate(0, (x, b) => x ^ b);
            return f;
        }
    }

    /// <summary>
    /// A kit that answers each written frame, resyncs (0x84) aside, with the next scripted answer.
    /// It stands in for OCommDLL.dll in this assembly.
    /// </summary>
    static class ScriptedKit
    {
        /// <summary>
        /// OC_Write counts each frame by its third byte. Unless that byte is the 0x84 resync, it
        /// pushes the next scripted answer onto a 64-slot ring. OC_Read takes one frame per call
        /// from the ring, cut to the length asked. When the ring is empty it returns 0x11 shifted
        /// into the upper half. An answer splits by length byte while that byte is at least 5 and
        /// fits. Otherwise the rest becomes one frame. Answers must fit in 16 slots of 256 bytes,
        /// and frames in 64 bytes.
        /// </summary>
        const string Source = @"
#include <stdint.h>
#include <string.h>
static uint8_t script[16][256]; static int scriptLength[16], scripts, nextScript;
static uint8_t queue[64][64]; static int queueLength[64], queued, head;
static int writes[256];
static void push(const uint8_t *f, int n) { memcpy(queue[(head + queued) % 64], f, n); queueLength[(head + queued) % 64] = n; queued++; }
void Kit_Reset(void) { scripts = nextScript = queued = head = 0; memset(writes, 0, sizeof writes); }
void Kit_Answer(const uint8_t *frames, int n) { memcpy(script[scripts], frames, n); scriptLength[scripts++] = n; }
void Kit_Queue(const uint8_t *f, int n) { push(f, n); }
int Kit_Writes(int code) { return writes[code & 0xFF]; }
uint32_t OC_Open(uint16_t v, uint16_t p, uint16_t i) { return 0; }
uint32_t OC_Close(void) { return 0; }
void OC_Set(uint32_t flag) { }
uint32_t OC_Read(uint16_t length, uint8_t *s)
{
    if (queued == 0) return 0x11u << 16;
    int n = queueLength[head] < length ? queueLength[head] : length;
    memcpy(s, queue[head], n);
    head = (head + 1) % 64; queued--;
    return (uint32_t)n;
}
uint32_t OC_Write(uint16_t length, uint8_t *s)
{
    writes[s[2]]++;
    if (s[2] == 0x84) return length;
    if (nextScript < scripts)
    {
        /* one answer may hold several frames, each as long as its length byte, or one garbled blob */
        const uint8_t *f = script[nextScript]; int n = scriptLength[nextScript++], at = 0;
        while (at < n) { int l = f[at + 1] >= 5 && at + f[at + 1] <= n ? f[at + 1] : n - at; push(f + at, l); at += l; }
    }
    return length;
}
";

        /// <summary>
        /// Built once, at type initialisation, which Reset forces by reading this field.
        /// </summary>
        static readonly string library = Build();

        static string Build()
        {
            // The process id keeps concurrent test runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "o2cmd-scripted-kit-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            string c = Path.Combine(dir, "kit.c");
            string so = Path.Combine(dir, "kit.so");
            File.WriteAllText(c, Source);
            // gcc must be on the path. A failed compile fails the test that first touches the kit.
            using (Process gcc = Process.Start("gcc", new[] { "-shared", "-fPIC", "-O2", "-o", so, c }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            // The OCommDLL.dll imports and this class's own imports both load the built library.
            // Any other name gets IntPtr.Zero and falls back to the default search.
            NativeLibrary.SetDllImportResolver(typeof(ScriptedKit).Assembly, (name, assembly, path) =>
                name == "OCommDLL.dll" || name == "ScriptedKit" ? NativeLibrary.Load(so) : IntPtr.Zero);
            return so;
        }

        [DllImport("ScriptedKit")] static extern void Kit_Reset();
        [DllImport("ScriptedKit")] static extern void Kit_Answer(byte[] frames, int n);
        [DllImport("ScriptedKit")] static extern void Kit_Queue(byte[] frame, int n);
        [DllImport("ScriptedKit")] static extern int Kit_Writes(int code);

        public static void Reset()
        {
            // The extern calls alone never read this static field, so this line makes Build run
            // before Kit_Reset.
            Assert.NotNull(library);
            // The C state is static and outlives each test, so scripts, queue and counts left over
            // from an earlier test are cleared here.
            Kit_Reset();
        }

        /// <summary>The frames that answer the next written frame.</summary>
        public static void Answer(params byte[][] frames)
        {
            // The frames are joined into one answer, and the kit splits them again by their length
            // bytes.
            byte[] all = frames.SelectMany(f => f).ToArray();
            Kit_Answer(all, all.Length);
        }

        public static void Queue(byte[] frame) { Kit_Queue(frame, frame.Length); }
        public static int Writes(byte code) { return Kit_Writes(code); }

        public static Communicator Open()
        {
            Communicator com = new Communicator();
            // The kit's OC_Open always returns 0, so the open is expected to succeed.
            Assert.True(com.Open());
            return com;
        }
    }
}
