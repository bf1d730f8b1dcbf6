/*
 * Entry point: enables visual styles, then runs the burning window on an STA thread until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace FENVOZO.BurnMedia
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new BurnWindow());
        }
    }
}
