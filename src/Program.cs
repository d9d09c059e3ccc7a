/*
 * Starts the main form on an STA thread, passing it the first command-line argument or null.
 */
using System;
using System.Windows.Forms;

namespace RallaDor
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
