/*
 * Starts the application by enabling visual styles and writing a startup log that records the
 * working directory and whether SimConnect.dll is present there, then runs MainForm. Any exception
 * that escapes is appended to the log and shown in a dialog.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace DualLInkNet
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and the clipboard calls in MainForm require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                // WriteAllText truncates the file, so the log covers only the latest run. The
                // relative path resolves against the working directory logged next.
                File.WriteAllText("startup_log.txt", "DualLInkNet starting...\n");
                File.AppendAllText("startup_log.txt", $"Current directory: {Environment.CurrentDirectory}\n");
                
                bool simConnectExists = File.Exists("SimConnect.dll");
                File.AppendAllText("startup_log.txt", $"SimConnect.dll exists: {simConnectExists}\n");
                
                File.AppendAllText("startup_log.txt", "Starting MainForm...\n");
                
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // If writing the log itself fails, the fallback dialog shows only the original
                // message.
                try
                {
                    File.AppendAllText("startup_log.txt", $"ERROR: {ex.Message}\n");
                    File.AppendAllText("startup_log.txt", $"StackTrace: {ex.StackTrace}\n");
                    
                    if (ex.InnerException != null)
                    {
                        File.AppendAllText("startup_log.txt", $"Inner Exception: {ex.InnerException.Message}\n");
                        File.AppendAllText("startup_log.txt", $"Inner StackTrace: {ex.InnerException.StackTrace}\n");
                    }
                    
                    MessageBox.Show($"Application error: {ex.Message}\n\nCheck startup_log.txt for details.", 
                        "DualLInkNet Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                    MessageBox.Show($"Fatal error: {ex.Message}", "DualLInkNet Critical Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
