using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using TSL_Tools.SqlTools;

namespace PerfmonImportExport {
    /// <summary>
    /// Exports one machine's counters of a run as a perfmon CSV file, in the form that
    /// PerfmonImportClass reads. Part1 reads the samples, Part2 writes the file.
    /// </summary>
    public class PerfmonExportClass {

        #region Constants
        public static readonly String Sql_GETMACHINESAMPLES = @"
SELECT s.InstanceId, c.CategoryName, i.InstanceName, k.CounterName, s.SampleTimeStamp100nSec, s.ComputedValue
FROM LoadTestPerformanceCounterSample s
JOIN LoadTestPerformanceCounterInstance i ON i.LoadTestRunId = s.LoadTestRunId AND i.InstanceId = s.InstanceId
JOIN LoadTestPerformanceCounter k ON k.LoadTestRunId = i.LoadTestRunId AND k.CounterId = i.CounterId
JOIN LoadTestPerformanceCounterCategory c ON c.LoadTestRunId = k.LoadTestRunId AND c.CounterCategoryId = k.CounterCategoryId
WHERE s.LoadTestRunId = @RunId AND c.MachineName = @MachineName
ORDER BY s.InstanceId, s.SampleTimeStamp100nSec
";
        private const String noInstance = "systemdiagnosticsperfcounterlibsingleinstance";
        // The time format that perfmon writes.
        private const String sampleTimeFormat = "MM/dd/yyyy HH:mm:ss.fff";
        #endregion

        TalkToSql tts;

        // The samples read by Part1, one row per counter instance and sample time.
        private DataTable samples;

        public PerfmonExportClass ( String sqlConnection, int connTimeout, int cmdTimeout ) {
            tts = new TalkToSql ( sqlConnection, connTimeout, cmdTimeout );
        }

        // Reads every counter sample of the machine in the run and returns how long that took.
        public TimeSpan ExportPerfmonCountersPart1 ( String machineName, int runId, String folder, String sqlConnection ) {
            DateTime startTime = DateTime.Now;
            tts.ExecuteReaderTable ( Sql_GETMACHINESAMPLES, out samples, new SqlParameter ( "@RunId", runId ), new SqlParameter ( "@MachineName", machineName ) );
            return DateTime.Now - startTime;
        }

        // Writes the samples that Part1 read into the folder as Run<runId>_<machine>.csv: one
        // column per counter instance, one line per sample time, every field quoted. Returns the
        // file's path.
        public String ExportPerfmonCountersPart2 ( String machineName, int runId, String folder, String sqlConnection ) {
            Dictionary<int, int> columnOfInstance = new Dictionary<int, int> ();
            List<String> header = new List<String> { "(PDH-CSV 4.0)" };
            foreach ( DataRow row in samples.Rows ) {
                int instanceId = ( int ) row ["InstanceId"];
                if ( columnOfInstance.ContainsKey ( instanceId ) )
                    continue;
                columnOfInstance [instanceId] = header.Count;
                String category = row ["CategoryName"].ToString ();
                if ( row ["InstanceName"].ToString () != noInstance )
                    category += "(" + row ["InstanceName"] + ")";
                header.Add ( String.Format ( "\\\\{0}\\{1}\\{2}", machineName, category, row ["CounterName"] ) );
            }

            // SampleTimeStamp100nSec holds the sample's local time as a file time, as the import
            // stores it. A counter without a sample at a time gets a blank field, as in perfmon.
            SortedDictionary<long, String []> lines = new SortedDictionary<long, String []> ();
            foreach ( DataRow row in samples.Rows ) {
                long sampleTime = ( long ) row ["SampleTimeStamp100nSec"];
                String [] line;
                if ( !lines.TryGetValue ( sampleTime, out line ) ) {
                    line = Enumerable.Repeat ( " ", header.Count ).ToArray ();
                    line [0] = DateTime.FromFileTime ( sampleTime ).ToString ( sampleTimeFormat, CultureInfo.InvariantCulture );
                    lines [sampleTime] = line;
                }
                line [columnOfInstance [( int ) row ["InstanceId"]]] = Convert.ToString ( row ["ComputedValue"], CultureInfo.InvariantCulture );
            }

            String filePath = Path.Combine ( folder, String.Format ( "Run{0}_{1}.csv", runId, machineName ) );
            File.WriteAllLines ( filePath, new [] { header.ToArray () }.Concat ( lines.Values ).Select ( fields => "\"" + String.Join ( "\",\"", fields ) + "\"" ) );
            return filePath;
        }
    }
}
