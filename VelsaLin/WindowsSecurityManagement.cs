using System.Windows.Forms;

namespace VelsaLin
{
    /// <summary>
    /// Opened only from a button the console keeps hidden; it holds no work of its own.
    /// </summary>
    public partial class WindowsSecurityManagement : Form
    {
        public WindowsSecurityManagement()
        {
            InitializeComponent();
        }
    }
}
