/*
 * Loads the file named by the first command-line argument into an SwfFile, then runs a Windows
 * Forms message loop with a ShapeView of it.
 */
using System;
using System.Windows.Forms;

namespace SWFReader
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            SwfFile testsfile = new SwfFile();
            testsfile.Load(args[0], false, true, false, 0, 0, 0, 0, 0, 0, false, 0.5f);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ShapeView(testsfile));
        }
    }
}
