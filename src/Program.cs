/*
 * Reads print-job events from the Windows event log through WMI, pulls the document, owner,
 * printer, size and page count out of each message text, and inserts them into a SQL Server table.
 * Main first makes sure the program's registry key exists, writing defaults and exiting if it does
 * not, then checks a seven-day trial stamp, builds the connection string into SQL_String and calls
 * Pracuji. Pracuji queries events with code 10 newer than the LastRecord registry value, copies
 * them into a DataTable, parses each message into an object[] in zaznamy, and writes all of them
 * in one transaction. LastRecord moves forward to the newest event time only after that
 * transaction commits, so after a failed import the next run reads the same events again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Management;

namespace PrintJobConsole
{
    class Program
    {

        /// <summary>
        /// Count of messages starting with "Document" that parsed; it goes up when one is seen and
        /// back down in the catch if parsing fails, and is printed after the import.
        /// </summary>
        static int _celkemnovych = 0;


        #region privates
        /// <summary>
        /// Parsed rows waiting for the database, each holding seven values in table column order:
        /// RecordNumber, timestamp, owner, document name, page count, size, printer.
        /// </summary>
        static List<object[]> zaznamy = new List<object[]>();
        private string TableName;
        static string SQL_String;
        static String _stav = "";
        static System.ComponentModel.BackgroundWorker backgroundWorker;
        /// <summary>
        /// Set by Pracuji when any message starts with "Document", and it alone decides whether the
        /// database is contacted.
        /// </summary>
        static bool novyzaznam = false;
        #endregion
        static void Main(string[] args)
        {
            Console.WriteLine("Simple print accounting v.1.0");
            #region kontrola enviromentu
            // A missing key means first start: defaults are written and the program exits without
            // importing, so settings must be filled in before a real run.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\EvidenceTisku");
            // pokusim se zjistit jestli uz existuje zaznam v registry
            if (registryKey == null)
            {
                Registry.LocalMachine.CreateSubKey(@"Software\EvidenceTisku");
                RegistryKey Reader = Registry.LocalMachine.OpenSubKey(@"Software\EvidenceTisku", true);
                Reader.SetValue("sqlIP", "192.168.50.143");
                Reader.SetValue("sqlLogin", "sa");
                Reader.SetValue("sqlHeslo", "<password>");
                Reader.SetValue("sqlDB", "Evidence_Tisku");
                // Starting point for the event query, so the first import takes every matching
                // event newer than this time.
                Reader.SetValue("LastRecord", "1970-01-01 01:00:00");
                Reader.SetValue("Table", "PrintTable");
                // Trial start stamp: today's year plus 1234, month plus 33 and day plus 22, joined
                // as text. Month 3 gives "36" and day 5 gives "27"; the month always lands in
                // 34..45 and the day in 23..53, so both stay two digits, and the reader can cut
                // the 8 characters at fixed offsets.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\WindowsDef");
                RegistryKey Timer = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsDef", true);
                DateTime aktDt = DateTime.Today;
                string rok = Convert.ToString(aktDt.Year + 1234);
                string mesic = Convert.ToString(aktDt.Month + 33);
                string den = Convert.ToString(aktDt.Day + 22);
                Timer.SetValue("1", rok + mesic + den);

                Console.WriteLine("Run first windows version application and setting connecting parameters!");
                Console.ReadLine();
                return;



            }
            #endregion


            RegistryKey regK = Registry.LocalMachine.OpenSubKey(@"Software\EvidenceTisku");
            RegistryKey Timer1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsDef");
            // Reverses the stamp written above: characters 0-3 minus 1234, 4-5 minus 33, 6-7 minus
            // 22.
            string dt = Timer1.GetValue("1").ToString();
            int rr = Convert.ToInt32(dt.Substring(0, 4)) - 1234;
            int mm = Convert.ToInt32(dt.Substring(4, 2)) - 33;
            int dd = Convert.ToInt32(dt.Substring(6, 2)) - 22;
            // The parts are joined without zero padding, and Convert.ToDateTime parses the result
            // using the current culture.
            string datumTrial = rr + "-" + mm + "-" + dd;
            var aktualDatum = DateTime.Today;
            DateTime datekPred = Convert.ToDateTime(datumTrial);
            TimeSpan Rozdil = aktualDatum.Subtract(datekPred);
            int dny = Rozdil.Days;
            // Days left out of seven. A stamp 3 days old gives 4, 7 days gives 0 ("Last day"), and
            // 8 days gives -1, which ends the run.
            int zbyva = 7 - dny;
            if (zbyva >= 0)
            {
                if (zbyva == 0)
                {
                    Console.WriteLine("Trial [day left : Last day]");
                }
                else
                {
                    Console.WriteLine("Trial [day left : " + zbyva + "]");
                }
                #region prace s DB
                string sqlIP = regK.GetValue("sqlIP").ToString();
                string sqlLogin = regK.GetValue("sqlLogin").ToString();
                string sqlHeslo = regK.GetValue("sqlHeslo").ToString();
                string sqlDB = regK.GetValue("sqlDB").ToString();
                var setTime = regK.GetValue("LastRecord").ToString();

                // The password is placed inside single quotes in the connection string; every
                // value comes straight from the registry key.
                SQL_String = "Data Source=" + sqlIP + ";Initial Catalog=" + sqlDB + ";User ID=" + sqlLogin + ";Password='" + sqlHeslo + "'";
                #endregion
                // Runs only while the trial is still open, after SQL_String has been set, because
                // Pracuji's import depends on it.
                Pracuji();
            }
            else
            {
                Console.WriteLine("Trial period is left.");
                Console.ReadLine();
            }

        }


        static void Hotovo(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {


        }


        /// <summary>
        /// Writes the text last stored in _stav to the console.
        /// </summary>
        static void Stav(object sender, System.ComponentModel.ProgressChangedEventArgs e)

        {
            Console.WriteLine(_stav);
        }


        private static void Pracuji()
        {
            RegistryKey Reader1 = Registry.LocalMachine.OpenSubKey(@"Software\EvidenceTisku");
            // Read again here, so the query uses whatever LastRecord holds at this moment: the
            // default on a first import, and later a raw TimeGenerated value stored after a
            // successful import.
            var setTime = Reader1.GetValue("LastRecord").ToString();
            var setTabName = Reader1.GetValue("Table").ToString();
            Console.WriteLine("Reading print job list...");
            // WQL query for events with code 10 whose TimeGenerated is later than LastRecord; the
            // value is placed into the query text inside quotes.
            var selectStatement = new SelectQuery("select * from win32_NTLogEvent Where EventCode = 10 and TimeGenerated > '" + setTime + "'");
            var searcher = new ManagementObjectSearcher(selectStatement);
            // Every column is typed as string, so later reads use ToString on each cell.
            DataTable myTable = new DataTable("Table");
            myTable.Columns.Add("RecordNumber", typeof(string));
            myTable.Columns.Add("EventCode", typeof(string));
            myTable.Columns.Add("EventIdentifier", typeof(string));
            myTable.Columns.Add("Message", typeof(string));
            myTable.Columns.Add("TimeGenerated", typeof(string));
            myTable.Columns.Add("user", typeof(string));
            String lastTime = "";

            foreach (ManagementObject record in searcher.Get())
            {
                // This ends up holding the newest TimeGenerated, whatever the enumeration order.
                // It is stored as the next LastRecord only after the import succeeds.
                if (String.CompareOrdinal(record["TimeGenerated"].ToString(), lastTime) > 0)
                {
                    lastTime = record["TimeGenerated"].ToString();
                }

                DataRow myRow;
                myRow = myTable.NewRow();
                myRow[0] = record["RecordNumber"];
                myRow[1] = record["EventCode"];
                myRow[2] = record["EventIdentifier"];
                myRow[3] = record["Message"];
                myRow[4] = record["TimeGenerated"];
                myRow[5] = record["User"];
                myTable.Rows.Add(myRow);
            }
            #region vyhledani dat
            // A second pass over the collected rows; only messages starting with "Document" are
            // parsed and queued.
            int numRows = myTable.Rows.Count;
            for (int i = 0; i < numRows; i++)
            {
                DataRow myRow;
                myRow = myTable.Rows[i];
                string mys = myRow[3].ToString();
                string id = myRow[0].ToString();
                string ep = myRow[1].ToString();
                string ei = myRow[2].ToString();
                string user = myRow[5].ToString();
                // Holds 0 or 1 for this row, since it is reset on every pass.
                int pocetMaliku = 0;
                if (mys.StartsWith("Document"))
                {
                    pocetMaliku++;
                    _celkemnovych++;
                }
                int poradiMalika = 0;
                if (pocetMaliku != 0)
                {
                    int progres = 20 / pocetMaliku;
                }
                if (mys.StartsWith("Document"))
                {
                    novyzaznam = true;
                    poradiMalika = poradiMalika + 1;
                    String[] vlastnik = new String[] { "owned by" };

                    String[] tiskovy = new String[] { "was printed on" };
                    String[] port = new String[] { "through port" };
                    String[] velikost = new String[] { "Size in bytes:" };
                    String[] pages = new String[] { "Pages printed:" };

                    try
                    {
                        // The message is cut at fixed phrases, in order: "owned by", "was printed on",
                        // "through port", "Size in bytes:", "Pages printed:". If a message lacks any
                        // of them, the array index after it throws, and that message is skipped and not
                        // counted.
                        String[] array = mys.Split(vlastnik, StringSplitOptions.None);
                        // Limits the comma and period splits below to two pieces, so only the
                        // first separator cuts.
                        int pocetArr = 2;


                        char[] split1 = ",".ToCharArray();
                        char[] split = ".".ToCharArray();
                        // Worked example: "Document 12, report.txt owned by user1 was printed on
                        // P1 through port USB001. Size in bytes: 1.024. Pages printed: 3. ..."
                        // gives namedoc "report.txt" (after the first comma), owner "user1",
                        // printer "P1", size "1024" and pages "3".
                        string[] array3 = array[0].Split(split1, pocetArr);

                        String[] array2 = array[1].Split(tiskovy, StringSplitOptions.None);
                        String[] array4 = array2[1].Split(port, StringSplitOptions.None);
                        String[] array5 = array4[1].Split(velikost, StringSplitOptions.None);
                        String[] array6 = array5[1].Split(pages, StringSplitOptions.None);
                        // Cuts the page count at its first period, so " 3. ..." leaves " 3".
                        String[] array7 = array6[1].Split(split, pocetArr);
                        string cas1 = myRow[4].ToString();
                        String rok, mesic, den, hod, min, sek;
                        // TimeGenerated starts with 14 digits, yyyyMMddHHmmss; only those are
                        // used, and anything after them is ignored.
                        rok = cas1.Substring(0, 4);
                        mesic = cas1.Substring(4, 2);
                        den = cas1.Substring(6, 2);
                        hod = cas1.Substring(8, 2);
                        min = cas1.Substring(10, 2);
                        sek = cas1.Substring(12, 2);
                        String timestamp = rok + "-" + mesic + "-" + den + " " + hod + ":" + min + ":" + sek;
                        DateTime cas3 = DateTime.ParseExact(
                                                   timestamp,
                                                   "yyyy-MM-dd HH:mm:ss",
                                                   null);
                        // Written with the day before the month, so month 3 and day 5 come out as
                        // ...-05-03. The database column must read this order.
                        timestamp = cas3.ToString("yyyy-dd-MM HH:mm:ss");
                        string namedoc = array3[1].Trim();
                        string owner = array2[0].Trim();
                        // Every period is removed from the size text, so "1.024. " becomes "1024".
                        string size = array6[0].Replace(".", "").Trim();
                        string pagecount = array7[0].Trim();
                        string nameprint = array4[0].Trim();

                        // The insert below has no column list, so this order must match the
                        // table's column order.
                        zaznamy.Add(new object[] { myRow["RecordNumber"].ToString(), timestamp, owner, namedoc, pagecount, size, nameprint });
                        // Text of the insert, used only for the console display; the database
                        // write below uses parameters instead.
                        _stav =
                        "INSERT INTO " + setTabName + "  VALUES ('" + myRow["RecordNumber"] + "','"
                                        + timestamp
                                        + "','" + owner
                                        + "','" + namedoc
                                        + "','" + pagecount
                                        + "','" + size
                                        + "','" + nameprint
                                        + "');";


                        Console.WriteLine(_stav);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Undoes the count taken for this message.
                        _celkemnovych--;
                    }





                }



            }

            // novyzaznam is set only when at least one message starting with "Document" was read,
            // even one that was skipped. When there are none, the database is never contacted and
            // LastRecord stays unchanged.
            if (novyzaznam)
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(SQL_String))
                    {
                        connection.Open();
                        SqlTransaction transakce = connection.BeginTransaction();
                        // All inserts go over one open connection in one transaction. If any insert
                        // fails, the rest are skipped, none is kept, and control jumps to the catch.
                        foreach (object[] zaznam in zaznamy)
                        {
                            // One command per row, tied to the shared transaction; parameter @pN
                            // takes zaznam[N].
                            using (SqlCommand command = new SqlCommand("INSERT INTO " + setTabName + "  VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)", connection, transakce))
                            {
                                for (int p = 0; p < zaznam.Length; p++)
                                {
                                    command.Parameters.AddWithValue("@p" + p, zaznam[p]);
                                }
                                command.ExecuteNonQuery();
                            }
                        }
                        // Nothing is kept until this commit, so a failure before it leaves the
                        // table as it was.
                        transakce.Commit();
                        connection.Close();
                    }
                    Console.WriteLine("=================================");
                    // Shows how many messages parsed in this run, not a count read back from the
                    // database.
                    Console.WriteLine("Import print jobs to database... (" + _celkemnovych + ")");
                    // Runs only after a successful commit, and stays empty when the query returned
                    // no rows.
                    if (lastTime != "")
                    {
                        RegistryKey regK = Registry.LocalMachine.OpenSubKey(@"Software\EvidenceTisku", true);
                        regK.SetValue("LastRecord", lastTime);
                    }


                }
                catch (Exception ex)
                {
                    Console.WriteLine("=================================");
                    Console.WriteLine("Import error !!!");
                    Console.WriteLine(ex.ToString());

                }

                Console.WriteLine("=================================");
                Console.WriteLine("Task complete.");
                Console.WriteLine("Application closing (5 seconds)");
                // Keeps the console open for five seconds before the method returns and the
                // program ends.
                Thread.Sleep(5000);

            }
            else
            {
                // Reached when no message started with "Document", so no connection is opened.
                Console.WriteLine("=================================");
                Console.WriteLine("Task complete.");
                Console.WriteLine("New print job not found.");
                Console.WriteLine("Application closing (5 seconds)");
                Thread.Sleep(5000);

            }
            #endregion
        }
    }
}
