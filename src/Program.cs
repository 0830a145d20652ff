using System;
using System.Windows.Forms;

namespace VideoSubtitleSynth
{
    internal static class Program
    {
        /// <summary>
        /// 程序入口。Form1 itself opens a .vsp path given on the command line.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
