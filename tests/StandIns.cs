using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OP_ImportFakturXLS;
using Xunit;

namespace OP_ImportFakturXLS.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port that stubs/functionConfig.xml names, for every
    /// test class in the collection; the classes share the program's static state, so they run one
    /// at a time.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Config = Path.Combine(Root, "stubs", "functionConfig.xml");
        private readonly Process server;

        public StandIns()
        {
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "sqlserver", "server.py") + "\" 14330") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 14330).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
        }

        private static string FindRoot(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }

        /// <summary>The program's start: Utils made on the stand-in's connection list.</summary>
        public static Utils NewUtils(string config = null)
        {
            Utils.filePath = config ?? Config;
            return new Utils();
        }

        public static FormLog LogForm(Utils utils)
        {
            return (FormLog)typeof(Utils).GetField("f", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(utils);
        }

        public static RichTextBox LogBox(FormLog form)
        {
            return (RichTextBox)typeof(FormLog).GetField("richTextBox1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static string LogText(Utils utils)
        {
            return LogBox(LogForm(utils)).Text;
        }

        /// <summary>
        /// Runs action while a timer cancels each dialog it opens (under Mono a dialog is a form of
        /// its own), then closes the shown log window; returns the cancelled dialogs' titles.
        /// </summary>
        public static List<string> CancelDialogs(FormLog log, Action action)
        {
            var titles = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    var dialogs = Application.OpenForms.Cast<Form>().Where(form => form != log).ToList();
                    foreach (var dialog in dialogs)
                    {
                        titles.Add(dialog.Text);
                        dialog.Close();
                    }
                    if (dialogs.Count == 0 && titles.Count > 0 && log.Visible)
                    {
                        log.Close();
                    }
                };
                timer.Start();
                action();
            }
            return titles;
        }
    }

    [CollectionDefinition("ERP")]
    public class ErpCollection : ICollectionFixture<StandIns>
    {
    }
}
