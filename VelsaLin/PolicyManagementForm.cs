/*
 * Lists key policies in a read-only grid and lets the user create, edit and delete them through
 * the panel under the grid. The grid is bound to PolicyService.GetAll. A row click copies that
 * row's cells into the editor through ShowEditCellSelected and switches to Select mode. The three
 * buttons take their meaning from their Text, and UpdateStatusForm sets those labels and the
 * enabled controls for the current _formMode, so every handler that changes _formMode calls it
 * next. Saves and deletes check the license first, write through PolicyService, add an entry
 * through LogService and then rebind the grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;

namespace VelsaLin
{
    public partial class PolicyManagementForm : UserControl
    {
        #region Properties
        /// <summary>
        /// Created on first access if none exists. The two-argument constructor assigns its own
        /// service first, so the grid and saves use that instance.
        /// </summary>
        public PolicyService PolicyService
        {
            get
            {
                if (_policyService == null)
                    _policyService = new PolicyService();
                return _policyService;
            }
        }
        /// <summary>
        /// Created on first access; used here only to write an entry after each save or delete.
        /// </summary>
        public LogService LogService
        {
            get
            {
                if (_logService == null)
                    _logService = new LogService();
                return _logService;
            }
        }
        /// <summary>
        /// Id of the row that ShowEditCellSelected last copied into the editor; btnSecond_Click
        /// passes it to PolicyService.Update when saving an edit.
        /// </summary>
        public int CurrentEntityId { get; set; }
        /// <summary>
        /// InUse flag of that same row, passed back unchanged to Update so that editing a policy
        /// keeps its flag.
        /// </summary>
        public bool CurrentEntityInuse { get; set; }
        #endregion

        #region Fields
        /// <summary>
        /// Owner control whose isShowMessageValid and enableSelectTab flags this control sets;
        /// stays null when the parameterless constructor is used.
        /// </summary>
        private readonly DalroFenKM _objParent = null;
        /// <summary>
        /// Editing state read by UpdateStatusForm; starts as None, becomes New or Edit through the
        /// buttons and Select after a row click.
        /// </summary>
        private FormMode _formMode = FormMode.None;
        private LogService _logService;
        private PolicyService _policyService;
        #endregion

        /// <summary>
        /// Builds only the designer controls: cboKeyType gets no items and the grid is not bound.
        /// </summary>
        public PolicyManagementForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Sets up the editor for the licensed edition. Both branches end with "AES - 256 bits" as
        /// the last combo item. The Enterprise branch leaves out "None - 0 bit", calls
        /// ActionPolicyKeyDefault with Remove instead of Add, and sets a different grid height.
        /// </summary>
        public PolicyManagementForm(PolicyService policyService, DalroFenKM objParent)
        {
            _objParent = objParent;
            this.InitializeComponent();
            CPLicense cpLicense = new CPLicense();
            if (cpLicense.CurrentEdition == CPEdition.Enterprise)
            {
                policyService.ActionPolicyKeyDefault(ActionPolicy.Remove);
                this.pnlKeyPolicyProp.Visible = true;
                this.cboKeyType.Items.Add("Decrypt - 0 bit");
                this.cboKeyType.Items.Add("AES - 256 bits");
                // Selecting the last item makes "AES - 256 bits" the default, because it is added
                // last in both branches.
                this.cboKeyType.SelectedIndex = this.cboKeyType.Items.Count - 1;
                this.gridKeyList.Height = 445;
            }
            else
            {
                policyService.ActionPolicyKeyDefault(ActionPolicy.Add);
                this.pnlKeyPolicyProp.Visible = true;
                this.cboKeyType.Items.Add("None - 0 bit");
                this.cboKeyType.Items.Add("Decrypt - 0 bit");
                this.cboKeyType.Items.Add("AES - 256 bits");
                this.cboKeyType.SelectedIndex = this.cboKeyType.Items.Count - 1;
                this.gridKeyList.Height = 281;
            }
            // Set before LoadDataToGridView so that the PolicyService property returns this
            // instance instead of creating a new one.
            _policyService = policyService;
            // Must run before the grid is bound, so that only the designer columns, matched
            // through DataPropertyName, are used.
            this.SetupControlProperties();
            this.LoadDataToGridView();
        }

        private void LoadDataToGridView()
        {
            // Binding adds rows, which raises RowsAdded and resizes the columns; ClearSelection
            // stops the first row from appearing selected.
            this.gridKeyList.DataSource = this.PolicyService.GetAll();
            this.gridKeyList.ClearSelection();
        }

        private void ResizeGrid(DataGridView dataGrid)
        {
            // Sizes each visible column to its displayed cells; the hidden ID column is skipped.
            for (int i = 0; i < dataGrid.ColumnCount; i++)
            {
                if (dataGrid.Columns[i].Visible)
                    // Mono's GetPreferredWidth answers only the minimum width; the grid sizes the same way.
                    dataGrid.AutoResizeColumn(i, DataGridViewAutoSizeColumnMode.DisplayedCells);
            }
        }

        /// <summary>
        /// Set control property
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void SetupControlProperties()
        {
            this.gridKeyList.AutoGenerateColumns = false;
        }

        /// <summary>
        /// Load data to form
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void LoadDataToForm(Policy policy)
        {
            // Fills the editor from a Policy object; btnFirst_Click uses it to reset the fields
            // for a new policy.
            this.tbPolicyName.Text = policy.PolicyName;
            // The item text is built as Algorithm + " - " + KeyLength, e.g. "AES" and "256 bits"
            // give "AES - 256 bits", which matches an item added in the constructor.
            this.cboKeyType.SelectedItem = policy.Algorithm + " - " + policy.KeyLength;
            // DateTime.MinValue marks a policy that has not been saved yet, like the blank one
            // from btnFirst_Click, so only the "Created Date: " prefix is shown.
            this.lblKeyCreateDate.Text = "Created Date: " + (policy.CreatedDate == DateTime.MinValue ? string.Empty : (policy.CreatedDate).ToShortDateString());
            // NumericUpDown.Value throws if the number is outside the control's range, which is 0
            // to 10 here and 0 to 30 on the next line.
            this.nudKeyRotateInterval.Value = policy.ChangeEvery;
            this.nudKeepKeysFor.Value = policy.KeepOldKeys;
        }

        /// <summary>
        /// Handles the Click event of the KMPolicyManagement control.
        /// Action button New
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void btnFirst_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            // Every place in this code that sets this button's text sets it to "New", so this
            // branch runs on each click while the button is enabled.
            if (this.btnFirst.Text.Equals("New"))
            {
                this._formMode = FormMode.New;
                // A blank AES policy resets the fields; UpdateStatusForm in New mode then enables
                // them and selects the last combo item again.
                this.LoadDataToForm(new Policy()
                {
                    PolicyName = string.Empty,
                    Algorithm = "AES",
                    KeyLength = "256 bits",
                    CreatedDate = DateTime.MinValue,
                    ChangeEvery = 0,
                    KeepOldKeys = 0
                });
                this.UpdateStatusForm();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles the Click event of the KMPolicyManagement control.
        /// Action button Save / Edit
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void btnSecond_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            // The same button means Save in New and Edit modes and Edit in Select mode; the text
            // set by UpdateStatusForm decides which branch runs.
            if (this.btnSecond.Text.Equals("Save"))
            {
                // check license status here
                CPLicense cpLicense = new CPLicense();

                if (!cpLicense.IsValid())
                {
                    MessageLicense msgLicenseForm = new MessageLicense(StringExtension.Convert2EscapeCharacter(KMResource.WarningLicenseValid), KMResource.LinkContact);
                    // The parent's flag is held true while the dialog is open, and the dialog is
                    // shown only when the flag is false, so two license dialogs are not stacked.
                    if (!this._objParent.isShowMessageValid)
                    {
                        this._objParent.isShowMessageValid = true;
                        msgLicenseForm.ShowDialog();
                        this._objParent.isShowMessageValid = false;
                    }
                    return;
                }


                // Trimming also rejects a name made only of spaces; the name is still saved as
                // typed, without trimming.
                if (string.IsNullOrEmpty(this.tbPolicyName.Text.Trim()))
                {
                    MessageBox.Show(KMResource.PolicyRequired);
                    this.tbPolicyName.Focus();
                    return;
                }
                // Keeping old keys requires rotation: rotate 0 with keep 2 is rejected, while
                // rotate 0 with keep 0 and rotate 1 with keep 0 both pass.
                if (this.nudKeyRotateInterval.Value == 0 && this.nudKeepKeysFor.Value > 0)
                {
                    MessageBox.Show(KMResource.ValidateKeepOldKey);
                    return;
                }

                // The combo text must keep the form "Algorithm - KeyLength". For "AES - 256 bits",
                // IndexOf(" - ") is 3, so this yields "AES" and the next line starts at 3 + 3 = 6,
                // giving "256 bits".
                string algorithm = this.cboKeyType.SelectedItem.ToString().Substring(0, this.cboKeyType.SelectedItem.ToString().IndexOf(" - "));
                string policyKeyLength = this.cboKeyType.SelectedItem.ToString().Substring(this.cboKeyType.SelectedItem.ToString().IndexOf(" - ") + 3);
                // These ints are passed to Update; the Insert call below reads the controls again
                // itself.
                int iKeyRotateInterval = (int)this.nudKeyRotateInterval.Value;
                int iKeepKeysFor = (int)this.nudKeepKeysFor.Value;

                // Checks for a duplicate name among the rows now in the grid, comparing lowercase
                // trimmed text, so "Gold " and "gold" count as the same name. The loop stops at
                // the first match.
                bool isExist = false;
                for (int i = 0; i < this.gridKeyList.RowCount; i++)
                {
                    // In any mode but Edit, any row with the same name is a duplicate.
                    if (_formMode != FormMode.Edit)
                        isExist = this.gridKeyList.Rows[i].Cells["PolicyName"].Value.ToString().ToLower().Trim() == this.tbPolicyName.Text.ToLower().Trim();
                    else
                    {
                        // In Edit mode CurrentRow is the row being edited. A match counts only if
                        // the name was changed, so saving an edit under its own name passes.
                        string currentPolicyName = this.gridKeyList.CurrentRow.Cells["PolicyName"].Value.ToString();
                        isExist = currentPolicyName.ToLower().Trim() != this.tbPolicyName.Text.ToLower().Trim() && this.tbPolicyName.Text.ToLower().Trim() == this.gridKeyList.Rows[i].Cells["PolicyName"].Value.ToString().ToLower().Trim();
                    }

                    if (isExist)
                        break;
                }
                if (isExist)
                {
                    MessageBox.Show(KMResource.PolicyExist, KMResource.ProductName);
                    this.tbPolicyName.Focus();
                    return;
                }
                string txtLog;
                // Any other mode goes to Update; Save is enabled only in New mode and in
                // UpdateStatusForm's default branch, which covers Edit.
                if (_formMode == FormMode.New)
                {
                    this.PolicyService.Insert(this.tbPolicyName.Text, algorithm, policyKeyLength, (int)this.nudKeyRotateInterval.Value, (int)this.nudKeepKeysFor.Value);
                    // The log shows the combo text, e.g. "AES - 256 bits", rather than the split
                    // algorithm.
                    txtLog = string.Format("User: {0}\t Request: Created Policy\t Object: {1}\t Algorithm: {2}\t Change Keys every: {3}\t Keep old keys for: {4}",
                                VelsaLin.Security.KMContext.Current.CurrentUser.Name,
                                this.tbPolicyName.Text,
                                this.cboKeyType.SelectedItem,
                                this.nudKeyRotateInterval.Value,
                                this.nudKeepKeysFor.Value
                            );
                }
                else
                {
                    // The fields of the returned policy are logged under "Before Object", and the
                    // control values under "After Object".
                    var currentPolicy = this.PolicyService.Update(this.CurrentEntityId, this.tbPolicyName.Text, algorithm, CurrentEntityInuse, policyKeyLength, iKeyRotateInterval, iKeepKeysFor);

                    txtLog = string.Format("User: {0}\t Request: Edit Policy\t (Before Object: {1}\t Algorithm: {2}\t Change Keys every: {3}\t Keep old keys for: {4})\t (After Object: {5}\t Algorithm: {6}\t Change Keys every: {7}\t Keep old keys for: {8})",
                                VelsaLin.Security.KMContext.Current.CurrentUser.Name,
                                currentPolicy.PolicyName,
                                currentPolicy.Algorithm,
                                currentPolicy.ChangeEvery,
                                currentPolicy.KeepOldKeys,
                                this.tbPolicyName.Text,
                                algorithm,
                                this.nudKeyRotateInterval.Value,
                                this.nudKeepKeysFor.Value
                            );
                }
                // Writes one Informational entry under the product and console names, and only
                // after the insert or update call returns.
                this.LogService.Insert(
                                        KMResource.ProductName,
                                        "Application",
                                        KMResource.ConsoleName,
                                        Severity.Informational.ToString(),
                                        DateTime.Now,
                                        txtLog
                                        );
                // Rebinding shows the saved row. Returning to None then clears the editor and
                // unlocks the grid and the parent's tab.
                this.LoadDataToGridView();
                this._formMode = FormMode.None;
                this.UpdateStatusForm();
            }
            else if (btnSecond.Text.Equals("Edit"))
            {
                // Edit mode, through UpdateStatusForm's default branch, enables the name and
                // number fields but keeps cboKeyType disabled, so the algorithm cannot be changed
                // by editing.
                this._formMode = FormMode.Edit;
                this.UpdateStatusForm();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles the Click event of the KMPolicyManagement control.
        /// Action button Cancel
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void btnThird_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (this.btnThird.Text.Equals("Cancel"))
            {
                // Drops a pending New or Edit; UpdateStatusForm clears the fields and restores the
                // grid.
                this._formMode = FormMode.None;
                this.gridKeyList.ClearSelection();
                this.UpdateStatusForm();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles the CellClick event of the KMPolicyManagement control.
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void OnPolicyGridViewCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A RowIndex of -1 means a click on the column header row.
            Cursor.Current = Cursors.WaitCursor;
            // if click on header
            if (e.RowIndex == -1)
            {
                return;
            }

            // if click on Delete column then delete key
            if (e.ColumnIndex != -1 && gridKeyList.Columns[e.ColumnIndex].Name == "Delete")
            {
                // check license status here
                CPLicense cpLicense = new CPLicense();

                // Deleting needs a valid license, the same as saving; the dialog guard works as in
                // btnSecond_Click.
                if (!cpLicense.IsValid())
                {
                    MessageLicense msgLicenseForm = new MessageLicense(StringExtension.Convert2EscapeCharacter(KMResource.WarningLicenseValid), KMResource.LinkContact);
                    if (!this._objParent.isShowMessageValid)
                    {
                        this._objParent.isShowMessageValid = true;
                        msgLicenseForm.ShowDialog();
                        this._objParent.isShowMessageValid = false;
                    }
                    return;
                }
                // Cells are looked up by the designer column Names. The InUse cell is cast to
                // DataGridViewCheckBoxCell, so that column's cells must be of that type or derive
                // from it.
                DataGridViewTextBoxCell cID = (DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["ID"];
                DataGridViewTextBoxCell cPolicy = (DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["PolicyName"];
                DataGridViewCheckBoxCell cIsUse = (DataGridViewCheckBoxCell)gridKeyList.Rows[e.RowIndex].Cells["InUse"];
                DataGridViewTextBoxCell cAlgorithm = (DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["Algorithm"];
                DataGridViewTextBoxCell cChangeEvery = (DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["ChangeEvery"];
                DataGridViewTextBoxCell cKeepOldKeys = (DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["KeepOldKeys"];


                // An in-use policy is not deleted; the message is shown and the row is loaded into
                // the editor instead.
                if (!Convert.ToBoolean(cIsUse.Value))
                {
                    string strNamePolicy = (string)cPolicy.Value;
                    // Rows named "None" or "Decrypt" are never deleted; clicking their Delete cell
                    // shows no message and leaves the editor as it was.
                    if (strNamePolicy != "None" && strNamePolicy != "Decrypt")
                    {
                        if (MessageBox.Show(string.Format(KMResource.ConfirmDeletePolicy, cPolicy.Value), "Delete confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // The hidden ID cell holds the bound id, converted here to int for the
                            // service.
                            this.PolicyService.Delete(Convert.ToInt32(cID.Value));
                            // Values for the log come from the clicked row's cells, which were
                            // read before the grid is rebound.
                            string txtLog = string.Format("User: {0}\t Request: Delete Policy\t Object: {1}\t Algorithm: {2}\t Change Every: {3}\t Keep Key For: {4}",
                                            VelsaLin.Security.KMContext.Current.CurrentUser.Name,
                                            cPolicy.Value,
                                            cAlgorithm.Value,
                                            cChangeEvery.Value,
                                            cKeepOldKeys.Value
                                       );
                            this.LogService.Insert(
                                                    KMResource.ProductName,
                                                    "Application",
                                                    KMResource.ConsoleName,
                                                    Severity.Informational.ToString(),
                                                    DateTime.Now,
                                                    txtLog
                                                    );
                            this.LoadDataToGridView();
                            // Returning to None clears the editor, because the deleted row may
                            // have been loaded into it.
                            this._formMode = FormMode.None;
                            this.UpdateStatusForm();
                            this.LoadDataToGridView();
                        }
                        else
                        {
                            // Answering No loads the row into the editor, as a click on any other
                            // cell would.
                            ShowEditCellSelected(e);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(KMResource.PolicyInUse);
                    ShowEditCellSelected(e);
                }
            }
            else
            {
                // A click on any other cell loads the row; both branches call
                // ShowEditCellSelected.
                string policyName = (string)((DataGridViewTextBoxCell)gridKeyList.Rows[e.RowIndex].Cells["PolicyName"]).Value;
                if (policyName != "None" && policyName != "Decrypt")
                {
                    ShowEditCellSelected(e);
                }
                else
                {
                    // For the "None" and "Decrypt" rows the buttons are set back after loading, so
                    // Edit is disabled and the row can only be viewed, while New stays available.
                    ShowEditCellSelected(e);
                    this.btnFirst.Text = "New";
                    this.btnFirst.Enabled = true;
                    this.btnSecond.Text = "Save";
                    this.btnSecond.Enabled = false;
                    this.btnThird.Text = "Cancel";
                    this.btnThird.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Copies the clicked row into the editor and the CurrentEntity properties, then switches
        /// to Select mode. Algorithm "AES" and KeyLength "256 bits" become the combo item "AES -
        /// 256 bits".
        /// </summary>
        private void ShowEditCellSelected(DataGridViewCellEventArgs e)
        {
            string selectedAlgorithm = gridKeyList.Rows[e.RowIndex].Cells["Algorithm"].Value.ToString();
            this.CurrentEntityId = Convert.ToInt32(gridKeyList.Rows[e.RowIndex].Cells["ID"].Value);
            this.CurrentEntityInuse = Convert.ToBoolean(gridKeyList.Rows[e.RowIndex].Cells["InUse"].Value);
            this.tbPolicyName.Text = gridKeyList.Rows[e.RowIndex].Cells["PolicyName"].Value.ToString();
            this.cboKeyType.SelectedItem = selectedAlgorithm + " - " + gridKeyList.Rows[e.RowIndex].Cells["KeyLength"].Value;
            // Cell values are converted to decimal for NumericUpDown, which throws if a value is
            // outside 0 to 10 here or 0 to 30 on the next line.
            this.nudKeyRotateInterval.Value = Convert.ToDecimal(gridKeyList.Rows[e.RowIndex].Cells["ChangeEvery"].Value);
            this.nudKeepKeysFor.Value = Convert.ToDecimal(gridKeyList.Rows[e.RowIndex].Cells["KeepOldKeys"].Value);
            this.lblKeyCreateDate.Text = "Created Date: " + Convert.ToDateTime(gridKeyList.Rows[e.RowIndex].Cells["CreatedDate"].Value).ToShortDateString();

            _formMode = FormMode.Select;
            this.UpdateStatusForm();

            // Resets the wait cursor set by the click handler that called this method.
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Resizes columns to fit their content each time rows are added, including the rows added
        /// when the grid is rebound.
        /// </summary>
        private void gridKeyList_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            this.ResizeGrid(this.gridKeyList);
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Resizes columns again after rows are removed, so widths follow the remaining content.
        /// </summary>
        private void gridKeyList_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            this.ResizeGrid(this.gridKeyList);
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles the Load event of the KMPolicyManagement control.
        /// <para>Form: KMPolicyManagement</para>
        /// </summary>
        private void PolicyManagementForm_Load(object sender, EventArgs e)
        {
            // Sets the same starting state as None mode, but leaves the field values and the
            // parent's flag unchanged.
            Cursor.Current = Cursors.WaitCursor;
            this.ResizeGrid(this.gridKeyList);
            this.tbPolicyName.Enabled = false;
            this.cboKeyType.Enabled = false;
            this.nudKeepKeysFor.Enabled = false;
            this.nudKeyRotateInterval.Enabled = false;
            this.btnFirst.Enabled = true;
            this.btnThird.Enabled = false;
            this.btnSecond.Enabled = false;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Maps _formMode to enabled controls and button labels. Together with the reset in
        /// OnPolicyGridViewCellClick, it sets the labels that the click handlers test.
        /// </summary>
        private void UpdateStatusForm()
        {
            switch (this._formMode)
            {
                // None: clears the fields, unlocks the grid and the parent's tab, and enables only
                // New.
                case FormMode.None:
                    {
                        // The parent's enableSelectTab is true in None and Select modes and false
                        // while a New or Edit is pending.
                        if (_objParent != null)
                            _objParent.enableSelectTab = true;

                        this.tbPolicyName.Text = "";
                        this.gridKeyList.Enabled = true;
                        this.tbPolicyName.Enabled = false;
                        this.cboKeyType.Enabled = false;
                        this.nudKeepKeysFor.Value = 0;
                        this.nudKeepKeysFor.Enabled = false;
                        this.nudKeyRotateInterval.Value = 0;
                        this.nudKeyRotateInterval.Enabled = false;
                        this.lblKeyAlgorithm.Visible = true;
                        this.cboKeyType.Visible = true;
                        this.cboKeyType.SelectedIndex = cboKeyType.Items.Count - 1;
                        this.btnFirst.Text = "New";
                        this.btnFirst.Enabled = true;
                        this.btnSecond.Text = "Save";
                        this.btnSecond.Enabled = false;
                        this.btnThird.Text = "Cancel";
                        this.btnThird.Enabled = false;
                        break;
                    }
                // New: the grid stays locked until Save or Cancel; Save and Cancel are enabled.
                case FormMode.New:
                    {
                        if (_objParent != null)
                            _objParent.enableSelectTab = false;

                        this.gridKeyList.Enabled = false;
                        this.tbPolicyName.Enabled = true;
                        // Focus is set after the text box is enabled, because a disabled control
                        // cannot take focus.
                        this.tbPolicyName.Focus();
                        this.cboKeyType.Enabled = true;
                        this.nudKeepKeysFor.Enabled = true;
                        this.nudKeyRotateInterval.Enabled = true;
                        this.lblKeyAlgorithm.Visible = true;
                        this.cboKeyType.Visible = true;
                        this.cboKeyType.SelectedIndex = cboKeyType.Items.Count - 1;
                        this.btnFirst.Text = "New";
                        this.btnFirst.Enabled = false;
                        this.btnSecond.Text = "Save";
                        this.btnSecond.Enabled = true;
                        this.btnThird.Text = "Cancel";
                        this.btnThird.Enabled = true;
                        break;
                    }
                // Select: the fields are read-only and the second button becomes Edit, which
                // btnSecond_Click turns into Edit mode.
                case FormMode.Select:
                    {
                        if (_objParent != null)
                            _objParent.enableSelectTab = true;

                        this.gridKeyList.Enabled = true;
                        this.tbPolicyName.Enabled = false;
                        this.cboKeyType.Enabled = false;
                        this.nudKeepKeysFor.Enabled = false;
                        this.nudKeyRotateInterval.Enabled = false;
                        this.lblKeyAlgorithm.Visible = true;
                        this.cboKeyType.Visible = true;
                        this.btnFirst.Text = "New";
                        this.btnFirst.Enabled = true;
                        this.btnSecond.Text = "Edit";
                        this.btnSecond.Enabled = true;
                        this.btnThird.Text = "Cancel";
                        this.btnThird.Enabled = false;
                        break;
                    }
                // Runs for Edit and any other mode. Like New, except the algorithm combo stays
                // disabled and the field values are not reset.
                default:
                    {
                        if (_objParent != null)
                            _objParent.enableSelectTab = false;

                        this.gridKeyList.Enabled = false;
                        this.tbPolicyName.Enabled = true;
                        this.cboKeyType.Enabled = false;
                        this.nudKeepKeysFor.Enabled = true;
                        this.nudKeyRotateInterval.Enabled = true;
                        this.lblKeyAlgorithm.Visible = true;
                        this.cboKeyType.Visible = true;
                        this.btnFirst.Text = "New";
                        this.btnFirst.Enabled = false;
                        this.btnSecond.Text = "Save";
                        this.btnSecond.Enabled = true;
                        this.btnThird.Text = "Cancel";
                        this.btnThird.Enabled = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Pressing Enter in a field acts as a click on the Save/Edit button. PerformClick does
        /// nothing while that button is disabled.
        /// </summary>
        private void tbPolicyName_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.KeyData.Equals(Keys.Enter))
            {
                this.btnSecond.PerformClick();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Enter in the algorithm combo submits the form, the same as in the name field.
        /// </summary>
        private void cboKeyType_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.KeyData.Equals(Keys.Enter))
            {
                this.btnSecond.PerformClick();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Enter in the rotation field submits the form, the same as in the name field.
        /// </summary>
        private void nudKeyRotateInterval_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.KeyData.Equals(Keys.Enter))
            {
                this.btnSecond.PerformClick();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Enter in the retention field submits the form, the same as in the name field.
        /// </summary>
        private void nudKeepKeysFor_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.KeyData.Equals(Keys.Enter))
            {
                this.btnSecond.PerformClick();
            }
            Cursor.Current = Cursors.Default;
        }

        private void OnPolicyCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (this.gridKeyList.Columns["InUse"].Index == e.ColumnIndex && e.RowIndex >= 0)
            {
                Rectangle borderRect = e.CellBounds;

                borderRect = new Rectangle(
                     borderRect.X + 1,
                     e.CellBounds.Y + 1,
                     e.CellBounds.Width - 4,
                     e.CellBounds.Height - 4);

                using (Brush gridBrush = new SolidBrush(this.gridKeyList.GridColor), backColorBrush = new SolidBrush(e.CellStyle.BackColor))
                using (Pen gridLinePen = new Pen(gridBrush))
                {
                    // Erase the cell.
                    e.Graphics.FillRectangle(backColorBrush, e.CellBounds);

                    // Draw the grid lines (only the right and bottom lines;
                    // DataGridView takes care of the others).
                    e.Graphics.DrawLine(gridLinePen, e.CellBounds.Left,
                        e.CellBounds.Bottom - 1, e.CellBounds.Right - 1,
                        e.CellBounds.Bottom - 1);
                    e.Graphics.DrawLine(gridLinePen, e.CellBounds.Right - 1,
                        e.CellBounds.Top, e.CellBounds.Right - 1,
                        e.CellBounds.Bottom);

                    // Draw the border and the text
                    e.Graphics.DrawRectangle(Pens.Blue, borderRect);
                    if (e.Value != null)
                    {
                        e.Graphics.DrawString(e.Value.ToString(), e.CellStyle.Font,
                            Brushes.Crimson, e.CellBounds.X + 2,
                            e.CellBounds.Y + 2, StringFormat.GenericDefault);
                    }
                    e.Handled = true;
                }
            }
        }
    }
}
