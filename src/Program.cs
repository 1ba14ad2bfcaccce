using System;

namespace KitchenPrinterCopier {
internal static class Program {
    [STAThread] static void Main() {
        System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Unhandled UI-thread exceptions show their message in a dialog instead of ending the
        // application.
        System.Windows.Forms.Application.ThreadException += (s,e)=>System.Windows.Forms.MessageBox.Show(e.Exception.Message,"Printer Copier",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
        System.Windows.Forms.Application.Run(new MainForm(new NativePrinterSystem()));
    }
}
}
