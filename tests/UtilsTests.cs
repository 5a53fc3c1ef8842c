using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CDNBase;
using CDNHlmn;
using OP_ImportFakturXLS;
using Xunit;

namespace OP_ImportFakturXLS.Tests
{
    [Collection("ERP")]
    public class StartTests
    {
        [Fact]
        public void Start_KeepsFirstNodeThatOpensAndCreatesSession()
        {
            // The checks read only static fields of Utils, which are filled while the Utils that
            // NewUtils builds from the stubs' config is constructed.
            StandIns.NewUtils();

            // The kept string ends in the password that the next test replaces so that no node
            // opens.
            Assert.EndsWith("Password=Haslo123!;", Utils.ConnectionString);
            Assert.Equal(ConnectionState.Open, Utils.cnn.State);
            Assert.NotNull(Utils.S);
            Assert.NotNull(Utils.DOKUMENTY);
            Assert.NotNull(Utils.KONTRAHENCI);
        }

        [Fact]
        public void Start_WhenNoNodeOpens_LogsAndThrows()
        {
            string config = Path.GetTempFileName();
            // This is a temporary copy of the config with the password changed, so that no
            // connection in it opens.
            File.WriteAllText(config, File.ReadAllText(StandIns.Config).Replace("Haslo123!", "inne_haslo"));
            var console = Console.Out;
            var output = new StringWriter();
            // Console output is captured to check the message; the finally block restores it and
            // deletes the copy even when the assertion fails.
            Console.SetOut(output);
            try
            {
                Assert.ThrowsAny<InvalidOperationException>(() => StandIns.NewUtils(config));
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(config);
            }
            Assert.Contains("Brak poprawnego connection stringa w pliku XML.", output.ToString());
        }

        [Fact]
        public void Start_ShowsLogWithFilterThenFileDialog_NoFileSelected()
        {
            var utils = StandIns.NewUtils();
            utils.CDN_Filtr = "TrN_DataDok >= {d '2026-11-01'}";

            // start() opens the file dialog while the log is shown. CancelDialogs cancels that
            // dialog, which leads to the no-file path, and then closes the log so that start()
            // returns.
            var dialogs = StandIns.CancelDialogs(StandIns.LogForm(utils), () => utils.start());

            string log = StandIns.LogText(utils);
            Assert.Equal(new[] { "Wybierz plik z cennikiem kontroahenta do importu:" }, dialogs);
            Assert.Contains("START: ", log);
            Assert.Contains("CDN_Filtr: TrN_DataDok >= {d '2026-11-01'}", log);
            Assert.Contains("No file selected.", log);
        }
    }

    /// <summary>Runs the import of the sample workbook once, as the file dialog would.</summary>
    public class SampleImport
    {
        public readonly Dictionary<string, DokumentHaMag> Invoices;
        public readonly int Count;
        public readonly string Log;

        public SampleImport()
        {
            var saved = Import(Path.Combine(StandIns.Root, "examples", "faktury.xlsx"), out Log);
            Count = saved.Count;
            Invoices = saved.ToDictionary(invoice => invoice.Odbiorca.ToString());
        }

        /// <summary>
        /// Sets Utils.xlsxPath and calls the private ReadExcelAndLog by reflection, which skips
        /// start() and its file dialog; it returns only what Zapisane gained during the call.
        /// </summary>
        public static List<DokumentHaMag> Import(string workbook, out string log)
        {
            int before = AdoSession.Zapisane.Count;
            var utils = StandIns.NewUtils();
            Utils.xlsxPath = workbook;
            typeof(Utils).GetMethod("ReadExcelAndLog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(utils, null);
            log = StandIns.LogText(utils);
            return AdoSession.Zapisane.Skip(before).ToList();
        }
    }

    /// <summary>
    /// IClassFixture builds one SampleImport for all facts here, so the workbook is imported once
    /// and every fact only reads the result.
    /// </summary>
    [Collection("ERP")]
    public class ImportTests : IClassFixture<SampleImport>
    {
        private readonly SampleImport import;

        public ImportTests(SampleImport import)
        {
            this.import = import;
        }

        private static string Items(DokumentHaMag invoice)
        {
            return string.Join("; ", invoice.Pozycje.Nowe.Select(item => item.Opis()));
        }

        [Fact]
        public void Import_RowWithoutException_GivesOneInvoiceWithItemByCodesLastLetter()
        {
            // Items print with the invariant culture: 250 units at 1.2 read "SPRZ_M x 250 po 1.2"
            // whatever the thread's culture is.
            Assert.Equal("SPRZ_M x 250 po 1.2", Items(import.Invoices["ALFA"]));
            Assert.Equal("OCHR_G x 160 po 25.5", Items(import.Invoices["BETA"]));
            // An unknown last letter still gives an item, with quantity and price 0, and a log
            // line.
            Assert.Equal("SERW_X x 0 po 0", Items(import.Invoices["IOTA"]));
            Assert.Contains("Nieznana ostatnia litera kodu usługi: X", import.Log);
            // NIE, a value of 0 and the code "?" are skipped: ZETA, ETA and THETA get nothing.
            Assert.Equal(6, import.Count);
            Assert.Contains("Import zakończony", import.Log);
        }

        [Fact]
        public void Import_ExceptionTypes_GroupRowsOfAClient()
        {
            Assert.Equal("MYCIE_S x 3 po 50; NAPR_U x 2 po 80", Items(import.Invoices["GAMMA"]));
            Assert.Equal("OCHR_G x 12 po 30", Items(import.Invoices["DELTA"]));
            Assert.Equal("OCHR_G x 15 po 60; PATR_G x 2 po 40", Items(import.Invoices["EPSILON"]));
        }

