using System;
using System.Diagnostics;
using System.IO;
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

        public static string LogText(Utils utils)
        {
            var form = typeof(Utils).GetField("f", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(utils);
            return ((RichTextBox)typeof(FormLog).GetField("richTextBox1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
        }
    }

    [CollectionDefinition("ERP")]
    public class ErpCollection : ICollectionFixture<StandIns>
    {
    }
}
