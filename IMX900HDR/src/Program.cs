using System;
using System.Windows.Forms;

namespace IMX900_HDR
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The native library refuses every call before Init, and Form1 creates a Grabber in a
            // field initializer.
            ic4.Library.Init();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
