using System;
using Raima.Rdm;

// Benchmark 10: raw read and write speed
//
// This sample shows how to control, start and stop load threads.  It
// also demonstrates the locking progression characteristics of RDM
// transactions through its use.
//
// This sample spins up several threads that perform transactions while
// making modifications and queries to the database. The main thread
// reports the progress of the example.

using System.Threading;

namespace Perf10_CS_ADO
{
    class Program
    {
        const int NumRows = 50 * 1000;
        const int transactionSize = 1000;

        static bool shutdown = false;
        static int rowsUpdated = 0;
        static int queriesExecuted = 0;

        ////// RDM helper methods

        static void DropDatabase(RdmConnection conn, string name)
        {
            var cmd = conn.CreateCommand();
            // The drop is attempted without checking first, and any failure is taken to mean the
            // database did not exist, so a first run still proceeds to create it.
            try {
                cmd.CommandText = $"DROP DATABASE {name}";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"COMMIT";
                cmd.ExecuteNonQuery();
            } catch (Exception) {
                // Database did not exist
            }
        }


        static void CreateThisDatabase(RdmConnection conn, string name, string[] cmds)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = $"CREATE DATABASE {name}";
            cmd.ExecuteNonQuery();
            foreach (string s in cmds) {
                cmd.CommandText = s;
                cmd.ExecuteNonQuery();
            }
            // The commit is required because the connection runs with autocommit off. The database
            // is then closed so the worker threads can open it by name on their own connections.
            cmd.CommandText = $"COMMIT";
            cmd.ExecuteNonQuery();
            cmd.CommandText = $"CLOSE {name}";
            cmd.ExecuteNonQuery();
        }

        static void CreateDatabases(RdmConnection conn)
        {
            // Database and table SQL.

            string[] perf10SQL = {
                "CREATE TABLE Simple (id INTEGER PRIMARY KEY, int_col INTEGER)"
            };

            // Create the databases

            DropDatabase(conn, "Perf10");
            CreateThisDatabase(conn, "Perf10", perf10SQL);
        }

        static void AddRows(RdmConnection conn)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Simple VALUES :id, 0";
            var id = cmd.Parameters.Add("id", RdmType.INTEGER);
            // All 50000 inserts go into one transaction and commit together, because autocommit is
            // off on this connection.
            var tx = conn.BeginTransaction();
            for (int i = 0; i < NumRows; i++) {
                id.Value = i;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }


        ////// Load thread main methods

        static void Initialize(RdmConnection conn)
        {
            conn.Open();
            CreateDatabases(conn);
            conn.ChangeDatabase("Perf10");
            AddRows(conn);

            Console.WriteLine("Initializing with DIRECT-LINK configuration");
            Console.WriteLine("\tOne, simple row type");
            Console.WriteLine("\tOn disk");
            Console.WriteLine("\tOpened shared");
            Console.WriteLine();
            Console.WriteLine("\t\t\tHit <Enter> to exit the example");
        }

        // Update the int_col for each row by incrementing its value by one in each
        // transaction.

        static void UpdateRowsThread()
        {
            var conn = new RdmConnection("host=local;database=Perf10;openmode=s;tfstype=tfst;autocommit=off");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Each statement covers the ids from :minid up to :minid + 1000, so this literal must
            // match transactionSize or the rowsUpdated count drifts from the rows the statement
            // really changed.
            cmd.CommandText = "UPDATE Simple SET int_col = int_col + 1 WHERE id >= :minid AND id < :minid + 1000";
            var minid = cmd.Parameters.Add("minid", RdmType.INTEGER);

            Console.WriteLine("Updating rows in transactions of size {0}", transactionSize);
            Console.WriteLine();

            int currentid = 0;
            while (!shutdown) {
                // NumRows is a multiple of transactionSize, so the window wraps cleanly: with
                // 50000 rows and batches of 1000, ids 49000 to 49999 are the last batch before it
                // restarts at id 0.
                if (currentid >= NumRows)
                    currentid = 0;
                var tx = conn.BeginTransaction();
                minid.Value = currentid;
                cmd.ExecuteNonQuery();
                tx.Commit();
                // This counts the batch size rather than the rows the update reported as affected.
                rowsUpdated += transactionSize;
                currentid += transactionSize;
            }

            Console.WriteLine("Ending updates");
            conn.Close();
        }

        // Execute a query that summarizes the data.

        static void ReaderThread()
        {
            // Read-only transactions let the summing query run alongside the updater's write
            // transactions on the same shared database.
            RdmConnection conn = new RdmConnection("host=local;database=Perf10;openmode=s;tfstype=tfst;autocommit=off;readonlytransactions=on");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT SUM(int_col) FROM Simple";

            Console.WriteLine("Reading the contents of the table");
            while (!shutdown) {
                cmd.ExecuteScalar();
                queriesExecuted += 1;
            }

            Console.WriteLine("Ending reading");
            conn.Close();
        }

        // Report activity every second until we are signalled to exit.

        static void ReporterThread()
        {
            for (int i = 1; true; i++) {
                Thread.Sleep(1000);
                if (shutdown)
                    return;
                // The i-th report comes after about i seconds of sleeping, so dividing by i gives
                // a per-second rate. For example, 120000 rows after 4 reports prints 30000/sec.
                // The row rate uses integer division, while the query rate is divided as a double
                // to keep two decimals.
                Console.WriteLine("Updated {0} rows ({1}/sec) and executed {2} queries ({3:F2}/sec) in {4} secs",
                                    rowsUpdated, rowsUpdated / i, queriesExecuted, queriesExecuted / (double) i, i);
            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Perf10 Example");
            Console.WriteLine();

            RdmConnection conn = new RdmConnection("host=local;openmode=s;tfstype=tfst;autocommit=off");
            Initialize(conn);
            Console.WriteLine();

            // Load the threads
            Thread updater = new Thread(UpdateRowsThread);
            Thread reader  = new Thread(ReaderThread);
            Thread monitor = new Thread(ReporterThread);

            // Go to work
            updater.Start();
            reader.Start();
            monitor.Start();

            // Poll until the user decides he has had enough.
            Console.ReadLine();

            // Stop the threads
            shutdown = true;
            updater.Join();
            reader.Join();
            monitor.Join();
            Console.WriteLine();

            conn.Close();
            Console.WriteLine();
            Console.WriteLine("Hit <Enter> to continue");
            Console.ReadLine();
        }
    }
}
