/*
 * Copies the fields of one Log entry into read-only text boxes when the form is built; the Close
 * button only closes it.
 */
using System;
using System.Windows.Forms;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin
{
    /// <summary>
    /// Shows one log entry, read-only.
    /// </summary>
    public partial class DetailLog : Form
    {
        public DetailLog(Log log)
        {
            // Must run before the assignments below, since the text boxes are created here.
            InitializeComponent();
            txtId.Text = log.Id.ToString();
            txtSource.Text = log.Source;
            txtSeverity.Text = log.Severity;
            txtKMCreatedDate.Text = log.KMCreatedDate.ToString();
            txtSPCreatedDate.Text = log.SPCreatedDate.ToString();
            txtMessage.Text = log.Message;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
