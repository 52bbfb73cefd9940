/*
 * Runs the built program in a fresh temporary folder, answers its prompts on standard input, and
 * keeps its output and exit code for the tests to check. xUnit builds one ProgramRun through
 * IClassFixture and shares that single run among all tests in ProgramTests. The tests parse the
 * report lines with a regular expression and open the Perf10 database that the run leaves behind
 * to check its figures with scalar queries. Only the second-run test starts runs of its own.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Raima.Rdm;
using Xunit;

namespace Perf10.Tests
{
    // The built program, run as its users run it in a new empty folder: Enter after the third
    // report, and Enter again when it asks.
    public class ProgramRun
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public string Output;
        public int ExitCode;

        public ProgramRun()
        {
            Run();
        }

        public void Run()
        {
            // Perf10.dll must sit beside the test assembly; the working directory decides where
            // the program writes its database files.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Perf10.dll")) {
                WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using var program = Process.Start(start);
            // A program that does not stop is killed, so that its run fails rather than hangs.
            using var deadline = new Timer(_ => program.Kill(), null, 60000, Timeout.Infinite);
            Output = "";
            // Each line is stored with "\n" whatever the platform, so the Contains and IndexOf
            // checks on multi-line text can use "\n".
            for (string line; (line = program.StandardOutput.ReadLine()) != null; ) {
                Output += line + "\n";
                // The first Enter stops the load after the third report; the second answers the
                // final prompt.
                if (line.EndsWith(" in 3 secs") || line == "Hit <Enter> to continue")
                    program.StandardInput.WriteLine();
            }
            program.WaitForExit();
            ExitCode = program.ExitCode;
        }

        // Each report's N, R, M, Q and S, in the order printed.
        public double[][] Reports => Regex.Matches(Output,
                @"^Updated (\d+) rows \((\d+)/sec\) and executed (\d+) queries \(([\d.]+)/sec\) in (\d+) secs$", RegexOptions.Multiline)
            .Select(m => m.Groups.Values.Skip(1).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

        // A figure of the database that the program left, through the stand-in's own connection.
        public long Query(string sql, int mark = 0)
        {
            // Open turns this into Folder/Perf10.db, opened read-write without create, so the
            // program must have made the file.
            var conn = new RdmConnection($"database={Folder}/Perf10");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.Add("mark", RdmType.INTEGER).Value = mark;
            var value = Convert.ToInt64(cmd.ExecuteScalar());
            conn.Close();
            return value;
        }
    }

    public class ProgramTests : IClassFixture<ProgramRun>
    {
        readonly ProgramRun run;

        public ProgramTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void FirstRunCreatesTheDatabaseAndLoadsItsRows()
        {
            Assert.Contains("Initializing with DIRECT-LINK configuration\n\tOne, simple row type\n\tOn disk\n\tOpened shared\n", run.Output);
            Assert.Equal(50000, run.Query("SELECT COUNT(*) FROM Simple"));
            Assert.Equal(0, run.Query("SELECT MIN(id) FROM Simple"));
            Assert.Equal(49999, run.Query("SELECT MAX(id) FROM Simple"));
        }

        [Fact]
        public void UpdatesAddWholeBatchesEvenlyOverAllRows()
        {
            long sum = run.Query("SELECT SUM(int_col) FROM Simple");
            // A sum that is a multiple of 1000 shows that the updates added only whole batches of
            // 1000.
            Assert.Equal(0, sum % 1000);
            Assert.InRange(sum, run.Reports.Last()[0], double.MaxValue);
            // With 50000 rows and 120000 added, even spreading gives values of 2 or 3, a spread of
            // 1.
            Assert.InRange(run.Query("SELECT MAX(int_col) - MIN(int_col) FROM Simple"), 0, 1);
        }

        [Fact]
        public void ReaderExecutesQueries()
        {
            Assert.True(run.Reports.Last()[2] > 0);
        }

        // N is read again for R and M for Q, so the rates may run one batch or one query ahead.
        [Fact]
        public void ReporterPrintsTheRatesOnceASecond()
        {
            var reports = run.Reports;
            Assert.True(reports.Length >= 3);
            for (int i = 0; i < reports.Length; i++) {
                var (rows, rowRate, queries, queryRate, secs) = (reports[i][0], reports[i][1], reports[i][2], reports[i][3], reports[i][4]);
                Assert.Equal(i + 1, secs);
                // Example: secs=3, N printed as 6000 but re-read as 7000 gives R=2333, and
                // 6999-6000=999 lies within [-2, 1000].
                Assert.InRange(rowRate * secs - rows, 1 - secs, 1000);
                // Q is printed with two decimals, so its rounding adds up to a hundredth per
                // second on each side.
                Assert.InRange(queryRate * secs - queries, -0.01 * secs, 1 + 0.01 * secs);
            }
        }

        [Fact]
        public void EnterStopsTheLoadAndThenTheProgram()
        {
            // If the prompt is missing, end is -1 and both range checks fail.
            int end = run.Output.IndexOf("Hit <Enter> to continue\n");
            Assert.InRange(run.Output.IndexOf("Ending updates\n"), 0, end);
            Assert.InRange(run.Output.IndexOf("Ending reading\n"), 0, end);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void SecondRunDropsTheDatabaseAndStartsFromZeros()
        {
            var again = new ProgramRun();
            // The second run in the same folder must drop and rebuild the database, so no row
            // keeps this 1000000 mark.
            again.Query("UPDATE Simple SET int_col = :mark", 1000000);
            again.Run();
            Assert.Equal(50000, again.Query("SELECT COUNT(*) FROM Simple"));
            Assert.InRange(again.Query("SELECT MAX(int_col) FROM Simple"), 0, 999999);
        }
    }
}
