/*
 * Shows a licence message above a contact link and closes on OK. Clicking the link hands its text
 * to Process.Start, so the caller's contactLink decides what opens.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace VelsaLin
{
    /// <summary>
    /// The licence warning, with the contact link below the message.
    /// </summary>
    public partial class MessageLicense : Form
    {
        public MessageLicense(string message, string contactLink)
        {
            InitializeComponent();
            lblMessage.Text = message;
            lnkContact.Text = contactLink;
        }

        private void lnkContact_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(lnkContact.Text);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
