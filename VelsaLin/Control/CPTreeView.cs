/*
 * Keeps the multi-selection in its own ArrayList and paints it by hand: OnAfterSelect either
 * clears the list or, with Ctrl, toggles the clicked node, then Highlight repaints every listed
 * node dark blue on white, and unlisted nodes return to the control's own colors.
 */
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaLin.Control
{
    /// <summary>
    /// A TreeView whose SelectedNodes holds several nodes: a click selects one node, a click with
    /// Ctrl held adds the node to the selection or takes it out.
    /// </summary>
    public class CPTreeView : TreeView
    {
        private ArrayList _selectedNodes = new ArrayList();

        public ArrayList SelectedNodes
        {
            get { return _selectedNodes; }
            set
            {
                // The old list is unpainted before it is swapped out, or its nodes would stay
                // highlighted; null becomes an empty list.
                Highlight(false);
                _selectedNodes = value ?? new ArrayList();
                Highlight(true);
            }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);
            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            if (!ctrl)
            {
                Highlight(false);
                _selectedNodes.Clear();
            }
            if (ctrl && _selectedNodes.Contains(e.Node))
            {
                // A node taken out of the list is no longer reached by Highlight, so its colors
                // are reset here.
                _selectedNodes.Remove(e.Node);
                e.Node.BackColor = BackColor;
                e.Node.ForeColor = ForeColor;
            }
            else
            {
                _selectedNodes.Add(e.Node);
            }
            Highlight(true);
        }

        private void Highlight(bool on)
        {
            foreach (TreeNode node in _selectedNodes)
            {
                node.BackColor = on ? Color.DarkBlue : BackColor;
                node.ForeColor = on ? Color.White : ForeColor;
            }
        }
    }
}
