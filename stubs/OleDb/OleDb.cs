// Stand-in for the Excel OLE DB provider (ACE), compiled into the program only off Windows: the
// System.Data.OleDb types that ReadExcelAndLog uses, with only the members it calls. It reads the
// workbook named by Data Source with ExcelDataReader, takes the first row as column names (HDR=YES)
// and answers SELECT * FROM [name$] with that worksheet's rows.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private readonly string plik;
        internal readonly DataSet Arkusze = new DataSet();

        public OleDbConnection(string connectionString)
        {
            plik = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        public void Open()
        {
            using (var strumien = File.OpenRead(plik))
            using (var czytnik = ExcelReaderFactory.CreateReader(strumien))
            {
                do
                {
                    var arkusz = Arkusze.Tables.Add(czytnik.Name + "$");
                    bool naglowek = true;
                    while (czytnik.Read())
                    {
                        var wartosci = new object[czytnik.FieldCount];
                        for (int i = 0; i < wartosci.Length; i++)
                        {
                            wartosci[i] = czytnik.GetValue(i) ?? DBNull.Value;
                        }
                        if (naglowek)
                        {
                            for (int i = 0; i < wartosci.Length; i++)
                            {
                                string nazwa = wartosci[i].ToString();
                                // Every column is typed object, unlike the provider, which guesses
                                // types from the sheet's first rows.
                                arkusz.Columns.Add(nazwa == "" ? "F" + (i + 1) : nazwa, typeof(object));
                            }
                            naglowek = false;
                        }
                        else
                        {
                            arkusz.Rows.Add(wartosci);
                        }
                    }
                }
                while (czytnik.NextResult());
            }
        }

        /// <summary>
        /// Both arguments are ignored and only TABLE_NAME is given, unlike OleDb, which filters by
        /// them and adds columns such as TABLE_TYPE.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            var tabele = new DataTable();
            tabele.Columns.Add("TABLE_NAME");
            foreach (DataTable arkusz in Arkusze.Tables)
            {
                tabele.Rows.Add(arkusz.TableName);
            }
            return tabele;
        }

        public void Dispose()
        {
            Arkusze.Dispose();
        }
    }

    public class OleDbCommand
    {
        internal readonly string Tekst;
        internal readonly OleDbConnection Polaczenie;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            Tekst = cmdText;
            Polaczenie = connection;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand polecenie;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            polecenie = selectCommand;
        }

        /// <summary>
        /// Only SELECT * FROM [name] is understood, and a missing sheet throws
        /// InvalidOperationException where the provider throws OleDbException.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            string nazwa = Regex.Match(polecenie.Tekst, @"^\s*SELECT\s+\*\s+FROM\s+\[(.+)\]\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
            var arkusz = polecenie.Polaczenie.Arkusze.Tables[nazwa];
            if (arkusz == null)
            {
                throw new InvalidOperationException("The Microsoft Access database engine could not find the object '" + nazwa + "'. Make sure the object exists and that you spell its name and the path name correctly.");
            }
            dataTable.Merge(arkusz);
            return arkusz.Rows.Count;
        }
    }
}
