/*
 * Runs the EscalationMail form, passing it the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace BriviBex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new EscalationMail(args));
        }
    }
}
