/*
 * Shows the stored administrator accounts as "UserName - Description" items in a checked list,
 * then deletes or edits the checked ones. The handlers get each user name back by cutting the item
 * text at " - ", so that text format and the parsing must change together. Deleting skips the
 * logged-in user's account and logs each removal, while editing opens a CreateLoginForm for each
 * account. Both actions end by rebuilding the list from AdminService.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using DalroFen;
using DalroFen.Utils;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using VelsaLin.Security;

namespace VelsaLin
{
    public partial class DeleteLoginForm : KMConsoleFormBase
    {
        /// <summary>
        /// Maps a user name to true once its CreateLoginForm reports success; a missing key reads
        /// as false through Convert.ToBoolean, so each account can be edited once per opening of
        /// this form.
        /// </summary>
        private readonly Hashtable userEdit = new Hashtable();

        public DeleteLoginForm()
        {
            InitializeComponent();
            PopulateCheckbox();
        }

        /// <summary>
        /// Rebuilding the list leaves nothing checked, so both buttons are disabled to match until
        /// chklUser_SelectedIndexChanged sees a checked item again.
        /// </summary>
        private void PopulateCheckbox()
        {
            chklUser.Items.Clear();

            foreach (var item in AdminService.GetAll())
            {
                chklUser.Items.Add(item.UserName + " - " + item.Description);
            }

            btnEditUser.Enabled = false; btnDeleteUsers.Enabled = false;
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            DialogResult dialogResult;

            // One checked account gets a prompt that names it, several get a general prompt, and
            // none does nothing.
            int checkedCount = chklUser.CheckedItems.Count;

            if (checkedCount > 1)
            {
                dialogResult = MessageBox.Show("Are you sure you want to delete the selected accounts?", "Delete Admins", MessageBoxButtons.YesNo);

                if (dialogResult == DialogResult.Yes)
                {
                    ActionDeleteUsers();
                }
            }
            else if (checkedCount == 1)
            {
                string login = chklUser.CheckedItems[0].ToString();
                // For "jdoe - Night shift" the cut at the last " -" leaves "jdoe" for the prompt.
                login = login.Substring(0, login.LastIndexOf(" -"));

                dialogResult = MessageBox.Show("Are you sure you want to delete the account " + login + "?", "Delete Admins", MessageBoxButtons.YesNo);

                if (dialogResult == DialogResult.Yes)
                {
                    ActionDeleteUsers();
                }
            }
        }

        private void ActionDeleteUsers()
        {
             // Each checked item is handled on its own, so refusing the logged-in account does not
             // stop the others from being deleted.
             foreach (string login in chklUser.CheckedItems)
            {
                var token = login.Substring(0, login.IndexOf(" - "));

                if (token == KMContext.Current.CurrentUser.Name)
                {
                    MessageBox.Show("Failed to delete the account. You cannot delete the administrator account that you have used to log into the [Console]. Please delete the account using another login ID.", "Important Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    AdminService.Delete(token);
                    LogService.Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, DalroFen.Utils.Log.Severity.Informational.ToString(), DateTime.Now, "User: " + KMContext.Current.CurrentUser.Name + 
                        "\t Request: Delete user \t Object: " + token);
                }
            }

            PopulateCheckbox();
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            foreach (string login in chklUser.CheckedItems)
            {                
                string token = login.Substring(0, login.IndexOf(" - "));

                if (Convert.ToBoolean(userEdit[token]))
                {
                    MessageBox.Show("The password for '" + token + "' has just been reset.", "Password Already Changed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    // The dialog gets the name and the text after the first " - ", here "Night
                    // shift", and runs modally, so several checked accounts open one after
                    // another.
                    CreateLoginForm newSetting = new CreateLoginForm(token, login.Substring(login.IndexOf(" - ") + 3));
                    newSetting.TopMost = true;
                    newSetting.ShowDialog();

                    if (newSetting.isOk)
                    {
                        userEdit[token] = true;
                    }
                }
            }

            PopulateCheckbox();
        }

        private void chklUser_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete, with the same confirmation as the Delete button
            if (e.KeyData.ToString() == "Delete" && btnDeleteUsers.Enabled == true)
            {
                // KeyData must be the bare Delete key, because with Shift or Ctrl held its text
                // differs and nothing happens.
                DeleteButton_Click(sender, e); 
            }
        }

        private void chklUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnDeleteUsers.Enabled = chklUser.CheckedItems.Count > 0;
            btnEditUser.Enabled = chklUser.CheckedItems.Count > 0;
        }
    }
}
