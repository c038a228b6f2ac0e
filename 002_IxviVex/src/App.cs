using System;
using System.Windows;

namespace IxviVex
{
    /// <summary>
    /// The settings app: opens the main window on the settings file beside the program.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new UI.MainWindow());
        }
    }
}
