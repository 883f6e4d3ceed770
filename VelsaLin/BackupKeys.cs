using System.Windows.Forms;

namespace VelsaLin
{
    /// <summary>
    /// Opened only from a button the console keeps hidden; it holds no work of its own.
    /// </summary>
    public partial class BackupKeys : Form
    {
        public BackupKeys()
        {
            InitializeComponent();
        }
    }
}
