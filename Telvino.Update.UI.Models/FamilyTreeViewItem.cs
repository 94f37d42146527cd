using Prism.Mvvm;
using System.Collections.Generic;

namespace Telvino.Update.UI.Models
{
    /// <summary>
    /// One node of the library manager's check tree (system type, category, category type,
    /// family). Checking a node checks its whole branch; a parent is checked when all its children
    /// are, unchecked when none are, and indeterminate (null) otherwise.
    /// </summary>
    public class FamilyTreeViewItem : BindableBase
    {
        private bool? _isChecked = false;
        private FamilyTreeViewItem _parent;

        public FamilyTreeViewItem(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public List<FamilyTreeViewItem> Children { get; set; } = new List<FamilyTreeViewItem>();

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        /// <summary>
        /// Links every node below this one to its parent, so a change further down reaches the
        /// top. Called once on each root after the tree is built.
        /// </summary>
        public void Initialize()
        {
            foreach (FamilyTreeViewItem child in Children)
            {
                child._parent = this;
                child.Initialize();
            }
        }

        /// <summary>
        /// Works out this node's state from its children and passes the change up.
        /// </summary>
        public void VerifyCheckState()
        {
            if (Children.Count == 0)
                return;

            bool? state = Children[0].IsChecked;
            for (int i = 1; i < Children.Count; i++)
            {
                if (Children[i].IsChecked != state)
                {
                    state = null;
                    break;
                }
            }

            SetIsChecked(state, false, true);
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == _isChecked)
                return;

            _isChecked = value;

            if (updateChildren && _isChecked.HasValue)
                Children?.ForEach(child => child.SetIsChecked(_isChecked, true, false));

            if (updateParent)
                _parent?.VerifyCheckState();

            RaisePropertyChanged(nameof(IsChecked));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
