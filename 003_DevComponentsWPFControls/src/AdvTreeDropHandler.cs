using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Provides a drop handler for the AdvTree and
	/// inherits from <see cref="DropHandler"/>.
	/// </summary>
	public class AdvTreeDropHandler : DropHandler
	{
		#region Private Variables

		private int _HoverCount;
		private DropData _CurrentDropData;
		private const Orientation _Orientation = Orientation.Vertical;
		private AutoScrollHelper _AutoScrollHelper;
		private bool _IsScrolling;

		#endregion

		#region Internal Properties

		/// <summary>
		/// Gets the AdvTree to which the AdvTreeDropHandler is
		/// a visual child of.
		/// </summary>
		protected AdvTree TreeView
		{
			get { return (AdvTree)DropTarget; }
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Stops the auto scroll and calls the base method.
		/// </summary>
		protected override void OnDragComplete()
		{
			if(_AutoScrollHelper != null && _AutoScrollHelper.IsScrolling)
			{
				_AutoScrollHelper.Stop();
			}

			base.OnDragComplete();
		}


		/// <summary>
		/// Calculates whether the data can be dropped on the DropTarget using the
		/// current mouse position that is being hovered over the DropTarget.
		/// </summary>
		/// <param name="mousePosition">The mouse position.</param>
		/// <returns><c>true</c> if the data can be dropped at the specified mouse position; otherwise <c>false</c>.</returns>
		protected internal override bool CanDrop(Point mousePosition)
		{
			var itemsHost = TreeView.ItemsHost;
			
			if(itemsHost != null)
			{
				// Drops are refused above or below the items host, for example over headers or
				// scroll bars, even if a node lies at that Y.
				var position = TreeView.TranslatePoint(mousePosition, itemsHost);
				if(position.Y < 0 || position.Y > itemsHost.ActualHeight)
				{
					return false;
				}
			}

			// Get the node at the current position
			AdvTreeNode referenceNode = GetDestinationNode(GetDropData(mousePosition));

			ItemsCollection items;
			if(referenceNode != null)
			{
				// Dropping before or after a node targets its parent's items, so this refuses only
				// drops where the destination node itself cannot hold children.
				if(!referenceNode.CanHaveItems)
				{
					return false;
				}

				items = referenceNode.Items;
			}
			else
			{
				items = TreeView.Items;
			}

            // Only when dragging within the same tree do we need to check for
            // dropping a node onto itself or one of its descendants

            AdvTreeNode droppableParent = null;
            var handler = ActiveDragHandler as AdvTreeDragHandler;

            // Cross-tree drags cannot drop a node into its own subtree, so the descendant check
            // only runs within the source tree.
            if (handler != null && handler.SourceNode.ParentTree == TreeView)
            {
                droppableParent = handler.SourceNode;
            }

            if (Data.GetType().IsEnumerable())
			{
				// This is for dragging multiple items, loop through each item to be dragged
				foreach(dynamic data in (dynamic)Data)
				{
                    if (data != null)
                    {
                        if (!CanDestinationAcceptData(items, data))
                        {
                            return false;
                        }

                        if (droppableParent != null)
                        {
                            // Each selected item is mapped back to its node so the descendant
                            // check runs for every dragged node, not just the one under the
                            // pointer.
                            var dataNode = droppableParent.ParentTree.ItemContainerManager.ContainerFromItem(data, false) as AdvTreeNode;

                            // Make sure the tree node being dragged doesn't have any children nodes that are being hovered over
                            if (IsDestinationDescendentOfSource(referenceNode, dataNode))
                            {
                                return false;
                            }
                        }
                    }
                }
			}
			else
			{
				// This is for dragging a single item
				if(!CanDestinationAcceptData(items, Data))
				{
					return false;
				}

				// Make sure a node is not dropped onto itself or one of its descendants
				if(IsDestinationDescendentOfSource(referenceNode, droppableParent))
				{
					return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Executes the drag operation for the DropHandler.
		/// </summary>
		/// <param name="mousePosition">The mouse position.</param>
		protected override void DoDrop(Point mousePosition)
		{
			// A drop within the same tree moves existing items; a drop from another source inserts
			// them.
			bool dragInSameTree = DropTarget == ActiveDragHandler.DragSource;
			
			IList<dynamic> data;
			if(Data.GetType().IsEnumerable())
			{
				data = (IList<dynamic>)Data;
			}
			else
			{
				data = new List<object>() { Data };
			}

			var dropData = GetDropData(mousePosition);
			var destinationNode = GetDestinationNode(dropData);
			var destinationItems = destinationNode != null ? destinationNode.Items : TreeView.Items;

			int index = 0;
			if(dropData.InsertMode == InsertionAdornerMode.InsertInto)
			{
				index = destinationItems.Count;
			}
			else if(dropData.ReferenceNode != null)
			{
				index = destinationItems.IndexOf(dropData.ReferenceNode.Item);
				// Only the first dragged item decides the adjustment. Example: moving item 1
				// before item 4 gives index 3, because removing item 1 shifts item 4 down to
				// position 3.
				if(dragInSameTree && destinationItems.Contains(data[0]))
				{
					// This is needed to deal with items that are already
					// in the collection but are being moved
					int sourceIndex = destinationItems.IndexOf(data[0]);
					if(sourceIndex < index && dropData.InsertMode == InsertionAdornerMode.InsertBefore)
					{
						index--;
					}
					else if(sourceIndex > index && dropData.InsertMode == InsertionAdornerMode.InsertAfter)
					{
						// Moving upward after the reference needs one past it, because the source
						// item sits below it and does not shift it.
						index++;
					}
				}
				else if(dropData.InsertMode == InsertionAdornerMode.InsertAfter)
				{
					index++;
				}
			}

			// IndexOf returns -1 when the reference item is not in the destination, so the insert
			// goes to the front.
			if(index < 0)
			{
				index = 0;
			}

			if(dragInSameTree)
			{
                this.MoveDataWithinTree(destinationItems, index, data);
            }
			else
			{
				foreach(object item in data)
				{
					// Post-increment keeps multiple dropped items in their dragged order.
					destinationItems.Insert(index++, item);
				}
			}
		}


		/// <summary>
		/// Handles the auto scrolling.
		/// </summary>
		/// <param name="mousePosition">The mouse position.</param>
		/// <returns><c>true</c> if scrolling; otherwise <c>false</c>.</returns>
		protected override bool DoScroll(Point mousePosition)
		{
			if(TreeView.ScrollViewer == null)
			{
				return false;
			}
			
			if(_AutoScrollHelper == null)
			{
				_AutoScrollHelper = new AutoScrollHelper(TreeView.ScrollViewer, Orientation.Vertical);
			}

			var dropData = GetDropData(mousePosition);
			// The reference node's height is handed to the scroll helper, with 0 when the pointer
			// is over no node.
			double referenceNodeHeight = dropData.ReferenceNode != null ? dropData.ReferenceNode.StackingHeight : 0;
			
			Point p = TreeView.TranslatePoint(mousePosition, TreeView.ScrollViewer);
			
			// Stored so drop-data calculation turns off the "insert into" zone while the view
			// auto-scrolls.
			_IsScrolling = _AutoScrollHelper.DoScroll(p, referenceNodeHeight);
			
			return _IsScrolling;
		}


		/// <summary>
		/// Moves dragged data within the tree itself.
		/// </summary>
		/// <param name="destinationItems">The items being dropped on.</param>
		/// <param name="beginingDestinationIndex">The index to start with when inserting.</param>
		/// <param name="data">The data being inserted.</param>
		private void MoveDataWithinTree(ItemsCollection destinationItems, int beginingDestinationIndex, IList<dynamic> data)
		{
			AdvTree tree = (AdvTree)ActiveDragHandler.DragSource;
			int destinationIndex = beginingDestinationIndex;
			// Tracks the insertion point for items that come from other levels of the tree,
			// separately from items reordered within this collection.
			int sourceIndex = beginingDestinationIndex;

			foreach(object item in data)
			{
				// When we get the index of the source tree, we use the destination tree as well because it's the same tree
				int correctSourceIndex = destinationItems.IndexOf(item);

				if(correctSourceIndex >= 0)
				{
					// An item taken from above the target shifts later items up, so the
					// destination index stays the same; only items from below move the next slot
					// forward.
					destinationItems.Move(item, destinationIndex);
					if(correctSourceIndex > destinationIndex)
					{
						destinationIndex++;
						sourceIndex++;
					}
				}
				else
				{
					// An item from another level is detached from the tree first so it is not left
					// in two collections.
					tree.Remove(item);
					destinationItems.Insert(sourceIndex++, item);
				}
			}
		}

		/// <summary>
		/// Sets up the drag adorner.
		/// </summary>
		/// <returns><see cref="InsertionAdorner"/></returns>
		protected override IDragDropAdorner CreateAdorner()
		{
			// A base-provided adorner takes precedence; the vertical insertion line is only the
			// fallback.
			return base.CreateAdorner() ?? new InsertionAdorner(DropTarget, _Orientation);
		}

		/// <summary>
		/// Called when the mouse position moves within the DropTarget.
		/// This method is responsible for updating the <see cref="IDragDropAdorner.Position"/>
		/// property.
		/// </summary>
		/// <param name="mousePosition">The new mouse position.</param>
		protected override void UpdateAdorner(Point mousePosition)
		{
			var dropData = GetDropData(mousePosition);

			if (dropData.ReferenceNode == null)
			{
				RemoveAdorner();
				return;
			}

			Point adornerPosition = TreeView.TranslatePoint(dropData.AdornerPosition, TreeView.TreePanel);
			if(adornerPosition.Y > TreeView.TreePanel.ActualHeight)
			{
				RemoveAdorner();
				return;
			}
			else if(adornerPosition.Y < 0)
			{
				RemoveAdorner();
				return;
			}

			if(dropData.InsertMode == InsertionAdornerMode.InsertInto)
			{
				// Counts adorner updates, not time. After more than 25 consecutive updates over
				// the same insert-into zone, a collapsed node expands.
				_HoverCount++;

				if(_HoverCount > 25)
				{
					if(dropData.ReferenceNode.CanUserCollapse)
					{
						dropData.ReferenceNode.IsExpanded = true;
					}
				}
			}
			else
			{
				// Any move to a before/after zone resets the hover count, so expansion needs
				// continuous hovering.
				_HoverCount = 0;
			}

			SetAdornerDimensions(dropData, _Orientation);
		}
		#endregion

		#region Helper Code
		/// <summary>
		/// Gets the data being dragged at the specified mouse position.
		/// </summary>
		/// <param name="mousePosition">The mouse position.</param>
		/// <returns></returns>
		protected DropData GetDropData(Point mousePosition)
		{
			// Cached per mouse position because CanDrop, DoDrop, DoScroll and UpdateAdorner each
			// ask for the same point.
			if(_CurrentDropData != null && _CurrentDropData.MousePosition == mousePosition)
			{
				return _CurrentDropData;
			}

			_CurrentDropData = CalculateDropData(mousePosition);
			return _CurrentDropData;
		}
		#endregion

		#region Static Helper Code
		private static bool IsDestinationDescendentOfSource(AdvTreeNode destinationNode, AdvTreeNode sourceNode)
		{
			if(sourceNode == null || destinationNode == null)
			{
				return false;
			}

			// If they are the same it is recursive so return
			if(sourceNode == destinationNode)
			{
				return true;
			}

			// Make sure they are in the same tree
			if(sourceNode.ParentTree != destinationNode.ParentTree)
			{
				return false;
			}

			// Check each of the parents of the destination node to make sure we
			// are not dropping a node onto one of its children
			AdvTreeNode currentParent = destinationNode.ParentNode;
			while(currentParent != null)
			{
				if(currentParent == sourceNode)
				{
					return true;
				}
				else
				{
					currentParent = currentParent.ParentNode;
				}
			}

			return false;
		}

		private static bool CanDestinationAcceptData(ItemsCollection destinationCollection, object data)
		{
			// Make sure we can add new items to this collection
			if(destinationCollection.CanAddNewItem == false)
			{
				return false;
			}

			Type destinationCollectionType = destinationCollection.SourceCollection.GetType();

			// Make sure it is a list
			if(destinationCollectionType.IsList() == false)
			{
				return false;
			}

			// Check the types to make sure we can add it to the destination collection
			Type destinationCollectionDataType = destinationCollectionType.GetCollectionMemberType();
			return destinationCollectionDataType.IsInstanceOfType(data);
		}

		private static AdvTreeNode GetDestinationNode(DropData dropData)
		{
			// Get the destination node that should be modified
			if(dropData.ReferenceNode == null)
			{
				return null;
			}
			// If the destination is a node that has children then allow dropping on that node by itself
			else if(dropData.InsertMode == InsertionAdornerMode.InsertInto)
			{
				return dropData.ReferenceNode;
			}
			else
			{
				// Allow dropping before/after nodes with same parent
				return dropData.ReferenceNode.ParentNode;
			}
		}

		/// <summary>
		/// This class contains the relevant data about the drop position in each of the drop handlers
		/// </summary>
		protected class DropData
		{
			/// <summary>
			/// The position of the mouse
			/// </summary>
			public Point MousePosition;
			
			/// <summary>
			/// The adorner position for the drop indicator line
			/// </summary>
			public Point AdornerPosition;
			public InsertionAdornerMode InsertMode;
			public AdvTreeNode ReferenceNode;
		}


		/// <summary>
		/// Determines where the item will be dropped in the tree
		/// </summary>
		/// <param name="mousePosition">The mouse position</param>
		/// <returns>The data about where the marker for the node should be displayed</returns>
		private DropData CalculateDropData(Point mousePosition)
		{
			AdvTree tree = (AdvTree)DropTarget;
			
			// Create the relevant drop data
			var dropData = new DropData
			{
				MousePosition = mousePosition,
				
				// Get the reference node at the current mouse position
				ReferenceNode = tree.GetNodeAtVerticalPosition(mousePosition.Y)
			};

			// Below the last visible node, so the nearest node at the bottom becomes the
			// reference.
			if(dropData.ReferenceNode == null && tree.Items.Count > 0 && mousePosition.Y > 0)
			{
				// We have nodes but couldn't find anything at the current
				// position which must mean its at the end so add it to the last item.
				var panel = tree.TreePanel;
				
				if(panel != null)
				{
					// When all content fits in the viewport, the last row of the extent is used;
					// otherwise the last visible row, offset by the scroll position.
					if(panel.ExtentHeight > 0 && panel.ExtentHeight <= panel.ViewportHeight)
					{
						dropData.ReferenceNode = tree.GetNodeAt((int)Math.Floor(panel.ExtentHeight) - 1, false);
					}
					else
					{
						dropData.ReferenceNode = tree.GetNodeAt((int)Math.Floor(panel.ViewportHeight + panel.VerticalOffset - 1), false);
					}
				}
			}

			if(dropData.ReferenceNode == null)
			{
				return dropData;
			}

			Point referenceNodeLocation = dropData.ReferenceNode.TranslatePoint(new Point(0, 0), tree);

			if(_IsScrolling == false)
			{
                // If we are not auto scrolling then we check to see if we should insert into
                if(dropData.ReferenceNode.CanHaveItems)
				{
					if(dropData.ReferenceNode.IsExpanded == false || dropData.ReferenceNode.HasItems == false)
					{
						// Only the middle of the node, excluding 6 px at the top and bottom,
						// counts as insert-into. Example: for a 24 px node, Y from 7 to 17
						// relative to its top.
						if(mousePosition.Y > referenceNodeLocation.Y + 6 && mousePosition.Y < referenceNodeLocation.Y + dropData.ReferenceNode.StackingHeight - 6)
						{
							dropData.InsertMode = InsertionAdornerMode.InsertInto;
							dropData.AdornerPosition = referenceNodeLocation;
							return dropData;
						}
					}
				}
			}

			// When we get here, we know we are not inserting into, so, we want to determin
			// wether to insert above or below the element.
			if(mousePosition.Y < referenceNodeLocation.Y + dropData.ReferenceNode.StackingHeight / 2)
			{
				dropData.InsertMode = InsertionAdornerMode.InsertBefore;
			}
			else
			{
				dropData.InsertMode = InsertionAdornerMode.InsertAfter;
				// "After" an expanded parent would land below its whole subtree visually, so this
				// becomes "before" its first visible child instead.
				if(dropData.ReferenceNode.HasItems && dropData.ReferenceNode.IsExpanded)
				{
					var next = GetNextNode(dropData.ReferenceNode);
					if(next != null)
					{
						dropData.ReferenceNode = next;
						dropData.InsertMode = InsertionAdornerMode.InsertBefore;
						referenceNodeLocation = dropData.ReferenceNode.TranslatePoint(new Point(0, 0), tree);
					}
				}

				if(dropData.InsertMode == InsertionAdornerMode.InsertAfter)
				{
					// The marker for "after" sits at the bottom edge of the reference node.
					referenceNodeLocation.Y += dropData.ReferenceNode.StackingHeight;
				}
			}

			dropData.AdornerPosition = referenceNodeLocation;

			return dropData;
		}

		/// <summary>
		/// Neighbours come from the tree's flat list of visible nodes, so they can be at a
		/// different level; this returns null past either end.
		/// </summary>
		private static AdvTreeNode GetNextNode(AdvTreeNode node)
		{
			int index = node.ParentTree.IndexOf(node);
			node = node.ParentTree.GetNodeAt(index + 1, false);
			return node;
		}

		private static AdvTreeNode GetPreviousNode(AdvTreeNode node)
		{
			int index = node.ParentTree.IndexOf(node);
			node = node.ParentTree.GetNodeAt(index - 1, false);
			return node;
		}

		/// <summary>
		/// Sets the dimensions of the insertion adorner.
		/// </summary>
		/// <param name="dropData">The drop data 
		///<para>
		/// <see cref="DropData"/>
		/// </para>
		///</param>
		/// <param name="orientation">The orientation.</param>
		private void SetAdornerDimensions(DropData dropData, Orientation orientation)
		{
			InsertionAdorner adorner = DropAdorner as InsertionAdorner;

			if(adorner == null)
			{
				if(DropAdorner != null)
				{
					DropAdorner.SetPosition(dropData.AdornerPosition);
				}

				return;
			}

			adorner.Mode = dropData.InsertMode;
			Point adornerPosition = dropData.AdornerPosition;
			var referenceNode = dropData.ReferenceNode;

			if(orientation == Orientation.Vertical)
			{
				if(adorner.Mode == InsertionAdornerMode.InsertInto)
				{
					// An insert-into marker covers the whole node height rather than drawing a
					// line.
					adorner.Height = referenceNode.StackingHeight;
				}

				if(adornerPosition.X < 0)
				{
					adornerPosition.X = 0;
					// Clamped to the left edge, so only the far cap is drawn.
					adorner.LineCapPosition = InsertionAdornerLineCapPosition.End;
				}
				else
				{
					adorner.LineCapPosition = InsertionAdornerLineCapPosition.Both;
				}

				var scrollViewer = TreeView.ScrollViewer;
				if(scrollViewer != null)
				{
					Point p = scrollViewer.TranslatePoint(new Point(0, 0), DropTarget);

					if(dropData.ReferenceNode != null)
					{
						if(TreeView.SelectionBoxType == AdvTreeSelectionBoxType.Full)
						{
							double value;

							// This can happen if our min height is not correct initially
							if(Double.IsInfinity(scrollViewer.ViewportWidth))
							{
								value = TreeView.ActualWidth;
							}
							else
							{
								value = scrollViewer.ViewportWidth + p.X;
							}

							// In full-row selection the line runs to the right edge of the
							// viewport.
							adorner.Width = value - adornerPosition.X;
						}
						else
						{
							AdvTreeNode siblingNode = null;
							if(dropData.InsertMode == InsertionAdornerMode.InsertBefore)
							{
								siblingNode = GetPreviousNode(dropData.ReferenceNode);
							}
							else if(dropData.InsertMode == InsertionAdornerMode.InsertAfter)
							{
								siblingNode = GetNextNode(dropData.ReferenceNode);
							}

							FrameworkElement container;
							if(siblingNode != null && siblingNode.SelectionBoxContainer != null && dropData.ReferenceNode.SelectionBoxContainer != null)
							{
								// The wider of the two neighbouring selection boxes sets the line
								// width, so the marker spans both rows.
								if(siblingNode.SelectionBoxContainer.RenderSize.Width > dropData.ReferenceNode.SelectionBoxContainer.RenderSize.Width)
								{
									container = siblingNode.SelectionBoxContainer;
								}
								else
								{
									container = dropData.ReferenceNode.SelectionBoxContainer;
								}
							}
							else if(dropData.ReferenceNode.SelectionBoxContainer != null)
							{
								container = dropData.ReferenceNode.SelectionBoxContainer;
							}
							else
							{
								container = dropData.ReferenceNode;
							}

							Point loc = dropData.ReferenceNode.TranslatePoint(new Point(0, 0), container);
							double width = container.RenderSize.Width - loc.X;
							if(adornerPosition.X + width > scrollViewer.ViewportWidth)
							{
								// Keeps the line inside the visible viewport.
								width = scrollViewer.ViewportWidth - adornerPosition.X + p.X;
							}
							adorner.Width = width;
						}
					}

					if(scrollViewer.ExtentWidth > scrollViewer.ViewportWidth + scrollViewer.HorizontalOffset)
					{
						// When content extends past the right edge, the right cap is dropped
						// because the line is cut off there.
						adorner.LineCapPosition = (adorner.LineCapPosition == InsertionAdornerLineCapPosition.End) ? InsertionAdornerLineCapPosition.Start : InsertionAdornerLineCapPosition.Both;
					}
				}
			}

			adorner.SetPosition(adornerPosition);
		}
		#endregion
	}
}
