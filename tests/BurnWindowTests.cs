using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BasicControlLib;
using IMAPI2.MediaItem;
using Xunit;

namespace FENVOZO.BurnMedia.Tests
{
    public class BurnWindowTests
    {
        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext sends to the thread that made the first control of
        /// the AppDomain, which in this process may be an earlier test's burn thread: the window gets
        /// an AppDomain of its own, where this thread makes the first control, as the program's does.
        /// </summary>
        [Fact]
        public void BurnButton_BurnsTheItemsOntoTheDisc()
        {
            AppDomain.CreateDomain("window", null, AppDomain.CurrentDomain.SetupInformation).DoCallBack(BurnInWindow);
        }

        private static void BurnInWindow()
        {
            using (var drives = new Drives("r/IMAPI_MEDIA_TYPE_CDR"))
            using (var window = new BurnWindow())
            {
                window.Show();
                window.ViewModel.MediaItems.Add(new FileItem(drives.Source("a.txt", 100)));
                Button burn = Buttons(window).Single(b => b.Text == ResLoader.LoadString("ID_Burn"));
                Assert.True(burn.Enabled);

                burn.PerformClick();
                Drives.Until(() => new FileInfo(drives.Disc("r")).Length > 0 && !window.ViewModel.IsBurning);
                string label;
                Assert.Equal(new[] { "\\a.txt" }, Drives.Read(drives.Disc("r"), out label));
                window.Close();
            }
        }

        private static IEnumerable<Button> Buttons(Control parent)
        {
            return parent.Controls.OfType<Button>().Concat(parent.Controls.Cast<Control>().SelectMany(Buttons));
        }
    }
}
