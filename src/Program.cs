/*
 * Starts Windows Forms on an STA thread and returns AppRuntime.Run's value as the exit code.
 */
using System;
using System.Windows.Forms;

namespace ImageSystem
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            // Must run before any form is created so its settings take effect.
            ApplicationConfiguration.Initialize();
            return AppRuntime.Run();
        }
    }
}
