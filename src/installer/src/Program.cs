/*
 * Runs the setup form on an STA thread, turning on its demo mode when /demo is passed.
 */
using System;
using System.Windows.Forms;

namespace SSScoreSetup
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "/demo") >= 0) SetupForm.DemoMode = true;
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }
    }
}
