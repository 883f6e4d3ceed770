using System;
using System.Windows.Forms;

namespace VelsaLin
{
    /// <summary>
    /// Asks for the agent's address and port. The caller reads the public fields after each
    /// ShowDialog and may show the dialog again.
    /// </summary>
    public partial class AddSPAddressDialog : Form
    {
        public bool _OK;
        public bool _Cancel;
        public string _address = string.Empty;
        public string _port = string.Empty;

        public AddSPAddressDialog()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            _address = txtAddress.Text.Trim();
            _port = txtPort.Text.Trim();
            _OK = true;
            _Cancel = false;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            _OK = false;
            _Cancel = true;
            Close();
        }
    }
}
