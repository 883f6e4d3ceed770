using System.Windows.Forms;

namespace VelsaLin
{
    /// <summary>
    /// Opened only from a button the console keeps hidden; it holds no work of its own.
    /// </summary>
    public partial class RestoreKeys : Form
    {
        public RestoreKeys()
        {
            InitializeComponent();
        }
    }
}
