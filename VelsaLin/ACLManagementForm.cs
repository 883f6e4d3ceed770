/*
 * Lists access-control policies in a grid and edits one policy at a time in a bottom panel. The
 * constructor adds the built-in policies for the standalone edition, then binds the grid to
 * AccessListService.GetAll. The whole form is driven by _formMode: grid clicks set Select,
 * btnFirst sets New, btnSecond switches from Select to Edit and saves in New or Edit, and btnThird
 * cancels. UpdateStatusForm turns each mode into the enabled state of the inputs and buttons. A
 * user list chosen in the CreateACL dialog is held in _acl until a save or a cancel drops it, and
 * each save or delete writes an informational log entry.
 */
#region NameSpaces

using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using VelsaLin;
using DalroFen.Utils;
using VelsaLin.Model;
using DalroFen.Utils.XmlServices;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Log;
using System.Security.Cryptography;
using DalroFen.Utils.Resources;
using VelsaLin.Security;
using DalroFen.Utils.CPEncryptionFiles;

#endregion NameSpaces

namespace VelsaLin
{
    public partial class ACLManagementForm : UserControl
    {
        #region Fields

        /// <summary>
        /// Parent window. Its isShowMessageValid flag keeps a second license warning from opening
        /// while one is shown, and its enableSelectTab flag is turned off during New and Edit.
        /// UpdateStatusForm checks it for null, but the license-warning paths read it without a
        /// check, so those paths need a parent.
        /// </summary>
        private readonly DalroFenKM _objParent;
        /// <summary>
        /// Set from the constructor argument. If that argument is null, the AccessListService
        /// property creates a service the first time it is read.
        /// </summary>
        private AccessListService _accessListService;
        /// <summary>
        /// Set by the button and grid handlers. UpdateStatusForm reads it to choose what to enable,
        /// and btnSecond_Click reads it to choose between insert and update and to pick the
        /// duplicate-name rule.
        /// </summary>
        private FormMode _formMode;
        /// <summary>
        /// Created on first use by the LogService property.
        /// </summary>
        private LogService _logService;
        /// <summary>
        /// Policy returned by a confirmed CreateACL dialog. When it is non-null, a user selection
        /// is pending, and the next Save of a "Specify Users" policy persists it instead of calling
        /// Insert or Update.
        /// </summary>
        private AccessControlList _acl;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// All setup happens here, before the control is shown: layout that depends on the license,
        /// grid settings, and then the first data load. The Load handler runs later and sets the
        /// inputs to their idle state.
        /// </summary>
        public ACLManagementForm(AccessListService accessListService, DalroFenKM objParent)
        {
            _objParent = objParent;
            InitializeComponent();

            _accessListService = accessListService;

            // When the license is not valid, neither branch runs, so no built-in policies are
            // added and the panel keeps its designer settings.
            var license = new CPLicense();
            if (license.IsValid())
            {
                if (license.CurrentEdition == CPEdition.StandAlone)
                {
                    // The standalone edition needs the two built-in policies. They are looked up
                    // by name and created with InclusionPolicy if absent, so this runs on every
                    // construction without adding duplicates.
                    if (!AccessListService.Exist("None"))
                        AccessListService.Insert("None",
                            AccessControlListType.None, AccessControlPolicyType.InclusionPolicy);

                    if (!AccessListService.Exist("Block Admins"))
                        AccessListService.Insert("Block Admins",
                            AccessControlListType.BlockAdmins, AccessControlPolicyType.InclusionPolicy);

                    pnlACL.Visible = true;
                    gridACLList.Dock = DockStyle.Fill;
                    gridACLList.Height = 445;
                }
                else
                {
                    // Outside the standalone edition the "Specify Users" option and its user
                    // button are also made visible.
                    gridACLList.Dock = DockStyle.Fill;
                    gridACLList.Height = 281;
                    pnlACL.Visible = true;
                    rdoByUser.Visible = true;
                    btnUsers.Visible = true;
                }
            }

            // AutoGenerateColumns has to be off before LoadDataToGridView sets DataSource.
            // Otherwise the grid would add its own columns next to the designer columns, which
            // bind by DataPropertyName.
            SetupControlProperties();            
            LoadDataToGridView();
        }

