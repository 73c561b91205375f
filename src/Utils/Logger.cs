/*
 * Writes log text to the console; ShowMessageBox logs its text too before showing a box that
 * blocks until dismissed.
 */
using System;
using System.Windows.Forms;

namespace LOLReplay.Utils
{
    static class Logger
    {
        public static void Log(string text)
        {
            Console.WriteLine(text);
        }

        public static void ShowMessageBox(string text, string caption)
        {
            Log(text);
            MessageBox.Show(text, caption);
        }
    }
}
