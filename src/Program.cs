using System;
using System.Windows.Forms;

namespace torsaFen
{
    static class Program
    {
        /// <summary>
        /// torsaFen [UDP port of the MAVLink link, 14550]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainView(args.Length > 0 ? int.Parse(args[0]) : 14550));
        }
    }
}
