/*
 * Shows the install history CSV file in an editable grid and keeps the grid and the file in step
 * in both directions. The constructor makes sure the file exists, starts a FileSystemWatcher on it
 * and loads it. Each write to the file re-reads it on the UI thread through FileChangeThreadSafe
 * and FillDataGrid, which rebuild the DataTable and keep the sort and current row. Note edits are
 * saved back at once through RowChanged, while deletions are batched by deleteTimer. Every save
 * writes the watched file, so it also causes a reload.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

namespace EllaNex.TerminalInstaller
{
    public partial class InstallHistoryDialog : Form
    {
        /// <summary>
        /// Lets FileChangeThreadSafe queue itself onto the UI thread through BeginInvoke.
        /// </summary>
        private delegate void FileChangeDelegate();

        /// <summary>
        /// Table behind the grid's current DataView, replaced on each reload. While it is null no
        /// fill has happened yet, and FillDataGrid uses that to decide whether there is previous
        /// view state to carry over.
        /// </summary>
        private DataTable _dataTable;
        private FileSystemWatcher _fileSystemWatcher;

        public InstallHistoryDialog()
        {
            InitializeComponent();
            // The watcher has to be set up before FillDataGrid because it creates the CSV file
            // when it is missing, and FillDataTable opens that file with a StreamReader.
            InitializeFileSystemWatcher();
            FillDataGrid();
        }

        #region Event

        private void InitializeFileSystemWatcher()
        {
            string csvFilePath = TerminalInstallerForm.GetCsvFilePath();
            // Creates an empty file so that the watcher has a file to filter on and the first load
            // finds something to read.
            if (!File.Exists(csvFilePath)) ClearCsvFile();
            _fileSystemWatcher = new FileSystemWatcher();
            // FileSystemWatcher watches a directory, so the file's folder is watched and the
            // filter narrows the events to this one file name.
            _fileSystemWatcher.Path = Path.GetDirectoryName(csvFilePath);
            _fileSystemWatcher.Filter = Path.GetFileName(csvFilePath);
            _fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _fileSystemWatcher.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Disposing the watcher stops change events from reaching a form that has already closed.
        /// </summary>
        private void InstallHistoryDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            _fileSystemWatcher.Dispose();
        }

        private void ClearCsvFile()
        {
            string csvFilePath = TerminalInstallerForm.GetCsvFilePath();
            // File.Create truncates an existing file to zero bytes and does not write a header.
            // The watcher's reload then finds no lines, which leaves the grid empty.
            using (File.Create(csvFilePath)) { }
        }

        private void SaveCsvFile()
        {
            string csvFilePath = TerminalInstallerForm.GetCsvFilePath();
            // Writes every row over the history file. That write raises the watcher's Changed
            // event, so the grid is rebuilt from what was just saved.
            ExportCSV(csvFilePath, true);
        }

        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            FileChangeThreadSafe();
        }

        /// <summary>
        /// Watcher events arrive off the UI thread. This method re-enters itself on the UI thread
        /// through BeginInvoke and fills the grid there. An ObjectDisposedException, raised when
        /// the form was disposed in the meantime, is ignored.
        /// </summary>
        private void FileChangeThreadSafe()
        {
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new FileChangeDelegate(FileChangeThreadSafe));
                else
                    FillDataGrid();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Method

        private void FillDataGrid()
        {
            // Defaults to newest first on the first fill. Time is a string column, so the ordering
            // is lexical rather than chronological.
            string sort = "Time desc";
            int rowIndex = 0;
            if (_dataTable != null)
            {
                DataView dataView = dataGrid.DataSource as DataView;
                sort = dataView.Sort;
                rowIndex = dataGrid.CurrentRowIndex;
                if (Type.GetType("Mono.Runtime") != null) // Mono's DataGrid keeps the old table style's edit box over the refilled rows
                    dataGrid.EndEdit(dataGrid.TableStyles[0].GridColumnStyles[dataGrid.CurrentCell.ColumnNumber], rowIndex, true);
            }
            DataTable dataTable = new DataTable("InstallHistoryTable");
            CreateDataColumns(dataTable);
            FillDataTable(dataTable);
            DataView view = new DataView(dataTable);
            view.AllowDelete = true;
            view.AllowEdit = true;
            view.AllowNew = false;
            view.Sort = sort;
            dataGrid.DataSource = view;
            if (dataGrid.IsHandleCreated) // Mono's DataGrid takes no current row before its window exists
                dataGrid.CurrentRowIndex = rowIndex;
            // The handlers are attached only after FillDataTable has added its rows. If they were
            // attached earlier, each Rows.Add would raise RowChanged and rewrite the file once per
            // loaded row.
            dataTable.RowDeleted += dataTable_RowDeleted;
            dataTable.RowChanged += dataTable_RowChanged;
            _dataTable = dataTable;
        }

        /// <summary>
        /// Notes is the only editable column, so in practice this runs after a note edit is
        /// committed, and the whole file is saved at once.
        /// </summary>
        private void dataTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            SaveCsvFile();
        }

        /// <summary>
        /// Deleting several rows raises this once per row. Restarting the timer each time means one
        /// save follows the last deletion after the timer's interval of quiet, instead of one save
        /// per row.
        /// </summary>
        private void dataTable_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            if (deleteTimer.Enabled)
                deleteTimer.Stop();
            deleteTimer.Start();
        }

        private void deleteTimer_Tick(object sender, EventArgs e)
        {
            deleteTimer.Stop();
            SaveCsvFile();
        }

        private void CreateDataColumns(DataTable dataTable)
        {
            // The style's MappingName must match the DataTable name set in FillDataGrid, or the
            // grid falls back to default columns. Columns given Width 0 stay in the table and in
            // exports but are hidden in the grid.
            DataGridTableStyle style = new DataGridTableStyle();
            style.MappingName = "InstallHistoryTable";

            dataTable.Columns.Add("Time", typeof(string));
            DataGridTextBoxColumn textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.LocalTime;
            textColumn.MappingName = "Time";
            textColumn.Width = 120;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("Computer", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.Computer;
            textColumn.MappingName = "Computer";
            textColumn.Width = 0;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("User", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.User;
            textColumn.MappingName = "User";
            textColumn.Width = 0;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("Package File", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.PackageFile;
            textColumn.MappingName = "Package File";
            textColumn.Width = 160;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("Package MD5", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.PackageMD5;
            textColumn.MappingName = "Package MD5";
            textColumn.Width = 0;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("Mobile ID", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = true;
            textColumn.HeaderText = CommonResource.MobileID;
            textColumn.MappingName = "Mobile ID";
            textColumn.Width = 120;
            style.GridColumnStyles.Add(textColumn);

            dataTable.Columns.Add("Notes", typeof(string));
            textColumn = new DataGridTextBoxColumn();
            textColumn.ReadOnly = false;
            textColumn.HeaderText = CommonResource.Notes;
            textColumn.MappingName = "Notes";
            textColumn.Width = 200;
            style.GridColumnStyles.Add(textColumn);

            // Clearing first makes each reload replace the single style rather than add another
            // one.
            dataGrid.TableStyles.Clear();
            dataGrid.TableStyles.Add(style);
        }

        private void FillDataTable(DataTable dataTable)
        {
            string csvFilePath = TerminalInstallerForm.GetCsvFilePath();
            using (StreamReader sr = new StreamReader(csvFilePath))
            {
                string line;
                // The first line of the file is treated as the header and skipped. An empty file
                // created by ClearCsvFile therefore yields no rows.
                bool skipHeader = true;
                while ((line = sr.ReadLine()) != null)
                {
                    if (skipHeader)
                        skipHeader = false;
                    else
                    {
                        // A plain comma split with no quoting. Lines with fewer than 7 fields are
                        // dropped, and fields past the seventh are ignored: "t,c,u,f,m,i,n,x"
                        // gives 8 parts, and "x" is lost.
                        string[] parts = line.Split(',');
                        if (parts.Length >= 7)
                        {
                            DataRow row = dataTable.NewRow();
                            row["Time"] = parts[0];
                            row["Computer"] = parts[1];
                            row["User"] = parts[2];
                            row["Package File"] = parts[3];
                            row["Package MD5"] = parts[4];
                            row["Mobile ID"] = parts[5];
                            row["Notes"] = parts[6];
                            dataTable.Rows.Add(row);
                        }
                    }
                }
            }
        }

        #endregion

        #region Export and Clear

        private void exportButton_Click(object sender, EventArgs e)
        {
            ExportCSV(true);
        }

        private void emailButton_Click(object sender, EventArgs e)
        {
            EmailCSV(true);
        }

        /// <summary>
        /// Clearing happens only after OK. The rows disappear from the grid through the watcher's
        /// reload, not directly.
        /// </summary>
        private void clearButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(CommonResource.DeleteAll, this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                ClearCsvFile();
        }

        private void exportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportCSV(false);
        }

        private void emailToolStripMenuItem_Click(object sender, EventArgs e)
        {
            EmailCSV(false);
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Rows are collected first and deleted afterwards, because deleting changes the view
            // that GetSelectedDataRows walks by index.
            List<DataRow> dataRows = GetSelectedDataRows();
            foreach (DataRow dataRow in dataRows)
                dataRow.Delete();
        }

        #endregion

        #region Helper

        /// <summary>
        /// Asks for a target path and does nothing on Cancel. When all is false, only the rows
        /// selected in the grid are written.
        /// </summary>
        private void ExportCSV(bool all)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = CommonResource.Export;
            dlg.Filter = "Excel files (*.csv)|*.csv|All files (*.*)|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string csvPath = dlg.FileName;
                ExportCSV(csvPath, all);
            }
        }

        private void EmailCSV(bool all)
        {
            // GetTempFileName creates an empty file, which is renamed to a .csv name before
            // export. The file is deleted once EmailFile returns, and EmailFile catches its own
            // errors.
            string tempPath = Path.GetTempFileName();
            string csvPath = Path.ChangeExtension(tempPath, "csv");
            File.Move(tempPath, csvPath);
            ExportCSV(csvPath, all);
            EmailFile(csvPath);
            File.Delete(csvPath);
        }

        private List<DataRow> GetSelectedDataRows()
        {
            DataView dataView = dataGrid.DataSource as DataView;
            List<DataRow> dataRows = new List<DataRow>();
            // IsSelected takes a view index, so the rows come back in the grid's current sort
            // order rather than table order.
            for (int i = 0; i < dataView.Count; i++)
            {
                if (dataGrid.IsSelected(i))
                    dataRows.Add(dataView[i].Row);
            }
            return dataRows;
        }

        private void ExportCSV(string csvPath, bool all)
        {
            ICollection dataRows;
            if (all)
                dataRows = _dataTable.Rows;
            else
                dataRows = GetSelectedDataRows();

            StreamWriter sw = null;
            try
            {
                // Passing false for append overwrites any existing file, and Encoding.UTF8 writes
                // a byte order mark at the start.
                sw = new StreamWriter(csvPath, false, Encoding.UTF8);
                sw.WriteLine(TerminalInstallerForm.GetCsvHeader());
                foreach (DataRow dataRow in dataRows)
                {
                    // Commas in Notes are replaced with spaces so that a note cannot add fields
                    // when FillDataTable splits the line again. The other fields are written
                    // unchanged.
                    string notes = dataRow["Notes"].ToString().Replace(",", " ");
                    sw.WriteLine(String.Format("{0},{1},{2},{3},{4},{5},{6}",
                        dataRow["Time"], 
                        dataRow["Computer"], 
                        dataRow["User"], 
                        dataRow["Package File"], 
                        dataRow["Package MD5"], 
                        dataRow["Mobile ID"],
                        notes));
                }
            }
            catch (Exception exc)
            {
                // Errors are reported in a message box instead of being rethrown, so callers such
                // as SaveCsvFile continue as if the write had succeeded. The finally block still
                // closes the writer.
                MessageBox.Show(exc.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        private void EmailFile(string filepath)
        {
            try
            {
                // Attaches the file and opens a send popup with empty recipient and subject
                // arguments. Any exception is shown to the user and not propagated.
                MAPI mapi = new MAPI();
                mapi.AddAttachment(filepath);
                mapi.SendMailPopup(string.Empty, string.Empty);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
