/*
 * Tests the WMI classes whose counters come from instrumentation sections in shared memory. Each
 * test lays out records as raw bytes with BinaryWriter helpers and hands them to Section and Shm
 * under the section's name. It then checks which records become instances: records not in use and
 * records of another session produce none. Where a channel is also opened, it decides which record
 * version is read. The asserts read values by their position in these layouts, so the field order
 * in each writer matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.Wmi
{
    /// <summary>
    /// Classes whose counters come from a component's instrumentation section in shared memory.
    /// </summary>
    public class InstrumentationTests : WmiTestBase
    {
        /// <summary>
        /// Each record holds the in-use flag, a 7, the session, the sub-channel count as an int and
        /// the version. Then come 11, 12 and 13, and finally the 64-bit SSCF byte count.
        /// </summary>
        static Action<BinaryWriter> FlashRecord(uint inUse, uint session, int subChannels, uint version, ulong sscfBytes) => w =>
        {
            w.Write(inUse); w.Write(7u); w.Write(session); w.Write(subChannels); w.Write(version);
            w.Write(11u); w.Write(12u); w.Write(13u); w.Write(sscfBytes);
        };

        [Theory]
        [InlineData("CTXFLS2", 3, 2u)]
        [InlineData("CTXFLSH", 5, 1u)]
        public void Flash_CountersOfTheChannelVersionInUse(string channel, int subChannels, uint version)
        {
            Channel(channel);
            // There are four records: an unused one, an in-use version 2 record and an in-use
            // version 1 record for this session, and one for session 2. The channel that was
            // opened picks the version.
            Shm("ObrotroFlashInstrumentation", Section(
                FlashRecord(0, SessionId, 9, 2, 9),
                FlashRecord(1, SessionId, 3, 2, 1UL << 33),
                FlashRecord(1, SessionId, 5, 1, 100),
                FlashRecord(1, 2, 8, 2, 200)));

            var f = Query("Obrotro_VirtualChannel_Flash_Enum").Single();

            Assert.Equal(subChannels, f["Component_NumSubChannels"]);
            Assert.Equal(version, f["Component_HDXFlashVersion"]);
            // 2^33 = 8589934592 is beyond uint range, so the version 2 case checks that the byte
            // count is read as 64 bits.
            Assert.Equal(version == 2 ? 1UL << 33 : 100UL, f["Component_SscfBytes"]);
            Assert.Equal(11u, f["Component_ScriptingCallsBrowserToFlashPlayer"]);
            Assert.Equal("Active", f["Active"]);
            Assert.True((bool)f["IsPresent"]);
        }

        static byte[] D3D(uint displayState) => Bytes(w =>
        {
            // Nine uints with the display state first. The 600 in the fourth slot and the 25 in
            // the last are the frames visible and frames per second asserted below.
            foreach (uint v in new uint[] { displayState, 2, 75, 600, 40, 900000, 120000, 1, 25 }) w.Write(v);
        });

        [Theory]
        [InlineData(1u, "Active", 25u, 600)]
        [InlineData(2u, "Inactive", 0u, 0)]
        public void D3D_CountersOnlyInNativeDisplayState(uint state, string active, uint fps, int framesVisible)
        {
            Channel("CTXD3D");
            Shm("ObrotroVd3dStatsV1", D3D(state));

            var d = Query("Obrotro_VirtualChannel_D3D_Enum").Single();

            Assert.Equal(state, d["Component_DisplayState"]);
            // State 1 reports the stored 25 and 600 and is Active; state 2 zeroes both counters
            // and is Inactive.
            Assert.Equal(fps, d["Component_FramesPerSecond"]);
            Assert.Equal(framesVisible, d["Component_FramesVisible"]);
            Assert.Equal(active, d["Active"]);
            Assert.Null(d["LastError"]);
        }

        static Action<BinaryWriter> Reader(uint inUse, uint session, string name, params byte[] atr) => w =>
        {
            w.Write(inUse); w.Write(1u); w.Write(session);
            // The name takes a fixed 100 UTF-16 characters (200 bytes), padded with zeros.
            w.Write(Encoding.Unicode.GetBytes(name.PadRight(100, '\0')));
            w.Write(4); w.Write(0x20u); w.Write((uint)atr.Length);
            // The ATR field is fixed at 36 bytes, so atr may hold at most 36; its true length is
            // written just before it.
            w.Write(atr.Concat(new byte[36 - atr.Length]).ToArray());
            w.Write(40); w.Write(1); w.Write(2); w.Write(0);
        };

        [Fact]
        public void SmartCard_OneInstancePerReaderOfTheSession()
        {
            // Only A and B are in use in this session; the unused reader and the session 2 reader
            // produce no instance.
            Shm("ObrotroSmartCardInstrumentation", Section(
                Reader(1, SessionId, "Reader A", 0x3B, 0x8F),
                Reader(0, SessionId, "Old reader"),
                Reader(1, SessionId, "Reader B", 0x3B),
                Reader(1, 2, "Other session")));

            var readers = Query("Obrotro_VirtualChannel_SmartCard_Enum");

            Assert.Equal(new[] { "Reader A", "Reader B" }, readers.Select(r => (string)r["Component_ReaderName"]));
            // The ATR comes back cut to its stored length of 2, not the full 36-byte field.
            Assert.Equal(new byte[] { 0x3B, 0x8F }, readers[0]["Component_Reader_Atr"]);
            Assert.Equal(0x20, readers[0]["Component_Reader_StateBitMask"]);
            Assert.Equal(40, readers[1]["Component_Session_NumExecutedSCardCalls"]);
        }

        [Fact]
        public void SmartCard_WithoutInstrumentation_ReportsTheErrorNotAnException()
        {
            // No section is written, yet the query still returns one instance, with empty values
            // and the attach error in LastError.
            var s = Query("Obrotro_VirtualChannel_SmartCard").Single();

            Assert.Null(s["Component_ReaderName"]);
            Assert.Equal(0, s["Component_Session_NumPendingTransactions"]);
            Assert.Equal("Attach error 2", s["LastError"]);
        }

        /// <summary>
        /// The test compares this GUID only by its string form, against
        /// Component_OriginalMajorType.
        /// </summary>
        static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");

        static Action<BinaryWriter> Stream(uint process, uint stream, uint state, uint type, params byte[] block) => w =>
        {
            // A header of 15 uints. Process, stream id, state and type sit in the fourth, fifth,
            // eighth and ninth slots, and the final 65536 is the BytesSent value asserted below.
            foreach (uint v in new uint[] { 1, 1, SessionId, process, stream, 9, 1, state, type, 1, 0, 2, 500, 480, 65536 }) w.Write(v);
            // Two format records follow, original then transformed. The only field that differs
            // between them is the third uint, 0 then 1, which the asserts read as
            // OriginalTemporalCompression false and TransformedTemporalCompression true.
            for (int format = 0; format < 2; format++)
            {
                w.Write(Video.ToByteArray()); w.Write(Guid.Empty.ToByteArray()); w.Write(Guid.Empty.ToByteArray());
                foreach (uint v in new uint[] { 3, 1, (uint)format, 4096, 8, 8192, (uint)block.Length }) w.Write(v);
                // The block field is fixed at 128 bytes behind its length, so block may be at most
                // 128 bytes long.
                w.Write(block.Concat(new byte[128 - block.Length]).ToArray());
            }
        };

        [Fact]
        public void MediaStream_OneInstancePerStreamAndTheFirstForTheSingleton()
        {
            Shm("ObrotroMediaStreamInstrumentation", Section(Stream(100, 1, 2, 2, 1, 2, 3), Stream(200, 7, 1, 1)));

            var streams = Query("Obrotro_VirtualChannel_Mediastream_Enum");
            // The singleton class reports the first stream of the section.
            var first = Query("Obrotro_VirtualChannel_Mediastream").Single();

            Assert.Equal(new uint[] { 100, 200 }, streams.Select(s => (uint)s["Component_ProcessID"]));
            Assert.Equal(7u, streams[1]["Component_StreamID"]);
            // Stream 200 was written with state 1 and type 1, which read as Paused and Audio;
            // stream 100's state 2 reads as Running.
            Assert.Equal("Paused", streams[1]["Component_StreamState"]);
            Assert.Equal("Audio", streams[1]["Component_StreamType"]);
            Assert.Equal("Running", first["Component_StreamState"]);
            Assert.Equal("Active", first["Active"]);
            Assert.Equal(Video.ToString(), first["Component_OriginalMajorType"]);
            // Only the first three of the 128 block bytes are returned, per the stored length.
            Assert.Equal(new byte[] { 1, 2, 3 }, first["Component_TransformedFormatBlock"]);
            Assert.True((bool)first["Component_TransformedTemporalCompression"]);
            Assert.False((bool)first["Component_OriginalTemporalCompression"]);
            Assert.Equal(65536u, first["Component_BytesSent"]);
        }
    }
}
