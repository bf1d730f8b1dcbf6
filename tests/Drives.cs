using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DiscUtils.Iso9660;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENVOZO.BurnMedia.Tests
{
    /// <summary>
    /// A drives folder of stand-in recorders, which IMAPI2_DRIVES points at while it lives.
    /// </summary>
    public sealed class Drives : IDisposable
    {
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Folder;

        /// <param name="recorders">"id" for a recorder with no disc, "id/TYPE" for one with a blank disc</param>
        public Drives(params string[] recorders)
        {
            Folder = Path.Combine(m_Root, "drives");
            foreach (string recorder in recorders)
            {
                string[] parts = recorder.Split('/');
                Directory.CreateDirectory(Path.Combine(Folder, parts[0]));
                if (parts.Length > 1)
                {
                    File.WriteAllBytes(Path.Combine(Folder, recorder), new byte[0]);
                }
            }
            Environment.SetEnvironmentVariable("IMAPI2_DRIVES", Folder);
        }

        public string Disc(string recorder)
        {
            return Directory.GetFiles(Path.Combine(Folder, recorder)).Single();
        }

        /// <summary>
        /// A file of that many bytes to burn, at that path outside the drives folder.
        /// </summary>
        public string Source(string path, int bytes)
        {
            string file = Path.Combine(m_Root, "source", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var content = new byte[bytes];
            new Random(bytes).NextBytes(content);
            File.WriteAllBytes(file, content);
            return file;
        }

        /// <summary>
        /// The files on the disc, and its volume label.
        /// </summary>
        public static string[] Read(string disc, out string label)
        {
            using (FileStream image = File.OpenRead(disc))
            {
                var reader = new CDReader(image, true, true);
                label = reader.VolumeLabel;
                return reader.GetFiles("\\", "*.*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
            }
        }

        public static void Until(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits for the error box with that caption and closes it.
        /// </summary>
        public static void Dismiss(string caption)
        {
            Form box = null;
            Until(() => (box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Text == caption)) != null);
            box.Invoke(new Action(box.Close));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IMAPI2_DRIVES", null);
            foreach (string file in Directory.GetFiles(m_Root, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(m_Root, true);
        }
    }
}
