/*
 * Builds a new access control list or edits an existing one in a dialog: the user picks a policy
 * type, a user source, a location and then the users or groups to put on the list. The
 * constructors set the mode. A new list is made through AccessControlListFactory.Make when a
 * source type is picked, while an existing list is passed in or loaded by ID. Picking a location
 * calls the list's LoadDomainItems, and the results come back through the LoadDomainItemsCompleted
 * handler; for sources other than the local machine, the type combo then filters DomainItems into
 * sourceList. The arrow buttons move entries between sourceList and aclList and update _acl.Items
 * and _acl.DomainItems to match, and the caller reads ACL and isOk after the form closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using VelsaLin.Model;

namespace VelsaLin
{
    public class CreateACL : Form {
        /// <summary>
        /// Set only when the list loaded by ID is not an AccessControlList, or could not be loaded.
        /// The dialog then builds a replacement of the chosen kind that keeps the old ID.
        /// </summary>
        private readonly bool _aclChangedType;
        /// <summary>
        /// Set by the list and ID constructors. With it set, CreateAccessControlList keeps the
        /// loaded list unless _aclChangedType is also set.
        /// </summary>
        private readonly bool _editMode;
        /// <summary>
        /// The ID given to the ID constructor, kept so that a replacement list built in
        /// CreateAccessControlList gets the same ID.
        /// </summary>
        private readonly int _editingAccessControlListId;
        /// <summary>
        /// Set only by the constructor that takes an existing list. It stops a source-type change
        /// from replacing that list.
        /// </summary>
        private readonly bool _aclPassedIn;
        /// <summary>
        /// Null in a new-list dialog until a source type is picked. The location, add and remove
        /// handlers dereference it without a check, so they rely on a type having been chosen
        /// first.
        /// </summary>
        private AccessControlList _acl;
        private IContainer components;
        private GroupBox aclGroupBox;
        private Hashtable _allUsers = new Hashtable();
        private Label label5;
        private Label lblLocation;
        private Label lblUserType;
        private Label label1;
        private Button btnCancel;
        private Button btnSave;
        private Button removeAllButton;
        private Button removeButton;
        private Button addButton;
        private CheckedListBox aclList;
        private CheckedListBox sourceList;
        private RadioButton policyExclusionRadio;
        private RadioButton policyInclusionRadio;
        private ComboBox locationList;
        private ComboBox userTypeList;
        private PictureBox exclusionImage;
        private PictureBox inclusionImage;
        private ComboBox cboUserType;
        private Label lblType;
      
        public CreateACL(AccessControlList acl)
            : this() {
            _editMode = true;
            ACL = acl;
            // Subscribing here lets results from a later location choice refill sourceList for the
            // passed-in list.
            _acl.LoadDomainItemsCompleted += _acl_LoadDomainItemsCompleted;
            _acl.IsNew = acl.IsNew;
            // Set before InitializeEditModeUI, which changes userTypeList.SelectedIndex and so
            // raises userTypeList_SelectedIndexChanged; the flag keeps that handler from creating
            // a new list.
            _aclPassedIn = true;
            InitializeEditModeUI();            
        }

        /// <summary>
        /// Starts a new, empty list. _acl stays null until userTypeList_SelectedIndexChanged runs.
        /// </summary>
        public CreateACL(Hashtable users)
            : this() {
            _allUsers = users;
            // Matches the designer default, where the inclusion radio starts checked.
            inclusionImage.Visible = true;
            exclusionImage.Visible = false;
        }

        public CreateACL(int aclID)
            : this() {
            _editMode = true;
            IAccessControlList ac = null;
            bool tryAgain = true;
            int attempts = 0;
            // Up to 5 attempts with 500 ms between failures, so this can block the UI thread for
            // about 2.5 s.
            while (tryAgain && attempts < 5) {
                try {
                    ac = AccessControlListFactory.Load(aclID);
                    tryAgain = false;
                } catch {
                    attempts++;
                    System.Threading.Thread.Sleep(500);
                }
            }
            // Returns before any edit-mode UI is set up, leaving the controls in their new-list
            // state. A list that could not be loaded (ac null) is handled the same way.
            if (!(ac is AccessControlList)) {
                _aclChangedType = true;
                _editingAccessControlListId = aclID;
                return;
            }
            _acl = (AccessControlList)ac;
            // Subscribes before InitializeEditModeUI, so any domain item load on this list reports
            // back to the form.
            _acl.LoadDomainItemsCompleted += _acl_LoadDomainItemsCompleted;
            // Marks the loaded list as existing rather than new.
            _acl.IsNew = false;
            // The index change made here reaches CreateAccessControlList, which does nothing
            // because _editMode is set and the type has not changed.
            InitializeEditModeUI();
        }

        public Hashtable users = new Hashtable();

        /// <summary>
        /// Every other constructor chains here, so the controls exist before they touch them.
        /// </summary>
        public CreateACL() {
            InitializeComponent();
            BindcboUserType();
        }

        /// <summary>
        /// After the form closes, the caller reads the edited or newly built list through this
        /// property. It can still be null if no source type was ever picked for a new list.
        /// </summary>
        public AccessControlList ACL {
            get {
                return _acl;
            }
            set {
                _acl = value;
            }
        }

        /// <summary>
        /// Returns the width in pixels of the widest item text in the combo's font. For example,
        /// items measuring 120 and 180 give 180. An empty list keeps the current drop-down width.
        /// </summary>
        private int DropDownWidth(ComboBox combo)
        {
            int maxWidth = 0;
            int itemWidth = 0;
            foreach (object item in combo.Items)
            {
                itemWidth = TextRenderer.MeasureText(item.ToString(), combo.Font).Width;
                if (itemWidth > maxWidth)
                {
                    maxWidth = itemWidth;
                }
            }
            // Both conditions must hold, so a non-empty list whose items all measure zero width
            // returns 0.
            if (maxWidth == 0 && combo.Items.Count == 0)
            {
                maxWidth = combo.DropDownWidth;
            }
            return maxWidth;
        }

        /// <summary>
        /// The source type is fixed for an existing list, so the type combo is disabled. Indexes 0,
        /// 1 and 2 get the same cboUserType visibility as the switch in CreateAccessControlList.
        /// </summary>
        private void InitializeEditModeUI() {
            switch (ACL.UserSourceType) {
                case DataSourceType.ActiveDirectory:
                    userTypeList.SelectedIndex = 0;
                    userTypeList.Enabled = false;
                    cboUserType.Visible = true;
                    cboUserType.Enabled = false;
                    lblType.Visible = true;
                    break;
                case DataSourceType.LocalMachine:
                    userTypeList.SelectedIndex = 1;
                    userTypeList.Enabled = false;                  
                    cboUserType.Visible = false;
                    cboUserType.Enabled = false;
                    lblType.Visible = false;
                    break;
                case DataSourceType.SharePoint:
                    userTypeList.SelectedIndex = 2;
                    userTypeList.Enabled = false;
                    cboUserType.Visible = true;
                    cboUserType.Enabled = false;
                    lblType.Visible = true;
                    break;
            }
            // Setting Checked raises the radios' CheckedChanged handlers, which call
            // ChangeStateFromRadioButton and write the same policy back to _acl.
            if (ACL.PolicyType == AccessControlPolicyType.InclusionPolicy) {
                policyInclusionRadio.Checked = true;
                policyExclusionRadio.Checked = false;
                inclusionImage.Visible = true;
                exclusionImage.Visible = false;
            } else {
                policyInclusionRadio.Checked = false;
                policyExclusionRadio.Checked = true;
                inclusionImage.Visible = false;
                exclusionImage.Visible = true;
            }     
            // Locations must be loaded before BindLocationsList reads _acl.Locations.
            _acl.LoadLocations();
            BindLocationsList();
            // Shows the entries the list already holds. sourceList stays empty until a location is
            // chosen.
            BindAclList();
        }

        /// <summary>
        /// Clearing the type choice also empties sourceList, so items from the previous location
        /// never stay on screen. Nothing is listed until a type is picked.
        /// </summary>
        private void BindcboUserType() {
            cboUserType.Items.Clear();
            cboUserType.Items.Add(UserType.User);
            cboUserType.Items.Add(UserType.Group);
            cboUserType.Text = string.Empty;            
            sourceList.Items.Clear();
        }

        protected void CreateAccessControlList() {
            // An ordinary edit keeps the loaded list. Only a new list, or one whose type changed,
            // is rebuilt from the chosen source type.
            if (!_editMode || _aclChangedType) {
                _acl = AccessControlListFactory.Make(userTypeList.Text);
                // The policy is copied from the radios at creation time, because
                // ChangeStateFromRadioButton does nothing to _acl while it is null.
                _acl.PolicyType = policyInclusionRadio.Checked ? AccessControlPolicyType.InclusionPolicy : AccessControlPolicyType.ExclusionPolicy;                
                _acl.LoadDomainItemsCompleted += _acl_LoadDomainItemsCompleted;
                _acl.LoadLocations();
                // Keeps the old ID and marks the list as not new, so the replacement stands in for
                // the existing list.
                if (_aclChangedType) {
                    _acl.ID = _editingAccessControlListId;
                    _acl.IsNew = false;
                }
                // The type combo is emptied and disabled here. locationList_SelectedIndexChanged
                // enables and refills it once a location is chosen.
                switch (userTypeList.SelectedIndex) {
                    case 0:
                        cboUserType.Items.Clear();
                        cboUserType.Text = "";
                        cboUserType.Visible = true;
                        cboUserType.Enabled = false;
                        lblType.Visible = true;
                        break;
                    case 1:                        
                        cboUserType.Items.Clear();                        
                        cboUserType.Text = "";
                        cboUserType.Visible = false;
                        cboUserType.Enabled = false;
                        lblType.Visible = false;
                        break;
                    case 2:                        
                        cboUserType.Items.Clear();                        
                        cboUserType.Text = "";
                        cboUserType.Visible = true;
                        cboUserType.Enabled = false;
                        lblType.Visible = true;
                        break;
                }
                // Refills the location combo from the new list. This is where the wait cursor from
                // userTypeList_SelectedIndexChanged is reset.
                BindLocationsList();
            }
        }

        private void BindAclList() {
            // Items are added in the order _acl.Items enumerates them. OnLoad's DisplayMember
            // decides the text shown.
            aclList.Items.Clear();
            foreach (AccessControlListItem aci in _acl.Items) {
                aclList.Items.Add(aci);
            }
        }

        private void BindLocationsList() {
            locationList.Items.Clear();
            foreach (LocationItem li in _acl.Locations) {
                locationList.Items.Add(li);
            }
            // Widens the drop-down so that the longest location name fits, without changing the
            // combo's own width.
            locationList.DropDownWidth = DropDownWidth(locationList);            
            // Resets the Cursor.Current wait cursor set in userTypeList_SelectedIndexChanged. This
            // is separate from Application.UseWaitCursor.
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Local machine lists show every domain item at once with no type filter. Other sources
        /// wait for a type choice in LoadDomainItems. An empty result hides the type picker and
        /// shows a message.
        /// </summary>
        private void _acl_LoadDomainItemsCompleted(object sender, AsyncCompletedEventArgs e) {
            sourceList.Items.Clear();
            // For a local machine source, nothing waits on a type choice, so every domain item is
            // listed at once.
            if (_acl.UserSourceType == DataSourceType.LocalMachine) {
                lblType.Visible = false;
                cboUserType.Visible = false;
                try {
                    foreach (AccessControlListItem aci in _acl.DomainItems) {
                        sourceList.Items.Add(aci);
                    }
                } catch (Exception ex) {
                    FileLog.WriteDebug(DebugLocation.KMConsole, "exception=" + ex);
                }
            } else {
                // An empty result for a directory or SharePoint source is read as a location that
                // could not be reached.
                if (_acl.DomainItems.Count == 0) {
                    lblType.Visible = false;
                    cboUserType.Visible = false;
                    MessageBox.Show(KMResource.DontAccessLocation);
                } else {
                    lblType.Visible = true;
                    cboUserType.Visible = true;
                }
            }
            // Clears the wait cursor that locationList_SelectedIndexChanged turned on.
            Application.UseWaitCursor = false;            
        }

        private void saveButton_Click(object sender, EventArgs e) {
            // OK only records success and closes. The list has already been changed in place by
            // the handlers, so nothing is copied at this point.
            isOk = true;
            Close();
        }

        private void cboUserType_SelectedIndexChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            LoadDomainItems();           
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Shows only domain items of the selected type; with no type selected the list stays
        /// empty. An exception is logged and swallowed, which can leave the list partly filled.
        /// </summary>
        private void LoadDomainItems() {
            sourceList.Items.Clear();          
            try {
                foreach (AccessControlListItem aci in _acl.DomainItems) {
                    // SelectedItem becomes null when BindcboUserType clears the combo, and in that
                    // case no item is added.
                    if (cboUserType.SelectedItem != null)
                    {
                        // The combo holds UserType values added by BindcboUserType, so the cast
                        // matches each item's UserType.
                        if (aci.UserType == (UserType)cboUserType.SelectedItem)
                        {
                            sourceList.Items.Add(aci);
                        }
                    }                   
                }                    
            } catch (Exception ex) {
                FileLog.WriteDebug(DebugLocation.KMConsole, "exception=" + ex);
            }
        }       

        /// <summary>
        /// Both radios' CheckedChanged handlers call this, so one switch runs it twice. Each run
        /// reads the current Checked state, so the outcome is the same both times.
        /// </summary>
        private void ChangeStateFromRadioButton() {
            if (policyExclusionRadio.Checked) {                
                exclusionImage.Visible = true;
                inclusionImage.Visible = false;
                // In a new dialog with no source type picked, only the images change.
                // CreateAccessControlList later reads the radios itself.
                if (_acl != null) {
                    _acl.PolicyType = AccessControlPolicyType.ExclusionPolicy;
                }
            } else {             
                exclusionImage.Visible = false;
                inclusionImage.Visible = true;
                if (_acl != null) {
                    _acl.PolicyType = AccessControlPolicyType.InclusionPolicy;
                }
            }
        }

        /// <summary>
        /// Starts true and only Cancel sets it false, so closing the window any other way leaves it
        /// true.
        /// </summary>
        public bool isOk = true;

        private void policyInclusionRadio_CheckedChanged(object sender, EventArgs e) {
            ChangeStateFromRadioButton();
        }

        private void policyExclusionRadio_CheckedChanged(object sender, EventArgs e) {
            ChangeStateFromRadioButton();
        }

        private void cancelButton_Click(object sender, EventArgs e) {
            // Cancel is the only path that sets isOk to false. Changes already made to the list
            // object are not undone.
            isOk = false;
            Close();
        }

        private void userTypeList_SelectedIndexChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            sourceList.Items.Clear();
            aclList.Items.Clear();
            // Set again here because the item lists are rebuilt after a type change. OnLoad sets
            // the same members.
            sourceList.DisplayMember = "DisplayName";
            aclList.DisplayMember = "DisplayName";           
            // Clears the shown location text, because the locations will come from a different
            // list.
            locationList.Text = "";                         
            // With a passed-in list, the controls are cleared but the list itself is kept.
            if (!_aclPassedIn) {
                CreateAccessControlList();
            }                  
        }

        /// <summary>
        /// Moved items are collected first, because removing from sourceList while enumerating its
        /// CheckedItems would break the loop. Items AddItem rejects stay in the source list.
        /// </summary>
        private void addButton_Click(object sender, EventArgs e) {
            List<AccessControlListItem> temp = new List<AccessControlListItem>();
            foreach (AccessControlListItem item in sourceList.CheckedItems) {
                // AddItem decides whether the entry is accepted. A rejected entry stays checked in
                // sourceList and is not shown in aclList.
                if (_acl.AddItem(item)) {              
                    temp.Add(item);                    
                    aclList.Items.Add(item);
                }
            }
            foreach (AccessControlListItem aci in temp) {
                sourceList.Items.Remove(aci);
                // Removing the entry from DomainItems keeps LoadDomainItems from listing it again
                // when the type filter changes.
                _acl.DomainItems.Remove(aci);
            }
        }

        /// <summary>
        /// Removal happens after the loop for the same enumeration reason. Items go back to
        /// DomainItems without a duplicate check.
        /// </summary>
        private void removeButton_Click(object sender, EventArgs e) {
            List<AccessControlListItem> temp = new List<AccessControlListItem>();
            foreach (AccessControlListItem aci in aclList.CheckedItems) {
                temp.Add(aci);                
                // The entry goes back to sourceList even if it does not match the current type
                // filter. A later type change re-filters the list.
                sourceList.Items.Add(aci);                
                _acl.DomainItems.Add(aci);                                               
            }
            foreach (AccessControlListItem aci in temp) {
                aclList.Items.Remove(aci);
                _acl.Items.Remove(aci);
            }
        }

        private void removeAllButton_Click(object sender, EventArgs e) {
            List<AccessControlListItem> temp = new List<AccessControlListItem>();
            // Moves every entry in aclList, checked or not, back to the source side.
            foreach (AccessControlListItem aci in aclList.Items) {
                temp.Add(aci);
                sourceList.Items.Add(aci);                
                _acl.DomainItems.Add(aci);
            }
            foreach (AccessControlListItem aci in temp) {
                aclList.Items.Remove(aci);
                _acl.Items.Remove(aci);
            }
        }

        /// <summary>
        /// The location must be set before LoadDomainItems. Results arrive through
        /// LoadDomainItemsCompleted, which clears the wait cursor.
        /// </summary>
        private void locationList_SelectedIndexChanged(object sender, EventArgs e) {
            Application.UseWaitCursor = true;           
            // The selected location is passed to the list before loading, so LoadDomainItems reads
            // the items for that location.
            LocationItem li = (LocationItem)locationList.SelectedItem;
            _acl.SetSelectedLocation(li);
            _acl.LoadDomainItems();            
            cboUserType.Enabled = true;                      
            // Resets the type choice and empties sourceList for the new location.
            BindcboUserType();
        }

        #region WinForm designer region

        /// <summary>
        /// ValueMember and DisplayMember are set once the form loads, so each list shows an item's
        /// DisplayName property.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            aclList.ValueMember = "DataValue";
            aclList.DisplayMember = "DisplayName";
            sourceList.ValueMember = "DataValue";
            sourceList.DisplayMember = "DisplayName";
            locationList.ValueMember = "DataValue";
            locationList.DisplayMember = "DisplayName";           
        }        

        /// <summary>
        /// Disposes the designer container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout and event wiring. The userTypeList item text is what
        /// CreateAccessControlList passes to AccessControlListFactory.Make, and the item order
        /// fixes the indexes used in its switch. The two policy images share one position, and the
        /// handlers control which one is visible.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateACL));
            this.aclGroupBox = new System.Windows.Forms.GroupBox();
            this.cboUserType = new System.Windows.Forms.ComboBox();
            this.lblType = new System.Windows.Forms.Label();
            this.inclusionImage = new System.Windows.Forms.PictureBox();
            this.removeAllButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.addButton = new System.Windows.Forms.Button();
            this.aclList = new System.Windows.Forms.CheckedListBox();
            this.sourceList = new System.Windows.Forms.CheckedListBox();
            this.policyExclusionRadio = new System.Windows.Forms.RadioButton();
            this.policyInclusionRadio = new System.Windows.Forms.RadioButton();
            this.locationList = new System.Windows.Forms.ComboBox();
            this.userTypeList = new System.Windows.Forms.ComboBox();
            this.exclusionImage = new System.Windows.Forms.PictureBox();
            this.label5 = new System.Windows.Forms.Label();
            this.lblLocation = new System.Windows.Forms.Label();
            this.lblUserType = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            aclGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.inclusionImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.exclusionImage)).BeginInit();
            this.SuspendLayout();
            // 
            // aclGroupBox
            // 
            this.aclGroupBox.Controls.Add(this.cboUserType);
            this.aclGroupBox.Controls.Add(this.lblType);
            this.aclGroupBox.Controls.Add(this.inclusionImage);
            this.aclGroupBox.Controls.Add(this.removeAllButton);
            this.aclGroupBox.Controls.Add(this.removeButton);
            this.aclGroupBox.Controls.Add(this.addButton);
            this.aclGroupBox.Controls.Add(this.aclList);
            this.aclGroupBox.Controls.Add(this.sourceList);
            this.aclGroupBox.Controls.Add(this.policyExclusionRadio);
            this.aclGroupBox.Controls.Add(this.policyInclusionRadio);
            this.aclGroupBox.Controls.Add(this.locationList);
            this.aclGroupBox.Controls.Add(this.userTypeList);
            this.aclGroupBox.Controls.Add(this.exclusionImage);
            this.aclGroupBox.Controls.Add(this.label5);
            this.aclGroupBox.Controls.Add(this.lblLocation);
            this.aclGroupBox.Controls.Add(this.lblUserType);
            this.aclGroupBox.Controls.Add(this.label1);
            this.aclGroupBox.Location = new System.Drawing.Point(12, 12);
            this.aclGroupBox.Name = "aclGroupBox";
            this.aclGroupBox.Size = new System.Drawing.Size(608, 403);
            this.aclGroupBox.TabIndex = 0;
            this.aclGroupBox.TabStop = false;
            this.aclGroupBox.Text = "Access Control List";
            // 
            // cboUserType
            // 
            this.cboUserType.FormattingEnabled = true;
            this.cboUserType.Location = new System.Drawing.Point(82, 137);
            this.cboUserType.Name = "cboUserType";
            this.cboUserType.Size = new System.Drawing.Size(249, 21);
            this.cboUserType.TabIndex = 17;
            this.cboUserType.Visible = false;
            this.cboUserType.SelectedIndexChanged += new System.EventHandler(this.cboUserType_SelectedIndexChanged);
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblType.Location = new System.Drawing.Point(40, 141);
            this.lblType.Name = "lblType";
            this.lblType.Size = new System.Drawing.Size(34, 13);
            this.lblType.TabIndex = 16;
            this.lblType.Text = "Type:";
            this.lblType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblType.Visible = false;
            // 
            // inclusionImage
            // 
            this.inclusionImage.Image = ((System.Drawing.Image)(resources.GetObject("inclusionImage.Image")));
            this.inclusionImage.Location = new System.Drawing.Point(453, 12);
            this.inclusionImage.Name = "inclusionImage";
            this.inclusionImage.Size = new System.Drawing.Size(139, 174);
            this.inclusionImage.TabIndex = 15;
            this.inclusionImage.TabStop = false;
            // 
            // removeAllButton
            // 
            this.removeAllButton.Location = new System.Drawing.Point(285, 324);
            this.removeAllButton.Name = "removeAllButton";
            this.removeAllButton.Size = new System.Drawing.Size(44, 39);
            this.removeAllButton.TabIndex = 14;
            this.removeAllButton.Text = "<<";
            this.removeAllButton.UseVisualStyleBackColor = true;
            this.removeAllButton.Click += new System.EventHandler(this.removeAllButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Location = new System.Drawing.Point(285, 272);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(44, 39);
            this.removeButton.TabIndex = 13;
            this.removeButton.Text = "<";
            this.removeButton.UseVisualStyleBackColor = true;
            this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
            // 
            // addButton
            // 
            this.addButton.Location = new System.Drawing.Point(285, 221);
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(44, 39);
            this.addButton.TabIndex = 12;
            this.addButton.Text = ">";
            this.addButton.UseVisualStyleBackColor = true;
            this.addButton.Click += new System.EventHandler(this.addButton_Click);
            // 
            // aclList
            // 
            this.aclList.CheckOnClick = true;
            this.aclList.FormattingEnabled = true;
            this.aclList.Location = new System.Drawing.Point(343, 194);
            this.aclList.Name = "aclList";
            this.aclList.Size = new System.Drawing.Size(250, 199);
            this.aclList.TabIndex = 11;
            // 
            // sourceList
            // 
            this.sourceList.CheckOnClick = true;
            this.sourceList.FormattingEnabled = true;
            this.sourceList.Location = new System.Drawing.Point(15, 194);
            this.sourceList.Name = "sourceList";
            this.sourceList.Size = new System.Drawing.Size(255, 199);
            this.sourceList.TabIndex = 10;
            // 
            // policyExclusionRadio
            // 
            this.policyExclusionRadio.AutoSize = true;
            this.policyExclusionRadio.Location = new System.Drawing.Point(82, 53);
            this.policyExclusionRadio.Name = "policyExclusionRadio";
            this.policyExclusionRadio.Size = new System.Drawing.Size(85, 17);
            this.policyExclusionRadio.TabIndex = 9;
            this.policyExclusionRadio.Text = "Exclusion list";
            this.policyExclusionRadio.UseVisualStyleBackColor = true;
            this.policyExclusionRadio.CheckedChanged += new System.EventHandler(this.policyExclusionRadio_CheckedChanged);
            // 
            // policyInclusionRadio
            // 
            this.policyInclusionRadio.AutoSize = true;
            this.policyInclusionRadio.Checked = true;
            this.policyInclusionRadio.Location = new System.Drawing.Point(82, 30);
            this.policyInclusionRadio.Name = "policyInclusionRadio";
            this.policyInclusionRadio.Size = new System.Drawing.Size(82, 17);
            this.policyInclusionRadio.TabIndex = 8;
            this.policyInclusionRadio.TabStop = true;
            this.policyInclusionRadio.Text = "Inclusion list";
            this.policyInclusionRadio.UseVisualStyleBackColor = true;
            this.policyInclusionRadio.CheckedChanged += new System.EventHandler(this.policyInclusionRadio_CheckedChanged);
            // 
            // locationList
            // 
            this.locationList.FormattingEnabled = true;
            this.locationList.Location = new System.Drawing.Point(82, 108);
            this.locationList.Name = "locationList";
            this.locationList.Size = new System.Drawing.Size(249, 21);
            this.locationList.TabIndex = 7;
            this.locationList.SelectedIndexChanged += new System.EventHandler(this.locationList_SelectedIndexChanged);
            // 
            // userTypeList
            // 
            this.userTypeList.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.userTypeList.FormattingEnabled = true;
            this.userTypeList.Items.AddRange(new object[] {
            "Active Directory Groups",
            "Local Users",
            "SharePoint"});
            this.userTypeList.Location = new System.Drawing.Point(82, 79);
            this.userTypeList.Name = "userTypeList";
            this.userTypeList.Size = new System.Drawing.Size(249, 21);
            this.userTypeList.TabIndex = 6;
            this.userTypeList.SelectedIndexChanged += new System.EventHandler(this.userTypeList_SelectedIndexChanged);
            // 
            // exclusionImage
            // 
            this.exclusionImage.Image = ((System.Drawing.Image)(resources.GetObject("exclusionImage.Image")));
            this.exclusionImage.Location = new System.Drawing.Point(453, 12);
            this.exclusionImage.Name = "exclusionImage";
            this.exclusionImage.Size = new System.Drawing.Size(139, 174);
            this.exclusionImage.TabIndex = 5;
            this.exclusionImage.TabStop = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(15, 173);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(54, 13);
            this.label5.TabIndex = 4;
            this.label5.Text = "Selection:";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblLocation
            // 
            this.lblLocation.AutoSize = true;
            this.lblLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblLocation.Location = new System.Drawing.Point(18, 112);
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.Size = new System.Drawing.Size(56, 13);
            this.lblLocation.TabIndex = 2;
            this.lblLocation.Text = "Locations:";
            this.lblLocation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblUserType
            // 
            this.lblUserType.AutoSize = true;
            this.lblUserType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUserType.Location = new System.Drawing.Point(15, 83);
            this.lblUserType.Name = "lblUserType";
            this.lblUserType.Size = new System.Drawing.Size(59, 13);
            this.lblUserType.TabIndex = 1;
            this.lblUserType.Text = "User Type:";
            this.lblUserType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(9, 31);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Policy Type:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(545, 421);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(464, 421);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "OK";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // CreateACL
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(632, 449);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.aclGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CreateACL";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Specify Users...";
            aclGroupBox.ResumeLayout(false);
            aclGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.inclusionImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.exclusionImage)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
