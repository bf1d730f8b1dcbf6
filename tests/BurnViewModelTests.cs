/*
 * Exercises BurnViewModel end to end against recorder folders built by Drives, whose constructor
 * points IMAPI2_DRIVES at them, so each Drives is created before the model that lists its
 * recorders and is disposed after it. A test sets model properties, runs a command, then polls
 * with Drives.Until for IsBurning or IsFormating to drop. Results are checked by reading the disc
 * file back as an ISO image. Failures surface as message boxes that Drives.Dismiss finds by
 * caption and closes.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BasicControlLib;
using IMAPI2.Interop;
using IMAPI2.MediaItem;
using Xunit;

namespace FENVOZO.BurnMedia.Tests
{
    public class BurnViewModelTests
    {
        /// <summary>
        /// 2295104 sectors of 2048 bytes, so 4,700,372,992 bytes; a blank DVD+R is expected to
        /// report exactly this as MaxMediaSize.
        /// </summary>
        private const long DvdBytes = 2295104L * 2048;

        [Fact]
        public void Open_ListsRecordersAndMeasuresTheFirstDisc()
        {
            // Recorder "a" holds a blank DVD+R and "b" is empty; the first device is selected and
            // its disc measured.
            using (new Drives("a/IMAPI_MEDIA_TYPE_DVDPLUSR", "b"))
            using (var model = new BurnViewModel())
            {
                Assert.Equal(new[] { "a", "b" }, new[] { model.Devices[0].ActiveDiscRecorder, model.Devices[1].ActiveDiscRecorder });
                Assert.Same(model.Devices[0], model.SelectedDevice);
                Assert.Equal(DvdBytes, model.MaxMediaSize);
            }
            // Created after Drives.Dispose cleared IMAPI2_DRIVES, so no recorders are found and
            // burning stays disabled even with an item queued.
            using (var model = new BurnViewModel())
            {
                model.MediaItems.Add(new FileItem(typeof(BurnViewModelTests).Assembly.Location));
                Assert.Empty(model.Devices);
                Assert.False(model.BurnCommand.CanExecute(null));
            }
        }

        [Fact]
        public void Burn_PutsFileAndFolderOnTheDisc_AndASecondBurnKeepsThem()
        {
            using (var drives = new Drives("r/IMAPI_MEDIA_TYPE_DVDPLUSR"))
            using (var model = new BurnViewModel())
            {
                var statuses = new List<string>();
                // Records every status text raised, so per-file messages can be found afterwards
                // and a null status would be caught.
                model.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "BurnStatusText")
                    {
                        statuses.Add(model.BurnStatusText);
                    }
                };
                model.VolumnLabel = "FIRST";
                model.MediaItems.Add(new FileItem(drives.Source("a.txt", 3000)));
                // The folder dir/sub is added, and its contents land under \sub on the disc rather
                // than under \dir.
                model.MediaItems.Add(new DirectoryItem(Path.GetDirectoryName(drives.Source("dir/sub/b.txt", 10))));
                Burn(model);

                string label;
                Assert.Equal(new[] { "\\a.txt", "\\sub\\b.txt" }, Drives.Read(drives.Disc("r"), out label));
                Assert.Equal("FIRST", label);
                Assert.Contains(string.Format(ResLoader.LoadString("ID_AddingFile"), "a.txt"), statuses);
                Assert.Contains(string.Format(ResLoader.LoadString("ID_AddingFile"), "b.txt"), statuses);
                Assert.DoesNotContain(null, statuses);
                Assert.Equal(ResLoader.LoadString("ID_Completed"), model.BurnStatusText);

                // A second session on the same disc: a.txt and sub\b.txt must survive beside
                // c.txt, and CloseMedia makes the disc file read-only.
                model.MediaItems.Clear();
                model.MediaItems.Add(new FileItem(drives.Source("c.txt", 5000)));
                model.CloseMedia = true;
                model.VerificationLevel = IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_FULL;
                Burn(model);

                Assert.Equal(new[] { "\\a.txt", "\\c.txt", "\\sub\\b.txt" }, Drives.Read(drives.Disc("r"), out label));
                Assert.True(new FileInfo(drives.Disc("r")).IsReadOnly);
            }
        }

        [Fact]
        public void Cancel_DuringTheWrite_LeavesTheDiscAsItWas()
        {
            using (var drives = new Drives("r/IMAPI_MEDIA_TYPE_DVDPLUSR"))
            using (var model = new BurnViewModel())
            {
                // 4 << 20 is 4 MiB, large enough that the write is still running once BurnPercent
                // first rises above 0.
                model.MediaItems.Add(new FileItem(drives.Source("big.bin", 4 << 20)));
                model.BurnCommand.Execute(null);
                Drives.Until(() => model.BurnPercent > 0);
                Assert.False(model.BurnCommand.CanExecute(null));

                model.CancelCommand.Execute(null);
                // A cancelled write ends with an error box under the ID_刻录失败 caption; once it is
                // closed and the burn stops, the disc file is still empty.
                Drives.Dismiss(ResLoader.LoadString("ID_刻录失败"));
                Drives.Until(() => !model.IsBurning);
                Assert.Equal(0, new FileInfo(drives.Disc("r")).Length);
            }
        }

        [Fact]
        public void Burn_IsRefusedForItemsLargerThanTheDisc_AndRemovingOneRecountsTheTotal()
        {
            using (var drives = new Drives("r/IMAPI_MEDIA_TYPE_CDR"))
            using (var model = new BurnViewModel())
            {
                string big = drives.Source("big.bin", 0);
                using (FileStream file = File.OpenWrite(big))
                {
                    // 800000001 bytes rounds up to 390626 sectors, 800002048 bytes, while the
                    // 1-byte file takes one 2048-byte sector.
                    file.SetLength(800000001);
                }
                model.MediaItems.Add(new FileItem(drives.Source("small.txt", 1)));
                model.MediaItems.Add(new FileItem(big));
                Assert.Equal(2048 + 800002048, model.CurrentMediaSize);
                // The 800,004,096-byte total exceeds what the blank CD-R reports, so the burn is
                // refused.
                Assert.False(model.BurnCommand.CanExecute(null));

                // RemoveCommand acts on SelectedMedia, here the big file, leaving 2048 bytes.
                model.SelectedMedia = model.MediaItems[1];
                model.RemoveCommand.Execute(null);
                Assert.Equal(2048, model.CurrentMediaSize);
                Assert.True(model.BurnCommand.CanExecute(null));
            }
        }

        [Fact]
        public void Burn_WithALabelTooLongForTheImage_ShowsTheFileSystemError()
        {
            using (var drives = new Drives("r/IMAPI_MEDIA_TYPE_DVDPLUSR"))
            using (var model = new BurnViewModel())
            {
                // A 40-character label makes building the file system fail, reported under
                // ID_创建文件系统失败 with nothing written.
                model.VolumnLabel = new string('L', 40);
                model.MediaItems.Add(new FileItem(drives.Source("a.txt", 1)));
                model.BurnCommand.Execute(null);
                Drives.Dismiss(ResLoader.LoadString("ID_创建文件系统失败"));
                Drives.Until(() => !model.IsBurning);
                Assert.Equal(0, new FileInfo(drives.Disc("r")).Length);
            }
        }

        [Fact]
        public void Format_BlanksARewritableDisc_AndRefusesAWriteOnceOne()
        {
            using (var drives = new Drives("a/IMAPI_MEDIA_TYPE_DVDPLUSRW", "b/IMAPI_MEDIA_TYPE_CDR"))
            using (var model = new BurnViewModel())
            {
                // 4096 zero bytes on the DVD+RW give the quick format something to blank, which it
                // truncates to 0 bytes.
                File.WriteAllBytes(drives.Disc("a"), new byte[4096]);
                model.QuickFormat = true;
                model.FormatCommand.Execute(null);
                Drives.Until(() => !model.IsFormating);
                Assert.Equal(0, new FileInfo(drives.Disc("a")).Length);
                Assert.Equal(100, model.FormatPercent);

                // Device "b" holds a write-once CD-R, so formatting fails with an ID_错误 box.
                model.SelectedDevice = model.Devices[1];
                model.FormatCommand.Execute(null);
                Drives.Dismiss(ResLoader.LoadString("ID_错误"));
                Drives.Until(() => !model.IsFormating);
            }
        }

        [Fact]
        public void DetectMediaType_ShowsTheDiscType_AndUnknownWithNoDisc()
        {
            using (new Drives("a/IMAPI_MEDIA_TYPE_DVDPLUSRW", "b"))
            using (var model = new BurnViewModel())
            {
                // MediaType holds the enum member's name, UNKNOWN for an empty recorder and null
                // when no recorder exists.
                model.DetectMediaTypeCommand.Execute(null);
                Assert.Equal("IMAPI_MEDIA_TYPE_DVDPLUSRW", model.MediaType);

                model.SelectedDevice = model.Devices[1];
                model.DetectMediaTypeCommand.Execute(null);
                Assert.Equal("IMAPI_MEDIA_TYPE_UNKNOWN", model.MediaType);
            }
            using (var model = new BurnViewModel())
            {
                model.DetectMediaTypeCommand.Execute(null);
                Assert.Null(model.MediaType);
            }
        }

        [Fact]
        public void DiscInserted_IsMeasured_UntilTheModelIsDisposed()
        {
            using (var drives = new Drives("r"))
            {
                // Not in a using block, because it is disposed midway to show that disc watching
                // stops.
                var model = new BurnViewModel();
                Assert.Equal(long.MaxValue, model.MaxMediaSize);

                // Creating the disc file inserts a blank DVD+R, which the model must notice and
                // measure within 5 seconds.
                string disc = Path.Combine(drives.Folder, "r", "IMAPI_MEDIA_TYPE_DVDPLUSR");
                File.WriteAllBytes(disc, new byte[0]);
                Drives.Until(() => model.MaxMediaSize == DvdBytes, 5);

                model.Dispose();
                File.Delete(disc);
                // After Dispose, removing the disc and waiting 2.5 seconds leaves MaxMediaSize
                // unchanged.
                Thread.Sleep(2500);
                Assert.Equal(DvdBytes, model.MaxMediaSize);
            }
        }

        /// <summary>
        /// Asserts the burn is allowed, starts it, and waits up to Until's default 30 seconds for
        /// it to finish.
        /// </summary>
        private static void Burn(BurnViewModel model)
        {
            Assert.True(model.BurnCommand.CanExecute(null));
            model.BurnCommand.Execute(null);
            Drives.Until(() => !model.IsBurning);
        }
    }
}
