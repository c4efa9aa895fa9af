/*
 * Runs a new scarecrow_tray in the Windows Forms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace scarecrow_tray
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new scarecrow_tray());
        }
    }
}
