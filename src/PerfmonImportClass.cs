/*
 * Imports a perfmon CSV file into an existing load test run in SQL Server. Construction reads the
 * run's start and end times, interval size and starting ids through a stored procedure.
 * PerformTheImport then loads the CSV and turns it so that each row is one counter. It checks the
 * sample rate, keeps only the unbroken block of sample columns inside the run's time window, and
 * builds one sample row per counter and time. The samples are bulk copied first; then the counter
 * names go to a staging table and a stored procedure runs for the run. The ids, window and column
 * range found along the way sit in fields that the later steps read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using TSL_Tools.SqlTools;
using System.IO;
using System.Diagnostics;

namespace PerfmonImportExport {
    public class PerfmonImportClass {

        #region Constants
        // Stored Procedure to use for the call to prepare TestRunIntervalId and CounterIds
        public static readonly String Sql_GETSTARTINGVALUESFORIMPORTINGPERFMON = "EXEC TSL_prc_GetStartingValuesForImportingPerfmon @RunId = {0}";
        /// <summary>
        /// Filled with the run id only. WriteCounterInfoDataToDatabase runs it once the staging
        /// copy has succeeded.
        /// </summary>
        public static readonly String Sql_UPDATEPERFMONIMPORT = "EXEC TSL_prc_UpdatePerfmonTablesFromImport {0}";
        #endregion

        #region Instance Variables

        /// <summary>
        /// The interval id given to the first sample when the file begins before the run; see
        /// GetStartingTestRunIntervalId.
        /// </summary>
        private int FIRST_INTERVAL_ID_VALUE = 1;
        /// <summary>
        /// Stored as the instance name for counters whose category part has no parenthesised
        /// instance.
        /// </summary>
        private const String noInstance = "systemdiagnosticsperfcounterlibsingleinstance";

        /// <summary>
        /// One entry per imported counter row, later written to the staging table.
        /// </summary>
        public List<PerfmonObjectProperties> perfmonObjects;

        /// <summary>
        /// Machines whose counters are skipped during the import; an empty list skips none.
        /// </summary>
        public List<String> machineList;

        public bool allowMoreGranularSamples = false;
        #endregion

        #region Private Member Variables

        // Datatable of file contents to import
        private DataTable dataToImport;

        /// <summary>
        /// The inclusive range of data columns in dataToImport whose timestamps fall strictly
        /// inside the run's time window.
        /// </summary>
        private int startingColumnIndex = 0, endingColumnIndex = 0;

        private int loadTestRunId = 0;
        private String sqlConn = null;

        TalkToSql tts;

        /// <summary>
        /// Of these ids, only startingInstanceId shapes the import, by numbering the counter rows.
        /// The category and counter ids are only echoed in the result message.
        /// </summary>
        private int startingCounterCategoryId = 0;
        private int startingCounterId = 0;
        private int startingInstanceId = 0;

        /// <summary>
        /// MinValue means the times were not loaded. GetSystemTimeStampForValues then returns -1,
        /// and the column searches throw.
        /// </summary>
        private DateTime loadTestStartingDateTime = DateTime.MinValue;
        private DateTime loadTestEndingDateTime = DateTime.MinValue;

        /// <summary>
        /// The interval length in whole seconds, which the CSV's sample spacing must match.
        /// </summary>
        private int sampleIntervalSize = 0;
        private int numberOfSamplesInDB = 0;

        /// <summary>
        /// Counts counter rows that were added, not those skipped by machine.
        /// </summary>
        private int numberOfCountersInFile = 0;

        /// <summary>
        /// Position of the backslash that GetNameFromCsvEntry last looked for.
        /// </summary>
        private int iBackslash = 0;

        #endregion

        #region Public Member Variables

        //Datatable that will be used for BulkCopy to sql
        public DataTable perfmonSamples{get; set;}

        #endregion

        #region Constructors
        // Constructor of the class
        public PerfmonImportClass ( int runId, String sqlConnection, int connTimeout, int cmdTimeout ) {
            perfmonObjects = new List<PerfmonObjectProperties>();
            // get local variables instantiated that will not change
            this.loadTestRunId = runId;
            // An empty machine list here means no counter is skipped.
            machineList = new List<String>();

            tts = new TalkToSql ( sqlConnection, connTimeout, cmdTimeout);

            // This runs in the constructor because ProcessPerfmonFile numbers counter rows from
            // startingInstanceId, and the column searches need the run's time window. A failing
            // query throws out of the constructor.
            GetStartingIdValues ();

            InitializeDataTableForPerfmonSamples ();
        }
        // Constructor of the class with a list of machines to ignore
        public PerfmonImportClass(int runId, String sqlConnection, int connTimeout, int cmdTimeout, List<String> machines)
        {
            perfmonObjects = new List<PerfmonObjectProperties>();
            // get local variables instantiated that will not change
            this.loadTestRunId = runId;
            tts = new TalkToSql(sqlConnection, connTimeout, cmdTimeout);
            // The caller's list reference is kept as is, and counters from these machines are
            // skipped.
            machineList = machines;

            GetStartingIdValues();

            InitializeDataTableForPerfmonSamples();
        }
        // Set up the data table for the SQL bulk upload of perfmon samples to LoadTestPerformanceCounterSample
        private void InitializeDataTableForPerfmonSamples () {
            // Column order must match the positional object arrays built in
            // AddInstanceToDataTable. ThresholdRuleMessageId comes last so those arrays can leave
            // it out.
            perfmonSamples = new DataTable ( "perfmonSamplesTable" );
            perfmonSamples.Columns.Add ( "LoadTestRunId", System.Type.GetType ( "System.Int32" ) );
            perfmonSamples.Columns.Add ( "TestRunIntervalId", System.Type.GetType ( "System.Int32" ) );
            perfmonSamples.Columns.Add ( "InstanceId", System.Type.GetType ( "System.Int32" ) );
            perfmonSamples.Columns.Add ( "ComputedValue", System.Type.GetType ( "System.Single" ) );
            perfmonSamples.Columns.Add ( "RawValue", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "BaseValue", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "CounterFrequency", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "SystemFrequency", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "SampleTimeStamp", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "SampleTimeStamp100nSec", System.Type.GetType ( "System.Int64" ) );
            perfmonSamples.Columns.Add ( "CounterType", System.Type.GetType ( "System.Int32" ) );
            perfmonSamples.Columns.Add ( "ThresholdRuleResult", System.Type.GetType ( "System.Int16" ) );
            perfmonSamples.Columns.Add ( "ThresholdRuleMessageId", System.Type.GetType ( "System.Int32" ) );
        }
        #endregion

        #region Private Methods
        // Get the starting Ids for TestRunIntervalId and CounterId
        private void GetStartingIdValues () {
            // An empty result or a null column throws here, because Rows[0] and the casts have no
            // fallback.
            String sql = String.Format ( Sql_GETSTARTINGVALUESFORIMPORTINGPERFMON, loadTestRunId );
            DataTable dt = new DataTable ();
            tts.ExecuteReaderTable ( sql, out dt );
            loadTestStartingDateTime = ( DateTime ) dt.Rows [0]["FirstIntervalTime"];
            loadTestEndingDateTime = ( DateTime ) dt.Rows [0]["LastIntervalTime"];
            startingCounterCategoryId = ( int ) dt.Rows [0]["CounterCategoryId"];
            startingCounterId = ( int ) dt.Rows [0] ["CounterId"];
            startingInstanceId = ( int ) dt.Rows [0] ["InstanceId"];
            sampleIntervalSize = ( int ) dt.Rows[0]["IntervalSpan"];
            numberOfSamplesInDB = ( int ) dt.Rows[0]["IntervalQty"];

        }

        // Perform the actual import 
        public String PerformTheImport ( String fileName ) {

            // After the pivot, column 0 is InstanceId, column 1 holds counter paths, and columns 2
            // onward are named by sample timestamps. The first two sample times are therefore read
            // from the names of columns 2 and 3, and the file needs at least two sample lines.
            dataToImport = ProcessPerfmonFile ( fileName );
            DateTime firstCsvSampleTime = System.Convert.ToDateTime ( dataToImport.Columns [2].ColumnName );
            DateTime secondCsvSampleTime = System.Convert.ToDateTime ( dataToImport.Columns [3].ColumnName );
            TimeSpan sampleRateTimeSpan = secondCsvSampleTime - firstCsvSampleTime;
            // The seconds are rounded to a whole number and must equal the run's interval size.
            // For example, samples at 10:00:00 and 10:00:15 give 15, which passes only for a
            // 15-second run interval. Only these first two samples are compared.
            int sampleRateFromFile = Convert.ToInt32 ( sampleRateTimeSpan.TotalSeconds );
            if ( sampleRateFromFile != sampleIntervalSize ) {
                return String.Format ( "Sample Rate of data file was incorrect. Please rebuild CSV file.\r\nTestRunSampleRate = {0}; CSVSampleRate = {1}", sampleIntervalSize, sampleRateFromFile );
            }

            
            // Index 0 signals that no sample falls inside the run, since data columns start at 2.
            startingColumnIndex = GetStartingTimeStampColumnIndex ();
            if ( startingColumnIndex == 0 ) {
                return String.Format ( "No data added since the sample times for data ({0} to {1}) was outside the range of the test times", dataToImport.Columns [2].ColumnName, dataToImport.Columns [dataToImport.Columns.Count - 1].ColumnName );
            }
            // The range ends just before the first later column outside the window, so samples are
            // taken as one unbroken block.
            endingColumnIndex = GetEndingTimeStampColumnIndex ( startingColumnIndex );

            

            // Each pivoted row is one counter. Rows from skipped machines add nothing and are not
            // counted.
            for ( int rowId = 0; rowId < dataToImport.Rows.Count; rowId++ ) {
                
                if (AddInstanceToDataTable( rowId ))
                    numberOfCountersInFile++;
            }

            if ( numberOfCountersInFile == 0 ) {
                return "No data added since the counters in the CSV file had already been added";
            }

            // execute bulk copy to destination table
            String result = WriteSampleDataToDatabase ();
            // An empty message from the bulk copy means success. Anything else is returned as is,
            // and the counter info is not written.
            if ( result != "" ) {
                return result;
            }

            // Write the counter info to database after the samples table has been written to database
            result = WriteCounterInfoDataToDatabase ();
            if ( result != "" ) {
                return result;
            }

            return String.Format ( "Added {0} unique counter instance sets of data: Starting CategoryId={1} Starting CounterId={2} Starting InstanceId={3}", numberOfCountersInFile, startingCounterCategoryId, startingCounterId, startingInstanceId );
        }

        private bool AddInstanceToDataTable(int rowId)
        {
            // The counter path in column 1 is split into its parts, and column 0 gives the
            // instance id assigned in ProcessPerfmonFile.
            PerfmonObjectProperties po = GetNameFromCsvEntry(dataToImport.Rows[rowId][1].ToString());
            po.instanceId = ( int ) dataToImport.Rows[rowId][0];
            // A machine already in the list makes the whole row skipped before anything is added.
            if (machineList.Count > 0 && machineList.Contains(po.machineName))
                return false;

            perfmonObjects.Add(po);
            // This is called for each counter row with the same start column, so every counter's
            // samples begin at the same interval id and then advance by one per column.
            int newRunIntervalId = GetStartingTestRunIntervalId ( startingColumnIndex );
            // BaseValue is fixed at 10^9, and RawValue is the reading times 10^7, truncated, so
            // 12.5 gives 125000000. A cell that does not parse as a double, including an empty
            // one, becomes -1, which gives a RawValue of -10000000.
            long tickFrequency = ( long ) Math.Pow ( 10, 9 );
            for ( int colId = startingColumnIndex; colId <= endingColumnIndex; colId++ ) {
                Double dblValue;
                if ( !Double.TryParse ( dataToImport.Rows [rowId] [colId].ToString (), out dblValue ) )
                    dblValue = -1;
                Int64 int64Value = ( Int64 ) ( dblValue * Math.Pow ( 10, 7 ) );
                // Values go in by position, in the order set up in
                // InitializeDataTableForPerfmonSamples. Both timestamps come from the column's
                // timestamp name: one in 100-ns units and one divided by 1000.
                perfmonSamples.Rows.Add ( new object [] {
                                     loadTestRunId                                              //Int32     LoadTestRunId
                                    , newRunIntervalId++                                        //Int32     TestRunIntervalId
                                    , dataToImport.Rows [rowId] [0]                             //Int32     InstanceId
                                    , dblValue                                                  //Single    ComputedValue
                                    , int64Value                                                //Int64     RawValue
                                    , tickFrequency                                             //Int64     BaseValue
                                    , 0                                                         //Int64     CounterFrequency
                                    , 0                                                         //Int64     SystemFrequency
                                    , GetSystemTimeStampForValues ( dataToImport.Columns[colId].ColumnName, false ) //Int64     SampleTimeStamp
                                    , GetSystemTimeStampForValues ( dataToImport.Columns[colId].ColumnName, true  ) //Int64     SampleTimeStamp100nSec
                                    , PerformanceCounterType.RawFraction                        //Int32     CounterType
                                    , 0                                                         //Int16     ThresholdRuleResult
                                    //, - none -                                                  //Int32     ThresholdRuleMessageId   //Can not be null for int, but can / should be sent as null
                                });
            }
            return true;

        }

        private String WriteSampleDataToDatabase () {
            String returnMessage = "";
            // The message comes back empty on success, which is how PerformTheImport tells success
            // from failure.
            tts.ExecuteSqlBulkCopy ( "LoadTestPerformanceCounterSample", perfmonSamples, out returnMessage );
            return returnMessage;
        }
        // Use the counter StagingTable and then the stored procedure to push everything into the actual counter tables
        private String WriteCounterInfoDataToDatabase () {

            String returnMessage = "";
            DataTable dt = new DataTable();

            // These six columns receive, by position, the array that each PerfmonObjectProperties
            // returns from ReturnItemsAsArray.
            dt.Columns.Add ( "instanceId", System.Type.GetType ( "System.Int32" ) );
            dt.Columns.Add ( "machineName", System.Type.GetType ( "System.String" ) );
            dt.Columns.Add ( "categoryName", System.Type.GetType ( "System.String" ) );
            dt.Columns.Add ( "counterName", System.Type.GetType ( "System.String" ) );
            dt.Columns.Add ( "instanceName", System.Type.GetType ( "System.String" ) );
            dt.Columns.Add ( "cumulativeValue", System.Type.GetType ( "System.Single" ) );

            for ( int arrId = 0; arrId < perfmonObjects.Count; arrId++ ) {
                dt.Rows.Add ( perfmonObjects[arrId].ReturnItemsAsArray () );
            }

            tts.ExecuteSqlBulkCopy ( "TSL_StagingTableForPerfmonImports", dt, out returnMessage );
            // A failed copy of the counter names is returned without running the update.
            if ( returnMessage != "" ) {
                return returnMessage;
            }

            int rowCountOfUpdate;
            // The row count is not checked, so the method returns the empty message once the
            // procedure completes without throwing.
            String sql = String.Format ( Sql_UPDATEPERFMONIMPORT, this.loadTestRunId );
            tts.ExecuteAndReturnRowCount ( sql, out rowCountOfUpdate );

            return returnMessage;
        }

        #endregion

        #region Public Methods
        public DataTable ProcessPerfmonFile ( String fileName ) {
            DataTable table = new DataTable ();
            using ( StreamReader sr = new StreamReader ( fileName ) ) {
                // Quotes are removed before the header is checked to start with '(PDH', and only
                // 128 characters of a rejected line go into the message. An empty file makes
                // ReadLine return null, so this line throws.
                String CsvFileFirstLine = sr.ReadLine ().Replace ( "\"", "" );
                if ( !CsvFileFirstLine.StartsWith ( "(PDH" ) )
                    throw new InvalidDataException(String.Format( "CSV Format does not appear to be valid. Starting line is:\r\n\r\n{0}", CsvFileFirstLine.Substring(0, Math.Min(128, CsvFileFirstLine.Length)) ));
                // The header gets one column per field, named by consecutive ids from
                // startingInstanceId. For a header with the PDH field and two counter paths and
                // startingInstanceId 500, the columns are 500, 501 and 502. The PDH column carries
                // the timestamps and never becomes a counter, so the counters get 501 and 502.
                AddFirstDataRowFromCsvLine ( ref table, CsvFileFirstLine, startingInstanceId );
                while ( sr.Peek () != -1 ) {
                    // A data line with more fields than the header has columns makes Rows.Add
                    // throw; a line with fewer fields leaves the remaining columns empty.
                    String CsvFileDataLine = sr.ReadLine ();
                    // Quotes are stripped before the values are placed by position. Empty fields are
                    // kept, so the values after them stay in their own columns.
                    table.Rows.Add ( CsvFileDataLine.Replace ( "\"", "" ).Split ( new string[] { "," }, StringSplitOptions.None ) );
                }
            }
            // The pivot turns timestamps into column names and counters into rows.
            return PivotTable ( table, "InstanceId" );
        }

        // Add a data row and its columns based on the first line in the CSV file
        private void AddFirstDataRowFromCsvLine(ref DataTable _table, String CsvFileLineString, int startingIdForColumn)
        {
            // RemoveEmptyEntries is used for both the column count and the row values, so the two
            // stay the same length.
            int curId = startingIdForColumn;
            foreach (String s in CsvFileLineString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                _table.Columns.Add(curId.ToString());
                curId++;
            }
            _table.Rows.Add(CsvFileLineString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries));
        }

        // colZeroName will be used to name the new first column and each entry in the source's first column will become a new column
        private DataTable PivotTable ( DataTable source, String colZeroName) {
            DataTable newTable = new DataTable();
            // The first column is typed Int32 so AddInstanceToDataTable can cast it straight to
            // int.
            newTable.Columns.Add ( colZeroName, System.Type.GetType ( "System.Int32" ) );
            foreach (DataRow r in source.Rows) {
                // Source rows supply the column names: the header row's first field, then each
                // timestamp. Two sample lines with the same timestamp give a duplicate name, which
                // DataTable rejects with an exception.
                newTable.Columns.Add(r[0].ToString());
            }
            // Each source column after the first becomes one row, keyed by that column's id name,
            // which parses into the Int32 column.
            for (int j = 1; j < source.Columns.Count; j++) {
                DataRow newRow = newTable.NewRow();
                newRow[0] = source.Columns[j].ColumnName;
                newTable.Rows.Add(newRow);
            }
            for (int i = 0; i < source.Rows.Count; i++) {
                for (int j = 1; j < source.Columns.Count; j++) {
                    // Cell [i][j] moves to [j-1][i+1]. The header path lands in column 1, and the
                    // first sample of source column 501 goes to row 0, column 2.
                    newTable.Rows[j - 1][i + 1] = source.Rows[i][j];
                }
            }
            newTable.AcceptChanges();
            return newTable;
        }

        // CSV name is in this format = \\MACHINE\Category(Instance)\Counter
        // Want to parse out the machine, category, instance and counter
        private PerfmonObjectProperties GetNameFromCsvEntry ( String csvEntry ) {
            // For example, \\WEB01\Processor(_Total)\% Processor Time gives machine WEB01,
            // category Processor, instance _Total and counter % Processor Time.
            PerfmonObjectProperties p = new PerfmonObjectProperties();
            if ( !csvEntry.StartsWith ( "\\\\" ) )
                throw new Exception ( String.Format ( "Invalid csv file entry for Perfmon Import used. {0}", csvEntry ) );
            // After the two leading backslashes the path must split into exactly three parts; a
            // missing separator or a fourth one throws.
            iBackslash = csvEntry.IndexOf ( "\\", 2 );
            if ( iBackslash == -1 )
                throw new Exception ( String.Format ( "Invalid csv file entry for Perfmon Import used. {0}", csvEntry ) );
            p.machineName = csvEntry.Substring ( 2, iBackslash - 2 );
            int index = iBackslash + 1;
            iBackslash = csvEntry.IndexOf ( "\\", index );
            if ( iBackslash == -1 )
                throw new Exception ( String.Format ( "Invalid csv file entry for Perfmon Import used. {0}", csvEntry ) );
            p.categoryName = csvEntry.Substring ( index, iBackslash - index );
            index = iBackslash + 1;
            iBackslash = csvEntry.IndexOf ( "\\", index );
            if ( iBackslash != -1 )
                throw new Exception ( String.Format ( "Invalid csv file entry for Perfmon Import used. {0}", csvEntry ) );
            p.counterName = csvEntry.Substring ( index );
            // The instance is the text between the first '(' and the last ')' of the category
            // part, and the category is cut at the '('. A '(' with no ')' after it gives a
            // negative length, and Substring throws.
            int iParenthesis = p.categoryName.IndexOf ( "(" );
            if ( iParenthesis == -1 )
                p.instanceName = noInstance;
            else {
                int instanceNameLength = ( p.categoryName.LastIndexOf ( ")" ) ) - ( iParenthesis + 1 );
                p.instanceName = p.categoryName.Substring ( iParenthesis + 1, instanceNameLength );
                p.categoryName = p.categoryName.Substring ( 0, iParenthesis );
            }
            return p;
        }

        // Duration of the run can not change once the run starts recording data. Therefore use Starting and Ending TIme of the LoadTestResults
        private long GetSystemTimeStampForValues ( String dateTimeStamp, bool use100nsec ) {
            // Convert.ToDateTime parses with the current culture, so column names must be in a
            // format that culture reads.
            DateTime dt = Convert.ToDateTime ( dateTimeStamp );
            // -1 means the run times were never loaded. 0 means the sample lies at or beyond
            // either edge of the run, with both ends excluded. The column searches rely on these
            // two markers.
            if ( loadTestStartingDateTime == DateTime.MinValue || loadTestEndingDateTime == DateTime.MinValue )
                return -1;
            if ( dt <= loadTestStartingDateTime || loadTestEndingDateTime <= dt )
                return 0;
            // ToFileTime counts 100-ns units since 1601 UTC and treats the parsed time as local.
            // Dividing by 1000 gives 100-microsecond units, so 133000000000000000 becomes
            // 133000000000000.
            long tempLong = dt.ToFileTime ();
            if ( use100nsec )
                return tempLong;
            return tempLong / 1000;            
        }

        private int GetStartingTimeStampColumnIndex () {
            Int64 sampleTime = 0;
            // The first column is always InstanceId and the second column is always instance name. In the new CSV we start at the third column which is the first column of data
            for ( int colId = 2; colId < dataToImport.Columns.Count; colId++ ) {
                sampleTime = GetSystemTimeStampForValues ( dataToImport.Columns [colId].ColumnName, false );
                if ( sampleTime == -1 )
                    throw new ArgumentNullException ( "Invalid Time stamps from the LoadTestRun results" );
                // The first column inside the window is returned, and the columns before it are
                // left out of the import.
                if ( sampleTime != 0 ) {
                    return colId;
                }
            }
            return 0;
        }

        private int GetEndingTimeStampColumnIndex ( int startingColumnIndex ) {
            Int64 sampleTime = 0;
            for ( int colId = startingColumnIndex + 1; colId < dataToImport.Columns.Count; colId++ ) {
                sampleTime = GetSystemTimeStampForValues ( dataToImport.Columns [colId].ColumnName, false );
                if ( sampleTime == -1 )
                    throw new ArgumentNullException ( "Invalid Time stamps from the LoadTestRun results" );
                // The first column outside the window ends the range. For example, with columns 2
                // to 9 and only 4 to 7 inside the run, this returns 7.
                if ( sampleTime == 0 ) {
                    return colId - 1;
                }
            }
            // No later column left the window, so the range runs to the last column.
            return dataToImport.Columns.Count - 1;
        }

        private int GetStartingTestRunIntervalId ( int startingColumnIndex ) {
            // A start column past 2 means earlier samples fell before the run, so the file covers
            // the run's beginning and numbering starts at the first interval id.
            if ( startingColumnIndex > 2 )
                return FIRST_INTERVAL_ID_VALUE;
            // Otherwise the file starts inside the run, and the first interval ending after its
            // first kept sample gives the starting id.
            String sql = @"
SELECT TOP 1 TestRunIntervalId FROM LoadTestRunInterval
WHERE LoadTestRunId = {0} AND IntervalEndTime > '{1}'
ORDER BY IntervalEndTime ASC
";
            // The time is written in a fixed format with the invariant culture, so the SQL literal
            // does not depend on the machine's culture.
            String startingTime = Convert.ToDateTime ( dataToImport.Columns [startingColumnIndex].ColumnName ).ToString ( "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture );
            String sqlString = String.Format ( sql, this.loadTestRunId, startingTime );
            int startingId;
            tts.ExecuteScalarInt32 ( sqlString, out startingId, 0 );

            return startingId;
        }
        #endregion
    }

}
