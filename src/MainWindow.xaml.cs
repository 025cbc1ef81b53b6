/*
 * Drives a WPF window that lists finished load test runs from a SQL database, lets the user pick a
 * run and one of its machines, and then imports a perfmon CSV into that run or exports that
 * machine's counters to a folder. The two grid selection handlers keep selectedRunId and
 * selectedMachine current. The import and export buttons refuse to start until those fields hold
 * real values. Each database action builds its own TalkToSql from the connection string in the
 * text box, which is loaded from and saved back to the user settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using System.Data.SqlClient;
using System.IO;
using TSL_Tools.SqlTools;
using SqlTools = TSL_Tools.SqlTools;
using System.Data.OleDb;


namespace PerfmonImportExport {
    public partial class MainWindow : Window {

        /// <summary>
        /// Holds -1 while no run is chosen, and the import and export handlers test for that value
        /// before doing any work. A run id that fails to parse becomes 0, not -1.
        /// </summary>
        private Int32 selectedRunId = -1;
        /// <summary>
        /// An empty string means no machine is chosen, which blocks the export.
        /// </summary>
        private String selectedMachine = "";
        /// <summary>
        /// Set only while dgResults_SelectionChanged rebinds the machines grid, so selection
        /// changes raised during that rebind do not set a machine.
        /// </summary>
        private bool bPopulatingMachinesList = false;

        

        public MainWindow () {
            InitializeComponent ();
        }

        private void btnExit_Click ( Object sender, RoutedEventArgs e ) { Close (); }

        private void Window_Loaded(Object sender, RoutedEventArgs e ) {
            // The connection string is restored at start-up and written back in Window_Closing, so
            // an edited string carries over between sessions.
            tbSqlConn.Text = Properties.Settings.Default.ConnectionString;
        }

        private void Window_Closing ( Object sender, System.ComponentModel.CancelEventArgs e ) {
            Properties.Settings.Default.ConnectionString = tbSqlConn.Text;
            Properties.Settings.Default.Save ();
        }


        private void btnGetRuns_Click ( Object sender, RoutedEventArgs e ) {
            Cursor prevCursor = Cursor;
            Cursor = Cursors.Wait;
            try {
                // Both grids and both selections are cleared first, so a failed query leaves no
                // selection pointing into the old list.
                dgResults.ItemsSource = null;
                dgMachines.ItemsSource = null;
                selectedRunId = -1;
                selectedMachine = "";
                SqlTools.TalkToSql tts = new SqlTools.TalkToSql ( tbSqlConn.Text );
                DataTable dt = new DataTable ();

                // Runs still in progress are left out and the newest run comes first. The first
                // column, aliased 'Run #', is the one dgResults_SelectionChanged reads back as the
                // run id.
                String sql = "SELECT LoadTestRunId AS 'Run #', LoadTestName, StartTime, RunDuration, [Description] FROM LoadTestRun WHERE Outcome != 'InProgress' ORDER BY LoadTestRunId DESC";
                tts.ExecuteReaderTable ( sql, out dt );

                dgResults.ItemsSource = dt.AsDataView ();

            } catch ( SqlException ex ) {
                MessageBox.Show ( String.Format ( "A SQL Error occurred. This is most likely due to the connection string you are using. Please check the connection string and then try again. \r\n\r\n{0}", ex.Message ) );
            } catch ( Exception ex ) {
                MessageBox.Show ( String.Format ( "An unknown exception occurred. Please report this to the owner of the application.\r\n\r\n{0}", ex.Message ) );
            } finally {
                Cursor = prevCursor;
            }
        }

        private void btnImportPerfmon_Click ( Object sender, RoutedEventArgs e ) {

            if ( selectedRunId == -1 ) {
                MessageBox.Show ( "Please select the run that you want the counters imported into." );
                return;
            }

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog ();

            // Set filter for .CSV 
            dlg.DefaultExt = ".csv";
            dlg.Filter = "Perfmon CSV Files (.csv)|*.csv";

            Nullable<bool> result = dlg.ShowDialog ();

            // Process open file dialog box results 
            if ( result == true ) {
                tsslMessage.Content = "Importing Perfmon Counters";
                Cursor prevCursor = Cursor;
                Cursor = Cursors.Wait;
                bool importSucceeded = false;
                try {
                    // The machines already recorded for the run are handed to the importer, which
                    // skips every counter row whose machine is in that list, so a file from a
                    // machine the run already has adds nothing. The run id is an integer, so
                    // formatting it into the SQL text gives only digits.
                    String sql = String.Format ( "SELECT DISTINCT MachineName FROM LoadTestPerformanceCounterCategory WHERE LoadTestRunId = {0}", selectedRunId );
                    SqlTools.TalkToSql tts = new SqlTools.TalkToSql ( tbSqlConn.Text );
                    List<String> machinesInRun = new List<String> ();
                    tts.ExecuteReaderStringList ( sql, out machinesInRun, "" );

                    // 60 and 3000 are passed through as the connection and command timeouts of the
                    // importer's TalkToSql. Building the importer already queries the run's
                    // starting values, so a bad run or connection fails here.
                    PerfmonImportClass PerfmonToSql = new PerfmonImportClass ( selectedRunId, tbSqlConn.Text, 60, 3000, machinesInRun );
                    // PerformTheImport also returns a message rather than throwing when the sample
                    // rate is wrong, no sample falls inside the run, or every counter was skipped.
                    // Those cases still count as success here, and their message is shown in the
                    // status bar.
                    String importCompleted = PerfmonToSql.PerformTheImport ( dlg.FileName );
                    tsslMessage.Content = importCompleted;
                    importSucceeded = true;

                } catch ( SqlException ex ) {
                    MessageBox.Show ( String.Format ( "A SQL Error occurred. This is most likely due to the connection string you are using. Please check the connection string and then try again. \r\n\r\n{0}", ex.Message ) );
                } catch ( Exception ex ) {
                    MessageBox.Show ( String.Format ( "An unknown exception occurred. Please report this to the owner of the application.\r\n\r\n{0}", ex.Message ) );
                } finally {
                    Cursor = prevCursor;
                    // This is reached only after a caught exception, since importSucceeded is set
                    // right after the import returns.
                    if ( !importSucceeded )
                        tsslMessage.Content = "Error occurred. Processing did not complete.";
                }

            }



        }

        private void btnExportPerfmon_Click ( Object sender, RoutedEventArgs e ) {
            if ( selectedRunId == -1 ) {
                MessageBox.Show ( "Please select the run that contains the counters you want to export." );
                return;
            }
            if ( selectedMachine == "" ) {
                MessageBox.Show ( "Please select the machine that you want to export counters for." );
                return;
            }

            // This text stays as the reported path when the export fails, because the finally
            // block always writes a status line.
            String filePath = "Exception thrown";

            Cursor prevCursor = Cursor;
            Cursor = Cursors.Wait;
            TimeSpan totalTime = TimeSpan.Zero;
            try {
                // The output folder is created when it is missing.
                if ( !Directory.Exists ( tbFileFolder.Text ) ) {
                    Directory.CreateDirectory ( tbFileFolder.Text );
                }

                PerfmonExportClass PerfmonFromSql = new PerfmonExportClass ( tbSqlConn.Text, 60, 3000 );

                tsslMessage.Content = "Starting the SQL portion of the export";
                tsslMessage.UpdateLayout ();

                // Part 1 times its own SQL work and returns that time. Part 2 is timed here with
                // the wall clock, and the two are added for the total. Both parts receive the same
                // machine, run, folder and connection string.
                TimeSpan sqlQueryTime = PerfmonFromSql.ExportPerfmonCountersPart1 ( selectedMachine, selectedRunId, tbFileFolder.Text, tbSqlConn.Text );

                tsslMessage.Content = String.Format ( "Completed the SQL Query part of the export in {0} seconds.. Building CSV Export Table", sqlQueryTime.TotalSeconds );
                tsslMessage.UpdateLayout ();

                DateTime csvStartTime = DateTime.Now;

                filePath = PerfmonFromSql.ExportPerfmonCountersPart2 ( selectedMachine, selectedRunId, tbFileFolder.Text, tbSqlConn.Text );

                totalTime = DateTime.Now - csvStartTime;

                totalTime = totalTime.Add ( sqlQueryTime );

            } catch ( SqlException ex ) {
                MessageBox.Show ( String.Format ( "A SQL Error occurred. This is most likely due to the connection string you are using. Please check the connection string and then try again. \r\n\r\n{0}", ex.Message ) );
            } catch ( Exception ex ) {
                MessageBox.Show ( String.Format ( "An unknown exception occurred. Please report this to the owner of the application.\r\n\r\n{0}", ex.Message ) );
            } finally {
                Cursor = prevCursor;
                // On failure totalTime is still zero, so this line reports the 'Exception thrown'
                // path and 0 seconds.
                tsslMessage.Content = String.Format ( "File Created: {0}  -  Total Time {1} seconds", filePath, totalTime.TotalSeconds );
            }

        }



        private void dgResults_SelectionChanged ( Object sender, SelectionChangedEventArgs e ) {

            // Raised before the machines grid is cleared and rebound, so its SelectionChanged
            // handler ignores the changes this causes. The finally block lowers the flag even when
            // the query fails.
            bPopulatingMachinesList = true;

            Cursor prevCursor = Cursor;
            Cursor = Cursors.Wait;
            try {
                // With several rows selected, the last one read wins. With none, the id stays -1
                // and the machines query runs for -1. TryParse writes 0 into the field when the
                // first cell is not a number.
                selectedRunId = -1;
                foreach ( var item in dgResults.SelectedItems ) {
                    DataRowView drv = ( DataRowView ) item;
                    Int32.TryParse ( drv [0].ToString (), out selectedRunId );
                }

                tsslMessage.Content = "Selected Run: " + selectedRunId.ToString ();

                // The machine is cleared because it belonged to the previous run.
                selectedMachine = "";

                SqlTools.TalkToSql tts = new SqlTools.TalkToSql ( tbSqlConn.Text );
                DataTable dt = new DataTable ();

                // Column 0 of this result, MachineName, is what dgMachines_SelectionChanged reads
                // as the machine.
                String sql = String.Format ( "SELECT DISTINCT MachineName FROM LoadTestPerformanceCounterCategory WHERE LoadTestRunId = {0}", selectedRunId );
                tts.ExecuteReaderTable ( sql, out dt );

                dgMachines.ItemsSource = dt.AsDataView ();


            } catch ( SqlException ex ) {
                MessageBox.Show ( String.Format ( "A SQL Error occurred. This is most likely due to the connection string you are using. Please check the connection string and then try again. \r\n\r\n{0}", ex.Message ) );
            } catch ( Exception ex ) {
                MessageBox.Show ( String.Format ( "An unknown exception occurred. Please report this to the owner of the application.\r\n\r\n{0}", ex.Message ) );
            } finally {
                Cursor = prevCursor;
                bPopulatingMachinesList = false;
            }





        }

        private void dgMachines_SelectionChanged ( Object sender, SelectionChangedEventArgs e ) {
            // The machine is cleared first, so while the list is being repopulated it stays empty
            // and the status bar is left alone. Otherwise the first cell of the last selected row
            // is taken.
            selectedMachine = "";
            if ( !bPopulatingMachinesList ) {
                foreach ( var item in dgMachines.SelectedItems ) {
                    DataRowView drv = ( DataRowView ) item;
                    selectedMachine = drv [0].ToString ();
                }
                tsslMessage.Content = "Selected Machine: " + selectedMachine;
            }

        }

        private void btnMenuHelpTopic0_Click ( Object sender, RoutedEventArgs e ) {
            // The help file in the program's folder, opened with the associated program.
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help File.rtf"));
        }

    }
}
