/*
 * Restores a master encryption key from a backup file, using the administrators' passwords.
 * Choosing or typing a path loads the XML file, reads the administrator names from its MEK
 * element, puts them on the password labels and enables the boxes. The restore button checks that
 * the path and every enabled box are filled, then passes all four values to
 * RestoreMekCngUtil.RestoreMek.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using DalroFen.Utils.MEK;

namespace VelsaLin
{
    public partial class RestoreMEK : Form
    {
        public RestoreMEK()
        {
            InitializeComponent();

            // The password boxes stay disabled until txtFilePath_TextChanged reads a backup that
            // names its administrators.
            txtAdm1.Enabled = false;
            txtAdm2.Enabled = false;
            txtAdm3.Enabled = false;

            txtFilePath.Focus();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Counts down from three for each required box that is empty. An empty first box gives
            // 2 and stops the click, while a disabled, empty third box is not counted.
            int noOfPasswords = 3;

            if (txtAdm1.Text == "")
            {
                noOfPasswords = noOfPasswords - 1;
                errorProvider1.SetError(txtAdm1, "Required");
            }
            if (txtAdm2.Text == "")
            {
                noOfPasswords = noOfPasswords - 1;
                errorProvider1.SetError(txtAdm2, "Required");
            }

            // The third box is enabled only for a backup made for three administrators.
            if (txtAdm3.Text == "" && txtAdm3.Enabled)
            {
                noOfPasswords = noOfPasswords - 1;
                errorProvider1.SetError(txtAdm3, "Required");
            }

            if (txtFilePath.Text == "")
            {
                errorProvider1.SetError(txtFilePath, "Please select a file to restore from");
            }

            // A marked field keeps the form open for the user to complete it.
            if (noOfPasswords < 3 || txtFilePath.Text == "")
            {
                return;
            }

            string filename = txtFilePath.Text;

            string pwd1 = txtAdm1.Text;
            string pwd2 = txtAdm2.Text;
            string pwd3 = txtAdm3.Text;

            // Once the fields are filled, the returned string is shown as it is, and the form
            // closes whatever it says, so another attempt means reopening the window.
            string result = RestoreMekCngUtil.RestoreMek(filename, pwd1, pwd2, pwd3);

            MessageBox.Show(result);

            this.Close();
        }

        private void btnSelectBack_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            // RestoreDirectory restores the process's current directory after the dialog closes.
            dialog.InitialDirectory = "c:\\";
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Setting the text raises txtFilePath_TextChanged, which loads the chosen file
                    // and enables the boxes.
                    txtFilePath.Text = dialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        private void txtFilePath_TextChanged(object sender, EventArgs e)
        {
            // Also runs on each keystroke, so a typed path loads once it names an existing file.
            if (File.Exists(txtFilePath.Text))
            {
                try
                {
                    XDocument doc;
                    // DTDs are ignored and no resolver is set, so the reader fetches no external
                    // entities.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(txtFilePath.Text, readerSettings))
                    {
                        doc = XDocument.Load(reader);
                    }

                    XElement firstXElement = (from mek in doc.Descendants("MEK")
                                              select mek.Element("Admin1")).FirstOrDefault();

                    XElement secondXElement = (from mek in doc.Descendants("MEK")
                                               select mek.Element("Admin2")).FirstOrDefault();

                    XElement thirdXElement = (from mek in doc.Descendants("MEK")
                                              select mek.Element("Admin3")).FirstOrDefault();

                    // Names come from the first MEK element. A missing child is null and throws
                    // here, and the empty catch swallows it, so a file without Admin3 has its
                    // first two boxes enabled and the third left as it was.
                    lblAdmPass1.Text = firstXElement.Value + "'s Password";
                    txtAdm1.Enabled = true;

                    label2.Text = secondXElement.Value + "'s Password";
                    txtAdm2.Enabled = true;

                    // An empty Admin3 marks a two-administrator backup, so the third box stays
                    // disabled and button1_Click does not require it.
                    if (!string.IsNullOrEmpty(thirdXElement.Value))
                    {
                        lblAdmPass3.Text = thirdXElement.Value + "'s Password";
                        txtAdm3.Enabled = true;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
