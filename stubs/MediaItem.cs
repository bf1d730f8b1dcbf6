// Stand-in for the IMAPI2 media items: the files and folders that a burn puts at the root of the
// image (see IMAPI2.cs).
using System.IO;
using System.Linq;
using IMAPI2.Interop;

namespace IMAPI2.MediaItem
{
    public interface IMediaItem
    {
        /// <summary>
        /// The bytes that the item takes on the disc, in whole 2048-byte sectors per file.
        /// </summary>
        long SizeOnDisc { get; }

        void AddToFileSystem(IFsiDirectoryItem rootItem);
    }

    public class FileItem : IMediaItem
    {
        private readonly string m_Path;

        public FileItem(string path)
        {
            m_Path = path;
        }

        public long SizeOnDisc
        {
            get { return OnDisc(new FileInfo(m_Path)); }
        }

        public void AddToFileSystem(IFsiDirectoryItem rootItem)
        {
            rootItem.AddFile(ToString(), m_Path);
        }

        public override string ToString()
        {
            return Path.GetFileName(m_Path);
        }

        internal static long OnDisc(FileInfo file)
        {
            return (long)Disc.Sectors(file.Length) * Disc.SectorSize;
        }
    }

    public class DirectoryItem : IMediaItem
    {
        private readonly string m_Path;

        public DirectoryItem(string path)
        {
            m_Path = path;
        }

        public long SizeOnDisc
        {
            get { return new DirectoryInfo(m_Path).GetFiles("*", SearchOption.AllDirectories).Sum(f => FileItem.OnDisc(f)); }
        }

        /// <summary>
        /// Puts the folder at the root of the image, with its whole tree.
        /// </summary>
        public void AddToFileSystem(IFsiDirectoryItem rootItem)
        {
            rootItem.AddDirectory(ToString());
            foreach (string directory in Directory.GetDirectories(m_Path, "*", SearchOption.AllDirectories))
            {
                rootItem.AddDirectory(InImage(directory));
            }
            foreach (string file in Directory.GetFiles(m_Path, "*", SearchOption.AllDirectories))
            {
                rootItem.AddFile(InImage(file), file);
            }
        }

        public override string ToString()
        {
            return Path.GetFileName(m_Path);
        }

        private string InImage(string path)
        {
            return ToString() + path.Substring(m_Path.Length).Replace(Path.DirectorySeparatorChar, '\\');
        }
    }
}
