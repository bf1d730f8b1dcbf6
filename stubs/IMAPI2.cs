// Stand-in for IMAPI2, Windows' disc burning service, and the recorders behind it. Each recorder
// is a folder under IMAPI2_DRIVES named after its unique id, and its disc the one file in it, named
// after its IMAPI_MEDIA_PHYSICAL_TYPE member: no file, no disc; an empty file, a blank disc;
// otherwise the ISO image burnt so far; a read-only file, a closed disc. Plain C# types with the
// members that the program calls; every failure reaches the caller as a COMException, but for a
// null recorder, whose E_POINTER the runtime turns into a NullReferenceException.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DiscUtils.Iso9660;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace IMAPI2.Interop
{
    /// <summary>
    /// This stub lacks the HD DVD members that IMAPI2 has between DISK and BDROM, so BDROM, BDR and
    /// BDRE are 14, 15 and 16 here, against 17, 18 and 19 in IMAPI2; the members up to
    /// DVDPLUSRW_DUALLAYER keep the same values in both.
    /// </summary>
    public enum IMAPI_MEDIA_PHYSICAL_TYPE
    {
        IMAPI_MEDIA_TYPE_UNKNOWN,
        IMAPI_MEDIA_TYPE_CDROM,
        IMAPI_MEDIA_TYPE_CDR,
        IMAPI_MEDIA_TYPE_CDRW,
        IMAPI_MEDIA_TYPE_DVDROM,
        IMAPI_MEDIA_TYPE_DVDRAM,
        IMAPI_MEDIA_TYPE_DVDPLUSR,
        IMAPI_MEDIA_TYPE_DVDPLUSRW,
        IMAPI_MEDIA_TYPE_DVDPLUSR_DUALLAYER,
        IMAPI_MEDIA_TYPE_DVDDASHR,
        IMAPI_MEDIA_TYPE_DVDDASHRW,
        IMAPI_MEDIA_TYPE_DVDDASHR_DUALLAYER,
        IMAPI_MEDIA_TYPE_DISK,
        IMAPI_MEDIA_TYPE_DVDPLUSRW_DUALLAYER,
        IMAPI_MEDIA_TYPE_BDROM,
        IMAPI_MEDIA_TYPE_BDR,
        IMAPI_MEDIA_TYPE_BDRE
    }

    public enum IMAPI_FORMAT2_DATA_WRITE_ACTION
    {
        IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING
    }

    public enum IMAPI_BURN_VERIFICATION_LEVEL
    {
        IMAPI_BURN_VERIFICATION_NONE,
        IMAPI_BURN_VERIFICATION_QUICK,
        IMAPI_BURN_VERIFICATION_FULL
    }

    /// <summary>
    /// IMAPI2 also has FsiFileSystemNone (0) and FsiFileSystemUDF (4), among others; this stub has
    /// only the ISO9660 and Joliet flags.
    /// </summary>
    [Flags]
    public enum FsiFileSystems
    {
        FsiFileSystemISO9660 = 1,
        FsiFileSystemJoliet = 2
    }

    /// <summary>
    /// The stand-in recorders and their discs.
    /// </summary>
    internal static class Disc
    {
        internal const int SectorSize = 2048;

        internal static string Drives
        {
            get { return Environment.GetEnvironmentVariable("IMAPI2_DRIVES"); }
        }

        internal static int Sectors(long bytes)
        {
            return (int)((bytes + SectorSize - 1) / SectorSize);
        }

        /// <summary>
        /// The disc file in the recorder, or null when there is no recorder or no disc.
        /// </summary>
        internal static string FileOf(IDiscRecorder2 recorder)
        {
            var stand = recorder as MsftDiscRecorder2;
            return stand == null ? null : Directory.GetFiles(stand.Folder).FirstOrDefault();
        }

        internal static IMAPI_MEDIA_PHYSICAL_TYPE TypeOf(string disc)
        {
            IMAPI_MEDIA_PHYSICAL_TYPE type;
            return disc != null && Enum.TryParse(Path.GetFileName(disc), out type)
                ? type : IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_UNKNOWN;
        }

        /// <summary>
        /// The capacity of a disc of that type, in sectors.
        /// </summary>
        internal static int Capacity(IMAPI_MEDIA_PHYSICAL_TYPE type)
        {
            string name = type.ToString();
            return name.Contains("_CD") ? 360000 : name.Contains("DUALLAYER") ? 4173824
                : name.Contains("_DVD") ? 2295104 : name.Contains("_BD") ? 12219392 : 0;
        }

        internal static bool IsClosed(string disc)
        {
            return (File.GetAttributes(disc) & FileAttributes.ReadOnly) != 0;
        }

        internal static COMException Error(string message, uint hresult)
        {
            return new COMException(message, unchecked((int)hresult));
        }

        /// <summary>
        /// Runs the action, turning whatever it throws into a COMException.
        /// </summary>
        internal static void Com(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (!(e is COMException))
            {
                throw Error(e.Message, 0x80004005);
            }
        }
    }

    public class MsftDiscMaster2 : IEnumerable
    {
        public bool IsSupportedEnvironment
        {
            get { return Disc.Drives != null && Directory.Exists(Disc.Drives); }
        }

        /// <summary>
        /// The unique ids of the recorders.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Directory.GetDirectories(Disc.Drives).Select(Path.GetFileName)
                .OrderBy(id => id, StringComparer.Ordinal).GetEnumerator();
        }
    }

    public class MsftDiscMaster2Class : MsftDiscMaster2
    {
    }

    public interface IDiscRecorder2
    {
        string ActiveDiscRecorder { get; }

        void EjectMedia();
    }

    public class MsftDiscRecorder2 : IDiscRecorder2
    {
        internal string Folder;

        public string ActiveDiscRecorder { get; private set; }

        public void InitializeDiscRecorder(string recorderUniqueId)
        {
            string folder = Disc.Drives == null ? null : Path.Combine(Disc.Drives, recorderUniqueId);
            if (folder == null || !Directory.Exists(folder))
            {
                throw Disc.Error("No recorder has the id " + recorderUniqueId, 0x80070057);
            }
            Folder = folder;
            ActiveDiscRecorder = recorderUniqueId;
        }

        /// <summary>
        /// Opens the tray: the disc leaves the recorder's folder for the drives folder.
        /// </summary>
        public void EjectMedia()
        {
            string disc = Disc.FileOf(this);
            if (disc != null)
            {
                Disc.Com(() =>
                {
                    string tray = Path.Combine(Path.GetDirectoryName(Folder), Path.GetFileName(disc));
                    File.Delete(tray);
                    File.Move(disc, tray);
                });
            }
        }
    }

    public class MsftDiscRecorder2Class : MsftDiscRecorder2
    {
    }

    public interface IDiscFormat2Data
    {
        void CancelWrite();
    }

    public interface IBurnVerification
    {
        IMAPI_BURN_VERIFICATION_LEVEL BurnVerificationLevel { get; set; }
    }

    /// <summary>
    /// The progress of a write that Update hands on. This recorder has no buffer of its own, so
    /// the buffer sizes stay 0; the times are in seconds.
    /// </summary>
    public class IDiscFormat2DataEventArgs
    {
        public IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction;
        public int ElapsedTime, RemainingTime, TotalTime;
        public int StartLba, SectorCount, LastReadLba, LastWrittenLba;
        public int TotalSystemBuffer, UsedSystemBuffer, FreeSystemBuffer;
    }

    public class MsftDiscFormat2Data : IDiscFormat2Data, IBurnVerification
    {
        // A chunk of 64 KiB every 50 ms: about a DVD's single speed.
        private const int ChunkBytes = 32 * Disc.SectorSize;
        private const int ChunkMilliseconds = 50;
        private volatile bool m_Cancel;
        private DateTime m_Start;
        private IDiscRecorder2 m_Recorder;

        public IDiscRecorder2 Recorder
        {
            get { return m_Recorder; }
            set { m_Recorder = value ?? throw new NullReferenceException(); }
        }
        public string ClientName { get; set; }
        public bool ForceMediaToBeClosed { get; set; }
        public IMAPI_BURN_VERIFICATION_LEVEL BurnVerificationLevel { get; set; }

        public event Action<object, object> Update;

        public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
        {
            if (recorder == null)
            {
                throw new NullReferenceException();
            }
            string disc = Disc.FileOf(recorder);
            return disc != null && !Disc.IsClosed(disc);
        }

        public IMAPI_MEDIA_PHYSICAL_TYPE CurrentPhysicalMediaType
        {
            get { return Disc.TypeOf(Disc.FileOf(Recorder)); }
        }

        public bool MediaHeuristicallyBlank
        {
            get
            {
                string disc = Disc.FileOf(Recorder);
                return disc == null || new FileInfo(disc).Length == 0;
            }
        }

        /// <summary>
        /// The previous session: the disc file, which MsftFileSystemImage.ImportFileSystem reads.
        /// </summary>
        public object[] MultisessionInterfaces
        {
            get { return new object[] { Disc.FileOf(Recorder) }; }
        }

        /// <summary>
        /// Called from an Update handler, it ends the write at once.
        /// </summary>
        public void CancelWrite()
        {
            m_Cancel = true;
        }

        public void Write(IStream data)
        {
            string disc = Disc.FileOf(Recorder);
            if (disc == null || Disc.IsClosed(disc))
            {
                throw Disc.Error("There is no writable disc in the recorder.", 0xC0AA0202);
            }
            STATSTG stat;
            data.Stat(out stat, 1);
            var progress = new IDiscFormat2DataEventArgs { SectorCount = Disc.Sectors(stat.cbSize) };
            if (progress.SectorCount > Disc.Capacity(Disc.TypeOf(disc)))
            {
                throw Disc.Error("The image does not fit on the disc.", 0xC0AA0204);
            }
            progress.TotalTime = (int)((long)progress.SectorCount * Disc.SectorSize / ChunkBytes * ChunkMilliseconds / 1000);
            m_Cancel = false;
            m_Start = DateTime.Now;
            string written = Path.GetTempFileName();
            try
            {
                for (var action = IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA;
                     action < IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA; action++)
                {
                    Report(progress, action);
                }
                var buffer = new byte[ChunkBytes];
                data.Seek(0, 0, IntPtr.Zero);
                using (FileStream file = File.Create(written))
                {
                    int read;
                    while ((read = Read(data, buffer)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        Thread.Sleep(ChunkMilliseconds);
                        progress.LastWrittenLba += Disc.Sectors(read);
                        Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA);
                    }
                }
                Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION);
                if (BurnVerificationLevel != IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_NONE)
                {
                    Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING);
                    Verify(data, written, progress);
                }
                Disc.Com(() => File.Copy(written, disc, true));
                if (ForceMediaToBeClosed)
                {
                    File.SetAttributes(disc, FileAttributes.ReadOnly);
                }
                Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED);
            }
            finally
            {
                File.Delete(written);
            }
        }

        /// <summary>
        /// Reads the disc back and compares it with the image: the first and last chunks for a
        /// quick verification, all of them for a full one.
        /// </summary>
        private void Verify(IStream data, string written, IDiscFormat2DataEventArgs progress)
        {
            var expected = new byte[ChunkBytes];
            var actual = new byte[ChunkBytes];
            using (FileStream file = File.OpenRead(written))
            {
                long chunks = (file.Length + ChunkBytes - 1) / ChunkBytes;
                for (long chunk = 0; chunk < chunks; chunk++)
                {
                    if (BurnVerificationLevel == IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_QUICK &&
                        chunk != 0 && chunk != chunks - 1)
                    {
                        continue;
                    }
                    data.Seek(chunk * ChunkBytes, 0, IntPtr.Zero);
                    file.Position = chunk * ChunkBytes;
                    int length = Read(data, expected);
                    if (file.Read(actual, 0, length) != length || !expected.Take(length).SequenceEqual(actual.Take(length)))
                    {
                        throw Disc.Error("The disc does not read back as it was written.", 0xC0AA0300);
                    }
                    progress.LastReadLba = (int)(chunk * ChunkBytes / Disc.SectorSize) + Disc.Sectors(length);
                }
            }
        }

        private void Report(IDiscFormat2DataEventArgs progress, IMAPI_FORMAT2_DATA_WRITE_ACTION action)
        {
            progress.CurrentAction = action;
            progress.ElapsedTime = (int)(DateTime.Now - m_Start).TotalSeconds;
            progress.RemainingTime = Math.Max(0, progress.TotalTime - progress.ElapsedTime);
            var handler = Update;
            if (handler != null)
            {
                handler(this, progress);
            }
            // Once the image is on the disc, a cancel comes too late.
            if (m_Cancel && action != IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED)
            {
                throw Disc.Error("The request was cancelled.", 0xC0AA0002);
            }
        }

        private static int Read(IStream data, byte[] buffer)
        {
            IntPtr count = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(int));
            try
            {
                data.Read(buffer, buffer.Length, count);
                return System.Runtime.InteropServices.Marshal.ReadInt32(count);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(count);
            }
        }
    }

    public class MsftDiscFormat2DataClass : MsftDiscFormat2Data
    {
    }

    public class MsftDiscFormat2Erase
    {
        // A full erase takes this many of the recorder's seconds, a quick one a quarter of it;
        // each lasts a quarter of a real second here.
        private const int FullEraseSeconds = 8;

        public IDiscRecorder2 Recorder { get; set; }
        public string ClientName { get; set; }
        public bool FullErase { get; set; }

        public event Action<object, int, int> Update;

        /// <summary>
        /// Blanks a rewritable disc.
        /// </summary>
        public void EraseMedia()
        {
            string disc = Disc.FileOf(Recorder);
            string type = Disc.TypeOf(disc).ToString();
            if (disc == null || !(type.Contains("RW") || type.EndsWith("DVDRAM") || type.EndsWith("BDRE")))
            {
                throw Disc.Error("The disc in the recorder can't be erased.", 0xC0AA0203);
            }
            int total = FullErase ? FullEraseSeconds : FullEraseSeconds / 4;
            for (int elapsed = 0; elapsed < total; elapsed++)
            {
                Raise(elapsed, total);
                Thread.Sleep(250);
            }
            Disc.Com(() =>
            {
                File.SetAttributes(disc, FileAttributes.Normal);
                File.WriteAllBytes(disc, new byte[0]);
            });
            Raise(total, total);
        }

        private void Raise(int elapsedSeconds, int estimatedTotalSeconds)
        {
            var handler = Update;
            if (handler != null)
            {
                handler(this, elapsedSeconds, estimatedTotalSeconds);
            }
        }
    }

    public class MsftDiscFormat2EraseClass : MsftDiscFormat2Erase
    {
    }

    /// <summary>
    /// A folder of the image, which media items add their files to.
    /// </summary>
    public interface IFsiDirectoryItem
    {
        /// <param name="imagePath">the file's path in the image, its folders parted by '\'</param>
        void AddFile(string imagePath, string sourcePath);

        void AddDirectory(string imagePath);
    }

    /// <summary>
    /// An ISO9660 + Joliet image, built with DiscUtils.
    /// </summary>
    public class MsftFileSystemImage : IFsiDirectoryItem
    {
        private readonly CDBuilder m_Builder = new CDBuilder();

        public int FreeMediaBlocks { get; private set; }
        public object[] MultisessionInterfaces { get; set; }

        public event Action<object, string, int, int> Update;

        /// <summary>
        /// Only the Joliet bit is read and there is no getter; the ISO9660 tree is built whatever
        /// the value. IMAPI2 lets this property be read and builds just the file systems asked for,
        /// UDF included.
        /// </summary>
        public FsiFileSystems FileSystemsToCreate
        {
            set { m_Builder.UseJoliet = (value & FsiFileSystems.FsiFileSystemJoliet) != 0; }
        }

        public string VolumeName
        {
            set { Disc.Com(() => m_Builder.VolumeIdentifier = value); }
        }

        public IFsiDirectoryItem Root
        {
            get { return this; }
        }

        /// <summary>
        /// Here this sets only FreeMediaBlocks, to 0 for a type that Capacity doesn't know, such as
        /// UNKNOWN or DISK. IMAPI2's version also chooses the file systems and other image settings
        /// for the media.
        /// </summary>
        public void ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE type)
        {
            FreeMediaBlocks = Disc.Capacity(type);
        }

        public void ChooseImageDefaults(IDiscRecorder2 recorder)
        {
            ChooseImageDefaultsForMediaType(Disc.TypeOf(Disc.FileOf(recorder)));
        }

        /// <summary>
        /// Brings the previous session's files into the image; the sectors it takes leave
        /// FreeMediaBlocks.
        /// </summary>
        public void ImportFileSystem()
        {
            // IMAPI2's ImportFileSystem returns the file systems it imported, whereas this one
            // returns nothing.
            Disc.Com(() =>
            {
                using (FileStream session = File.OpenRead((string)MultisessionInterfaces[0]))
                {
                    var reader = new CDReader(session, true, true);
                    foreach (string directory in reader.GetDirectories("\\", "*.*", SearchOption.AllDirectories))
                    {
                        m_Builder.AddDirectory(directory.TrimStart('\\'));
                    }
                    foreach (string file in reader.GetFiles("\\", "*.*", SearchOption.AllDirectories))
                    {
                        var content = new MemoryStream();
                        using (Stream stream = reader.OpenFile(file, FileMode.Open))
                        {
                            stream.CopyTo(content);
                        }
                        m_Builder.AddFile(file.TrimStart('\\'), content.ToArray());
                    }
                    FreeMediaBlocks -= Disc.Sectors(session.Length);
                }
            });
        }

        /// <summary>
        /// IMAPI2's IFsiDirectoryItem.AddFile takes the file's contents as an IStream, whereas this
        /// stub takes the path of a file on disk.
        /// </summary>
        void IFsiDirectoryItem.AddFile(string imagePath, string sourcePath)
        {
            Disc.Com(() =>
            {
                File.OpenRead(sourcePath).Dispose();
                m_Builder.AddFile(imagePath, sourcePath);
            });
            int sectors = Disc.Sectors(new FileInfo(sourcePath).Length);
            var handler = Update;
            if (handler != null)
            {
                handler(this, sourcePath, sectors, sectors);
            }
        }

        void IFsiDirectoryItem.AddDirectory(string imagePath)
        {
            Disc.Com(() => m_Builder.AddDirectory(imagePath));
        }

        public FileSystemImageResult CreateResultImage()
        {
            Stream image = null;
            Disc.Com(() => image = m_Builder.Build());
            return new FileSystemImageResult { ImageStream = new ImageStream(image) };
        }
    }

    public class MsftFileSystemImageClass : MsftFileSystemImage
    {
    }

    public class FileSystemImageResult
    {
        public IStream ImageStream { get; internal set; }
    }

    /// <summary>
    /// The image as the IStream that IDiscFormat2Data.Write reads; releasing it closes the image.
    /// </summary>
    internal class ImageStream : IStream, IDisposable
    {
        private readonly Stream m_Stream;

        internal ImageStream(Stream stream)
        {
            m_Stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = 0;
            Disc.Com(() =>
            {
                int n;
                while (read < cb && (n = m_Stream.Read(pv, read, cb - read)) > 0)
                {
                    read += n;
                }
            });
            if (pcbRead != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = m_Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { type = 2, cbSize = m_Stream.Length };
        }

        public void Dispose()
        {
            m_Stream.Dispose();
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}
