using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides a drag handler for an AdvTree.
    /// </summary>
    public class AdvTreeDragHandler : DragHandler
    {
        #region Overrides

        /// <summary>
        /// Cached on first read so every query in one drag sees the same selection snapshot;
        /// cleared when the drag completes.
        /// </summary>
        private object _Data;

        /// <summary>
        /// Gets the data being dragged.
        /// </summary>
        /// <remarks>
        /// Returns a <see cref="List&lt;T&gt;">generic List&lt;T&gt;</see> of the selected items if the
        /// SelectionMode of the tree is not Single and <see cref="AdvTree.SelectedItems">SelectedItems</see>
        /// contains at least one item. Otherwise returns the Item property of the dragged node.
        /// </remarks>
        public override object Data
        {
            get
            {
                if (_Data == null)
                {
                    // A null result is not cached, so a drag that started off any node re-runs the
                    // lookup on each read.
                    _Data = GetData();
                }

                return _Data;
            }
        }

        /// <summary>
        /// Resets the Data property and calls the base method.
        /// </summary>
        protected override void OnDragComplete()
        {
            // If we don't reset the Data property to null, it does not reflect
            // changes to the SelectedItems collection.
            _Data = null;

            base.OnDragComplete();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the AdvTreeNode that is being dragged.
        /// </summary>
        public AdvTreeNode SourceNode
        {
            get;
            private set;
        }

        /// <summary>
        /// Removes the drag data from the collection that is the source of the data. This will be called by the
        /// drag-drop infrastructure for all drags ending in a Move effect.
        /// </summary>
        protected internal override void RemoveDataFromSource()
        {
            // If the data is a single object remove it directly
            if (Data.GetType().IsEnumerable() == false)
            {
                // The single-item path finds the collection through the node under the original
                // drag source, so it depends on that node still being in the visual tree.
                var node = OriginalDragSource.GetVisualParent<AdvTreeNode>(null, true, false);

                // A root-level node has no parent node, so its item lives in the tree's own Items.
                var collection = node.ParentNode != null ? node.ParentNode.Items : node.ParentTree.Items;

                collection.Remove(Data);
            }
            else
            {
                // Otherwise its an enumerable type so go through all the items and remove them

                var tree = (AdvTree)DragSource;

                // The multi-item path removes by container rather than by collection, so items
                // whose container is not found are skipped rather than failing.
                foreach (object data in (IEnumerable<object>)Data)
                {
                    var nodeItem = (AdvTreeNode)tree.ItemContainerManager.ContainerFromItem(data, false);
                    if (nodeItem != null) tree.Remove(nodeItem);
                }
            }
        }

        private object GetData()
        {
            SourceNode = OriginalDragSource.GetVisualParent<AdvTreeNode>(null, true, false);

            if (SourceNode == null)
            {
                return null;
            }

            // In Single mode the selection is ignored and only the node under the pointer is
            // dragged, even if other items are selected.
            if (SourceNode.ParentTree.SelectionMode != SelectionMode.Single &&
                SourceNode.ParentTree.SelectedItems.Count > 0)
            {
                // Copied to a new list so later selection changes during the drag do not alter
                // what is dropped or removed.
                return ((IEnumerable<object>)SourceNode.ParentTree.SelectedItems).ToList();
            }

            return SourceNode.Item;
        }

        #endregion

    }
}
