/*
 * Starts a WPF Application on an STA thread and runs it with MainWindow shown.
 */
using System;
using System.Windows;

namespace HerobrineLauncher
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application app = new Application();
            app.Run(new MainWindow());
        }
    }
}
