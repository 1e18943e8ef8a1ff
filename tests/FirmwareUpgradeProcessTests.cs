/*
 * Runs the firmware upgrade state machine against a fake instrument that records every write and
 * answers data frames through a replaceable callback. Start writes a 600-byte image into a folder
 * of its own and starts the upgrade. Run waits until the instrument has been written to and is
 * idle and the process has stopped, then checks that the process deleted the folder. The tests
 * read the recorded writes to check the command order, the framing of each data block, and the
 * retry, invalid-file and abort paths. A handler on the state event collects every reported state
 * under a lock, and version comparison and the CRC are tested directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareUpgrade;
using DesktopApplication.FirmwareUpgrade.Enums;
using Xunit;

namespace DesktopApplication.Tests
{
    public class FirmwareUpgradeProcessTests : IDisposable
    {
        private readonly string r_folder = Path.Combine(Path.GetTempPath(), "FirmwareUpgradeProcessTests_" + Guid.NewGuid().ToString("N"));
        private readonly FakeInstrument r_instrument = new FakeInstrument();
        private readonly List<FirmwareUpgradeStates> r_states = new List<FirmwareUpgradeStates>();
        private readonly FirmwareUpgradeProcess r_process;
        private readonly byte[] r_image = PgpEncryptTests.MakeBytes(600);

        public FirmwareUpgradeProcessTests()
        {
            r_process = new FirmwareUpgradeProcess(r_instrument, new InstrumentConfiguration(), new Instrument { Name = "CrossLabCS" });
            // The handler and the test thread share this list, so every read and write of it, here
            // and in LastState and the timeout test, goes through the same lock.
            r_process.FwUpgradeStateEvent += (sender, state) => { lock (r_states) { r_states.Add(state); } };
        }

        public void Dispose()
        {
            r_instrument.Dispose();
            r_process.Dispose();
            // The missing-file test never creates the folder, and Run leaves it deleted, so it is
            // removed only if it is still there.
            if (Directory.Exists(r_folder))
            {
                Directory.Delete(r_folder, true);
            }
        }

        /// <summary>
        /// Starts the upgrade and waits until the instrument has answered everything and the run
        /// has ended.
        /// </summary>
        private void Run()
        {
            Start();
            // Requiring at least one recorded write stops the wait from passing before the run has
            // sent anything.
            Assert.True(SpinWait.SpinUntil(() => r_instrument.Writes.Count > 0 && r_instrument.Idle && !r_process.FwUpgradeRun, 10000));
            Assert.False(Directory.Exists(r_folder));
        }

        /// <summary>
        /// Starts the upgrade on a .bin in a folder of its own (the process deletes that folder).
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(r_folder);
            var binPath = Path.Combine(r_folder, "main.bin");
            File.WriteAllBytes(binPath, r_image);

            Assert.True(r_process.StartFwUpgrade(binPath));
        }

        private FirmwareUpgradeStates LastState
        {
            get { lock (r_states) { return r_states.Last(); } }
        }

        private List<byte[]> DataFrames
        {
            // Any write longer than eight bytes counts as a data frame, because each frame wraps
            // its payload in eight bytes of framing.
            get { return r_instrument.Writes.Where(w => w.Length > 8).ToList(); }
        }

        [Fact]
        public void UpgradeSendsTheImageInCheckedBlocksAndCompletes()
        {
            Run();

            Assert.Equal(FirmwareUpgradeStates.MlFwStateComplete, LastState);
            Assert.True(r_process.FwUpgradeDone);
            var writes = r_instrument.Writes;
            // The expected order is three mode commands, then the data frames, then EndDownload
            // and Reboot. With 600 bytes of image that makes eight writes.
            Assert.Equal(new[] { FirmwareUpgradeCommands.FwUpgradeMode, FirmwareUpgradeCommands.EepromAndFwUpgrade, FirmwareUpgradeCommands.StartDownload }, writes.Take(3));
            Assert.Equal(new[] { FirmwareUpgradeCommands.EndDownload, FirmwareUpgradeCommands.Reboot }, writes.Skip(6));

            var frames = writes.Skip(3).Take(3).ToList();
            // The 600-byte image is split into blocks of at most 256 bytes: 256 + 256 + 88. Only
            // the last block carries the last-block prefix.
            Assert.Equal(new[] { 256, 256, 88 }, frames.Select(f => f.Length - 8));
            Assert.True(FakeInstrument.IsFrame(frames[0], FirmwareUpgradeCommands.DataDownloadPrefix));
            Assert.True(FakeInstrument.IsFrame(frames[1], FirmwareUpgradeCommands.DataDownloadPrefix));
            Assert.True(FakeInstrument.IsFrame(frames[2], FirmwareUpgradeCommands.LastDataDownloadPrefix));
            // In each frame, bytes 0–1 hold the length, the payload starts at byte 4 and the last
            // four bytes are the CRC. Joined together, the payloads must rebuild the image
            // exactly.
            Assert.Equal(r_image, frames.SelectMany(f => f.Skip(4).Take(f.Length - 8)));
            foreach (var frame in frames)
            {
                // The length field counts every byte after itself. For example, a 256-byte block
                // gives a 264-byte frame whose field holds 262.
                Assert.Equal(frame.Length - 2, BitConverter.ToUInt16(frame, 0));
                // Compute skips the last four bytes of its input (see the CRC test), so applying
                // it to the whole frame must reproduce the CRC stored in those bytes.
                Assert.Equal(new CRC32().Compute(frame), frame.Skip(frame.Length - 4));
            }
        }

        [Fact]
        public void RetryDownloadResendsTheBlockFourTimesThenFails()
        {
            // Every frame is answered with RetryDownload, so the first block is never accepted.
            r_instrument.AnswerDataFrame = frame => FirmwareUpgradeCommands.RetryDownload;

            Run();

            Assert.Equal(FirmwareUpgradeStates.MlFwStateError, LastState);
            Assert.False(r_process.FwUpgradeDone);
            // The count is one first send plus four resends of the same block. The run then gives
            // up in error and still ends with Reboot.
            Assert.Equal(5, DataFrames.Count);
            Assert.All(DataFrames, frame => Assert.Equal(DataFrames[0], frame));
            Assert.Equal(FirmwareUpgradeCommands.Reboot, r_instrument.Writes.Last());
        }

        [Fact]
        public void InvalidFileEndsInError()
        {
            r_instrument.AnswerDataFrame = frame => FirmwareUpgradeCommands.InvalidFile;

            Run();

            Assert.Equal(FirmwareUpgradeStates.MlFwStateError, LastState);
            // InvalidFile ends the run at the first frame, with no resend.
            Assert.Single(DataFrames);
            Assert.Equal(FirmwareUpgradeCommands.Reboot, r_instrument.Writes.Last());
        }

        [Fact]
        public void AbortDuringTheDownloadSendsAbortThenQuitsUpgradeMode()
        {
            r_instrument.AnswerDataFrame = frame =>
            {
                // The abort flag is set while the first frame is being answered, so the process
                // sees it before it sends the next block.
                r_process.IsAborted = true;
                return FirmwareUpgradeCommands.DataDownloadAck;
            };

            Run();

            Assert.False(r_process.FwUpgradeDone);
            Assert.Single(DataFrames);
            // After the three mode commands and the single frame, the run sends only Abort and
            // QuitUpgradeMode; neither EndDownload nor Reboot is sent.
            Assert.Equal(new[] { FirmwareUpgradeCommands.Abort, FirmwareUpgradeCommands.QuitUpgradeMode }, r_instrument.Writes.Skip(4));
        }

        [Fact]
        public void ARunAfterOneWhoseFirstWriteFailedStillTimesOut()
        {
            // The first run fails at its first write. The second run gets no answers at all and
            // must still reach the timeout state, so nothing left over from the failed run may
            // hold the timeout off.
            r_instrument.WriteFails = true;
            Run();
            r_instrument.WriteFails = false;
            r_instrument.Silent = true;

            Start();

            Assert.True(SpinWait.SpinUntil(() => { lock (r_states) { return r_states.Contains(FirmwareUpgradeStates.MlFwStateTimeout); } }, 70000));
            Assert.False(r_process.FwUpgradeRun);
        }

        [Fact]
        public void AMissingFileIsReportedAndNothingIsSent()
        {
            Assert.False(r_process.StartFwUpgrade(Path.Combine(r_folder, "missing.bin")));

            // Assert.Single shows that a missing file raises exactly one state, and the empty
            // write list shows that nothing is sent.
            Assert.Equal(FirmwareUpgradeStates.MlFwStateFilenotfound, Assert.Single(r_states));
            Assert.Empty(r_instrument.Writes);
        }

        [Theory]
        [InlineData("1.2.0003.0004", "2.0.0000.0000", true)]
        [InlineData("1.2.0003.0004", "1.3.0000.0000", true)]
        [InlineData("1.2.0003.0004", "1.2.0004.0000", true)]
        [InlineData("1.2.0003.0004", "1.2.0003.0005", true)]
        [InlineData("1.2.0003.0004", "0.9.9999.9999", false)]
        [InlineData("1.2.0003.0004", "1.1.9999.9999", false)]
        [InlineData("1.2.0003.0004", "1.2.0002.9999", false)]
        [InlineData("1.2.0003.0004", "1.2.0003.0003", false)]
        [InlineData("1.2.0003.0004", "1.2.0003.0004", false)]
        public void CompareFwVersionSaysWhetherTheTargetIsNewer(string current, string target, bool newer)
        {
            // Fields are compared left to right, and the first difference decides. For example,
            // 1.1.9999.9999 is not newer than 1.2.0003.0004 because 1 < 2 in the second field. An
            // equal version counts as not newer.
            Assert.Equal(newer, r_process.CompareFwVersion(current, target));
        }

        [Fact]
        public void Crc32GivesTheMpeg2CheckValueOverAllButTheLastFourBytes()
        {
            // The nine ASCII digits are followed by four filler bytes, which Compute must leave
            // out.
            var buffer = "123456789".Select(c => (byte)c).Concat(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }).ToArray();

            // The test name says 0x0376E6E7 is the MPEG-2 check value over "123456789". Compute
            // returns it as four bytes in BitConverter order.
            Assert.Equal(BitConverter.GetBytes(0x0376E6E7u), new CRC32().Compute(buffer));
        }
    }
}
