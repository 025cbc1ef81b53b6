/*
 * Runs the program's SQL helper, import, export and saved settings end to end against the server
 * that the class fixture provides. Most tests take a new database from the fixture, so rows added
 * by one test do not reach another. The CSVs are made by the fixture's WriteCsv from a start time
 * and a sample spacing; 15 is accepted and 10 is refused for its rate. Each job is called the way
 * its window handler calls it, on run 1, which a new database already holds, and the import first
 * gets the run's machine list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using TSL_Tools.SqlTools;
using Xunit;

namespace PerfmonImportExport.Tests {
    /// <summary>
    /// The window's jobs, each run as its handler in MainWindow runs it, through the SQL Server
    /// stand-in.
    /// </summary>
    public class JobTests : IClassFixture<SqlServerStandInFixture> {

        // MainWindow's queries.
        const String GetRunsSql = "SELECT LoadTestRunId AS 'Run #', LoadTestName, StartTime, RunDuration, [Description] FROM LoadTestRun WHERE Outcome != 'InProgress' ORDER BY LoadTestRunId DESC";
        /// <summary>
        /// Formatted with the run id; DISTINCT gives each machine of the run once.
        /// </summary>
        const String MachinesSql = "SELECT DISTINCT MachineName FROM LoadTestPerformanceCounterCategory WHERE LoadTestRunId = {0}";
        // The imported samples with their instance names.
        const String SamplesSql = @"SELECT i.InstanceName, s.TestRunIntervalId, s.ComputedValue FROM LoadTestPerformanceCounterSample s
JOIN LoadTestPerformanceCounterInstance i ON i.LoadTestRunId = s.LoadTestRunId AND i.InstanceId = s.InstanceId ORDER BY i.InstanceName, s.TestRunIntervalId";

        private SqlServerStandInFixture standIn;

        public JobTests ( SqlServerStandInFixture standIn ) {
            this.standIn = standIn;
        }

        // As btnImportPerfmon_Click runs it.
        private String Import ( String conn, String file ) {
            List<String> machinesInRun;
            // With an empty separator each list entry is just the machine name, since the query
            // has one column.
            new TalkToSql ( conn ).ExecuteReaderStringList ( String.Format ( MachinesSql, 1 ), out machinesInRun, "" );
            return new PerfmonImportClass ( 1, conn, 60, 3000, machinesInRun ).PerformTheImport ( file );
        }

        [Fact]
        public void ConnectionStringIsKeptForTheNextStart () {
            // Save stores the value and Reload reads it back from the stored user settings, so the
            // assert checks what persisted and not only the value held in memory.
            Properties.Settings.Default.ConnectionString = "Server=127.0.0.1,1433";
            Properties.Settings.Default.Save ();
            Properties.Settings.Default.Reload ();
            Assert.Equal ( "Server=127.0.0.1,1433", Properties.Settings.Default.ConnectionString );
        }

        [Fact]
        public void GetRunsListsTheFinishedRunsNewestFirst () {
            String conn = standIn.NewDatabase ();
            TalkToSql tts = new TalkToSql ( conn );
            int rows;
            // Run 2 is still in progress, so GetRunsSql leaves it out; with the finished run 1 of
            // a new database, the list is run 3 then run 1.
            tts.ExecuteAndReturnRowCount ( "INSERT INTO LoadTestRun VALUES (2, 'Run 2', '', '2026-01-02 10:00:00', 60, 'InProgress'), (3, 'Run 3', '', '2026-01-03 10:00:00', 60, 'Completed')", out rows );
            Assert.Equal ( 2, rows );

            DataTable dt;
            tts.ExecuteReaderTable ( GetRunsSql, out dt );
            Assert.Equal ( new Object [] { 3, 1 }, dt.Rows.Cast<DataRow> ().Select ( r => r ["Run #"] ) );
            // The single-quoted alias must come back as the column name, and as the first column.
            Assert.Equal ( 0, dt.Columns ["Run #"].Ordinal );
            // StartTime must arrive as a DateTime, not as text, for this equality to hold.
            Assert.Equal ( new DateTime ( 2026, 1, 3, 10, 0, 0 ), dt.Rows [0] ["StartTime"] );
        }

        [Fact]
        public void SqlErrorsReachTheCallerAsSqlExceptionButABulkCopysAsMessage () {
            TalkToSql tts = new TalkToSql ( standIn.NewDatabase () );
            DataTable table = new DataTable ();
            // A failing query comes back as a thrown SqlException.
            Assert.Throws<System.Data.SqlClient.SqlException> ( () => tts.ExecuteReaderTable ( "SELECT * FROM NoSuchTable", out table ) );
            table.Columns.Add ( "id", typeof ( int ) );
            table.Rows.Add ( 1 );
            String message;
            // The same missing table in a bulk copy throws nothing; the error text, which names
            // the table, comes back in message.
            tts.ExecuteSqlBulkCopy ( "NoSuchTable", table, out message );
            Assert.Contains ( "NoSuchTable", message );
        }

        [Fact]
        public void ImportAddsTheCountersInsideTheRunToItsIntervals () {
            String conn = standIn.NewDatabase ();
            String message = Import ( conn, standIn.WriteCsv ( "import.csv", "2026-01-01 09:59:50", 15 ) );
            Assert.StartsWith ( "Added 2 unique counter instance sets", message );

            DataTable samples;
            new TalkToSql ( conn ).ExecuteReaderTable ( SamplesSql, out samples );
            // Each of the two counter instances gets one sample in interval 1 and one in interval
            // 2; the counter without an instance is stored under the same fixed name that the
            // export's noInstance holds.
            Assert.Equal ( new [] { "_Total 1 2.5", "_Total 2 3.5", "systemdiagnosticsperfcounterlibsingleinstance 1 20", "systemdiagnosticsperfcounterlibsingleinstance 2 30" },
                samples.Rows.Cast<DataRow> ().Select ( r => String.Join ( " ", r.ItemArray ) ) );

            List<String> machines;
            new TalkToSql ( conn ).ExecuteReaderStringList ( String.Format ( MachinesSql, 1 ), out machines, "" );
            Assert.Equal ( new [] { "M1" }, machines );

            // An instance name holding parentheses stays whole, and an empty cell keeps the cells
            // after it in their own counters' columns.
            conn = standIn.NewDatabase ();
            String file = standIn.WriteCsv ( "cells.csv", "2026-01-01 09:59:50", 15 );
            // The instance name gets nested parentheses and the cell holding 2.5 is emptied.
            File.WriteAllText ( file, File.ReadAllText ( file ).Replace ( "Processor(_Total)", "Network Interface(Intel(R) PRO_1000)" ).Replace ( "\"2.5\"", "\"\"" ) );
            Assert.StartsWith ( "Added 2 unique counter instance sets", Import ( conn, file ) );
            new TalkToSql ( conn ).ExecuteReaderTable ( SamplesSql, out samples );
            // The emptied cell is stored as -1, while 3.5, 20 and 30 stay with their own instances
            // and intervals.
            Assert.Equal ( new [] { "Intel(R) PRO_1000 1 -1", "Intel(R) PRO_1000 2 3.5", "systemdiagnosticsperfcounterlibsingleinstance 1 20", "systemdiagnosticsperfcounterlibsingleinstance 2 30" },
                samples.Rows.Cast<DataRow> ().Select ( r => String.Join ( " ", r.ItemArray ) ) );
        }

        [Fact]
        public void ImportRefusesFilesItCannotAdd () {
            String conn = standIn.NewDatabase ();
            String file = standIn.WriteCsv ( "again.csv", "2026-01-01 10:00:05", 15 );
            Import ( conn, file );
            // A second import of the same file adds nothing and says so.
            Assert.StartsWith ( "No data added since the counters in the CSV file had already been added", Import ( conn, file ) );
            // A file whose samples are 10 seconds apart is refused for its sample rate.
            Assert.StartsWith ( "Sample Rate of data file was incorrect", Import ( conn, standIn.WriteCsv ( "rate.csv", "2026-01-01 10:00:05", 10 ) ) );
            // A file starting an hour later falls outside the run's times.
            Assert.Contains ( "was outside the range of the test times", Import ( conn, standIn.WriteCsv ( "outside.csv", "2026-01-01 11:00:00", 15 ) ) );
            // With the extra argument the file cannot be read as a perfmon CSV, and the import
            // throws InvalidDataException rather than returning a message.
            Assert.Throws<InvalidDataException> ( () => Import ( conn, standIn.WriteCsv ( "notcsv.csv", "2026-01-01 10:00:05", 15, "Time" ) ) );
            // A counter name too long for the staging table: the failed copy of the counter names
            // is reported, not success.
            String longName = standIn.WriteCsv ( "longname.csv", "2026-01-01 10:00:05", 15 );
            // The machine becomes M2 so the counters are not already in the database, and a
            // 300-character counter name makes the bulk copy of the names fail.
            File.WriteAllText ( longName, File.ReadAllText ( longName ).Replace ( "\\M1\\", "\\M2\\" ).Replace ( "Available MBytes", new String ( 'x', 300 ) ) );
            Assert.DoesNotContain ( "Added", Import ( conn, longName ) );
        }

        [Fact]
        public void ExportWritesTheImportedCountersBack () {
            String conn = standIn.NewDatabase ();
            String csv = standIn.WriteCsv ( "export.csv", "2026-01-01 10:00:20", 15 );
            Import ( conn, csv );
            // The file starts inside the run: its first sample lands on the interval ending after it.
            int firstInterval;
            // MIN over the samples; 0 would mean no sample was stored.
            new TalkToSql ( conn ).ExecuteScalarInt32 ( "SELECT MIN(TestRunIntervalId) FROM LoadTestPerformanceCounterSample", out firstInterval, 0 );
            // The file starts at 10:00:20, so its first sample goes to interval 2 and none to
            // interval 1.
            Assert.Equal ( 2, firstInterval );

            // As btnExportPerfmon_Click runs it.
            String folder = Path.Combine ( standIn.Folder, "export" );
            Directory.CreateDirectory ( folder );
            PerfmonExportClass export = new PerfmonExportClass ( conn, 60, 3000 );
            export.ExportPerfmonCountersPart1 ( "M1", 1, folder, conn );
            String path = export.ExportPerfmonCountersPart2 ( "M1", 1, folder, conn );

            // Part2 writes exactly one file, the one whose path it returns.
            Assert.Equal ( new [] { path }, Directory.GetFiles ( folder ) );
            // The export must give back the imported file line for line: the same header, times,
            // values and quoting.
            Assert.Equal ( File.ReadAllLines ( csv ), File.ReadAllLines ( path ) );
            // The exported file can be parsed again by the import.
            Assert.Equal ( 2, new PerfmonImportClass ( 1, conn, 60, 3000 ).ProcessPerfmonFile ( path ).Rows.Count );
        }

        [Fact]
        public void HelpFileIsNextToTheProgram () {
            // The help file must be copied next to the built program, and it must be an RTF file.
            Assert.StartsWith ( "{\\rtf1", File.ReadAllText ( Path.Combine ( AppDomain.CurrentDomain.BaseDirectory, "Help File.rtf" ) ) );
        }
    }
}