        [Fact]
        public void Import_Header_RegisterPayerDatesAndCategory()
        {
            var alfa = import.Invoices["ALFA"];
            var beta = import.Invoices["BETA"];
            // This is the first day of this month minus one day; in January it is the 31st of
            // December of the year before.
            DateTime lastDayOfPreviousMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);

            Assert.StartsWith("FU/", alfa.NumerPelny);
            Assert.StartsWith("FUO/", beta.NumerPelny);
            Assert.Equal((302000, 302, 1), (beta.Rodzaj, beta.TypDokumentu, beta.Bufor));
            Assert.Equal(("ALFA", "ALFA"), (alfa.Podmiot.ToString(), alfa.Odbiorca.ToString()));
            Assert.Equal(("CENTRALA", "BETA"), (beta.Podmiot.ToString(), beta.Odbiorca.ToString()));
            Assert.Equal(lastDayOfPreviousMonth, beta.DataSprzedazy);
            Assert.Equal(lastDayOfPreviousMonth, beta.DataDok);
            // Termin is 30 days after the document date; for example, the 31st of January gives
            // the 2nd of March in a non-leap year.
            Assert.Equal(lastDayOfPreviousMonth.AddDays(30), beta.Termin);
            Assert.Equal("Ochrona obiektu", beta.Uwagi);
            Assert.Equal("702-01", beta.Kategoria.ToString());
            Assert.Null(import.Invoices["EPSILON"].Kategoria);
        }

        [Fact]
        public void Import_WorkbookWithoutExceptionSheet_LogsErrorAndSavesNothing()
        {
            // This workbook lacks the exception sheet: the reading error is logged instead of
            // thrown, and nothing reaches Zapisane.
            var saved = SampleImport.Import(Path.Combine(StandIns.Root, "tests", "bez_wyjatkow.xlsx"), out string log);

            Assert.Empty(saved);
            Assert.Contains("Error while reading Excel file", log);
        }
    }

    [Collection("ERP")]
    public class LogTests
    {
        [Fact]
        public void SaveLog_WritesLogEntriesToRtf()
        {
            // Mono's RichTextBox.SaveFile picks RTF by the .rtf ending that the save dialog gives.
            string file = Path.Combine(Path.GetTempPath(), "log_" + Guid.NewGuid() + ".rtf");
            var form = new FormLog();
            form.log("pierwszy wpis");
            // logErr formats like string.Format: "drugi wpis {0}" with 2 gives "drugi wpis 2".
            form.logErr("drugi wpis {0}", 2);

            form.savelog(file);

            string rtf = File.ReadAllText(file);
            File.Delete(file);
            Assert.StartsWith(@"{\rtf", rtf);
            // Each entry ends its own line.
            Assert.Matches(@"pierwszy wpis\s*\\par", rtf);
            Assert.Contains("drugi wpis 2", rtf);
        }

        [Fact]
        public void SaveLog_ContextMenuZapiszOpensSaveDialog()
        {
            var form = new FormLog();
            var zapisz = StandIns.LogBox(form).ContextMenuStrip.Items["zapiszToolStripMenuItem"];

            // The form is never shown, so CancelDialogs only cancels the save dialog, and Single
            // requires that exactly one dialog opened.
            Assert.Single(StandIns.CancelDialogs(form, () => zapisz.PerformClick()));
        }
    }

    [Collection("ERP")]
    public class ApiTests
    {
        [Fact]
        public void TestApi_SavesDocumentForAlozaFromWarehouseMsz()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
            try
            {
                int before = AdoSession.Zapisane.Count;
                StandIns.NewUtils().test_api();

                var document = Assert.Single(AdoSession.Zapisane.Skip(before));
                Assert.Equal((308000, 308), (document.Rodzaj, document.TypDokumentu));
                Assert.Equal("ALOZA", document.Podmiot.ToString());
                Assert.Equal(DateTime.Today.AddDays(10), document.DataWys);
                Assert.Equal(2, document.MagazynZrodlowyID);
                Assert.Equal("KORA_S80 x 1.5 po 0", document.Pozycje.Nowe.Single().Opis());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SqlHelpers_BindArgumentsAndFillTables()
        {
            StandIns.NewUtils();

            // The argument's own apostrophes don't break the quoted {0}: the row with id 3 is
            // still found.
            Assert.Equal(3, Utils.getSqlScalar("select Mag_MagId from CDN.Magazyny where Mag_Nazwa='{0}'", "Magazyn 'Pod Lasem'"));
            Assert.Equal(2, Utils.GetSqlScalar(new SqlConnection(Utils.ConnectionString), "select Mag_MagId from CDN.Magazyny where Mag_Symbol='{0}'", "MSZ"));

            var table = Utils.getSqlData(new SqlConnection(Utils.ConnectionString), "select Mag_Symbol from CDN.Magazyny order by Mag_MagId");
            Assert.Equal(new object[] { "MAGAZYN", "MSZ", "MOB" }, table.Rows.Cast<DataRow>().Select(row => row[0]));
            Assert.Null(Utils.getSqlData(Utils.cnn, "select Mag_Symbol from CDN.Magazyny"));
            Assert.Null(Utils.getSqlData("select * from CDN.TwrKarty"));
        }
    }
}
