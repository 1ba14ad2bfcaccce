/*
 * Starts the Windows Forms app with a shared printer system. With "--render-preview FILE.png" it
 * saves a preview and exits instead of showing the window.
 */
using System;

namespace KitchenPrinterCopier {
internal static class Program {
    [STAThread] static void Main(string[] args) {
        System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Unhandled UI-thread exceptions show only their message in an error box, and the app
        // keeps running.
        System.Windows.Forms.Application.ThreadException += (s,e)=>System.Windows.Forms.MessageBox.Show(e.Exception.Message,"Printer Copier",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
        // --render-preview FILE.png saves a screenshot of the filled window to FILE.png and exits.
        if (args.Length == 2 && args[0] == "--render-preview") { using (var form = new MainForm(new NativePrinterSystem())) form.RenderPreview(args[1]); return; }
        // Runs the message loop until the main window closes.
        System.Windows.Forms.Application.Run(new MainForm(new NativePrinterSystem()));
    }
}
}
