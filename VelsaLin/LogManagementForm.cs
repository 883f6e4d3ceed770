/*
 * A user control that shows log entries from a LogService one page at a time in a grid, filtered
 * by a source picked in a combo box and an optional keyword. Search, paging, Enter in the keyword
 * box and Delete in the grid all end in LoadDataToGridView, which binds the page's logs to the
 * grid. DataBindingComplete then fills the unbound Created Date column and resizes the columns.
 * The current page lives in nbCurrentPage, and pageSize is shared by every query. Rows can be
 * opened in a detail dialog, exported to a text file, or deleted after a license check and a
 * confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlServices;

namespace VelsaLin
{
    /// <summary>
    /// Control for viewing, searching, exporting and clearing log entries.
    /// </summary>
    public partial class LogManagementForm : UserControl
    {
        /// <summary>
        /// Supplies the isShowMessageValid flag, which DeletedItemSelected uses so that only one
        /// license warning is open at a time.
        /// </summary>
        private readonly DalroFenKM _parentForm;
        #region CTors
        /// <summary>
        /// Rows per page, passed to every paged GetLogs call and used to work out the last page
        /// number.
        /// </summary>
        private int pageSize = 30;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logService"></param>
        /// <param name="parentForm"></param>
        public LogManagementForm(LogService logService, DalroFenKM parentForm)
        {
            // Must run first, because SetupControlProperties and LoadDataToLogSource both touch
            // designer-created controls.
            InitializeComponent();
            _parentForm = parentForm;
            // May be null; in that case the LogService property creates a service on first use.
            _logService = logService;
            SetupControlProperties();
            // Load source to combobox
            LoadDataToLogSource();
        }

        /// <summary>
        /// Loads the page given by nbCurrentPage. When that page comes back empty, it queries every
        /// match instead, either to shrink the page range or to show the no-results state. Example:
        /// 45 matching logs and page 3 requested gives an empty page, so Maximum becomes 45 / 30 +
        /// 1 = 2. NumericUpDown then lowers Value to 2, which raises ValueChanged and reloads page
        /// 2.
        /// </summary>
        private void LoadDataToGridView()
        {
            Cursor.Current = Cursors.WaitCursor;
            lblNoResults.Visible = false;
            try
            {
                IList<Log> logs = null;
                // The "All" entry maps to an empty source, so only the keyword filters. A null
                // SelectedItem throws here, and the catch below handles it.
                logs = LogService.GetLogs(cboLogSearch.SelectedItem.ToString().ToLower() == "all"
                                              ? String.Empty
                                              : cboLogSearch.SelectedItem.ToString(), tbLogSearch.Text, pageSize,
                                          nbCurrentPage.Value);
                if (logs != null)
                    if (logs.Count > 0)
                    {
                        // Restores the lower bound, because an earlier empty search may have set
                        // it to 0.
                        nbCurrentPage.Minimum = 1;
                        gridLogs.DataSource = logs;
                    }
                    else
                    {
                        logs = LogService.GetLogs(cboLogSearch.SelectedItem.ToString().ToLower() == "all"
                                              ? String.Empty
                                              : cboLogSearch.SelectedItem.ToString(), tbLogSearch.Text);
                        if (logs != null)
                            if (logs.Count > 0)
                            {
                                nbCurrentPage.Minimum = 1;
                                nbCurrentPage.Maximum = logs.Count / pageSize + 1;
                            }
                            else
                            {
                                // Minimum drops first so that Value can become 0 and the page box
                                // shows 0. nbCurrentPage_ValueChanged skips loading for 0, so this
                                // does not recurse.
                                nbCurrentPage.Minimum = 0;
                                nbCurrentPage.Value = 0;
                                // Binding the empty list clears the rows left over from the
                                // previous search.
                                gridLogs.DataSource = logs;
                                lblNoResults.Text = KMResource.NoSearchResults;
                                lblNoResults.Visible = true;
                            }
                    }
                else
                {
                    // A null result from the service is shown the same way as no matches.
                    lblNoResults.Text = KMResource.NoSearchResults;
                    lblNoResults.Visible = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one raised from the grid binding events, becomes a
                // warning box plus a debug log entry. The cursor is still reset afterwards.
                MessageBox.Show(KMResource.LogUnavailable, "Warning");
                FileLog.WriteDebug(DebugLocation.KMConsole,
                                              KMResource.ProductName + ":LoadDataToGridView", ex.ToString());
            }
            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Puts "All" first so it is the default selection. Binding the list replaces the combo's
        /// items, including the "All" item added in the designer.
        /// </summary>
        private void LoadDataToLogSource()
        {
            List<string> logSources = LogService.GetAllLogSource();
            logSources.Insert(0, "All");
            cboLogSearch.DataSource = logSources;
        }

        /// <summary>
        /// Clear stays disabled until gridLogs_CellClick sees a selected cell.
        /// </summary>
        private void SetupControlProperties()
        {
            // for clear button
            btnLogClear.Enabled = false;
            btnLogClear.Visible = true;
        }

        /// <summary>
        /// A value of 0 marks an empty result set, so no load happens.
        /// </summary>
        private void nbCurrentPage_ValueChanged(object sender, EventArgs e)
        {
            if (nbCurrentPage.Value > 0)
            {
                LoadDataToGridView();
            }
        }
        /// <summary>
        /// Resets to page 1 and restores the 1000-page cap that an earlier empty page may have
        /// lowered. If Value was not already 1, the assignment raises ValueChanged, and that
        /// handler loads the grid as well.
        /// </summary>
        private void OnSearch(object sender, EventArgs e)
        {
            nbCurrentPage.Value = 1;
            nbCurrentPage.Maximum = 1000;
            if (nbCurrentPage.Value > 0)
            {
                LoadDataToGridView();
            }
        }
        /// <summary>
        /// Hides the internal columns and sizes every visible column to its content. Any width left
        /// over, after the row headers and those columns, is then given to Message. Example: a
        /// 750-wide grid with 40-wide row headers and three visible columns of 150 leaves 260, so
        /// Message fills the gap.
        /// </summary>
        private void ResizeGrid(DataGridView dataGrid)
        {
            int totalwidth = dataGrid.Width - dataGrid.RowHeadersWidth;

            for (int i = 0; i < dataGrid.ColumnCount; i++)
            {
                // ID and the raw date columns stay in the grid even when hidden, because the
                // detail dialog, deletion and the Created Date copy read them.
                if ((dataGrid.Columns[i].Name == "KMCreatedDate") || (dataGrid.Columns[i].Name == "SPCreatedDate") ||
                         (dataGrid.Columns[i].Name == "DeletedDate") || (dataGrid.Columns[i].Name == "ID"))
                {
                    dataGrid.Columns[i].Visible = false;
                }
                if (dataGrid.Columns[i].Visible)
                {
                    dataGrid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    totalwidth -= dataGrid.Columns[i].Width;
                }
            }
            // When the content is wider than the grid, the columns keep their content widths
            // instead of being stretched.
            if (totalwidth >= 0)
            {
                dataGrid.Columns["Message"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
        }
        #endregion
        #region Properties
        private LogService _logService;
        /// <summary>
        /// Created on first access when no service was passed to the constructor, so every caller
        /// shares one instance.
        /// </summary>
        public LogService LogService
        {
            get
            {
                if (_logService == null)
                {
                    _logService = new LogService();
                }
                return _logService;
            }
        }
        public int CurrentEntityId { get; set; }
        public bool CurrentEntityInuse { get; set; }
        #endregion
        #region Log Action
        /// <summary>
        /// Header double-clicks have row index -1 and are ignored. The detail Log is rebuilt from
        /// the row's cells, including the hidden ID and date cells.
        /// </summary>
        private void gridLogs_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                DetailLog detailLogForm =
                    new DetailLog(new Log
                    {
                        Id = Convert.ToInt32(gridLogs.Rows[e.RowIndex].Cells["ID"].Value),
                        Source = gridLogs.Rows[e.RowIndex].Cells["Source"].Value.ToString(),
                        Severity = gridLogs.Rows[e.RowIndex].Cells["Severity"].Value.ToString(),
                        KMCreatedDate = Convert.ToDateTime(gridLogs.Rows[e.RowIndex].Cells["KMCreatedDate"].Value),
                        SPCreatedDate = Convert.ToDateTime(gridLogs.Rows[e.RowIndex].Cells["SPCreatedDate"].Value),
                        Message = gridLogs.Rows[e.RowIndex].Cells["Message"].Value.ToString()
                    });
                detailLogForm.TopMost = true;
                detailLogForm.StartPosition = FormStartPosition.CenterParent;
                detailLogForm.ShowDialog();
            }
        }

        /// <summary>
        /// Passes nulls because gridLogs_CellClick only reads the grid's current selection.
        /// </summary>
        private void OnClear(object sender, EventArgs e)
        {
            DeletedItemSelected();
            // Update the clear button state
            gridLogs_CellClick(null, null);
        }

        /// <summary>
        /// Exports every log that matches the current source and keyword, not just the shown page.
        /// Each line holds five tab-separated fields: Id, SPCreatedDate, Source, Severity, Message.
        /// The SP date is used here even for rows whose grid date comes from KMCreatedDate.
        /// </summary>
        private void OnExport(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            FileLog.WriteDebug(DebugLocation.KMConsole, KMResource.ProductName + ":btnLogExport_Click", "BEGIN");
            exportLogFile.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            exportLogFile.Title = "Save a Text File";
            if (exportLogFile.ShowDialog() == DialogResult.OK && exportLogFile.FileName != String.Empty)
            {
                // StreamWriter creates or overwrites the chosen file before any logs are fetched.
                // If nothing matches, the file is left empty.
                StreamWriter sw = new StreamWriter(exportLogFile.FileName);
                // a log source is selected
                if (cboLogSearch.SelectedItem != null)
                {
                    IList<Log> logs;
                    // The combo is bound to a list of strings, so SelectedValue is the same string
                    // as SelectedItem.
                    if (cboLogSearch.SelectedValue.ToString().ToLower().Equals("all"))
                    {
                        logs = LogService.GetLogs(String.Empty, tbLogSearch.Text);
                    }
                    else
                    {
                        logs = LogService.GetLogs(cboLogSearch.SelectedValue.ToString(), tbLogSearch.Text);
                    }
                    if (logs.Count > 0)
                    {
                        string formattedLog;
                        foreach (var logRow in logs)
                        {
                            formattedLog = String.Format("{0} \t {1} \t {2} \t {3} \t {4}", logRow.Id, logRow.SPCreatedDate,
                                         logRow.Source, logRow.Severity, logRow.Message);
                            sw.WriteLine(formattedLog);
                        }
                    }
                    else
                    {
                        MessageBox.Show(KMResource.NoLogExport, "Infomation");
                    }
                }
                else
                {
                    MessageBox.Show(KMResource.NoLogExport, "Infomation");
                }

                sw.Close();
                FileLog.WriteDebug(DebugLocation.KMConsole, KMResource.ProductName + ":btnLogExport_Click", "END");
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Created Date has no DataPropertyName, so it is filled here after each binding. Rows
        /// whose Source starts with the product name take KMCreatedDate, and all others take
        /// SPCreatedDate.
        /// </summary>
        private void gridLogs_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            try
            {
                foreach (DataGridViewRow dr in gridLogs.Rows)
                {
                    if (dr.Cells["Source"].Value != null)
                    {
                        if (dr.Cells["Source"].Value.ToString().StartsWith(KMResource.ProductName))
                        {
                            dr.Cells["CreatedDate"].Value = dr.Cells["KMCreatedDate"].Value;
                        }
                        else
                        {
                            dr.Cells["CreatedDate"].Value = dr.Cells["SPCreatedDate"].Value;
                        }
                    }
                }
                // Resizes after the dates are filled, so that AllCells sizing sees the final
                // content.
                ResizeGrid(gridLogs);
            }
            catch (Exception ex)
            {
                MessageBox.Show(KMResource.LogUnavailable, "Warning");
                FileLog.WriteDebug(DebugLocation.KMConsole,
                                              KMResource.ProductName + ":gridLogs_DataBindingComplete", ex.ToString());
            }

        }

        /// <summary>
        /// Recomputes the widths so that Message keeps filling whatever space is left when the
        /// control is resized.
        /// </summary>
        private void gridLogs_SizeChanged(object sender, EventArgs e)
        {
            ResizeGrid((DataGridView)sender);
        }

        /// <summary>
        /// Enter with blank or whitespace-only text does nothing, so listing every log for a source
        /// goes through Search or the combo instead.
        /// </summary>
        private void tbLogSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Enter && (!String.IsNullOrEmpty(tbLogSearch.Text.Trim())))
            {
                Cursor.Current = Cursors.WaitCursor;
                nbCurrentPage.Value = 1;
                LoadDataToGridView();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Delete only acts while the Clear button is visible, so it follows the same gate as
        /// OnClear.
        /// </summary>
        private void gridLogs_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.KeyData == Keys.Delete && btnLogClear.Visible)
            {
                DeletedItemSelected();
                // Update the clear button state
                gridLogs_CellClick(null, null);
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Enables the clear button when cells of the grid logs datagrid are selected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridLogs_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (gridLogs.SelectedCells.Count > 0)
            {
                btnLogClear.Enabled = true;
            }
            else
            {
                btnLogClear.Enabled = false;
            }
        }
        #endregion
        #region Private Method
        /// <summary>
        /// Checks the license first. When it is invalid, the warning is shown unless another one is
        /// already open, and nothing is deleted. Selected cells are reduced to distinct row
        /// indexes, so selecting 3 cells spread over 2 rows asks to delete 2 rows.
        /// </summary>
        private void DeletedItemSelected()
        {
            #region Check license
            CPLicense license = new CPLicense();
            if (!license.IsValid())
            {
                MessageLicense messageLicense = new MessageLicense(KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                if (!_parentForm.isShowMessageValid)
                {
                    _parentForm.isShowMessageValid = true;
                    messageLicense.ShowDialog();
                    _parentForm.isShowMessageValid = false;
                }
                return;
            }
            #endregion

            string confirmationMessage = null;
            List<int> rowIndexArray = new List<int>();
            foreach (DataGridViewCell selectedCell in gridLogs.SelectedCells)
            {
                rowIndexArray.Add(selectedCell.RowIndex);
            }
            rowIndexArray = rowIndexArray.Distinct().ToList();
            if (rowIndexArray.Count == 1) // Select only one item on grid view to delete
            {
                // A single row's confirmation names its log ID, read from the hidden ID cell.
                var cell = (DataGridViewTextBoxCell)gridLogs.Rows[rowIndexArray[0]].Cells["ID"];
                confirmationMessage = String.Format(KMResource.ConfirmDeleteItemID, cell.Value);
                if (MessageBox.Show(confirmationMessage, "Confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    LogService.Delete(Convert.ToInt32(cell.Value));
                    LoadDataToGridView();
                }
            }
            else if (rowIndexArray.Count > 1) // Select more than 1 item to delete
            {
                // Several rows are confirmed by count only, then deleted one ID at a time.
                confirmationMessage = String.Format(KMResource.ConfirmDeleteRows, rowIndexArray.Count);
                if (MessageBox.Show(confirmationMessage, "Confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    foreach (var rowIndex in rowIndexArray)
                    {
                        var cell = (DataGridViewTextBoxCell)gridLogs.Rows[rowIndex].Cells["ID"];
                        LogService.Delete(Convert.ToInt32(cell.Value));
                    }
                }
                // In the multi-row path the grid reloads even when the user cancels. The
                // single-row path reloads only after a delete.
                LoadDataToGridView();
            }
        }
        #endregion
        /// <summary>
        /// Expects an argument array in the order source, keyword, page number. A non-empty page is
        /// handed to bw_ProgressChanged through ReportProgress. An empty page instead triggers a
        /// full query that resets the page range, as in LoadDataToGridView.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] arguments = (object[])e.Argument;
            string sourceLog = (string)arguments[0];
            string searchKeyword = (string)arguments[1];
            decimal currentPage = (decimal)arguments[2];

            // Clears rows added by an earlier run, because bw_ProgressChanged appends rows rather
            // than rebinding.
            gridLogs.Rows.Clear();
            BackgroundWorker worker = (BackgroundWorker)sender;
            IList<Log> logs;
            if (sourceLog.ToLower().Equals("all"))
            {
                logs = LogService.GetLogs(String.Empty, searchKeyword, pageSize, currentPage);
            }
            else
            {
                logs = LogService.GetLogs(sourceLog, searchKeyword, pageSize, currentPage);
            }
            if (logs.Count > 0)
            {
                worker.ReportProgress(0, logs);
            }
            else
            {
                if (sourceLog.ToLower().Equals("all"))
                {
                    logs = LogService.GetLogs(String.Empty, searchKeyword);
                }
                else
                {
                    logs = LogService.GetLogs(sourceLog, searchKeyword);
                }
                if (logs.Count > 0)
                {
                    nbCurrentPage.Minimum = 1;
                    nbCurrentPage.Maximum = logs.Count / pageSize + 1;
                }
                else
                {
                    // With no matches both bounds become 0, unlike LoadDataToGridView, which sets
                    // Minimum and Value.
                    nbCurrentPage.Minimum = 0;
                    nbCurrentPage.Maximum = 0;
                }
            }
        }

        /// <summary>
        /// Adds one row per Log and picks Created Date with the same product-name rule as
        /// gridLogs_DataBindingComplete. The hidden date cells are not filled on this path.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                // The cast is to List<Log>, so UserState must be that concrete type for the loop
                // to run.
                IList<Log> logs = e.UserState as List<Log>;
                foreach (var log in logs)
                {
                    int rowAdded = gridLogs.Rows.Add();
                    gridLogs.Rows[rowAdded].Cells["ID"].Value = log.Id;
                    gridLogs.Rows[rowAdded].Cells["Source"].Value = log.Source;
                    gridLogs.Rows[rowAdded].Cells["Severity"].Value = log.Severity;
                    if (log.Source.StartsWith(KMResource.ProductName))
                    {
                        gridLogs.Rows[rowAdded].Cells["CreatedDate"].Value = log.KMCreatedDate;
                    }
                    else
                    {
                        gridLogs.Rows[rowAdded].Cells["CreatedDate"].Value = log.SPCreatedDate;
                    }
                    gridLogs.Rows[rowAdded].Cells["Message"].Value = log.Message;
                }
            }
        }

        /// <summary>
        /// Resizes once every row has been added, re-enables the page box, and lets header height
        /// fit the header text.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ResizeGrid(gridLogs);
            nbCurrentPage.Enabled = true;
            gridLogs.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            BackgroundWorker worker = (BackgroundWorker)sender;
            worker.CancelAsync();
        }

        private void gridLogs_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {

        }
    }
}
