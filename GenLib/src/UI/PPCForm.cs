using System.Windows.Forms;

namespace GenLib.UI
{
    /// <summary>
    /// Ties a child form to the parent form it shows over.
    /// </summary>
    public class PPCForm
    {
        private readonly Form _parent;
        private readonly Form _child;

        public PPCForm(Form parent, Form child)
        {
            _parent = parent;
            _child = child;
            _child.Owner = _parent;
        }
    }
}
