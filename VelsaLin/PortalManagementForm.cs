/*
 * Lets an operator create, switch and delete portal rules from three sources: a tree of topology
 * webs whose children load in the background, two list boxes of access-control and key policies,
 * and a grid bound to PortalService.GetAll(). Each stored change goes through a PortalService call
 * and is written to LogService as an audit line naming the current user. The grid is then rebound
 * from storage, so it shows stored state rather than pending edits. Saving and grid clicks first
 * check CPLicense; when it is invalid they show one license dialog, guarded by the parent form's
 * isShowMessageValid flag, and undo any checkbox click. Services come from the constructor or are
 * created lazily by the properties of the same name, and background loads lock the TopoService
 * instance while they read and write topology.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;
using VelsaLin.Security;
using ListItem = System.Web.UI.WebControls.ListItem;

namespace VelsaLin
{
    public partial class PortalManagementForm : UserControl
    {
        /// <summary>
        /// Owning console form. Its isShowMessageValid flag keeps a second license dialog from
        /// opening while one is shown, and its Topology supplies the address and port used when a
        /// web's topology has to be fetched from the server.
        /// </summary>
        readonly DalroFenKM _parentForm;

        /// <summary>
        /// These fields may arrive null from the constructor. The public properties of the same
        /// name create an instance on first use, so code should read the properties rather than
        /// these fields.
        /// </summary>
        private AccessListService _accessListService;
        private FormMode _formMode;
        private KeyService _keyService;
        private LogService _logService;
        private PolicyService _policyService;
        private PortalService _portalService;
        private TopoService _topoService;

        /// <summary>
        /// Stores the injected services and then turns off grid column generation before
        /// RefreshForm binds any data. That order makes the grid bind only to the designer's
        /// columns, matched by DataPropertyName, instead of generating its own.
        /// </summary>
        public PortalManagementForm(AccessListService accessListService, KeyService keyService, LogService logService,
            PolicyService policyService, PortalService portalService, TopoService topoService, DalroFenKM parentForm)
        {
            InitializeComponent();

            _parentForm = parentForm;
            _accessListService = accessListService;
            _keyService = keyService;
            _logService = logService;
            _policyService = policyService;
            _topoService = topoService;
            _portalService = portalService;

            SetupControlProperties();
            RefreshForm();
        }

        /// <summary>
        /// Rebuilds every input from storage (tree, grid and both policy lists), then restores the
        /// defaults of the create-rule panel. OnCancel reuses it to discard whatever the user
        /// picked, so any loaded tree children collapse back to placeholders.
        /// </summary>
        private void RefreshForm()
        {
            LoadDataToTreeView();
            LoadDataToGridView();
            LoadDataToAccessListComboBox();
            LoadDataToKeyManagementComboBox();

            //Set default to activate
            chkApplyNEw.Checked = false;
            chkEnable.Checked = true;

            // The list items were cleared above, so no policy is selected after a refresh and
            // OnSave will ask for both choices again.
            cboKeyManagement.Text = string.Empty;
            cboAccessControls.Text = string.Empty;

            // Sized after binding, because DisplayedCells sizing needs the rows to be present.
            ResizeGrid(grvPortalRules);
        }

        /// <summary>
        /// Loads the topo data to a tree view.
        /// </summary>
        private void LoadDataToTreeView()
        {
            DalroFen.Utils.Log.FileLog.WriteDebug(DebugLocation.KMConsole, "CreatePortalRule:LoadDataToTreeView", "BEGIN");

            // The tree is rebuilt from scratch, so child nodes loaded earlier are dropped and each
            // web has to be expanded again.
            treeTopology.Nodes.Clear();

            try
            {
                // masterConfirm starts true when CPRegistry.MasterIp already holds a value.
                // Otherwise the first web returned writes the string "Confirmed" into it, and a
                // topology with no webs leaves MasterIp untouched.
                bool masterConfirm = false;
                if (!string.IsNullOrEmpty(DalroFen.Utils.CPRegistry.MasterIp))
                {
                    masterConfirm = true;
                }

                // initial root node
                foreach (var web in TopoService.GetAllTopoWeb())
                {
                    if (!masterConfirm)
                    {
                        DalroFen.Utils.CPRegistry.MasterIp = "Confirmed";
                        masterConfirm = true;
                    }

                    // The node's key is the web's Guid and its text is the Url. OnSave and
                    // bw_DoWork later read these back as node.Name and node.Text.
                    TreeNode webNode = treeTopology.Nodes.Add(web.Guid, web.Url);
                    // add temporarily node to web node
                    TreeNode temporaryNode = new TreeNode();
                    // The placeholder gives the web an expand arrow without loading its children.
                    // treeTopology_BeforeExpand finds it by the Name "Loading..." and replaces it
                    // with the real children.
                    temporaryNode.Text = "Loading...";
                    temporaryNode.Name = "Loading...";
                    temporaryNode.ForeColor = Color.Blue;
                    webNode.Nodes.Add(temporaryNode);
                }
            }
            catch (System.IO.FileNotFoundException fnfex)
            {
                // Only a missing topology file or malformed XML is handled here. Any other
                // exception leaves this method before the END line is logged.
                DalroFen.Utils.Log.FileLog.WriteDebug(DebugLocation.KMConsole, "CreatePortalRule:LoadDataToTreeView", fnfex.ToString());
                MessageBox.Show(KMResource.TopoNotFound.Convert2EscapeCharacter());
            }
            catch (System.Xml.XmlException xmle)
            {
                DalroFen.Utils.Log.FileLog.WriteDebug(DebugLocation.KMConsole, "CreatePortalRule:LoadDataToTreeView", xmle.ToString());
                // The XmlException text is matched by prefix to tell an empty file apart from any
                // other parse failure, and each case gets its own message.
                if(xmle.Message.StartsWith("Root element is missing."))
                {
                    MessageBox.Show(KMResource.TopoEmptyFile.Convert2EscapeCharacter());
                }
                else
                {
                    MessageBox.Show(KMResource.TopoParseError.Convert2EscapeCharacter());
                }
            }
            DalroFen.Utils.Log.FileLog.WriteDebug(DebugLocation.KMConsole, "CreatePortalRule:LoadDataToTreeView", "END");
        }

        private void LoadDataToGridView()
        {
            // Rebinding replaces the whole data source. ClearSelection follows because binding
            // leaves the first cell selected, and grvPortalRules_KeyDown would treat that cell's
            // row as chosen for deletion.
            grvPortalRules.DataSource = PortalService.GetAll();
            grvPortalRules.ClearSelection();
            // Without a valid license the Active and IncludeSub columns become read-only.
            // AllowView is not changed here, and only the check in OnCellClick governs it.
            CPLicense lic = new CPLicense();
            if (!lic.IsValid())
            {
                grvPortalRules.Columns["Active"].ReadOnly = true;
                grvPortalRules.Columns["IncludeSub"].ReadOnly = true;
            }
        }

        private void LoadDataToAccessListComboBox()
        {
            // Each entry is a ListItem whose Text (the access list name) is what the box shows and
            // whose Value is the Id as a string, which OnSave parses back with Int32.Parse.
            cboAccessControls.Items.Clear();
            foreach (AccessList accessList in AccessListService.GetAll())
                cboAccessControls.Items.Add(new ListItem(accessList.Name, accessList.Id.ToString()));
        }

        /// <summary>
        /// Loads to key management.
        /// </summary>
        private void LoadDataToKeyManagementComboBox()
        {
            // Same pairing as the access list box, with PolicyName as the text and the policy Id
            // as the value.
            cboKeyManagement.Items.Clear();
            foreach (Policy policy in PolicyService.GetAll())
                cboKeyManagement.Items.Add(new ListItem(policy.PolicyName, policy.Id.ToString()));
        }

        private void SetupControlProperties()
        {
            // Columns come only from the designer and are matched to the bound rule properties by
            // DataPropertyName.
            grvPortalRules.AutoGenerateColumns = false;
        }


        /// <summary>
        /// Handles the Click event of the btnAssocSave control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnSave(object sender, EventArgs e)
        {
            // An invalid license stops the save before any validation. The dialog opens only if
            // the parent form is not already showing one, and the flag stays set for the length of
            // ShowDialog.
            CPLicense lic = new CPLicense();
            if (!lic.IsValid())
            {
                var frm =
                   new MessageLicense(
                       KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                if (!_parentForm.isShowMessageValid)
                {
                    _parentForm.isShowMessageValid = true;
                    frm.ShowDialog();
                    _parentForm.isShowMessageValid = false;
                }
                return;
            }
            // After the license check, the inputs are checked in order: tree selection, then
            // access list, then key policy. Each failure shows a message and returns, having moved
            // focus to the control to fix.
            Cursor.Current = Cursors.WaitCursor;
            if (treeTopology.SelectedNodes.Count == 0)
            {
                MessageBox.Show("Please select a library to protect.");
                if (treeTopology.Nodes.Count > 0)
                {
                    treeTopology.Select();
                }
                return;
            }
            // SelectedItem is checked rather than Text because the selected ListItem is what
            // carries the Id needed below.
            if(cboAccessControls.SelectedItem == null)
            {
                MessageBox.Show("Please select an Access Control policy.");
                cboAccessControls.Focus();
                return;
            }
            if(cboKeyManagement.SelectedItem == null)
            {
                MessageBox.Show("Please select a Key Management policy.");
                cboKeyManagement.Focus();
                return;
            }

            // The Ids come from the ListItem values set in the load methods, and SingleOrDefault
            // expects at most one entity per Id.
            AccessList aclist = AccessListService.GetAll().SingleOrDefault(a => a.Id == Int32.Parse(((ListItem)cboAccessControls.SelectedItem).Value));
            Policy policy = PolicyService.GetAll().SingleOrDefault(p => p.Id == Int32.Parse(((ListItem)cboKeyManagement.SelectedItem).Value));

            // Only the pairing of two 'None' choices is refused. The key policy's Algorithm is
            // lower-cased first, so "NONE" or "None" also match.
            if (aclist.Type == AccessControlListType.None && policy.Algorithm.ToLower() == "none")
            {
                MessageBox.Show("Combining a 'None' ACL policy with a 'None' key policy is not supported in this release.");
                cboAccessControls.Focus();
                return;
            }

            // Collects the names of nodes skipped because a rule already exists, and of nodes that
            // TopoService.ExistWeb recognises, so each kind is reported in one message after the
            // loop.
            List<string> listExist = new List<string>();
            List<string> listExistWeb = new List<string>();

            // Each selected node is handled on its own and a skip does not stop later nodes, so
            // one save can insert some rules and report others.
            foreach (var item in treeTopology.SelectedNodes)
            {
                TreeNode node = (TreeNode) item;
                // The existing-rule check uses only the node's displayed text, while the insert
                // below also records the node's key from node.Name.
                if (PortalService.Exist(node.Text))
                {
                    listExist.Add(node.Text);
                    continue;
                }

                // Nodes that TopoService.ExistWeb recognises by key and URL are not turned into
                // rules; they go into the "library policy" message instead.
                if (TopoService.ExistWeb(node.Name, node.Text))
                {
                    listExistWeb.Add(node.Text);
                    continue;                    
                }

                // The Ids are read again from the selected ListItem values. chkApplyNEw is hidden
                // and RefreshForm sets it to false, so it is false here, while chkEnable decides
                // whether the new rule starts active.
                PortalService.Insert(node.Text, Convert.ToInt32(((ListItem)cboAccessControls.SelectedItem).Value),
                    Convert.ToInt32(((ListItem)cboKeyManagement.SelectedItem).Value), node.Name, chkApplyNEw.Checked, chkEnable.Checked, 256, chkAllowView.Checked);

                // Both branches write the same audit line, and a rule saved inactive gets the
                // suffix " - Don't protect this item". The request word is Decrypt only when the
                // key list text is "decrypt" in any letter case; otherwise it is Protect.
                if (chkEnable.Checked)
                {
                    LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                        "User: " + KMContext.Current.CurrentUser.Name + "\t Request: "
                        + (cboKeyManagement.Text.ToLower() == "decrypt" ? "Decrypt" : "Protect")
                        + " \t Object: '" + node.Text + "' with AccessList(" + cboAccessControls.Text + "), KeyManagement(" + cboKeyManagement.Text + ")"
                        );

                }
                else
                {
                    LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                        "User: " + KMContext.Current.CurrentUser.Name + "\t Request: "
                        + (cboKeyManagement.Text.ToLower() == "decrypt" ? "Decrypt" : "Protect")
                        + " \t Object: '" + node.Text + "' with AccessList(" + cboAccessControls.Text + "), KeyManagement(" + cboKeyManagement.Text + ") - Don't protect this item"
                        );
                }
            }

            if (listExist.Count > 0)
            {
                // Skipped names are joined with commas. For example, two existing rules named a
                // and b give "The following rule already exists: a, b".
                MessageBox.Show(String.Format("The following rule already exists: {0}", string.Join(", ", listExist.ToArray())));
            }
            if (listExistWeb.Count > 0)
            {
                MessageBox.Show(String.Format("In this mode we are only supporting the library policy. Please check following rules: {0}", string.Join(", ", listExistWeb.ToArray())));
            }

            // The grid reloads even when every node was skipped. The tree selection and list
            // choices are left in place so the user can adjust them and save again.
            LoadDataToGridView();

            ResizeGrid(grvPortalRules);
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles the Click event of the btnAssocCancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnCancel(object sender, EventArgs e)
        {
            // Cancel discards the user's choices by reloading everything from storage rather than
            // only resetting the inputs.
            RefreshForm();
        }

        /// <summary>
        /// Handles the CellContentClick event of the grvPortalRules control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.DataGridViewCellEventArgs"/> instance containing the event data.</param>
        private void OnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            CPLicense lic = new CPLicense();
            // Ignore clicks that are not in our data
            if (e.ColumnIndex == -1 || e.RowIndex == -1)
                return;
            // CellContentClick fires for content clicks in any column. Only the Active,
            // IncludeSub, AllowView and Delete columns act, matched by column Name, and clicks in
            // other columns do nothing.
            switch (grvPortalRules.Columns[e.ColumnIndex].Name)
            {
                case "Active":
                    {
                        // For a checkbox column the click has already flipped the editing value
                        // but not cell.Value, so cell.Value still holds the stored state. The
                        // prompt and the update both use its inverse, and every refusal flips
                        // EditingCellFormattedValue back to undo the click.
                        var cell = (DataGridViewCheckBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["Active"];
                        if (!lic.IsValid())
                        {
                            var frm2 =
                                new MessageLicense(
                                KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                            if (!_parentForm.isShowMessageValid)
                            {
                                _parentForm.isShowMessageValid = true;
                                frm2.ShowDialog();
                                _parentForm.isShowMessageValid = false;
                            }
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                            return;
                        }
                        var cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["ID"];
                        var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["PortalName"];
                        var cellRequestType = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["AccessControls"];
                        // For example, a stored true shows "Do you want to disable the 'x' rule?",
                        // and on OK calls UpdateStatus with false.
                        var message = string.Format("Do you want to {0} the '{1}' rule?", (bool)cell.Value ? "disable" : "enable", cellName.Value);

                        if (MessageBox.Show(message, @"Confirmation",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            // The new value is stored first, then audited, then the grid is
                            // rebound from storage, which also replaces the pending edit in the
                            // cell.
                            PortalService.UpdateStatus(Convert.ToInt32(cellId.Value), !Convert.ToBoolean(cell.Value));
                            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                                "User: " + KMContext.Current.CurrentUser.Name + "\t Request: "
                                + ((bool)cell.Value ? "Disable" : "Enable") + " " + (cellRequestType.Value.ToString().ToLower() == "decrypt" ? "Decrypt" : "Protect") + " \t Object: "
                                + cellName.Value
                                );
                            LoadDataToGridView();

                            ResizeGrid(grvPortalRules);
                        }
                        else
                        {
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                        }
                    }
                    break;
                case "IncludeSub":
                    {
                        // The designer hides the IncludeSub column, so this branch runs only if
                        // the column is made visible. It follows the same confirm, update, log and
                        // reload steps as Active.
                        var cell = (DataGridViewCheckBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["IncludeSub"];
                        if (!lic.IsValid())
                        {
                            var frm2 =
                                new MessageLicense(
                                KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                            if (!_parentForm.isShowMessageValid)
                            {
                                _parentForm.isShowMessageValid = true;
                                frm2.ShowDialog();
                                _parentForm.isShowMessageValid = false;
                            }
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                            return;
                        }
                        var cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["ID"];
                        var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["PortalName"];
                        var cellRequestType = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["AccessControls"];

                        var message = string.Format("Do you want to change '{0}' rule?", cellName.Value);

                        if (MessageBox.Show(message, @"Confirmation",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            PortalService.UpdateIncludeSub(Convert.ToInt32(cellId.Value), !Convert.ToBoolean(cell.Value));
                            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                                "User: " + KMContext.Current.CurrentUser.Name + "\t Request: "
                                + (!(bool)cell.Value ? "Include subs" : "Not Include subs") + "" + (cellRequestType.Value.ToString().ToLower() == "decrypt" ? "Decrypt" : "Protect") + " \t Object: "
                                + cellName.Value
                                );
                            LoadDataToGridView();

                            ResizeGrid(grvPortalRules);
                        }
                        else
                        {
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                        }
                    }
                    break;
                case "AllowView":
                    {
                        // AllowView follows the same flow. Its column is never made read-only, so
                        // this license check is what stops an unlicensed change.
                        var cell = (DataGridViewCheckBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["AllowView"];
                        if (!lic.IsValid())
                        {
                            var frm2 =
                                new MessageLicense(
                                KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                            if (!_parentForm.isShowMessageValid)
                            {
                                _parentForm.isShowMessageValid = true;
                                frm2.ShowDialog();
                                _parentForm.isShowMessageValid = false;
                            }
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                            return;
                        }
                        var cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["ID"];
                        var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["PortalName"];

                        var message = string.Format("Do you want to change '{0}' rule?", cellName.Value);

                        if (MessageBox.Show(message, @"Confirmation",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            PortalService.UpdateAllowView(Convert.ToInt32(cellId.Value), !Convert.ToBoolean(cell.Value));
                            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                                "User: " + KMContext.Current.CurrentUser.Name + "\t Request: "
                                + (!(bool)cell.Value ? "Enable Allow View" : "Disable Allow View")
                             + " \t Object: "
                                + cellName.Value
                                );
                            LoadDataToGridView();

                            ResizeGrid(grvPortalRules);
                        }
                        else
                        {
                            cell.EditingCellFormattedValue = !(bool)cell.EditingCellFormattedValue;
                        }
                    }
                    break;
                case "Delete":
                    {
                        // Delete is an image column with no value to undo, so without a license
                        // the handler just returns, and on Cancel the row stays.
                        if (!lic.IsValid())
                        {
                            var frm2 =
                                new MessageLicense(
                                KMResource.WarningLicenseValid.Convert2EscapeCharacter(), KMResource.LinkContact);
                            if (!_parentForm.isShowMessageValid)
                            {
                                _parentForm.isShowMessageValid = true;
                                frm2.ShowDialog();
                                _parentForm.isShowMessageValid = false;
                            }
                            return;
                        }
                        // The row's hidden ID column supplies the rule key passed to
                        // PortalService.Delete.
                        var cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["ID"];
                        var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[e.RowIndex].Cells["PortalName"];

                        var message = string.Format("Do you want to delete the '{0}' rule?", cellName.Value);

                        if (MessageBox.Show(message, @"Confirmation",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            PortalService.Delete(Convert.ToInt32(cellId.Value));
                            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                                "User: " + KMContext.Current.CurrentUser.Name + "\t Request: Delete rule \t Object: "
                                + cellName.Value
                                );
                            LoadDataToGridView();

                            ResizeGrid(grvPortalRules);
                        }
                    }
                    break;
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Hidden columns such as ID are skipped. Visible ones are fitted to the rows currently on
        /// screen, so rows scrolled out of view do not affect the widths.
        /// </summary>
        private void ResizeGrid(DataGridView dataGrid)
        {
            for (int i = 0; i < dataGrid.ColumnCount; i++)
            {
                if (dataGrid.Columns[i].Visible)
                    // Mono's GetPreferredWidth answers only the minimum width; the grid sizes the same way.
                    dataGrid.AutoResizeColumn(i, DataGridViewAutoSizeColumnMode.DisplayedCells);
            }
        }

        private void grvPortalRules_KeyDown(object sender, KeyEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            // Any row with at least one selected cell counts as selected for deletion.
            if (e.KeyData == Keys.Delete)
            {
                string message = null;

                // Selected cells are reduced to distinct row indexes. For example, cells in rows
                // 2, 2 and 5 give [2, 5] and the prompt "Do you want to delete 2 rows?".
                List<int> rowIndexes = new List<int>();
                foreach (DataGridViewCell c in grvPortalRules.SelectedCells)
                {
                    rowIndexes.Add(c.RowIndex);
                }
                rowIndexes = rowIndexes.Distinct().ToList();

                DataGridViewTextBoxCell cellId;

                // A single row gets a prompt with its name, and no selected cells means nothing
                // happens.
                if (rowIndexes.Count == 1)
                {
                    cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[@rowIndexes[0]].Cells["ID"];
                    var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[@rowIndexes[0]].Cells["PortalName"];
                    
                    message = string.Format("Do you want to delete '{0}' rule ?", cellName.Value);
                    if (MessageBox.Show(message, @"Confirmation",
                     MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        PortalService.Delete(Convert.ToInt32(cellId.Value));
                        LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                            "User: " + KMContext.Current.CurrentUser.Name + "\t Request: Delete \t Object: "
                            + cellName.Value
                            );
                        LoadDataToGridView();
                    }
                }
                else if (rowIndexes.Count > 1)
                {
                    message = string.Format("Do you want to delete {0} rows?", rowIndexes.Count);
                    if (MessageBox.Show(message, @"Confirmation",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        // All IDs and names are read from the grid before it is rebound, so the
                        // row indexes stay valid for the whole loop.
                        foreach (var rowItem in rowIndexes)
                        {
                            cellId = (DataGridViewTextBoxCell)grvPortalRules.Rows[@rowItem].Cells["ID"];
                            var cellName = (DataGridViewTextBoxCell)grvPortalRules.Rows[@rowItem].Cells["PortalName"];
                            PortalService.Delete(Convert.ToInt32(cellId.Value));
                            LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Informational.ToString(), DateTime.Now,
                            "User: " + KMContext.Current.CurrentUser.Name + "\t Request: Delete \t Object: "
                            + cellName.Value
                            );
                        }
                    }
                    // This rebind runs whether or not the user confirmed the deletion.
                    LoadDataToGridView();
                }
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Each service property returns the injected instance, or creates one on first read and
        /// keeps it. The form's calls go through these properties (except one log call in
        /// bw_DoWork), so null constructor arguments still work.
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

        public KeyService KeyService
        {
            get
            {
                if (_keyService == null)
                {
                    _keyService = new KeyService();
                }
                return _keyService;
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

        public PolicyService PolicyService
        {
            get
            {
                if (_policyService == null)
                {
                    _policyService = new PolicyService();
                }
                return _policyService;
            }
        }

        public PortalService PortalService
        {
            get
            {
                if (_portalService == null)
                {
                    _portalService = new PortalService();
                }
                return _portalService;
            }
        }

        /// <summary>
        /// The instance returned here is also the lock object used in treeTopology_BeforeExpand.
        /// The property never replaces it after creation, which keeps every worker on the same
        /// lock.
        /// </summary>
        public TopoService TopoService
        {
            get
            {
                if (_topoService == null)
                {
                    _topoService = new TopoService();
                }
                return _topoService;
            }
        }

        public int CurrentEntityId { get; set; }

        public bool CurrentEntityInuse { get; set; }

        private void treeTopology_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Selection is highlighted by hand: treeTopology_BeforeSelect resets the old node to
            // black on white, and this paints the new one white on dark blue.
            this.treeTopology.SelectedNode.BackColor = System.Drawing.Color.DarkBlue;
            this.treeTopology.SelectedNode.ForeColor = System.Drawing.Color.White;
        }

        private void treeTopology_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            // SelectedNode is null before the first selection, hence the check.
            if(this.treeTopology.SelectedNode != null)
            {
                this.treeTopology.SelectedNode.BackColor = System.Drawing.Color.White;
                this.treeTopology.SelectedNode.ForeColor = System.Drawing.Color.Black;
            }
        }

        private void PortalManagementForm_Load(object sender, EventArgs e)
        {
            // Sizes the columns again once the control loads, since the constructor bound data
            // before the control was laid out.
            ResizeGrid(grvPortalRules);
        }

        // event handling when beginning nodes expand
        #region Initial code from web service and set on tree view
        private void treeTopology_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            // Only a node that still holds the placeholder starts a load. A web already filled
            // expands without any further work.
            Cursor.Current = Cursors.WaitCursor;
            // user clicked on the dummy node
            if (e.Node.Nodes.ContainsKey("Loading..."))
            {
                // Each worker and its handlers are given the expanding node itself, so expanding
                // another web before this load ends does not redirect it. The placeholder is
                // cleared here, on the UI thread.
                TreeNode nodeSelect = e.Node;
                nodeSelect.Nodes.Clear();

                BackgroundWorker bw = new BackgroundWorker();

                // this allows our worker to report progress during work
                bw.WorkerReportsProgress = true;
                // what to do in the background thread; the workers share the form's TopoService
                // and topo.xml, so they take their turns
                bw.DoWork += (s, args) => { lock (TopoService) bw_DoWork(s, args); };
                // what to do when worker completes its task (notify the user)
                bw.RunWorkerCompleted += (s, args) => bw_RunWorkerCompleted(nodeSelect, args);
                // what to do when progress changed (update the progress bar for example)
                bw.ProgressChanged += (s, args) => bw_ProgressChanged(nodeSelect, args);

                // The node is passed as the worker's argument, and bw_DoWork reads only its Name
                // and Text. Children are added only in bw_ProgressChanged, which BackgroundWorker
                // raises on the UI thread.
                bw.RunWorkerAsync(nodeSelect);

            }
        }
        #endregion

        #region Background Worker
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            // This runs on a worker thread, so it must not touch controls; results leave only
            // through ReportProgress. Any exception thrown here is caught by BackgroundWorker and
            // reaches bw_RunWorkerCompleted as e.Error.
            TreeNode nodeSelect = (TreeNode)e.Argument;

            BackgroundWorker worker = sender as BackgroundWorker;

            // Stored topology for the web is tried first, looked up by the node's key and URL, and
            // the server is asked only when both lists come back empty.
            List<TopoLibrary> listLibrary = TopoService.GetAllLibrariesByWebId(nodeSelect.Name, nodeSelect.Text);
            List<TopoList> listList = TopoService.GetAllListsByWebId(nodeSelect.Name, nodeSelect.Text);

            int fullCount = listLibrary.Count + listList.Count;

            // get read from local if exsit dat
            if (fullCount == 0) // get from service command
            {
                // Sends a CPMessage with the RequestTopoMiddle command and the web URL, serialised
                // to a string, to the parent form's configured master address and port. The reply
                // is the topology XML.
                DalroFenClient client = new DalroFenClient(_parentForm.Topology.SPMasterIP, _parentForm.Topology.Port);
                string innerMessage = client.WriteTo(
                    CPSerialization.Serialize2String(
                        new CPMessage() { Command = CPCommand.RequestTopoMiddle, Message = nodeSelect.Text }));

                // On an empty reply the method logs a warning and returns; BeforeExpand has
                // already cleared the placeholder. The node then stays without children and will
                // not load again.
                if (string.IsNullOrEmpty(innerMessage))
                {
                    new LogService().Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Three.ToString(), DateTime.Now,
                        "The Topo is empty. Please check your network connection and your SharePoint server.");
                    return;
                }

                // Every library and list element anywhere in the reply must carry id, title and
                // relativePath attributes. A missing one throws, and bw_RunWorkerCompleted turns
                // that into a restored placeholder and a message, as it does for unparsable XML.
                XDocument doc = XDocument.Parse(innerMessage);
                // parse all libraries
                listLibrary =
                    doc.Descendants("library").Select(
                        w =>
                        new TopoLibrary
                        {
                            Guid = w.Attribute("id").Value,
                            Title = w.Attribute("title").Value,
                            RelativePath = w.Attribute("relativePath").Value,
                            WebId = nodeSelect.Name,
                            WebUrl = nodeSelect.Text
                        }).ToList();
                listList =
                   doc.Descendants("list").Select(
                       w =>
                       new TopoList
                       {
                           Guid = w.Attribute("id").Value,
                           Title = w.Attribute("title").Value,
                           RelativePath = w.Attribute("relativePath").Value,
                           WebId = nodeSelect.Name,
                           WebUrl = nodeSelect.Text
                       }).ToList();

                // The fetched items are stored and saved, so a later expansion of this web, even
                // after RefreshForm rebuilds the tree, reads them locally instead of calling the
                // server.
                foreach (TopoLibrary l in listLibrary)
                {
                    TopoService.InsertLibrary(l);
                }
                foreach (TopoList l in listList)
                {
                    TopoService.InsertList(l);
                }

                TopoService.Save();

                // Recounted after the fetch so the percentages below divide by the real total.
                fullCount = listLibrary.Count + listList.Count;
            }

            // Libraries are reported before lists, one call per item, each carrying the Guid and
            // FullUrl that become the child node's key and text. For example, 3 libraries and 2
            // lists give fullCount 5 and percentages 0, 20, 40, 60 and 80; 100 is never reported.
            for (int i = 0; i < listLibrary.Count; i++)
            {
                double percentage = ((double)i / fullCount) * 100;
                object[] arg = { listLibrary[i].Guid, listLibrary[i].FullUrl };
                worker.ReportProgress((int)percentage, arg);
            }
            for (int i = listLibrary.Count; i < listLibrary.Count + listList.Count; i++)
            {
                double percentage = ((double)i / fullCount) * 100;
                // i continues past the libraries, so subtracting listLibrary.Count maps it back to
                // a list index. For example, i = 3 with 3 libraries reads listList[0].
                object[] arg = { listList[i-listLibrary.Count].Guid, listList[i-listLibrary.Count].FullUrl };
                worker.ReportProgress((int)percentage, arg);
            }
        }
        #endregion

        /// <summary>
        /// sender is the node being expanded.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            TreeNode nodeSelect = (TreeNode)sender;

            object[] arg = (object[])e.UserState;
            string guid = arg[0] as string;
            string fullUrl = arg[1] as string;

            // The reported percentage is not used. Each report adds one child, keyed by its Guid
            // and showing its FullUrl, in the order bw_DoWork sent them.
            nodeSelect.Nodes.Add(guid, fullUrl);

        }

        /// <summary>
        /// sender is the node being expanded. A failed load puts its placeholder back, so
        /// expanding the web again retries, and tells the user.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The cursor is reset whether the load succeeded or failed. A successful load adds
            // nothing here, since every child already arrived through progress reports.
            Cursor.Current = Cursors.Default;
            if (e.Error != null)
            {
                ((TreeNode)sender).Nodes.Add("Loading...", "Loading...").ForeColor = Color.Blue;
                MessageBox.Show(KMResource.DontAccessLocation);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // The designer hides the Refresh button. When shown, it rebuilds only the tree,
            // leaving the grid and policy lists as they are.
            LoadDataToTreeView();
        }
    }
}
