/*
 * Test fixture that starts an external process with dotnet, passing it the DLL path from the test
 * assembly's "SqlServerStandIn" metadata, a database folder and a SQL script, then reads that
 * process's address from its first output line. Each NewDatabase call builds a connection string
 * with a fresh database name and seeds it, and WriteCsv writes input files into the same temporary
 * folder. Dispose kills the process and removes the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TSL_Tools.SqlTools;

namespace PerfmonImportExport.Tests {
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ with the program's SQL objects, and hands out a new
    /// load-test database with one run of four 15-second intervals from 2026-01-01 10:00:00.
    /// </summary>
    public class SqlServerStandInFixture : IDisposable {

        /// <summary>
        /// The GUID suffix gives each fixture instance its own folder, so concurrent fixtures do
        /// not share files.
        /// </summary>
        public readonly String Folder = Path.Combine ( Path.GetTempPath (), "PerfmonImportExportTests" + Guid.NewGuid ().ToString ( "N" ) );
        private Process standIn;
        private String server;

        public SqlServerStandInFixture () {
            Directory.CreateDirectory ( Folder );
            // First throws if the assembly has no metadata entry with this key.
            String dll = typeof ( SqlServerStandInFixture ).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().First ( a => a.Key == "SqlServerStandIn" ).Value;
            String script = Path.Combine ( AppDomain.CurrentDomain.BaseDirectory, "PerfmonImportExport.sql" );
            standIn = Process.Start ( new ProcessStartInfo ( "dotnet", String.Format ( "\"{0}\" 0 \"{1}\" \"{2}\"", dll, Path.Combine ( Folder, "db" ), script ) ) { UseShellExecute = false, RedirectStandardOutput = true } );
            // ReadLine blocks until the process prints its first line; whatever follows the
            // "Listening on " prefix becomes the server name used in every connection string.
            server = standIn.StandardOutput.ReadLine ().Replace ( "Listening on ", "" );
        }

        public String NewDatabase () {
            // A new GUID per call gives each caller its own database.
            String conn = String.Format ( "Server={0};Database=LoadTest{1};User Id=sa;Password=x", server, Guid.NewGuid ().ToString ( "N" ) );
            int rows;
            new TalkToSql ( conn ).ExecuteAndReturnRowCount ( @"
INSERT INTO LoadTestRun VALUES (1, 'Run 1', 'a', '2026-01-01 10:00:00', 60, 'Completed');
INSERT INTO LoadTestRunInterval VALUES
    (1, 1, '2026-01-01 10:00:00', '2026-01-01 10:00:15'), (1, 2, '2026-01-01 10:00:15', '2026-01-01 10:00:30'),
    (1, 3, '2026-01-01 10:00:30', '2026-01-01 10:00:45'), (1, 4, '2026-01-01 10:00:45', '2026-01-01 10:01:00');", out rows );
            return conn;
        }

        // A perfmon CSV of machine M1 with two counters, the first sample at the given time.
        public String WriteCsv ( String name, String firstSample, int intervalSeconds, String firstLine = "(PDH-CSV 4.0)" ) {
            DateTime time = DateTime.Parse ( firstSample );
            String [] lines = new String [4];
            lines [0] = "\"" + firstLine + "\",\"\\\\M1\\Processor(_Total)\\% Processor Time\",\"\\\\M1\\Memory\\Available MBytes\"";
            // Writes three data rows, advancing the time after each one; with 10:00:00 and 15
            // seconds the rows fall at 10:00:00, 10:00:15 and 10:00:30, and row 2 holds 2.5 and
            // 20.
            for ( int i = 1; i < lines.Length; i++, time = time.AddSeconds ( intervalSeconds ) )
                lines [i] = String.Format ( CultureInfo.InvariantCulture, "\"{0:MM/dd/yyyy HH:mm:ss.fff}\",\"{1}.5\",\"{1}0\"", time, i );
            String path = Path.Combine ( Folder, name );
            File.WriteAllLines ( path, lines );
            return path;
        }

        public void Dispose () {
            // The process is stopped before the folder holding its database directory is deleted.
            standIn.Kill ();
            Directory.Delete ( Folder, true );
        }
    }
}
