/*
 * Imports invoice data from an Excel workbook into the ERP through its COM objects (CDNBase,
 * CDNHeal, CDNHlmn). The constructor prepares an ERP session and a SQL connection and attaches
 * import to the log form's Shown event, so showing the form with start opens a file dialog, and
 * ReadExcelAndLog then reads two sheets over OLE DB. Rows marked for auto-invoicing are matched
 * against the exceptions sheet by contract and location. Unmatched rows become one-item invoices
 * at once, while matched rows are grouped per counterparty and invoiced after the loop in three
 * modes. DodajFaktureIPozycje builds and saves each invoice in its own session, using item helpers
 * for single rows and summed quantities, and static helpers cover the config file, SQL queries and
 * several log targets.
 */
using CDNBase;
using CDNHeal;
using CDNHlmn;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Xml;

namespace OP_ImportFakturXLS
{
    /// <summary>
    /// Holds static state shared by the helpers (connections, session objects) and per-instance
    /// import state (the exception list and grouped rows), which persists for the life of the
    /// instance.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Log form created in the constructor. Every instance log and logErr call forwards to it,
        /// so it must exist before any of them runs.
        /// </summary>
        private FormLog f;

        /// <summary>
        /// Configuration XML read by getSqlConfig and getSqlConfigOLD. Its
        /// /sql/config/connectionString elements carry server, database and optional user and
        /// password attributes.
        /// </summary>
        public static string filePath = @"C:\Program Files (x86)\Comarch ERP Optima\functionConfig.xml";

        /// <summary>
        /// Set by initBT from getSqlConfig and cleared to null by releaseBT. getSqlScalar(String,
        /// ...) opens a fresh connection from it on each call.
        /// </summary>
        public static string ConnectionString = "";
        public static string ConnectionStringKNF = "";

        /// <summary>
        /// Opened by initBT, which first closes any earlier one. releaseBT closes and clears it.
        /// </summary>
        public static SqlConnection cnn;
        /// <summary>
        /// Used by getSqlData(string, ...). initBT creates it without opening it, and the query
        /// overload opens it.
        /// </summary>
        public static SqlConnection cnnKnf;

        /// <summary>
        /// Late-bound BaseTools object from initBT. Its Login creates the session held in S.
        /// </summary>
        public static dynamic BT = null;
        protected static CDNBase.ILogin Login = null;
        protected static CDNBase.IApplication Application = null;

        /// <summary>
        /// Session from initBT. DOKUMENTY and KONTRAHENCI are collections created from it, and
        /// test_api commits through S.Save.
        /// </summary>
        public static dynamic S = null;
        public static dynamic DOKUMENTY = null;
        public static dynamic KONTRAHENCI = null;
        /// <summary>
        /// Item table loaded by test_api on first use. releaseBT resets it to null, so the next
        /// call reloads it.
        /// </summary>
        public static DataTable TOWARY;
        public static DataTable MAGAZYNY;

        /// <summary>
        /// Document being built by test_api.
        /// </summary>
        public static dynamic D = null;
        public string CDN_Filtr;

        public static string xlsxPath;

        private List<(string Umowa, string Lokalizacja, string TypWyjatku)> Wyjatek1 = new List<(string, string, string)>();
        private List<(string Umowa, string Lokalizacja, string TypWyjatku)> Wyjatek2Suma = new List<(string, string, string)>();
        private List<(string Umowa, string Lokalizacja, string TypWyjatku)> Wyjatek3Mix = new List<(string, string, string)>();
        /// <summary>
        /// Filled from the 'Wyjatki' sheet as (contract, location, type) tuples, and
        /// ReadExcelAndLog routes rows by it. Nothing in this class clears it, so entries persist
        /// across imports on the same instance.
        /// </summary>
        private List<(string nrUmowy, string nrLokalizacji, string TypWyjatku)> umowyWyjatki = new List<(string, string, string)>();

        /// <summary>
        /// Type 1 rows, keyed by counterparty acronym. Each key later becomes one invoice with one
        /// item per row. Like the other two dictionaries, it keeps its contents for the life of the
        /// instance.
        /// </summary>
        private Dictionary<string, List<DataRow>> kontrahentRows1 = new Dictionary<string, List<DataRow>>();
        /// <summary>
        /// Type 2 rows per counterparty. Each key becomes one invoice whose single item quantity is
        /// the sum of the rows' hours.
        /// </summary>
        private Dictionary<string, List<DataRow>> kontrahentRows2Suma = new Dictionary<string, List<DataRow>>();
        /// <summary>
        /// Type 3 rows per counterparty. Each key becomes one invoice with one item per distinct
        /// service code, with quantities summed.
        /// </summary>
        private Dictionary<string, List<DataRow>> kontrahentRows3Mix = new Dictionary<string, List<DataRow>>();


        /// <summary>
        /// initBT runs before the form exists, so its messages go through the console-only log
        /// overload. Subscribing import to Shown means the file dialog appears each time start
        /// shows the form.
        /// </summary>
        public Utils()
        {
            initBT();
            f = new FormLog(this);
            f.Shown += import; // Dodaj handler do zdarzenia Shown dla formularza logu
        }

        /// <summary>
        /// Builds a connection string from the first connectionString element only, without testing
        /// it. A missing server or database attribute throws a NullReferenceException, which the
        /// catch turns into an empty result.
        /// </summary>
        public string getSqlConfigOLD()
        {
            try
            {
                var xd = new XmlDocument();
                xd.Load(filePath);
                var nodes = xd.SelectNodes("/sql/config/connectionString");
                if (nodes.Count == 0)
                {
                    log("Brak elementów connectionString w pliku XML.");
                    return "";
                }
                string server = nodes[0].Attributes["server"].Value;
                string database = nodes[0].Attributes["database"].Value;
                string user = nodes[0].Attributes["user"]?.Value;
                string password = nodes[0].Attributes["password"]?.Value;
                string connectionString = "Server=" + server + ";Database=" + database + ";";

                // Both user and password must be non-empty for SQL authentication. If either is
                // missing, the string falls back to Windows integrated security.
                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                {
                    connectionString += "User Id=" + user + ";Password=" + password + ";";
                }
                else
                {
                    connectionString += "Integrated Security=True;";
                }

                return connectionString;
            }
            catch (Exception exc)
            {
                log("Wystąpił błąd: " + exc.Message);
                return "";
            }
        }

