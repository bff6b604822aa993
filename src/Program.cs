/*
 * Enables visual styles and runs the chat form through SingleInstance.SingleApplication.Run rather
 * than Application.Run.
 */
using System;
using System.Windows.Forms;

namespace bm95chat
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SingleInstance.SingleApplication.Run(new Form1());
        }
    }
}
