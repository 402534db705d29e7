/*
 * Starts the WPF app with MainWindow.
 */
using System;
using System.Windows;

namespace QuareDex.RigBackup {
  public class App : Application {
    [STAThread]
    public static void Main(string[] args) {
      var app = new App();
      // Shows UI-thread exceptions as a warning and marks them handled so the app keeps running.
      app.DispatcherUnhandledException += (s, e) => {
        MessageBox.Show(e.Exception.Message, "Rig Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
      };
      app.Run(new MainWindow());
    }
  }
}
