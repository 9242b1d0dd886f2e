namespace DevComponents.WPF.Controls
{
    #region Using Directives

    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Windows.Controls;
    using System.ComponentModel;

    #endregion

    /// <summary>
    ///     Represents an adorner for displaying the lines and nodes that show
    ///     the relationships between nodes in an <see cref="AdvTree"/>.
    /// </summary>
    /// <exclude />
    [DesignTimeVisible(false)]
    public class RootLineAdorner : Adorner, IRootLineAdorner
    {
        #region Fields

        private AdornerLayer _AdornerLayer;
        private readonly AdvTreeNode _Node;

        #endregion

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="RootLineAdorner"/> class.
        /// </summary>
        /// <param name="adornedNode">The adorning target <see cref="AdvTreeNode"/>.</param>
        public RootLineAdorner(AdvTreeNode adornedNode)
            : base(adornedNode)
        {
            // The adorner only draws lines, so mouse input must pass through to the tree node and
            // its cells beneath it.
            IsHitTestVisible = false;

            _Node = adornedNode;
            // Attaching is deferred to Render priority because the adorner layer above the node
            // may not exist yet while the node is being constructed; Attach returns without adding
            // if it still cannot be found.
            Dispatcher.BeginInvoke(new System.Action(Attach),
                DispatcherPriority.Render);
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the vertical pen.
        /// </summary>
        /// <value>The vertical pen.</value>
        public Pen VerticalPen
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the horizontal pen.
        /// </summary>
        /// <value>The horizontal pen.</value>
        public Pen HorizontalPen
        {
            get;
            set;
        }

        #endregion

        #region methods

        /// <summary>
        ///     Creates the pens.
        /// </summary>
        protected virtual void CreatePens()
        {
            VerticalPen =
                _Node.TryFindResource(AdvTreeNode.VerticalRootLinePenKey) as Pen
                ?? new Pen(Brushes.Black, 1);

            HorizontalPen =
                _Node.TryFindResource(AdvTreeNode.HorizontalRootLinePenKey) as Pen
                ?? new Pen(Brushes.Black, 1);

            // Freezing lets WPF skip change tracking on pens used in every render pass. A pen
            // found in resources is frozen as well, so later changes to it must go through new
            // pens.
            VerticalPen.Freeze();
            HorizontalPen.Freeze();
        }

        /// <summary>
        ///     Attaches the adorner to the target node so that it will display the connection lines.
        /// </summary>
        public virtual void Attach()
        {
            if (_AdornerLayer == null)
            {
                _AdornerLayer = AdornerLayer.GetAdornerLayer(_Node);

                if (_AdornerLayer != null)
                {
                    _AdornerLayer.Add(this);
                    // Scrolling moves children relative to this node without resizing it, so the
                    // lines must be redrawn on every scroll.
                    _Node.ParentTable.ScrollViewer.ScrollChanged += HandleParentScrollViewerScrollChanged;
                }
            }

            // Create the pens, using default pens where resources are missing.
            CreatePens();

            // Attach can run again while already attached; the pens are still recreated and the
            // lines redrawn in that case.
            InvalidateVisual();
        }

        /// <summary>
        ///     Detatches the adorner from the target node so that it will stop displaying the connection
        ///     lines.
        /// </summary>
        public virtual void Detatch()
        {
            if (_AdornerLayer == null)
            {
                return;
            }

            _AdornerLayer.Remove(this);
            // The handler is removed so the scroll viewer does not keep this adorner alive after
            // it is removed from the layer.
            _Node.ParentTable.ScrollViewer.ScrollChanged -= HandleParentScrollViewerScrollChanged;
            _AdornerLayer = null;
        }

        /// <summary>
        ///     Forces a <see cref="Adorner"/> to redraw itself.
        /// </summary>
        public virtual void Refresh()
        {
            InvalidateVisual();
        }

        /// <summary>
        ///     When overridden in a derived class, participates in rendering operations that are directed by the layout system.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element.This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn for collapsed, empty, hidden or zero-height nodes, because there
            // are no visible children to connect.
            if (!_Node.IsVisible ||
                _Node.RenderSize.Height == 0 ||
                !_Node.IsExpanded ||
                !_Node.HasItems)
            {
                return;
            }

            // Determine position of lowest root line
            Point rootLineStart;
            if (_Node.Expander != null)
            {
                // With a horizontal grid line the vertical line starts at the stacking height,
                // otherwise just above the bottom padding of the expander.
                double expanderYPos = _Node.ShowHorizontalGridLine
                    ? _Node.StackingHeight
                    : _Node.Expander.RenderSize.Height - _Node.Expander.Padding.Bottom;

                rootLineStart = _Node.Expander.TranslatePoint(
                    new Point(_Node.Expander.ActualWidth / 2, expanderYPos), _Node);
            }
            else
            {
                rootLineStart = new Point(0, _Node.RenderSize.Height);
            }


            // Find the max x that we can allow the horizontal line to go to before
            // it appears in the first cell text
            double maxLineX = double.PositiveInfinity;
            if (_Node.HasCells)
            {
                UIElement cell0Parent = _Node.CellsColumnsPresenter;
                if (cell0Parent == null)
                {
                    cell0Parent = _Node.ParentTable;
                }

                // The horizontal lines stop before the first cell's content. For example, a 120
                // pixel first column with the node offset 20 pixels and a 1 pixel grid line gives
                // a limit of 99.
                maxLineX = _Node.CellDefinitions[0].PixelWidth -
                           _Node.TranslatePoint(new Point(0, 0), cell0Parent).X -
                           _Node.CellDefinitions.GridLineWidth;

                // When the vertical line itself would fall inside the first cell, no lines are
                // drawn at all.
                if (maxLineX < rootLineStart.X)
                {
                    return;
                }
            }

            Point childStartPos = new Point(0, _Node.RenderSize.Height);
            AdvTreeNode lastNode = null;

            // Loop through all nodes expanded OR not, the horizontal lines need to be drawn
            // regardless
            GuidelineSet g = new GuidelineSet();
            foreach (AdvTreeNode currentNode in _Node.GetChildNodes(false, false))
            {
                lastNode = currentNode;

                // Ignore nodes that have been hidden
                if (currentNode.RenderSize.Height == 0 || !currentNode.IsConnected)
                {
                    continue;
                }

                if (currentNode.HasItems && currentNode.Expander != null)
                {
                    childStartPos =
                        currentNode.Expander.TranslatePoint(
                            new Point(currentNode.Expander.Padding.Left - 1, currentNode.Expander.ActualHeight / 2), _Node);
                }
                else
                {
                    childStartPos = currentNode.TranslatePoint(new Point(0, currentNode.StackingHeight / 2), _Node);
                }

                // Children with items stop at their expander; leaf children extend by their indent
                // to reach the content.
                Point lineHeadTo = new Point(currentNode.HasItems ? childStartPos.X : childStartPos.X + currentNode.Indent, childStartPos.Y);
                Point lineHeadFrom = new Point(rootLineStart.X, childStartPos.Y);
                if (lineHeadTo.X > maxLineX)
                {
                    lineHeadTo.X = maxLineX;
                }

                // The half-thickness guideline snaps the horizontal line to whole device pixels so
                // that 1 pixel lines stay sharp.
                g.GuidelinesY.Add(lineHeadFrom.Y + HorizontalPen.Thickness / 2);
                drawingContext.PushGuidelineSet(g);
                drawingContext.DrawLine(HorizontalPen, lineHeadFrom, lineHeadTo);
                drawingContext.Pop();
            }

            if (lastNode != null)
            {
                // If the last generated child is not the last item, more items follow beyond the
                // rendered area, so the vertical line runs to the bottom of the node.
                if (childStartPos.Y < _Node.RenderSize.Height && _Node.ItemContainerManager.IndexFromContainer(lastNode) < _Node.ItemContainerManager.ItemCount - 1)
                {
                    childStartPos = new Point(rootLineStart.X, _Node.RenderSize.Height);
                }
            }

            Point rootLineEnd = new Point(rootLineStart.X, childStartPos.Y);

            g.GuidelinesX.Add(rootLineStart.X + VerticalPen.Thickness / 2);
            drawingContext.PushGuidelineSet(g);
            drawingContext.DrawLine(VerticalPen, rootLineStart, rootLineEnd);
            drawingContext.Pop();
        }

        private void HandleParentScrollViewerScrollChanged(object sender, RoutedEventArgs e)
        {
            // Allow the size of the scrollable area to update first
            Dispatcher.BeginInvoke(new System.Action(InvalidateVisual), DispatcherPriority.Background);
        }

        #endregion
    }
}