        /// <summary>
        /// Tries each connectionString element in document order and returns the first one that
        /// actually opens. For example, if the first server is unreachable and the second opens,
        /// the second string is returned. Returns an empty string when no element works or the file
        /// can't be loaded, and initBT then passes that value on to SqlConnection.
        /// </summary>
        public string getSqlConfig()
        {
            try
            {
                var xd = new XmlDocument();
                xd.Load(filePath);

                var nodes = xd.SelectNodes("/sql/config/connectionString");

                foreach (XmlNode node in nodes)
                {
                    // Missing attributes become null and concatenate as empty text. An incomplete
                    // element therefore yields a string that fails to open and is skipped, rather
                    // than throwing.
                    string server = node.Attributes["server"]?.Value;
                    string database = node.Attributes["database"]?.Value;
                    string user = node.Attributes["user"]?.Value;
                    string password = node.Attributes["password"]?.Value;

                    string connectionString = "Server=" + server + ";Database=" + database + ";";

                    if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                    {
                        connectionString += "User Id=" + user + ";Password=" + password + ";";
                    }
                    else
                    {
                        connectionString += "Integrated Security=True;";
                    }

                    // Testowanie połączenia z bazą danych
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        try
                        {
                            // The using block disposes the test connection on return. Only the
                            // string is handed back, not the connection.
                            connection.Open();
                            if (connection.State == System.Data.ConnectionState.Open)
                            {
                                // Jeśli połączenie jest udane, zwróć connectionString
                                return connectionString;
                            }
                        }
                        catch (Exception)
                        {
                            // Kontynuujemy do kolejnego elementu, gdy połączenie nie powiedzie się
                        }
                    }
                }

                // Log, jeśli żadne z połączeń nie zostało zestawione
                log("Brak poprawnego connection stringa w pliku XML.");
                return "";
            }
            catch (Exception exc)
            {
                log("Wystąpił błąd: " + exc.Message);
                return "";
            }
        }

        /// <summary>
        /// Appends one timestamped line per call to a fixed file, opening and closing it each time
        /// so nothing is buffered between calls. Write failures go to the console and are otherwise
        /// ignored.
        /// </summary>
        public static void Log(string message)
        {
            // Ścieżka do pliku logu
            string logFilePath = @"C:\optimaFunction.log";

            try
            {
                // Otwórz plik w trybie dopisywania (append mode)
                using (StreamWriter writer = new StreamWriter(logFilePath, true))
                {
                    // Zapisz wiadomość na końcu pliku
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}");
                }
            }
            catch (Exception ex)
            {
                // W przypadku błędu w zapisie do pliku, możemy wyświetlić komunikat w konsoli
                Console.WriteLine("Błąd podczas zapisywania do pliku logu: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the last day of data's month by stepping to the first of the next month and back
        /// one day. Any day in a 31-day month gives day 31, and AddMonths handles the year change
        /// in the final month. The time of day is dropped.
        /// </summary>
        private static DateTime OstatniDzienKalendarzowy(DateTime data)
        {
            int rok = data.Year;
            int miesiac = data.Month;
            DateTime pierwszyDzienNastepnegoMiesiaca = new DateTime(rok, miesiac, 1).AddMonths(1);
            DateTime ostatniDzienKalendarzowy = pierwszyDzienNastepnegoMiesiaca.AddDays(-1);

            return ostatniDzienKalendarzowy;
        }

        /// <summary>
        /// Shown handler for the log form. It asks for a workbook and, only if one is chosen,
        /// stores its path and runs the import; cancelling just logs an error.
        /// </summary>
        public void import(object sender, EventArgs e)
        {
            // Utwórz okno dialogowe wyboru pliku
            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Ustaw filtr dla plików, które mogą zostać wybrane
            openFileDialog.Filter = "pliki excel (*.xlsx, *.xlsm, *.xls) | *.xlsx; *.xlsm; *.xls";

            // Ustaw tytuł okna dialogowego
            openFileDialog.Title = "Wybierz plik z cennikiem kontroahenta do importu:";

            // Wywołaj okno dialogowe do wyboru pliku
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Stored in the static field that ReadExcelAndLog reads, rather than passed as an
                // argument.
                xlsxPath = openFileDialog.FileName;
                log("Imported file: {0}", xlsxPath);
                ReadExcelAndLog();
            }
            else
            {
                logErr("No file selected.");
            }
        }

        /// <summary>
        /// Reads the sales sheet and the 'Wyjatki' sheet, then routes each eligible row either to
        /// an immediate one-item invoice or to one of three per-counterparty groups. It logs the
        /// groups and then invoices them. Any exception while reading stops the rest of the import
        /// and is logged with its stack trace; invoices already saved stay saved.
        /// </summary>
        private void ReadExcelAndLog()
        {
            if (string.IsNullOrEmpty(xlsxPath) || !File.Exists(xlsxPath))
            {
                logErr("Invalid or empty Excel file path.");
                return;
            }

            try
            {
                // The ACE OLE DB provider is used with HDR=YES, so the first sheet row supplies
                // column names, and IMEX=1, so mixed-type columns are read as text.
                string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + xlsxPath + ";Extended Properties='Excel 12.0 Xml;HDR=YES;IMEX=1;'";
                using (OleDbConnection conn = new OleDbConnection(connectionString))
                {
                    conn.Open();

                    DataTable schemaTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                    // Sheet names carry the trailing $ that the provider uses for whole
                    // worksheets. A missing sheet makes Fill throw and ends the import in the
                    // outer catch.
                    string sheet1Name = "Analiza sprzedaży (LORRENIA)$";
                    string sheet2Name = "Wyjatki$";

                    OleDbCommand cmd1 = new OleDbCommand("SELECT * FROM [" + sheet1Name + "]", conn);
                    OleDbCommand cmd2 = new OleDbCommand("SELECT * FROM [" + sheet2Name + "]", conn);

                    OleDbDataAdapter adapter1 = new OleDbDataAdapter(cmd1);
                    OleDbDataAdapter adapter2 = new OleDbDataAdapter(cmd2);

                    DataTable dataTable1 = new DataTable();
                    DataTable dataTable2 = new DataTable();


                    adapter1.Fill(dataTable1);
                    adapter2.Fill(dataTable2);

                    // The exception list is loaded only when the sheet has rows and all three
                    // header columns. Otherwise the list is left unchanged, and rows find no new
                    // exception entries.
                    if (dataTable2.Rows.Count > 0 &&
                        dataTable2.Columns.Contains("NUMER UMOWY") &&
                        dataTable2.Columns.Contains("NUMER LOKALIZACJI") &&
                        dataTable2.Columns.Contains("TYP WYJATKU"))
                    {
                        log(Color.Green, "Dodawanie wyjatkow ...");
                        int nrWyjatku = 0;
                        // Every sheet row is added, including duplicates and rows with blank
                        // cells, which become empty strings.
                        foreach (DataRow row2 in dataTable2.Rows)
                        {
                            nrWyjatku++;
                            string nrUmowy = row2["NUMER UMOWY"].ToString();
                            string nrLokalizacji = row2["NUMER LOKALIZACJI"].ToString();
                            string typWyjatku = row2["TYP WYJATKU"].ToString();
                            umowyWyjatki.Add((nrUmowy, nrLokalizacji, typWyjatku));

                            log(Color.Green, nrWyjatku.ToString() + " - Dodano wyjątek umowa : " + nrUmowy + ", lokalizacja: " + nrLokalizacji + ", Typ wyjatku: " + typWyjatku);

                        }
                    }
                    else
                    {
                        logErr("Brak pozycji dla Wyjatki");
                    }

                    log(Color.Black, "Excel data processing...");

                    // Starts at 1 for the header row and is incremented before logging, so the
                    // logged number matches the sheet row. The first data row is logged as 2, and
                    // the final count is the number of data rows plus one.
                    int rowCount = 1;
                    log(Color.Blue, "Czytanie arkusza Analiza sprzedazy (LORRENIA)");

                    foreach (DataRow row in dataTable1.Rows)
                    {
                        rowCount++;
                        log(Color.Gray, $" Wiersz - {rowCount}");
                        if (row["Auto-FAKT"] != null)
                        {
                            // Only rows whose Auto-FAKT cell is exactly TAK are invoiced. Any
                            // other text, including a blank, skips the row.
                            if (row["Auto-FAKT"].ToString() == "TAK")
                            {
                                string kontr = null;
                                string uslugaKod = null;
                                double kwota = 0;
                                string nrUmowy = null;
                                string nrLokalizacji = null;
                                if (row["Kontrahent akronim"] != null)
                                {
                                    kontr = row["Kontrahent akronim"].ToString();
                                }
                                if (row["Kod usługi"] != null)
                                {
                                    uslugaKod = row["Kod usługi"].ToString();
                                }
                                if (!row.IsNull("Wartość netto (pln)"))
                                {
                                    kwota = Convert.ToDouble(row["Wartość netto (pln)"]);
                                }
                                // A blank cell gives an empty string here. That only matches an
                                // exception entry whose contract is also empty.
                                if (row["Numer umowy"].ToString() != null)
                                {
                                    nrUmowy = row["Numer umowy"].ToString();
                                }
                                if (row["Lokalizacja"].ToString() != null)
                                {
                                    nrLokalizacji = row["Lokalizacja"].ToString();
                                }
                                // A row is eligible when it has an acronym, a positive net value,
                                // and a service code that is neither empty nor '?'. For example, a
                                // row with kwota 0 or code '?' is logged as read but produces no
                                // invoice.
                                if (!string.IsNullOrEmpty(kontr) && kwota > 0 && !string.IsNullOrEmpty(uslugaKod) && uslugaKod != "?")
                                {
                                    log(Color.Orange, "umowa: " + nrUmowy + ", Lokalizacja: " + nrLokalizacji);

                                    // umowyWyjatki is created when the field is initialised, so
                                    // this check is always true here. When the "Wyjatki" sheet is
                                    // empty, every eligible row falls through to the no-exception
                                    // branch.
                                    if (umowyWyjatki != null)
                                    {
                                        bool znalezionoWyjatek = false;
                                        // The first entry with the same contract and location and
                                        // a type of 1, 2 or 3 decides the group and ends the
                                        // search. Entries with any other type are passed over, so
                                        // such rows fall through to a one-item invoice.
                                        foreach ((string Umowa, string Lokalizacja, string TypWyjatku) in umowyWyjatki)
                                        {
                                            if (Umowa == nrUmowy && Lokalizacja == nrLokalizacji && TypWyjatku == "1")
                                            {
                                                znalezionoWyjatek = true;
                                                log(Color.Orange, "1umowa:" + Umowa + " == " + nrUmowy + ", Lokalizacja: " + Lokalizacja + " == " + nrLokalizacji + ", typ wyjatku: " + TypWyjatku + " == 1");
                                                if (!kontrahentRows1.ContainsKey(kontr))
                                                {
                                                    // Jeśli kontrahent nie ma jeszcze listy, dodaj nową listę do słownika
                                                    kontrahentRows1[kontr] = new List<DataRow> { row };
                                                    break;
                                                }
                                                else
                                                {
                                                    // Jeśli kontrahent już ma listę, dodaj wiersz do istniejącej listy
                                                    kontrahentRows1[kontr].Add(row);
                                                    break;
                                                }
                                            }
                                            else if(Umowa == nrUmowy && Lokalizacja == nrLokalizacji && TypWyjatku == "2")
                                            {
                                                znalezionoWyjatek = true;
                                                log(Color.Orange, "2umowa:" + Umowa + " == " + nrUmowy + ", Lokalizacja: " + Lokalizacja + " == " + nrLokalizacji + ", typ wyjatku: " + TypWyjatku + " == 2");
                                                if (!kontrahentRows2Suma.ContainsKey(kontr))
                                                {
                                                    kontrahentRows2Suma[kontr] = new List<DataRow> { row };
                                                    break;
                                                }
                                                else
                                                {
                                                    kontrahentRows2Suma[kontr].Add(row);
                                                    break;

                                                }
                                            }
                                            else if(Umowa == nrUmowy && Lokalizacja == nrLokalizacji && TypWyjatku == "3")
                                            {
                                                znalezionoWyjatek = true;
                                                log(Color.Orange, "3umowa:" + Umowa + " == " + nrUmowy + ", Lokalizacja: " + Lokalizacja + " == " + nrLokalizacji + ", typ wyjatku: " + TypWyjatku + " == 3");
                                                if (!kontrahentRows3Mix.ContainsKey(kontr))
                                                {
                                                    // Jeśli kontrahent nie ma jeszcze listy, dodaj nową listę do słownika
                                                    kontrahentRows3Mix[kontr] = new List<DataRow> { row };
                                                    break;
                                                }
                                                else
                                                {
                                                    // Jeśli kontrahent już ma listę, dodaj wiersz do istniejącej listy
                                                    kontrahentRows3Mix[kontr].Add(row);
                                                    break;
                                                }
                                            }
                                        }

                                        // Unmatched rows are invoiced immediately inside the loop,
                                        // so they are saved before any grouped invoice.
                                        if (!znalezionoWyjatek)
                                        {
                                            log(Color.Black, "Brak wyjatku dodaje fakture jedna pozycja - kontr: " + kontr);
                                            log(Color.Black," " + nrUmowy + ", " + nrLokalizacji+ ", " + uslugaKod);
                                            var singleRow = new List<DataRow> { row }; // Tworzymy listę zawierającą pojedynczy wiersz

                                            DodajFaktureIPozycje("brak", kontr, singleRow);
                                        }
                                    }

                                }
                            }
                        }
                    }

                    log(Color.Blue, $"Wczytano plik, ilosc wierszy: {rowCount}");

                    // The three groups are only logged here; they are invoiced further down.
                    if (kontrahentRows1.Any())
                    {
                        log(Color.Black, "Wyjatek1:");

                        foreach (var pair in kontrahentRows1)
                        {
                            foreach (var row in pair.Value)
                            {
                                // Columns are addressed by position here. Reordering the sheet
                                // changes what these lines show, but not the invoices.
                                log(Color.Black, $" {pair.Key} - {row[6]} - {row[7]} - {row[12]} - {row[13]} - {row[7]} ");
                            }
                        }
                    }
                    else
                    {
                        log(Color.Red, "Brak Wyjatek1:");
                    }

                    if (kontrahentRows2Suma.Any())
                    {
                        log(Color.Black, "Wyjatek2Suma:");
                        foreach (var pair in kontrahentRows2Suma)
                        {
                            foreach (var row in pair.Value)
                            {
                                log(Color.Black, $" {pair.Key} - {row[6]} - {row[7]} - {row[12]} - {row[13]} - {row[7]} ");
                            }
                        }
                    }
                    else
                    {
                        log(Color.Red, "Brak Wyjatek2Suma:");
                    }

                    if (kontrahentRows3Mix.Any())
                    {
                        log(Color.Black, "Wyjatek3Mix:");
                        foreach (var pair in kontrahentRows3Mix)
                        {
                            foreach (var row in pair.Value)
                            {
                                log(Color.Black, $" {pair.Key} - {row[6]} - {row[7]} - {row[12]} - {row[13]} - {row[7]} ");
                            }
                        }
                    }
                    else
                    {
                        log(Color.Red, "Brak Wyjatek3Mix:");
                    }

                    // Group invoices are created only after the whole sheet is read, so each
                    // counterparty gets one invoice holding all its rows of that type. A
                    // counterparty present in two groups gets two invoices.
                    if (kontrahentRows1.Any())
                    {
                        log(Color.Blue, "Dodawanie Faktur dla Wyjątek1:");
                        foreach (var pair in kontrahentRows1)
                        {
                            log(Color.Black, "dodaj fakture -1- kilka pozycji " + pair.Key);
                            DodajFaktureIPozycje("pozycje", pair.Key, pair.Value);
                        }
                    }
                    else
                    {
                        logErr("Brak wyjątków1 - kilka pozycji");
                    }

                    if (kontrahentRows2Suma.Any())
                    {
                        log(Color.Blue, "Dodawanie Faktur dla Wyjątek2Suma:");
                        foreach (var pair in kontrahentRows2Suma)
                        {
                            log(Color.Black, "dodaj fakture -2- zsumowane pozycje " + pair.Key);
                            log(Color.Black, pair.Key);

                            DodajFaktureIPozycje("suma", pair.Key, pair.Value);
                        }
                    }
                    else
                    {
                        logErr("Brak wyjątków2Suma - suma pozycji");
                    }

                    if (kontrahentRows3Mix.Any())
                    {
                        log(Color.Blue, "Dodawanie Faktur dla Wyjątek3Mix:");
                        foreach (var pair in kontrahentRows3Mix)
                        {
                            log(Color.Black, "dodaj fakture -3- Mix pozycje " + pair.Key);
                            log(Color.Black, pair.Key);
                            DodajFaktureIPozycje("mix", pair.Key, pair.Value);
                        }
                    }
                    else
                    {
                        logErr("Brak wyjątków3Mix  Mix pozycji");
                    }

                    log(Color.Green, "Import zakończony");

                }
            }
            catch (Exception ex)
            {
                logErr("Error while reading Excel file: " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Creates and saves one sales invoice in a fresh session for one counterparty. Header data
        /// (payer, instance, payment term, description, account) all come from rows[0], so rows
        /// must not be empty. funkcja chooses how rows become items: 'brak' uses the first row
        /// only, 'pozycje' makes one item per row, 'suma' makes one item with summed hours, and
        /// 'mix' makes one item per service code.
        /// </summary>
        private void DodajFaktureIPozycje(string funkcja, string kontrahentKey, List<DataRow> rows)
        {
            try
            {
                Log("tworzenie sesji");
                // Each invoice gets its own session. A failure in one invoice is caught below
                // without saving, and invoices saved earlier are not affected.
                var sess = new CDNBase.AdoSession();
                sess.Login.CreateSession();

                string platnikAkronim = rows[0]["Płatnik akronim"].ToString();

                // Tworzenie obiektu faktury
                Log("Tworzenie obiektu faktury");
                var dok = (CDNHlmn.DokumentyHaMag)sess.CreateObject("CDN.DokumentyHaMag", null);
                var faktura = (CDNHlmn.IDokumentHaMag)dok.AddNew(null);
                var kontrahenci = (CDNBase.ICollection)sess.CreateObject("CDN.Kontrahenci", null);
                // Counterparties are looked up by acronym, with single quotes doubled so the value
                // stays inside the filter literal.
                var odbiorca = (CDNHeal.IKontrahent)kontrahenci["knt_idsisc='" + kontrahentKey.Replace("'", "''") + "'"];
                var podmiot = (CDNHeal.IKontrahent)kontrahenci["knt_idsisc='" + platnikAkronim.Replace("'", "''") + "'"];

                faktura.Rodzaj = 302000;
                faktura.TypDokumentu = 302;
                faktura.Bufor = 1;

                string instancja = rows[0]["Instancja nazwa"].ToString();

                var definicjaDokumentu = (CDNHeal.DefinicjeDokumentow)sess.CreateObject("CDN.DefinicjeDokumentow", null);

                // Numerator is typed as object, so its properties are set through SetProperty's
                // reflection call. The document definition and register are chosen by the first
                // row's instance name; for any name other than the two listed, the numerator keeps
                // its defaults.
                object numerator = faktura.Numerator;
                if (instancja == "Lorrenia Sp. z o.o.")
                {
                    Log("Lorrenia");
                    var definicja = (CDNHeal.DefinicjaDokumentu)definicjaDokumentu["Ddf_Symbol='FU'"];
                    SetProperty(numerator, "DefinicjaDokumentu", definicja);
                    SetProperty(numerator, "Rejestr", "FU");
                }
                else if(instancja == "Lorrenia Ochrona Sp. z o.o.")
                {
                    Log("OCHRONA");
                    var definicja = (CDNHeal.DefinicjaDokumentu)definicjaDokumentu["Ddf_Symbol='FUO'"];
                    SetProperty(numerator, "DefinicjaDokumentu", definicja);
                    SetProperty(numerator, "Rejestr", "FUO");
                }


                    DateTime now = DateTime.Now;
                    // Sale and document dates are set to the last day of the previous month,
                    // whatever day the import runs.
                    DateTime ostatniDzienKalendarzowy = OstatniDzienKalendarzowy(now.AddMonths(-1));
                    faktura.DataSprzedazy = ostatniDzienKalendarzowy;
                    faktura.DataDok = faktura.DataSprzedazy;

                    // With a payer acronym, the payer becomes the Podmiot and the row counterparty
                    // the Odbiorca. Without one, both roles go to the counterparty.
                    if (!string.IsNullOrEmpty(platnikAkronim))
                    {
                        faktura.Podmiot = podmiot;
                        faktura.Odbiorca = odbiorca;
                    }
                    else
                    {
                        faktura.Podmiot = faktura.Odbiorca = odbiorca;
                    }
                    // An unparsable or blank term leaves 0, so the due date equals the document
                    // date. A term of 14 gives a due date 14 days later.
                    double.TryParse(rows[0]["Termin płatności (dni)"].ToString(), out double terminPlatnosci);
                    faktura.Termin = faktura.DataDok.AddDays(terminPlatnosci);
                    faktura.Uwagi = rows[0]["FV Opis"].ToString();

                    string kontoFv = rows[0]["FV Konto"].ToString();

                    // The account is matched first against the WN segment and then against the MA
                    // segment. Each lookup failure is logged and skipped, and when both match, the
                    // MA category overwrites the WN one.
                    if (!string.IsNullOrEmpty(kontoFv) && kontoFv != "?")
                    {
                        var kategorie = (CDNBase.ICollection)sess.CreateObject("CDN.Kategorie", null);
                        try
                        {
                            var kategoria = (CDNHeal.Kategoria)kategorie["Kat_KontoSegmentWN = '" + kontoFv.Replace("'", "''") + "'"];
                            if (kategoria != null)
                            {
                                faktura.Kategoria = kategoria;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Błąd Dodawanie kategorii WM " + kontoFv + ": " + ex.Message);
                            logErr("Błąd dodawanie kategorii " + kontoFv + ": " + ex.Message);
                        }
                        try
                        {
                            var kategoria = (CDNHeal.Kategoria)kategorie["Kat_KontoSegmentMA = '" + kontoFv.Replace("'", "''") + "'"];
                            if (kategoria != null)
                            {
                                faktura.Kategoria = kategoria;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Błąd Dodawanie kategorii MA" + kontoFv + ": " + ex.Message);
                            logErr("Błąd dodawanie kategorii " + kontoFv + ": " + ex.Message);
                        }
                    }
    

                    double suma = 0;

                // Dodawanie pozycji do faktury

                switch (funkcja)
                {
                    case "brak":
                        // Only rows[0] is used, because ReadExcelAndLog passes a single-row list
                        // for this mode.
                        DodajPozycjeDoFaktury(faktura, rows[0]);
                        break;
                    case "pozycje":
                        log(Color.Blue, "funkcja pozycje");

                        // Dodaj każdą pozycję z rows
                        foreach (var row in rows)
                        {
                            DodajPozycjeDoFaktury(faktura, row);
                        }
                        break;
                    case "suma":
                        log(Color.Blue, "funkcja suma");
                        // Zsumuj czas (rbh)
                        foreach (var row in rows)
                        {
                            if (funkcja == "suma")
                            {
                                suma += Convert.ToDouble(row["Czas (rbh)"]);
                            }
                        }
                        break;
                    case "mix":
                        log(Color.Blue, "funkcja mix");

                        // Groups rows by service code, adding their hours and keeping the rate of
                        // the last row seen; rows whose rate can't be parsed are left out. For
                        // example, A 2 h at 50, A 3 h at 60 and B 1 h at 40 give A (5, 60) and B
                        // (1, 40).
                        Dictionary<string, (double Suma, double Stawka)> sumyPozycji = new Dictionary<string, (double, double)>();

                        foreach (var row in rows)
                        {
                            // Pobieranie nazwy usługi, ilości i stawki z wiersza
                            string usluga = row["Kod usługi"].ToString();
                            double ilosc = Convert.ToDouble(row["Czas (rbh)"]);

                            double stawka;
                            if (double.TryParse(row["Stawka (pln)"].ToString(), out stawka))
                            {
                                // Dodawanie lub aktualizacja sumy dla danej usługi
                                if (sumyPozycji.ContainsKey(usluga))
                                {
                                    var existing = sumyPozycji[usluga];
                                    sumyPozycji[usluga] = (existing.Suma + ilosc, stawka);
                                }
                                else
                                {
                                    sumyPozycji[usluga] = (ilosc, stawka);
                                }

                            }
                        }

                        // Wykonanie operacji sumowania i dodawania do faktury dla każdej pozycji
                        foreach (var kvp in sumyPozycji)
                        {
                            string usluga = kvp.Key;
                            double suma2 = kvp.Value.Suma;
                            double stawka = kvp.Value.Stawka;
                            log(Color.Black, $"Dodaję sumę dla usługi {usluga}: {suma2} rbh przy stawce {stawka}");
                            // suma2 is passed as both quantity arguments.
                            // DodajSumePozycjiDoFaktury takes the item quantity from the last one.
                            DodajSumePozycjiDoFaktury(faktura, suma2, (decimal)stawka, usluga, suma2);
                        }
                        break;
                    default:
                        break;
                }

                // The summed item is added after the switch. Price and service code come from the
                // first row, the quantity comes from the total built in the loop, and an
                // unparsable rate gives a price of 0.
                if (funkcja == "suma")
                {
                    // Pobranie pierwszej stawki, czasu i usługi z pierwszego wiersza
                    log(Color.Black, "2");
                    double stawka;
                    log(Color.Black, "3");

                    double.TryParse(rows[0]["Stawka (pln)"].ToString(), out stawka);
                        log(Color.Black, "4");

                    log(Color.Black, "5");

                    double czas;
                    double.TryParse(rows[0]["Czas (rbh)"].ToString(), out czas);

                        log(Color.Black, "6");

                    string usluga = (string)rows[0]["Kod usługi"];
                    log(Color.Black, "7");

                    // Dodanie pozycji do faktury
                    DodajSumePozycjiDoFaktury(faktura, czas, (decimal)stawka, usluga, suma);
                    log(Color.Black, "8");

                }

                    log(Color.Gray, "Zapis faktury...");

                    // Saving the session commits the invoice. An item that fails in
                    // DodajSumePozycjiDoFaktury rethrows to the catch below, so the invoice is not
                    // saved without it.
                    sess.Save();

                    log(Color.Green, "Dodano fakturę i pozycje dla kontrahenta " + kontrahentKey + ": " + faktura.NumerPelny);

                    Log("Dodano fakturę i pozycje dla kontrahenta " + kontrahentKey + ": " + faktura.NumerPelny);
            }
            catch (Exception ex)
            {
                Log("Błąd podczas dodawania faktury i pozycji dla kontrahenta " + kontrahentKey + ": " + ex.Message);
                logErr("Nie dodano faktury i pozycji dla kontrahenta " + kontrahentKey + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Adds one item with the given code and price, taking its quantity from suma. Failures are
        /// logged and rethrown so the calling invoice is abandoned.
        /// </summary>
        public void DodajSumePozycjiDoFaktury(CDNHlmn.IDokumentHaMag Faktura, double ilosc, decimal stawka, string usluga, double suma)
        {
            try
            {
                var elementyFaktury = Faktura.Elementy;
                var pozycja = (CDNHlmn.IElementHaMag)elementyFaktury.AddNew(null);
                pozycja.Ilosc = suma;
                pozycja.TowarKod = usluga;
                pozycja.Cena0 = stawka;
            }
            catch (Exception ex)
            {
                logErr($"Nie dodano faktury i pozycji: {Faktura}: {ex.Message}");
                throw;
            }
        }


        public void DodajPozycjeDoFaktury(CDNHlmn.IDokumentHaMag Faktura, DataRow row)
        {
            var elementyFaktury = Faktura.Elementy;
            var pozycjaFaktury = (CDNHlmn.IElementHaMag)elementyFaktury.AddNew(null);
            string kodUslugi = row["Kod usługi"].ToString();

            log(Color.Black, "dodaj pozycje " + kodUslugi);

            if (!string.IsNullOrEmpty(kodUslugi))
            {
                log("Kod Usługa: {0}", kodUslugi);

                pozycjaFaktury.TowarKod = kodUslugi;

                // The code is known to be non-empty here, so indexing Length - 1 is in range. For
                // example, a code ending in G selects the hours branch.
                char ostatniLiteraKoduUslugi = kodUslugi[kodUslugi.Length - 1];

                switch (ostatniLiteraKoduUslugi)
                {
                    case 'M':
                        // Dla ostatniej litery M używamy kolumn Ilość i Stawka
                        Log("M");

                        double iloscM = Convert.ToDouble(row["Ilość"]);
                        double stawkaM = Convert.ToDouble(row["Stawka (pln)"]);
                        if (!double.IsNaN(stawkaM) && !double.IsNaN(iloscM))
                        {
                            log("pozycja ilość: {0}", iloscM);

                            pozycjaFaktury.Ilosc = iloscM;
                            log("pozycja stawka: {0}", stawkaM);

                            pozycjaFaktury.Cena0 = (decimal)stawkaM;
                        }
                        else
                        {
                            logErr("Nieprawidłowa wartość ilości w kolumnie 'T Ilość i/lub S stawka'");
                        }
                        break;
                    case 'G':
                        // Dla ostatniej litery G używamy kolumn Czas i Stawka
                        Log("G");

                        double czasG = Convert.ToDouble(row["Czas (rbh)"]);
                        double stawkaG = Convert.ToDouble(row["Stawka (pln)"]);
                        if (!double.IsNaN(czasG) && !double.IsNaN(stawkaG))
                        {
                            log("pozycja ilość (czas): {0}", czasG);

                            pozycjaFaktury.Ilosc = czasG;
                            log("pozycja stawka: {0}", stawkaG);

                            pozycjaFaktury.Cena0 = (decimal)stawkaG;
                        }
                        else
                        {
                            logErr("Nieprawidłowa wartość ilości w kolumnie S lub U");
                        }
                        break;

                    case 'S':
                    case 'U':
                        // Dla ostatniej litery U/S używamy kolumn Ilość i Stawka
                        double sztukiS = Convert.ToDouble(row["Ilość"]);
                        double stawkaSU = Convert.ToDouble(row["Stawka (pln)"]);
                        Log("U/S");

                        // Only the quantity is checked for NaN in this branch; the rate is used as
                        // converted.
                        if (!double.IsNaN(sztukiS))
                        {
                            log("pozycja ilość: {0}", sztukiS);

                            pozycjaFaktury.Ilosc = sztukiS;
                            log("pozycja stawka: {0}", stawkaSU);

                            pozycjaFaktury.Cena0 = (decimal)stawkaSU;
                        }
                        else
                        {
                            logErr("Nieprawidłowa wartość ilości w kolumnie 'T Ilość'");
                        }
                        break;

                    default:
                        // Domyślna obsługa dla innych liter
                        logErr($"Nieznana ostatnia litera kodu usługi: {ostatniLiteraKoduUslugi}");
                        break;
                }
            }
            else
            {
                logErr("Brak kodu usługi");
            }
        }

        /// <summary>
        /// Shows the log form modally, and its Shown event runs the import. The call returns only
        /// after the form closes, always with an empty string.
        /// </summary>
        public string start()
        {
            // Uruchom formularz logu
            f.ShowDialog();
            return "";

        }

        public void runApi(object sender, EventArgs e)
        {
            logErr("...TODO: zamień wystąpienia OP_FD_Rename...");
        }

        /// <summary>
        /// Manual test that creates a document of kind 308000 for a fixed counterparty code,
        /// warehouse and item, and saves it through the shared session S. In finally, it releases
        /// all shared state whether or not the save succeeded.
        /// </summary>
        public String test_api()
        {
            // ręczne wywołanie
            // https://www.optimaerp.pl/static/pomoc67/Help/optima/apidoc/cdn.dokumentyhamag.html
            initBT();
            try
            {
                if (TOWARY == null)
                {
                    TOWARY = getSqlData("select * from cdn.twrkarty");
                }

                // Tworzenie obiektu faktury

                D = DOKUMENTY.AddNew();
                D.Rodzaj = 308000;
                // Rodzaj / 1000 turns 308000 into 308 for the document type.
                D.TypDokumentu = Convert.ToInt32(Math.Floor((double)(D.Rodzaj / 1000)));// Ustawianie typu dokumentu na '308'
                D.Podmiot = KONTRAHENCI(string.Format("knt_kod='{0}'", "ALOZA"));// wyszukanie i ustawienie ... natomiast indeks w kolekcji podany po nawiasie "ALOZA" to wartość dla pola kod kontrahenta
                D.DataWys = ((DateTime)D.DataWys).AddDays(10); // dodanie 10 dni do daty wystawienia
                // bindSqlArgs replaces the '{0}' placeholder with a SQL parameter, so the symbol
                // is sent as a value rather than spliced into the text.
                D.MagazynZrodlowyID = (int)getSqlScalar("select Mag_MagId from CDN.Magazyny where Mag_Symbol='{0}'", "MSZ");

                // Dodawanie elementu (produktu) do faktury

                dynamic pozycja = D.Elementy.AddNew();

                pozycja.TowarKod = "KORA_S80";
                pozycja.Ilosc = "1,5";

                // Zapisanie zmian w sesji
                S.Save();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                releaseBT();
            }
            return "";
        }

        /// <summary>
        /// Creates BaseTools and the shared session objects, and opens cnn from the config file.
        /// The SQL connection is opened outside the try, so an empty or unusable connection string
        /// throws to the caller (the constructor or test_api). Only failures in session and
        /// collection creation are caught, and they are logged to the console.
        /// </summary>
        public void initBT()
        { //Funkcja tworzenia obiektu BaseTools (sesji)
          // https://www.optimaerp.pl/static/pomoc67/Help/optima/apidoc/cdnbase.basetools.html

            BT = new CDNBase.BaseTools(); // tworzenie sesji
            ConnectionString = getSqlConfig();
            cnn?.Close(); // połączenie z wcześniejszego wywołania (np. test_api po konstruktorze)
            cnn = new SqlConnection(ConnectionString);
            cnn.Open();

            try
            {
                cnnKnf = new SqlConnection(ConnectionStringKNF);
                S = BT.Login.CreateSession();
                DOKUMENTY = S.CreateObject("CDN.DokumentyHaMag");
                KONTRAHENCI = S.CreateObject("CDN.Kontrahenci");
            }
            catch (Exception e)
            {
                log("InitBT: " + e.Message);
            }
        }

        /// <summary>
        /// Drops all shared COM and connection references and closes both connections, ignoring
        /// close errors. Afterwards, ConnectionString is null until initBT runs again.
        /// </summary>
        public static void releaseBT()
        {
            BT = null;
            ConnectionString = null;
            ConnectionStringKNF = null;
            S = null;
            DOKUMENTY = null;
            KONTRAHENCI = null;
            TOWARY = null;

            try { if (cnn != null && cnn.State != ConnectionState.Closed) { cnn.Close(); } } catch (Exception) { }
            cnn = null;

            try { if (cnnKnf != null && cnnKnf.State != ConnectionState.Closed) { cnnKnf.Close(); } } catch (Exception) { }
            cnnKnf = null;
        }

        #region przykłady połączeń do bazy danych klienta

        public String getKontrahentID(String sql, params Object[] args)
        {
            var sess = Utils.Login.CreateSession();
            var cnn = sess.Connection;
            return null;
        }

        /// <summary>
        /// Writes the column names and then each row, tab-separated, to the console. A null or
        /// empty table gets a single notice line.
        /// </summary>
        private static void logDataTableContents(DataTable dataTable)
        {
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                log("Zawartość DataTable:");
                // Wyświetlenie nagłówków kolumn
                log(string.Join("\t", dataTable.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));

                // Wyświetlenie danych z wierszy tabeli
                foreach (DataRow row in dataTable.Rows)
                {
                    log(string.Join("\t", row.ItemArray));
                }
            }
            else
            {
                log("Brak danych w DataTable");
            }
        }

        /// <summary>
        /// Runs the query on the shared cnnKnf connection through the overload below, then dumps
        /// the result to the console. Returns null on failure.
        /// </summary>
        public static DataTable getSqlData(string sql, params object[] args)
        {
            try
            {
                log("Zapytanie SQ1L: " + sql);
                Log("getSqlData(string sql, params Object[] args) ");
                DataTable resultTable = getSqlData(cnnKnf, sql, args);
                Log("po wejsciu w getSqlData(cnn: cnnKnf, sql, args);) ");
                logDataTableContents(resultTable);

                return resultTable;
            }
            catch (Exception e)
            {
                log("Błąd podczas pobierania danych: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Calls Open on cnn, so it expects a closed connection, and does not close it afterwards.
        /// Every result row is written to the console, and any failure is logged and returns null.
        /// </summary>
        public static DataTable getSqlData(SqlConnection cnn, string sql, params object[] args)
        {
            try
            {
                cnn.Open();
                log("Zapytanie SQL2: " + sql);

                SqlDataAdapter qAdapter = new SqlDataAdapter(new SqlCommand(sql, cnn));
                DataTable ds = new DataTable();

                qAdapter.Fill(ds);

                foreach (DataRow row in ds.Rows)
                {
                    log(string.Join(", ", row.ItemArray));

                }

                return ds;
            }
            catch (Exception e)
            {
                log("Błąd podczas pobierania danych z bazy: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets a property by name through reflection, which reaches COM objects typed only as
        /// object. A null target is ignored.
        /// </summary>
        protected static void SetProperty(object o, string Name, object Value)
        {
            if (o == null)
                return;
            o.GetType().InvokeMember(Name, System.Reflection.BindingFlags.SetProperty, null, o, new object[] { Value });
        }


        /// <summary>
        /// Binds args as parameters, opens the given connection, and returns the first column of
        /// the first row cast to int. cnn must be closed on entry and stays open afterwards.
        /// </summary>
        public static object GetSqlScalar(SqlConnection cnn, string sql, params object[] args)
        {
            var cmd = new SqlCommand();
            sql = bindSqlArgs(cmd, sql, args);
            cnn.Open();
            cmd.Connection = cnn;
            cmd.CommandText = sql;
            return (int)cmd.ExecuteScalar();
        }

        private static string bindSqlArgs(SqlCommand cmd, string sql, object[] args)
        {
            if (args == null)
                return sql;
            for (int i = 0; i < args.Length; i++)
            {
                string name = "@p" + i;
                sql = sql.Replace("'{" + i + "}'", name).Replace("{" + i + "}", name);
                cmd.Parameters.AddWithValue(name, args[i] ?? DBNull.Value);
            }
            return sql;
        }

        /// <summary>
        /// Opens and disposes its own connection from ConnectionString on each call and returns the
        /// raw scalar. The result is null when the query yields no rows.
        /// </summary>
        public static object getSqlScalar(String sql, params Object[] args)
        {
            object result = null;
            using (SqlConnection cnn = new SqlConnection(Utils.ConnectionString))
            {
                cnn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = bindSqlArgs(cmd, sql, args);
                    cmd.Connection = cnn;
                    result = cmd.ExecuteScalar();
                }
            }

            return result;
        }

        #endregion

        #region logowanie i komunikaty

        /// <summary>
        /// Writes to the console only. A call with just a message string binds to this static
        /// overload rather than the params overload below, because C# prefers the non-expanded
        /// form. Single-argument log calls, such as those in getSqlConfig and initBT, therefore
        /// never reach the form.
        /// </summary>
        private static void log(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Chosen when format arguments follow, as in the imported-file message; the text and
        /// arguments go to the form.
        /// </summary>
        private void log(string txt, params object[] args)
        {
            f.log(txt, args);
        }

        private void log(Color color, string txt, params object[] args)
        {
            f.log(color, txt, args);
        }

        private void log(Color color, Font font, string txt, params object[] args)
        {
            f.log(color, font, txt, args);
        }

        private void logErr(string txt, params object[] args)
        {
            f.logErr(txt, args);
        }

        /// <summary>
        /// A call with only a message picks this overload over the params one; both forward to the
        /// form.
        /// </summary>
        private void logErr(string txt)
        {
            f.logErr(txt);
        }

        #endregion
    }
}