        #endregion Constructor

        #region Function

        /// <summary>
        /// Rebinding replaces the whole list. ClearSelection is needed because the panel is filled
        /// only through OnCellClick, so a row highlighted by the grid alone would not match what
        /// the panel shows.
        /// </summary>
        private void LoadDataToGridView()
        {
            gridACLList.DataSource = AccessListService.GetAll();
            gridACLList.ClearSelection();
        }

        /// <summary>
        /// Runs on load and on every RowsAdded or RowsRemoved event, so each rebind resizes the
        /// columns again. Hidden columns such as ID are skipped.
        /// </summary>
        private void ResizeGrid(DataGridView dataGrid)
        {
            for (int i = 0; i < dataGrid.ColumnCount; i++)
                if (dataGrid.Columns[i].Visible)
                    // Mono's GetPreferredWidth answers only the minimum width; the grid sizes the same way.
                    dataGrid.AutoResizeColumn(i, DataGridViewAutoSizeColumnMode.DisplayedCells);
        }        

        private void SetupControlProperties()
        {
            gridACLList.AutoGenerateColumns = false;
        }

        /// <summary>
        /// A CreatedDate of DateTime.MinValue, as in the blank policy from btnFirst_Click, shows an
        /// empty date instead of the minimum date. Each radio button is set by its own equality
        /// test, so exactly one is checked for the three known types.
        /// </summary>
        private void LoadDataToForm(AccessList accessList)
        {
            tbAccessListName.Text = accessList.Name;
            lblACLDateCreated.Text = "Created Date: " + (accessList.CreatedDate == DateTime.MinValue ? string.Empty : accessList.CreatedDate.ToShortDateString());
            rdoNone.Checked = accessList.Type == AccessControlListType.None;
            rdoBlockAdmins.Checked = accessList.Type == AccessControlListType.BlockAdmins;
            rdoByUser.Checked = accessList.Type == AccessControlListType.SpecifyUsers;            
        }

        #endregion Function

        #region Event

