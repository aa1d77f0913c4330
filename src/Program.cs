using System;
using System.Windows.Forms;
using Serilog;

namespace Etiqueta
{
    static class Program
    {
        /// <summary>
        /// The logger is set before Form1 is made, since Comunicacao takes its own from it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.File("etiqueta.log").CreateLogger();
            Application.EnableVisualStyles();
            Application.Run(new Form1());
            Log.CloseAndFlush();
        }
    }
}
