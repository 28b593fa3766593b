/*
 * Starts the application with one MainForm; a photo path given as the first argument opens once
 * the window is first shown.
 */
using System;
using System.Windows.Forms;

namespace EvteTia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            MainForm form = new MainForm();
            if (args.Length > 0)
                form.Shown += (s, e) => form.OpenPhoto(args[0]);
            Application.Run(form);
        }
    }
}
