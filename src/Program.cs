/*
 * Starts the Windows Forms application by setting visual styles and text rendering, then running
 * the TelaInicial window until it closes.
 */
using SyveRel.Views;
using System;
using System.Windows.Forms;

namespace SyveRel
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal do aplicativo.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TelaInicial());
        }
    }
}
