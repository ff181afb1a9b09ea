using System;
using System.Windows.Forms;

namespace softoken_signing
{
    static class Program
    {
        /// <summary>
        /// MainForm reads the request, writes the reply and exits in its Load handler.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