        /// <summary>
        /// UpdateStatusForm always sets this caption to "New", so the branch runs whenever the
        /// button is enabled. It loads a blank None policy into the panel, and New mode then
        /// disables the grid and enables the inputs.
        /// </summary>
        private void btnFirst_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (btnFirst.Text == "New")
            {
                _formMode = FormMode.New;

                LoadDataToForm(new AccessList
                {
                    Name = string.Empty,
                    Type = AccessControlListType.None
                });

                UpdateStatusForm();                
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// The button has two roles, chosen by the caption UpdateStatusForm gave it. "Edit" only
        /// switches to Edit mode. "Save" runs checks in order: license validity, edition against
        /// "Specify Users", a non-blank name, then a unique name. Any failed check returns with
        /// nothing stored and the mode unchanged.
        /// </summary>
        private void btnSecond_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (btnSecond.Text == "Save")
            {
                CPLicense License = new CPLicense();
                if (!License.IsValid())
                {
                    MessageLicense frmToolRestrictionTypeDetail = new MessageLicense(KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                    // The dialog opens only if no other license warning is open. The method
                    // returns in either case.
                    if (!_objParent.isShowMessageValid)
                    {
                        _objParent.isShowMessageValid = true;
                        frmToolRestrictionTypeDetail.ShowDialog();
                        _objParent.isShowMessageValid = false;
                    }
                    return;
                }
                else if (License.CurrentEdition == CPEdition.StandAlone && rdoByUser.Checked)
                {
                    // The standalone edition refuses to save a "Specify Users" policy, even though
                    // the dialog may already have been used.
                    MessageLicense frmToolRestrictionTypeDetail = new MessageLicense(KMResource.WarningLincenseStandAlone.Convert2EscapeCharacter(), KMResource.LinkContact);
                    if (!_objParent.isShowMessageValid)
                    {
                        _objParent.isShowMessageValid = true;
                        frmToolRestrictionTypeDetail.ShowDialog();
                        _objParent.isShowMessageValid = false;
                    }
                    return;
                }

                // A name made only of whitespace counts as empty. The name that is stored is not
                // trimmed.
                if (tbAccessListName.Text.Trim() == "")
                {
                    MessageBox.Show(KMResource.ACLPolicyRequired);
                    tbAccessListName.Focus();
                    return;
                }

                // Uniqueness is checked only against the rows the grid shows, ignoring case and
                // surrounding spaces. For example, " block admins " clashes with an existing
                // "Block Admins" row.
                bool isExist = false;

                for (int i=0; i<gridACLList.RowCount; i++)
                {
                    if (_formMode == FormMode.New)
                    {
                        // In New mode any row with the same name is a clash.
                        isExist = gridACLList.Rows[i].Cells["PolicyName"].Value.ToString().ToLower().Trim() == tbAccessListName.Text.ToLower().Trim();
                    }
                    else if (_formMode == FormMode.Edit)
                    {
                        // In Edit mode the current row is the policy being edited, because the
                        // grid is disabled during Edit. A clash needs both a changed name and
                        // another row with that name. For example, renaming "Alpha" to "alpha"
                        // gives originName equal to the new name after lowering, so isExist stays
                        // false.
                        string originName = gridACLList.CurrentRow.Cells["PolicyName"].Value.ToString();
                        isExist = originName.ToLower().Trim() != tbAccessListName.Text.ToLower().Trim() && tbAccessListName.Text.ToLower().Trim() == gridACLList.Rows[i].Cells["PolicyName"].Value.ToString().ToLower().Trim();
                    }

                    // isExist is overwritten on every pass, so without the break a later row that
                    // does not match would reset a found clash to false.
                    if (isExist) break;
                }

                if (isExist)
                {
                    MessageBox.Show(KMResource.ACLPolicyExist, KMResource.ProductName);
                    tbAccessListName.Focus();
                    return;
                }

                // With neither of the other two buttons checked, the type stays None.
                AccessControlListType type = AccessControlListType.None;

                if (rdoBlockAdmins.Checked)
                    type = AccessControlListType.BlockAdmins;
                else if (rdoByUser.Checked)
                    type = AccessControlListType.SpecifyUsers;

                string logMessage;

                if (_formMode == FormMode.New)
                {
                    // A "Specify Users" policy is stored through _acl only if the user dialog has
                    // returned OK. Otherwise the service inserts it with InclusionPolicy and no user
                    // list.
                    if (type == AccessControlListType.SpecifyUsers && _acl != null)
                    {                                               
                        // The name in the text box replaces whatever name the dialog stored before
                        // PersistChanges writes the policy and its users.
                        _acl.Name = tbAccessListName.Text;
                        _acl.PersistChanges();

                        logMessage = string.Format("User: {0}\t Request: Created Policy\t Object: {1}\t Type: {2}\t Policy Type: {3}\t User Source Type: {4}",
                                    KMContext.Current.CurrentUser.Name, tbAccessListName.Text, type, _acl.PolicyType, _acl.UserSourceType);
                        _acl = null;
                    }
                    else
                    {
                        // Every other New save is inserted with InclusionPolicy: None, Block
                        // Admins, or "Specify Users" without a confirmed dialog.
                        AccessListService.Insert(tbAccessListName.Text, type, AccessControlPolicyType.InclusionPolicy);
                        logMessage = string.Format("User: {0}\t Request: Created Policy\t Object: {1}\t Type: {2}", KMContext.Current.CurrentUser.Name, tbAccessListName.Text, type);
                    }

                    LogService.Insert(KMResource.ProductName, "Application",
                                KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now, logMessage);
                }
                else if (_formMode == FormMode.Edit)
                {
                    // The first group of values in the log comes from the AccessList that
                    // PersistChanges returns. The longer format, with Inclusion and
                    // UserSourceType, is used only when that result is "Specify Users".
                    if (type == AccessControlListType.SpecifyUsers && _acl != null)
                    {
                        _acl.Name = tbAccessListName.Text;
                        AccessList acl = _acl.PersistChanges();

                        if (acl.Type == AccessControlListType.SpecifyUsers)
                        {
                            logMessage = string.Format("User: {0}\t Request: Edit ACL Policy\t (Before Object: {1}\t Type: {2}\t Policy Type: {3}\t User Source Type: {4})\t (After Object: {5}\t Type: {6}\t Policy Type: {7}\t User Source Type: {8})",
                                KMContext.Current.CurrentUser.Name, acl.Name, acl.Type, acl.Inclusion, acl.UserSourceType, tbAccessListName.Text, type, _acl.PolicyType, _acl.UserSourceType);
                        }
                        else
                        {
                            logMessage = string.Format("User: {0}\t Request: Edit ACL Policy\t (Before Object: {1}\t Type: {2})\t (After Object: {3}\t Type: {4}\t Policy Type: {5}\t User Source Type: {6})",
                                KMContext.Current.CurrentUser.Name, acl.Name, acl.Type, tbAccessListName.Text, type, _acl.PolicyType, _acl.UserSourceType);
                        }
                        _acl = null;
                    }   
                    else
                    {
                        // With no pending dialog result, the update targets CurrentEntityId, which
                        // ShowEditCellSelected set when the row was clicked. The returned
                        // AccessList supplies the first group of values in the log.
                        AccessList accessList = AccessListService.Update(CurrentEntityId, tbAccessListName.Text, type);
                        logMessage = string.Format("User: {0}\t Request: Edit ACL Policy\t (Before Object: {1}\t Type: {2})\t (After object: {3}\t Type: {4})",
                            KMContext.Current.CurrentUser.Name, accessList.Name, accessList.Type, tbAccessListName.Text, type);
                    }

                    LogService.Insert(KMResource.ProductName, "Application",
                                    KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now, logMessage);
                }

                // Any pending user selection ends with this save, whatever type was saved. The
                // grid is reloaded before the mode returns to None, which clears the inputs and
                // re-enables the grid.
                _acl = null;
                LoadDataToGridView();
                _formMode = FormMode.None;
                UpdateStatusForm();                
            }
            else if (btnSecond.Text == "Edit")
            {
                // Edit mode enables the inputs and disables the grid, so CurrentEntityId and the
                // current row cannot change before the save.
                _formMode = FormMode.Edit;
                UpdateStatusForm();
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Needs a valid license and a non-blank name. Only a confirmed dialog replaces _acl, so
        /// cancelling the dialog keeps any earlier pending selection.
        /// </summary>
        private void OnSelectUser(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            CPLicense License = new CPLicense();
            if (!License.IsValid())
            {
                MessageLicense frmToolRestrictionTypeDetail = new MessageLicense(KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                if (!_objParent.isShowMessageValid)
                {
                    _objParent.isShowMessageValid = true;
                    frmToolRestrictionTypeDetail.ShowDialog();
                    _objParent.isShowMessageValid = false;
                }
                return;
            }

            if (tbAccessListName.Text.Trim() == "")
            {
                MessageBox.Show(KMResource.RequriedEnterACLPolicyName, KMResource.ProductName);
                tbAccessListName.Focus();
                return;
            }

            CreateACL aclForm;

            // A pending selection is reopened so further changes build on it. In New mode with
            // nothing pending, the dialog starts empty. Otherwise, in Edit mode, the dialog loads
            // the stored policy by the ID in the grid's current row.
            if (_acl != null)
            {
                aclForm = new CreateACL(_acl);                
            }
            else if (_formMode == FormMode.New)
            {
                aclForm = new CreateACL();
            }
            else
            {
                aclForm = new CreateACL(Convert.ToInt32(gridACLList.CurrentRow.Cells["ID"].Value));                
            }
            
            aclForm.ShowDialog();

            if(aclForm.isOk) 
            {                
                _acl = aclForm.ACL;
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Header clicks (RowIndex -1) are ignored. A click in the Delete image column tries to
        /// delete the policy. Any other cell, a declined confirmation, or an in-use policy falls
        /// through to ShowEditCellSelected, which fills the panel and enters Select mode.
        /// </summary>
        private void OnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (e.RowIndex == -1)
            {
                Cursor.Current = Cursors.Default;
                return;
            }

            // ColumnIndex -1 is the row header, and a click there selects the row like any other
            // cell.
            if (e.ColumnIndex != -1 && gridACLList.Columns[e.ColumnIndex].Name == "Delete")
            {
                CPLicense License = new CPLicense();
                if (!License.IsValid())
                {
                    MessageLicense frmToolRestrictionTypeDetail = new MessageLicense(KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                    if (!_objParent.isShowMessageValid)
                    {
                        _objParent.isShowMessageValid = true;
                        frmToolRestrictionTypeDetail.ShowDialog();
                        _objParent.isShowMessageValid = false;
                    }
                    return;
                }

                // These casts rely on the column types set in the designer.
                DataGridViewTextBoxCell cellId = (DataGridViewTextBoxCell)gridACLList.Rows[e.RowIndex].Cells["ID"];
                DataGridViewTextBoxCell cellName = (DataGridViewTextBoxCell)gridACLList.Rows[e.RowIndex].Cells["PolicyName"];
                DataGridViewCheckBoxCell cellInUse = (DataGridViewCheckBoxCell)gridACLList.Rows[e.RowIndex].Cells["InUse"];
                DataGridViewTextBoxCell cellType = (DataGridViewTextBoxCell)gridACLList.Rows[e.RowIndex].Cells["Type"];

                // Convert.ToBoolean turns a null InUse value into false, so a row with no value
                // counts as not in use and can be deleted.
                if (Convert.ToBoolean(cellInUse.Value) == false)
                {
                    if (MessageBox.Show(string.Format(KMResource.ConfirmDeleteACLPolicy, cellName.Value), "Delete confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        // Deletes by the hidden ID column, not by name.
                        AccessListService.Delete(Convert.ToInt32(cellId.Value));

                        string logMessage = string.Format("User: {0}\t Request: Delete ACL Policy\t Object: {1}\t Type: {2}"
                            , KMContext.Current.CurrentUser.Name, cellName.Value, cellType.Value);

                        LogService.Insert(KMResource.ProductName, "Application",
                            KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now, logMessage);


                        // After a delete the list is reloaded and the mode returns to None, which
                        // clears any policy still shown in the panel.
                        LoadDataToGridView();
                        _formMode = FormMode.None;
                        UpdateStatusForm();
                    }
                    else
                    {
                        ShowEditCellSelected(e);
                    }
                }
                else
                {
                    MessageBox.Show(KMResource.ACLPolicyInUse);
                    ShowEditCellSelected(e);
                }
            }
            else
            {
                ShowEditCellSelected(e);
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Copies the clicked row into CurrentEntityId, CurrentEntityInuse and the panel, then
        /// enters Select mode so that btnSecond reads "Edit". The Type cell's value is turned into
        /// text and parsed back into AccessControlListType with Enum.Parse.
        /// </summary>
        private void ShowEditCellSelected(DataGridViewCellEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            CurrentEntityId = Convert.ToInt32(gridACLList.Rows[e.RowIndex].Cells["ID"].Value);
            CurrentEntityInuse = Convert.ToBoolean(gridACLList.Rows[e.RowIndex].Cells["InUse"].Value);

            tbAccessListName.Text = gridACLList.Rows[e.RowIndex].Cells["PolicyName"].Value.ToString();
            // Convert.ToDateTime gives DateTime.MinValue for a null cell. Unlike LoadDataToForm,
            // that date is shown rather than left blank.
            lblACLDateCreated.Text = "Created Date: " + Convert.ToDateTime(gridACLList.Rows[e.RowIndex].Cells["CreatedDate"].Value).ToShortDateString();
            AccessControlListType type = (AccessControlListType)(Enum.Parse(typeof(AccessControlListType), gridACLList.Rows[e.RowIndex].Cells["Type"].Value.ToString()));

            rdoNone.Checked = type == AccessControlListType.None;
            rdoBlockAdmins.Checked = type == AccessControlListType.BlockAdmins;
            rdoByUser.Checked = type == AccessControlListType.SpecifyUsers;

            _formMode = FormMode.Select;
            UpdateStatusForm();
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// All three radio buttons share this Click handler. Each checked state comes from the
        /// sender's name, so the clicked button is checked and the other two are cleared.
        /// </summary>
        private void OnChangedType(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            rdoNone.Checked = ((RadioButton)(sender)).Name == "rdoNone";
            rdoBlockAdmins.Checked = ((RadioButton)(sender)).Name == "rdoBlockAdmins";
            rdoByUser.Checked = ((RadioButton)(sender)).Name == "rdoByUser";
            // The user button is enabled only when "Specify Users" was clicked and a fresh license
            // check passes.
            btnUsers.Enabled = ((RadioButton)(sender)).Name == "rdoByUser" ? new CPLicense().IsValid() : false;

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Cancel drops any pending user selection and returns to None, and UpdateStatusForm clears
        /// the panel. Unsaved text and type changes are lost.
        /// </summary>
        private void btnThird_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            if (btnThird.Text == "Cancel")
            {
                if (_acl != null) _acl = null;

                _formMode = FormMode.None;
                gridACLList.ClearSelection();

                UpdateStatusForm();

            }
            Cursor.Current = Cursors.Default;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the service passed to the constructor, or creates one the first time it is read.
        /// </summary>
        public AccessListService AccessListService
        {
            get
            {
                if (_accessListService == null)
                {
                    _accessListService = new AccessListService();
                }
                return _accessListService;
            }
        }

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

        /// <summary>
        /// ID of the row last shown by ShowEditCellSelected. An Edit save without a pending dialog
        /// result updates this policy.
        /// </summary>
        public int CurrentEntityId { get; set; }

        /// <summary>
        /// InUse flag of that same row, set together with CurrentEntityId.
        /// </summary>
        public bool CurrentEntityInuse { get; set; }

        #endregion


        private void gridACLList_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            ResizeGrid(gridACLList);
        }

        /// <summary>
        /// Starts the panel idle: only btnFirst is enabled until a row is clicked or New is
        /// pressed. This runs after the constructor has already loaded the grid.
        /// </summary>
        private void ACLManagementForm_Load(object sender, EventArgs e)
        {
           ResizeGrid(gridACLList);
           tbAccessListName.Enabled = false;
           rdoNone.Enabled = false;
           rdoByUser.Enabled = false;
           rdoBlockAdmins.Enabled = false;
           btnUsers.Enabled = false;
           btnSecond.Enabled = false;
           btnThird.Enabled = false;
           btnFirst.Enabled = true; 
        }

        private void gridACLList_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            ResizeGrid(gridACLList);
        }

        /// <summary>
        /// Turns _formMode into control states. None clears the panel and allows only New. Select
        /// shows the row read-only, with btnSecond as "Edit". New and the final else branch, which
        /// covers Edit and any other mode, disable the grid and the parent's tab selection and
        /// enable the inputs with Save and Cancel.
        /// </summary>
        private void UpdateStatusForm()
        {
            if (_formMode == FormMode.None)
            {
                if (_objParent != null) _objParent.enableSelectTab = true;
                gridACLList.Enabled = true;
                // Resetting the name and checking rdoNone means the panel never shows old data
                // after a save, delete or cancel.
                tbAccessListName.Text = "";
                tbAccessListName.Enabled = false;
                rdoNone.Checked = true;
                rdoByUser.Checked = false;
                rdoBlockAdmins.Checked = false;
                rdoNone.Enabled = false;
                rdoByUser.Enabled = false;
                rdoBlockAdmins.Enabled = false;
                btnUsers.Enabled = false;
                btnFirst.Text = "New";
                btnFirst.Enabled = true;
                btnSecond.Text = "Save";
                btnSecond.Enabled = false;
                btnThird.Text = "Cancel";
                btnThird.Enabled = false;
            }
            else if (_formMode == FormMode.New)
            {
                if (_objParent != null) _objParent.enableSelectTab = false;
                gridACLList.Enabled = false;
                tbAccessListName.Enabled = true;
                tbAccessListName.Focus();
                rdoNone.Enabled = true;
                rdoByUser.Enabled = true;
                rdoBlockAdmins.Enabled = true;
                CPLicense License = new CPLicense();
                if (!License.IsValid())
                {
                    btnUsers.Enabled = false;
                }
                else
                {
                    // In New mode the blank policy has None checked, so the user button starts
                    // disabled until rdoByUser is clicked.
                    btnUsers.Enabled = rdoByUser.Checked;
                }
                btnFirst.Text = "New";
                btnFirst.Enabled = false;
                btnSecond.Text = "Save";
                btnSecond.Enabled = true;
                btnThird.Text = "Cancel";
                btnThird.Enabled = true;
            }
            else if(_formMode == FormMode.Select)
            {
                if (_objParent != null) _objParent.enableSelectTab = true;
                gridACLList.Enabled = true;
                tbAccessListName.Enabled = false;
                rdoNone.Enabled = false;
                rdoByUser.Enabled = false;
                rdoBlockAdmins.Enabled = false;
                btnUsers.Enabled = false;
                btnFirst.Text = "New";
                btnFirst.Enabled = true;                
                btnSecond.Text = "Edit";
                btnSecond.Enabled = true;
                btnThird.Text = "Cancel";
                btnThird.Enabled = false;
            }
            else
            {
                if (_objParent != null) _objParent.enableSelectTab = false;
                gridACLList.Enabled = false;
                tbAccessListName.Enabled = true;
                rdoNone.Enabled = true;
                rdoByUser.Enabled = true;
                rdoBlockAdmins.Enabled = true;
                CPLicense License = new CPLicense();
                if (!License.IsValid())
                {
                    btnUsers.Enabled = false;
                }
                else
                {
                    // When editing a "Specify Users" policy, the user button is enabled at once,
                    // so the user list can be changed without clicking the radio button again.
                    btnUsers.Enabled = rdoByUser.Checked;
                }
                btnFirst.Text = "New";
                btnFirst.Enabled = false;
                btnSecond.Text = "Save";
                btnSecond.Enabled = true;
                btnThird.Text = "Cancel";
                btnThird.Enabled = true;
            }
        }

        /// <summary>
        /// Enter in the name box or on any radio button clicks btnSecond, which reads "Save" in New
        /// and Edit modes.
        /// </summary>
        private void tbAccessListName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                this.btnSecond.PerformClick();
            }
        }

        private void rdoNone_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                this.btnSecond.PerformClick();
            }
        }

        private void rdoBlockAdmins_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                this.btnSecond.PerformClick();
            }
        }

        private void rdoByUser_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                this.btnSecond.PerformClick();
            }
        }

        
        }
    }
