/*
 * Keeps the column set of a grid or tree-list control, along with the shared display settings and
 * the sorting, grouping, filtering and star-width state derived from those columns. Changes to
 * Items (the XAML content) and to FixedColumns renumber ColumnIndex values and rebuild
 * InternalColumns as fixed columns followed by the rest in ColumnIndex order, then raise
 * CollectionChanged and RenderDataInvalidated. Each column placed in InternalColumns is connected:
 * its PropertyChanged goes to one handler, which passes sort, group, pin, filter, index and
 * visibility changes to the matching helper and turns them into render-invalidation reasons.
 * Collection-level dependency properties reach the columns through bindings, made only where a
 * column has no value of its own. Nested helpers split star widths, merge invalidations while
 * suspended, and keep SortDescriptions and GroupDescriptions in step with each column's sort and
 * group-by levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
    {
	/// <summary>
	/// Provides the Column Collection Logic shared by the TreeListView and DataGridView controls
	/// </summary>
	[ContentProperty("Items")]
	public class ColumnDefinitionCollection : FrameworkContentElement
											, INotifyCollectionChanged
											, IList<ColumnDefinition>
		{
        /// <summary>
        /// Backing fields for the ColumnDefiniiton control.
        /// </summary>
        /// <remarks>
        /// This is also here to maintain the XAML structure of    
        /// 
		///		<DataGridView.Columns>
		///			<Columns:ColumnDefinition />
		///			<Columns:ColumnDefinition .../>
		///			<Columns:ColumnDefinition .../>
		///			<Columns:ColumnDefinition .../>
		///		</DataGridView.Columns>
        /// </remarks>
        private readonly ObservableCollection<ColumnDefinition>
            _Items = new ObservableCollection<ColumnDefinition>();


        /// <summary>
        /// Created on first read of FixedColumns and null until then, so HasFixedColumns and
        /// SyncInternalColumns can test for fixed columns without creating the collection and its
        /// handler.
        /// </summary>
        private ObservableCollection<ColumnDefinition>
            _FixedColumns;

        /// <summary>
        /// Non-null only between SuspendRenderDataInvalidated and the Dispose of the object it
        /// returns. While it is set, OnRenderDataInvalidated hands every invalidation to it instead
        /// of raising RenderDataInvalidated, and its Dispose sets this field back to null.
        /// </summary>
        private RenderDataInvalidatedSuspendHelper
            _RenderDataInvalidatedSuspendHelper;

        /// <summary>
        /// Holds either the ColumnFilterMethod delegate or null, as chosen by
        /// EnsureColumnFilterInternal from HasFilter. Consumers read it through
        /// ColumnFilterInternal and learn of switches through ColumnFilterChanged.
        /// </summary>
        private Predicate<object>
            _ColumnFilterInternal;

        /// <summary>
        /// Re-entrancy guard for EnsureColumnIndexes. Writing ColumnIndex on a column raises its
        /// PropertyChanged, which reaches MoveColumn through HandleColumnDefinitionPropertyChanged.
        /// While this is true, both MoveColumn and a nested EnsureColumnIndexes return at once, so
        /// one renumbering pass is not interrupted by another.
        /// </summary>
        private bool
            _UpdatingColumnIndexes;

        /// <summary>
        /// A plain field rather than a dependency property, so its only side effect is the
        /// ColumnPinChanged invalidation raised by the setter.
        /// </summary>
        private PinnedColumnSeparatorVisibilityOption
            _PinnedColumnSeparatorVisibilityOption;

        /// <summary>
        /// Cache for PinOrderedColumns, filled by GetPinOrderedColumns on first read and set back
        /// to null by ResetPinOrderedColumns on every sync and every pin change. When no column is
        /// pinned, the cache holds InternalColumns itself and so follows later changes to that
        /// list.
        /// </summary>
        private IList<ColumnDefinition>
            _PinOrderedColumns;

        /// <summary>
        /// Cleared rather than replaced each time Items changes, so any type list built through
        /// TargetTypes starts empty again after a column is added, removed, moved or replaced.
        /// </summary>
        private List<Type>
            _TargetTypes;

        /// <summary>
        /// Created lazily through GroupingHelper. IsGrouping reads this field directly, so asking
        /// whether grouping is active never creates the helper.
        /// </summary>
        private ColumnGroupingHelper
            _GroupingHelper;

        /// <summary>
        /// Created lazily through SortingHelper. IsSorting reads this field directly, so asking
        /// whether sorting is active never creates the helper.
        /// </summary>
        private ColumnSortingHelper
            _SortingHelper;

        /// <summary>
        /// The working order of the columns: fixed columns first in FixedColumns order, then the
        /// remaining Items columns sorted by ColumnIndex. SyncInternalColumns is the only code here
        /// that adds, moves or removes entries, and being in this list is what connects a column to
        /// the collection's handler and logical tree. Most queries (selection, pins, widths,
        /// filtering, sorting) read this list rather than Items.
        /// </summary>
        internal readonly
            ObservableCollection<ColumnDefinition> InternalColumns
                = new ObservableCollection<ColumnDefinition>();

		/// <summary>
		/// The class default constructor.  
		/// </summary>
		public ColumnDefinitionCollection()
			{
			// Default sort depth. AdjustSortPriorities clears the sort of any column pushed past
			// this level.
			MaximumSortPriorityLevel = 3;

			// The order of steps in this handler matters. The type cache is emptied, ColumnIndex
			// values are made consistent, and InternalColumns is rebuilt from them. Only then are
			// CollectionChanged and RenderDataInvalidated raised, so subscribers see the new
			// order.
			_Items.CollectionChanged += (s, e) =>
				{
				if (_TargetTypes != null)
					{
					_TargetTypes.Clear();
					}

				// Only the first item of an Add is passed as the changed column, so it keeps its
				// requested non-negative ColumnIndex and the others are numbered around it. For
				// Remove, Replace, Move and Reset the argument is null, and the columns are simply
				// renumbered 0, 1, 2 in their current ColumnIndex order.
				var addedColumn
					= e.Action == NotifyCollectionChangedAction.Add
					? (ColumnDefinition)e.NewItems[0]
					: null;

				// Example: with Items A(0) and B(1), adding X with ColumnIndex 0 sorts as A, X, B,
				// so EnsureColumnIndexes gives X 0, A 1 and B 2.
				EnsureColumnIndexes(addedColumn);

				// Connects any new column, places every column at its new position, and
				// disconnects columns that are no longer in Items or FixedColumns.
				SyncInternalColumns();

				OnCollectionChanged(e);
				};
			}



		/// <summary>
		/// Indexer to provide access to a specific column based on index value.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public ColumnDefinition this[int index]
			{
			// Indexes by position in Items, which is insertion order and not necessarily the
			// display order held by ColumnIndex and InternalColumns. Setting replaces the column
			// through the Items change handler.
			get { return _Items[index]; }
			set { _Items[index] = value; }
			}

		/// <summary>
		/// Indexer to provide access to a specific column based on binding path.
		/// </summary>
        /// <param name="bindingPath">The binding source path used to create the column from a static item source.</param>
		/// <returns></returns>
		public ColumnDefinition this[string bindingPath]
			{
			// Searches InternalColumns, so fixed columns are found too. Single throws
			// InvalidOperationException when no column, or more than one column, has the path;
			// FindColumnFromBindingPath is the lookup that returns null instead.
			get { return InternalColumns.Single(c => c.GetEffectiveBindingPath() == bindingPath); }
			}

        /// <summary>
        /// The XAML content property. Child ColumnDefinition elements are added here, and every
        /// change goes through the handler set up in the constructor.
        /// </summary>
        public ObservableCollection<ColumnDefinition> Items
			{
			get { return _Items; }
			}

		/// <summary>
        /// Gets or sets a value that determines the visiblity of the pinned column separator
		/// </summary>
		public PinnedColumnSeparatorVisibilityOption PinnedColumnSeparatorVisibilityOption
			{
			get { return _PinnedColumnSeparatorVisibilityOption; }
			set
				{
				// Returning on an equal value keeps repeated assignments from raising extra
				// ColumnPinChanged invalidations.
				if (value == _PinnedColumnSeparatorVisibilityOption)
					{
					return;
					}

				_PinnedColumnSeparatorVisibilityOption = value;

				// No single column is involved, so the column argument is null.
				OnRenderDataInvalidated(null, ColumnRenderDataInvalidatedReason.ColumnPinChanged, null);
				}
			}

        /// <summary>
        /// Gets or sets the maximum number of columns that can be sorted.
        /// </summary>
        /// <value>Default = 3</value>
        public int MaximumSortPriorityLevel { get; set; }

        /// <summary>
        /// Gets an IEumerable list of selected columns
        /// </summary>
        public IEnumerable<ColumnDefinition>
            SelectedColumns
                {
                // Evaluated again on each enumeration, in InternalColumns order, so it reflects
                // IsSelected at the moment it is read.
                get { return InternalColumns.Where(c => c.IsSelected); }
                }

        /// <summary>
        /// Gets the first visible column within the collection
        /// </summary>
        public ColumnDefinition
            FirstVisibleColumn
                {
                // Searching the pin-ordered list means a visible left-pinned column is found
                // before any unpinned one. Returns null when no column is Visible; Hidden counts
                // as not visible here.
                get { return PinOrderedColumns.FirstOrDefault(col => col.Visibility == Visibility.Visible); }
                }

        /// <summary>
        /// Gets the list of internal columns in the order of LeftPin -> Normal -> RightPin
        /// </summary>
        public IList<ColumnDefinition>
            PinOrderedColumns
                {
                // Built once and reused until ResetPinOrderedColumns clears the cache.
                get { return _PinOrderedColumns ?? (_PinOrderedColumns = GetPinOrderedColumns()); }
                }

        /// <summary>
        /// Gets a value indicating whether this instance has selected columns.
        /// </summary>
        public bool HasSelectedColumns
            {
            get { return SelectedColumns.HasItems(); }
            }

        /// <summary>
        /// Gets a value indicating whether this instance has pinned columns.
        /// </summary>
        public bool HasPinnedColumns
            {
            // Any pin value other than None counts, whatever the column's visibility.
            get { return InternalColumns.Any(c => c.Pin != ColumnPin.None); }
            }

		/// <summary>
		/// Gets the sort descriptions applied to the collection.
		/// </summary>
		public SortDescriptionCollection SortDescriptions
			{
			// Reading this creates the sorting helper and its description collection on first use.
			get { return SortingHelper.SortDescriptions; }
			}

		/// <summary>
		/// Gets the grouping descriptions applied to the collection.
		/// </summary>
		public ObservableCollection<GroupDescription> GroupDescriptions
			{
			// Reading this creates the grouping helper and its description collection on first
			// use.
			get { return GroupingHelper.GroupDescriptions; }
			}

        /// <summary>
        /// Provides the set of columns displayed in the Grouping row (left to right).
        /// </summary>
        public ObservableCollection<ColumnDefinition>
            GroupedColumns
                {
                // Display order of the grouping row. The grouping helper writes changes made here
                // back to GroupDescriptions.
                get { return GroupingHelper.GroupedColumns; }
		        }

        /// <summary>
        /// Holds the collection of columns that are fixed regardless of scroll
        /// </summary>
        public ObservableCollection<ColumnDefinition>
            FixedColumns
                {
                get
                    {
                    if (_FixedColumns != null)
                        {
                        return _FixedColumns;
                        }

                    // The collection and its single handler are created together, so every column
                    // added to it gets the same setup and the same resync path.
                    _FixedColumns = new ObservableCollection<ColumnDefinition>();

                    _FixedColumns.CollectionChanged += (s, e) =>
                        {
                        // Only the first new item of an Add is set up. ObservableCollection raises
                        // one item per Add or Insert, so each column added that way is covered.
                        if (e.Action == NotifyCollectionChangedAction.Add &&
                            e.NewItems != null &&
                            e.NewItems.Count > 0)
                            {
                            var columnDef
                                = (ColumnDefinition)e.NewItems[0];

                            // Sets IsLocked, turns off column and cell selection, resizing and
                            // grouping, removes the header context menu options and marks the
                            // column Unsortable. These are plain assignments, so a later change
                            // made on the column itself can override them.
                            columnDef.IsLocked = true;
                            columnDef.IsSelectable = false;
                            columnDef.ContextMenuOptions = ColumnHeaderContextMenuOptions.None;
                            columnDef.AllowColumnResize = false;
                            columnDef.ColumnSort = ColumnSort.Unsortable;
                            columnDef.CanGroupBy = false;
                            columnDef.CellIsSelectable = false;
                            }

                        // The sync places fixed columns at the front of InternalColumns, ahead of
                        // all Items columns. A fixed column removed from here is disconnected
                        // unless it is also in Items.
                        SyncInternalColumns();

                        // Raised through the same path as Items changes, with the collection as
                        // sender, so only the event args show that a fixed column changed.
                        OnCollectionChanged(e);
                        };

                    return _FixedColumns;
                    }
                }

        /// <summary>
        /// Event raised when a column collection is changed
        /// </summary>
		public event NotifyCollectionChangedEventHandler
            CollectionChanged;

        /// <summary>
        /// Event raised when a column within the collection has a property change.
        /// </summary>
		public event DependencyPropertyChangedEventHandler
            ColumnPropertyChanged;

        /// <summary>
        /// Event raised when a dependency property of the column collection changes.
        /// </summary>
		public event DependencyPropertyChangedEventHandler
            PropertyChanged;

        /// <summary>
        /// Event raised when the render data has been invalidate from a column collection and/ or column definition property change.
        /// </summary>
		public event ColumnRenderDataInvalidatedEventHandler
            RenderDataInvalidated;

        /// <summary>
        /// Event raised when the column collection SelectedColumns property changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler
            SelectedColumnsChanged;

        /// <summary>
        /// Gets the last columnt that has focus.
        /// </summary>
        public ColumnDefinition
            FocusedColumn { get; internal set; }

        /// <summary>
        /// Gets the total pixel width of all visible columns
        /// </summary>
        internal double TotalPixelWidth
            {
            // Sums PixelWidth over InternalColumns, including fixed columns, but counts only
            // Visible columns; Hidden and Collapsed columns add nothing. Example: visible widths
            // 100 and 50 plus a hidden 80 give 150.
            get
                {
                var width = 0d;
                foreach (var c in InternalColumns)
                    {
                    if (c.Visibility == Visibility.Visible)
                        {
                        width += c.PixelWidth;
                        }
                    }

                return width;
                }
            }
        /// <summary>
        /// Indicates whether a filter is currently in effect.
        /// </summary>
        internal bool HasFilter
            {
            get
                {
                // True when a collection-wide ColumnFilter is set or any column in Items has its
                // own ColumnFilter. Column visibility is not considered here, although
                // ColumnFilterMethod later ignores filters on hidden or virtualized columns.
                return ColumnFilter != null || this.Where(c => c.ColumnFilter != null).HasItems();
                }
            }

        internal Predicate<object>
            ColumnFilterInternal
                {
                get { return _ColumnFilterInternal; }
                private set
                    {
                    // Delegate equality compares target and method, so a fresh conversion of
                    // ColumnFilterMethod equals the stored one. ColumnFilterChanged therefore
                    // fires only when filtering switches between on and off, not on every
                    // recalculation.
                    if (_ColumnFilterInternal == value)
                        {
                        return;
                        }

                    var old
                        = _ColumnFilterInternal;

                    _ColumnFilterInternal = value;

                    if (ColumnFilterChanged != null)
                        {
                        // Subscribers receive both the previous and the new predicate.
                        ColumnFilterChanged(this, new PropertyValueChangedEventArgs<Predicate<object>>(old, value));
                        }
                    }
                }

        internal event EventHandler<PropertyValueChangedEventArgs<Predicate<object>>>
            ColumnFilterChanged;

        internal event ColumnSortChangingEventHandler
            ColumnSortChanging;

        internal event NotifyCollectionChangedEventHandler
            ColumnSortChanged;

        internal event NotifyCollectionChangedEventHandler
            ColumnGroupingChanged;

        internal bool IsGrouping
            {
            // Checks the field so that asking does not create the grouping helper.
            get { return _GroupingHelper != null && _GroupingHelper.IsGrouping; }
            }

        internal bool IsSorting
            {
            // Checks the field so that asking does not create the sorting helper.
            get { return _SortingHelper != null && _SortingHelper.IsSorting; }
            }

        internal IEnumerable<ColumnDefinition> LeftPinColumns
            {
            get
                {
                // Hidden columns stay in the result; only Collapsed ones drop out. The result is
                // ordered by ColumnIndex rather than by position in InternalColumns.
                return InternalColumns.Where(c => c.Pin == ColumnPin.Left
                    && c.Visibility != Visibility.Collapsed)
                    .OrderBy(c => c.ColumnIndex);
                }
            }

        internal IEnumerable<ColumnDefinition> RightPinColumns
            {
            get
                {
                // Mirrors LeftPinColumns for the right side: Hidden columns stay in, and the order
                // is by ColumnIndex.
                return InternalColumns.Where(c => c.Pin == ColumnPin.Right
                    && c.Visibility != Visibility.Collapsed)
                    .OrderBy(c => c.ColumnIndex);
                }
            }

        /// <summary>
        /// Gets a value indicating whether this instance has fixed columns.
        /// </summary>
        internal bool HasFixedColumns
            {
            // Checks the field so that no collection is created just to answer.
            get { return _FixedColumns != null && _FixedColumns.Count > 0; }
            }

        /// <summary>
        /// Gets a value indicating whether this instance has starred columns that need to be sized relative to the available width.
        /// </summary>
        internal bool HasStarredColumns
            {
            // Only star columns still sized by UpdateStarredColumnWidths count; a star column
            // whose width the user has set is treated like a fixed-width one.
            get { return InternalColumns.Any(c => c.Width.IsStar && !c.HasUserSetPixelWidth); }
            }

        /// <summary>
        /// Gets the sum of pixel widths of all star-sized columns that do not have user-set widths.
        /// </summary>
        internal double TotalStarredPixelWidth { get; private set; }

        internal SelectionMode SelectionMode { get; set; }

        internal double EffectiveVirtualizingOffset { get; set; }

        internal List<Type> TargetTypes
            {
            // Created on first read and emptied whenever Items changes.
            get { return _TargetTypes ?? (_TargetTypes = new List<Type>()); }
            }

        /// <summary>
        /// Searches for the specified Object and returns the zero-based index of the first occurrence within the entire ColumnDefinitionCollection.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public int IndexOf(ColumnDefinition item)
			{
			// All IList members forward to Items; InternalColumns and FixedColumns are not
			// searched, so a column that is only in FixedColumns gives -1 here.
			return _Items.IndexOf(item);
			}

		/// <summary>
		/// Gets the number of columns contained in the collection.
		/// </summary>
		public int Count
			{
			// Counts Items only. Fixed columns that are not also in Items are left out here, while
			// InternalColumns.Count includes them.
			get { return _Items.Count; }
			}

		/// <summary>
		/// Publicly exposed method to enumerate the column collecton.
		/// </summary>
		/// <returns></returns>
		public IEnumerator<ColumnDefinition> GetEnumerator()
			{
			return _Items.GetEnumerator();
			}

		/// <summary>
		/// Private interface to enumerate the column collection.
		/// </summary>
		/// <returns></returns>
		IEnumerator IEnumerable.GetEnumerator()
			{
			return _Items.GetEnumerator();
			}

		/// <summary>
		/// Inserts an element into the ColumnDefinitionCollection at the specified index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="item">The item.</param>
		public void Insert(int index, ColumnDefinition item)
			{
			// The Items position only decides tie order. Display order comes from ColumnIndex, and
			// EnsureColumnIndexes lets a new column with a non-negative ColumnIndex keep it while
			// the others are numbered around it.
			_Items.Insert(index, item);
			}

		/// <summary>
		/// Removes the element at the specified index of the ColumnDefinitionCollection.
		/// </summary>
		/// <param name="index">The index.</param>
		public void RemoveAt(int index)
			{
			// After removal, the remaining columns are renumbered from 0. The sync pushes the
			// removed column past the last placed slot, where it is cut from InternalColumns and
			// disconnected.
			_Items.RemoveAt(index);
			}

		/// <summary>
		/// Adds a ColumnDefinition object to the end of the ColumnDefinitionCollection.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Add(ColumnDefinition item)
			{
			// A column whose ColumnIndex is negative sorts after all the others in
			// EnsureColumnIndexes and so ends up last. One with a non-negative index keeps it, and
			// the others are renumbered around it.
			_Items.Add(item);
			}

		/// <summary>
		/// Removes all elements from the ColumnDefinitionCollection.
		/// </summary>
		public void Clear()
			{
			// Raises a Reset. EnsureColumnIndexes returns because Count is 0, and the sync leaves
			// only fixed columns in InternalColumns, disconnecting the rest.
			_Items.Clear();
			}

		/// <summary>
		/// Determines whether the ColumnDefinitionCollection contains a specific value. 
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public bool Contains(ColumnDefinition item)
			{
			return _Items.Contains(item);
			}

		/// <summary>
		/// Copies the elements of the ColumnDefinitionCollection to an Array, starting at a particular Array index.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <param name="arrayIndex">Index of the array.</param>
		public void CopyTo(ColumnDefinition[] array, int arrayIndex)
			{
			_Items.CopyTo(array, arrayIndex);
			}

		/// <summary>
		/// Gets a value indicating whether the ColumnDefinitionCollection is read-only.
		/// </summary>
		public bool IsReadOnly
			{
			// Always writable; every mutation goes through Items and its change handler.
			get { return false; }
			}

		/// <summary>
		/// Removes the first occurrence of a specific object from the ColumnDefinitionCollection.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public bool Remove(ColumnDefinition item)
			{
			// Returns false, and nothing is raised, when the column is not in Items.
			return _Items.Remove(item);
			}

        /// <summary>
        /// A collection-only setting with default false; it is not in the map that passes values
        /// down to columns.
        /// </summary>
        public static readonly DependencyProperty AllowColumnReorderProperty =
			DependencyProperty.Register("AllowColumnReorder", typeof(bool),
			typeof(ColumnDefinitionCollection), new UIPropertyMetadata(false));

		public bool AllowColumnReorder
			{
			get { return (bool)GetValue(AllowColumnReorderProperty); }
			set { SetValue(AllowColumnReorderProperty, value); }
			}

        /// <summary>
        /// AddOwner shares the column's property, so a value set here is bound into each column
        /// that lacks its own, through the GetColumnInheritedProperties map.
        /// </summary>
        public static readonly DependencyProperty AllowColumnResizeProperty
            = ColumnDefinition.AllowColumnResizeProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public bool AllowColumnResize
			{
			get { return (bool)GetValue(AllowColumnResizeProperty); }
			set { SetValue(AllowColumnResizeProperty, value); }
			}

		/// <summary>
		/// A collection-only value, default 0, not passed to columns.
		/// </summary>
		public static readonly DependencyProperty AlternationCountProperty =
			DependencyProperty.Register("AlternationCount", typeof(int),
			typeof(ColumnDefinitionCollection), new UIPropertyMetadata(0));

		public int AlternationCount
			{
			get { return (int)GetValue(AlternationCountProperty); }
			// SetCurrentValue changes the effective value while keeping any binding on the
			// property in place, whereas SetValue would replace the binding with a local value.
			set {SetCurrentValue(AlternationCountProperty, value); }
			}

        public static readonly DependencyProperty BorderBrushProperty
            = Control.BorderBrushProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Brush BorderBrush
			{
			get { return (Brush)GetValue(BorderBrushProperty); }
			set { SetValue(BorderBrushProperty, value); }
			}

        public static readonly DependencyProperty BorderThicknessProperty
            = Control.BorderThicknessProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Thickness BorderThickness
			{
			get { return (Thickness)GetValue(BorderThicknessProperty); }
			set { SetValue(BorderThicknessProperty, value); }
			}

        /// <summary>
        /// Passed down to each column's CellPadding through the inherited-property map.
        /// </summary>
        public static readonly DependencyProperty CellPaddingProperty
            = ColumnDefinition.CellPaddingProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Thickness CellPadding
			{
			get { return (Thickness)GetValue(CellPaddingProperty); }
			// Uses SetCurrentValue, so a binding on this property survives assignments made
			// through the setter.
			set {SetCurrentValue(CellPaddingProperty, value); }
			}

        public static readonly DependencyProperty CellStyleProperty
            = ColumnDefinition.CellStyleProperty.AddOwner(typeof (ColumnDefinitionCollection));

		public Style CellStyle
			{
			get { return (Style)GetValue(CellStyleProperty); }
			set { SetValue(CellStyleProperty, value); }
			}

        /// <summary>
        /// When the collection-wide filter changes, ColumnFilterInternal is recalculated at once.
        /// Per-column filter changes reach the same method through
        /// HandleColumnDefinitionPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ColumnFilterProperty
            = ColumnDefinition.ColumnFilterProperty.AddOwner(typeof (ColumnDefinitionCollection),
            new PropertyMetadata(null,
                (s, e) =>
                    {
                        ((ColumnDefinitionCollection)s).EnsureColumnFilterInternal();
                    }));

		/// <summary>
		/// ColumnFilterMethod applies this filter to the whole item before any column filter runs.
		/// </summary>
		public Predicate<object> ColumnFilter
			{
			get { return (Predicate<object>)GetValue(ColumnFilterProperty); }
			set {SetCurrentValue(ColumnFilterProperty, value); }
			}

        /// <summary>
        /// A collection-level style that GetColumnInheritedProperties does not pass down to
        /// columns.
        /// </summary>
        public static readonly DependencyProperty ColumnStyleProperty
            = DependencyProperty.Register("ColumnStyle", typeof (Style),
                                          typeof (ColumnDefinitionCollection));

		public Style ColumnStyle
			{
			get { return (Style)GetValue(ColumnStyleProperty); }
			set { SetValue(ColumnStyleProperty, value); }
			}

        /// <summary>
        /// A collection-level style that GetColumnInheritedProperties does not pass down to
        /// columns.
        /// </summary>
        public static readonly DependencyProperty ColumnsPresenterStyleProperty
            = DependencyProperty.Register("ColumnsPresenterStyle", typeof (Style),
                                          typeof (ColumnDefinitionCollection));

		public Style ColumnsPresenterStyle
			{
			get { return (Style)GetValue(ColumnsPresenterStyleProperty); }
			set { SetValue(ColumnsPresenterStyleProperty, value); }
			}

        /// <summary>
        /// Passed down to each column's ContextMenuOptions through the inherited-property map;
        /// fixed columns get None set directly.
        /// </summary>
        public static readonly DependencyProperty ContextMenuOptionsProperty
            = ColumnDefinition.ContextMenuOptionsProperty.AddOwner(typeof (ColumnDefinitionCollection));

		public ColumnHeaderContextMenuOptions
			ContextMenuOptions
				{
				get	{ return (ColumnHeaderContextMenuOptions)GetValue(ContextMenuOptionsProperty); }
				set { SetCurrentValue(ContextMenuOptionsProperty, value); }
				}

        /// <summary>
        /// Passed down to columns through the inherited-property map.
        /// </summary>
        public static readonly DependencyProperty DoubleClickHeaderGridlineSizesToContentProperty
            = ColumnDefinition.DoubleClickHeaderGridlineSizesToContentProperty.AddOwner(typeof (ColumnDefinitionCollection));

        public bool DoubleClickHeaderGridlineSizesToContent
            {
            get { return (bool)GetValue(DoubleClickHeaderGridlineSizesToContentProperty); }
            set { SetValue(DoubleClickHeaderGridlineSizesToContentProperty, value); }
            }

        /// <summary>
        /// Passed down to columns, together with GridLineWidth, through the inherited-property map.
        /// </summary>
        public static readonly DependencyProperty GridLineBrushProperty
            = ColumnDefinition.GridLineBrushProperty.AddOwner(typeof (ColumnDefinitionCollection));

		public Brush GridLineBrush
			{
			get { return (Brush)GetValue(GridLineBrushProperty); }
			set { SetValue(GridLineBrushProperty, value); }
			}

        public static readonly DependencyProperty GridLineWidthProperty =
			ColumnDefinition.GridLineWidthProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public double GridLineWidth
			{
			get { return (double)GetValue(GridLineWidthProperty); }
			set { SetValue(GridLineWidthProperty, value); }
			}

        /// <summary>
        /// Passed down to each column's HeaderBackground through the inherited-property map.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty
            = ColumnDefinition.HeaderBackgroundProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Brush HeaderBackground
			{
			get { return (Brush)GetValue(HeaderBackgroundProperty); }
			set { SetValue(HeaderBackgroundProperty, value); }
			}

        /// <summary>
        /// Not in GetColumnInheritedProperties, so columns do not pick this up from the collection.
        /// </summary>
        public static readonly DependencyProperty HeaderBorderThicknessProperty
            = ColumnDefinition.HeaderBorderThicknessProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Thickness HeaderBorderThickness
			{
			get { return (Thickness)GetValue(HeaderBorderThicknessProperty); }
			set { SetCurrentValue(HeaderBorderThicknessProperty, value); }
			}

        /// <summary>
        /// Keeps IsUserSortByColumnEnabled in step: true for SortByColumn and
        /// SortByColumnWithClear, false for every other behaviour. SetValue gives it a local value.
        /// The reverse callback then finds HeaderClickBehavior already consistent and changes
        /// nothing, so the two callbacks do not loop.
        /// </summary>
        public static readonly DependencyProperty HeaderClickBehaviorProperty
            = ColumnDefinition.HeaderClickBehaviorProperty.AddOwner(typeof(ColumnDefinitionCollection),
            new UIPropertyMetadata(
                (s, e) =>
                {
                    ColumnHeaderClickBehavior mode = (ColumnHeaderClickBehavior)e.NewValue;
                    if (mode == ColumnHeaderClickBehavior.SortByColumn || mode == ColumnHeaderClickBehavior.SortByColumnWithClear)
                    {
                        s.SetValue(IsUserSortByColumnEnabledProperty, true);
                    }
                    else
                    {
                        s.SetValue(IsUserSortByColumnEnabledProperty, false);
                    }
                }));

		/// <summary>
		/// Also passed down to columns through the inherited-property map. SetCurrentValue keeps
		/// any binding on it.
		/// </summary>
		public ColumnHeaderClickBehavior
			HeaderClickBehavior
				{
				get	{ return (ColumnHeaderClickBehavior)GetValue(HeaderClickBehaviorProperty); }
				set { SetCurrentValue(HeaderClickBehaviorProperty, value); }
				}

        public static readonly DependencyProperty HeaderClickModeProperty
            = ColumnDefinition.HeaderClickModeProperty.AddOwner(typeof(ColumnDefinitionCollection));

		/// <summary>
		/// Passed down to each column's HeaderClickMode through the inherited-property map.
		/// </summary>
		public ClickMode HeaderClickMode
			{
			get	{ return (ClickMode)GetValue(HeaderClickModeProperty); }
			set	{SetCurrentValue(HeaderClickModeProperty, value); }
			}

        /// <summary>
        /// A collection-only alignment, not passed to columns.
        /// </summary>
        public static readonly DependencyProperty HorizontalAlignmentProperty
            = FrameworkElement.HorizontalAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));

        public HorizontalAlignment HorizontalAlignment
            {
            get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); }
            set { SetValue(HorizontalAlignmentProperty, value); }
            }

        /// <summary>
        /// Passed to each column twice: as its HorizontalContentAlignment through the
        /// inherited-property map, and as its CellHorizontalContentAlignment.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty
            = Control.HorizontalContentAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));



        public HorizontalAlignment HorizontalContentAlignment
            {
            get
                {
                return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty);
                }
            set
                {
                SetValue(HorizontalContentAlignmentProperty, value);
                }
            }


        /// <summary>
        /// A collection-only switch with no default given, so it starts false.
        /// </summary>
        public static readonly DependencyProperty IsContextMenuEnabledProperty =
			DependencyProperty.Register("IsContextMenuEnabled", typeof(bool),
			typeof(ColumnDefinitionCollection));

		public bool IsContextMenuEnabled
			{
			get	{ return (bool)GetValue(IsContextMenuEnabledProperty); }
			set	{ SetValue(IsContextMenuEnabledProperty, value); }
			}

        /// <summary>
        /// The reverse of the HeaderClickBehavior callback. Turning this on selects SortByColumn
        /// unless SortByColumnWithClear is already chosen. Turning it off resets either sort
        /// behaviour to Nothing and leaves other behaviours alone.
        /// </summary>
        public static readonly DependencyProperty IsUserSortByColumnEnabledProperty =
			DependencyProperty.Register("IsUserSortByColumnEnabled", typeof(bool),
			typeof(ColumnDefinitionCollection),
			new UIPropertyMetadata(false, (d, e) =>
				{
				var ct = (ColumnDefinitionCollection)d;
				if ((bool)e.NewValue)
					{
					if (ct.HeaderClickBehavior != ColumnHeaderClickBehavior.SortByColumnWithClear)
						ct.HeaderClickBehavior = ColumnHeaderClickBehavior.SortByColumn;
					}
				else
					{
					if (ct.HeaderClickBehavior == ColumnHeaderClickBehavior.SortByColumn ||
						ct.HeaderClickBehavior == ColumnHeaderClickBehavior.SortByColumnWithClear)
						{
						ct.HeaderClickBehavior = ColumnHeaderClickBehavior.Nothing;
						}
					}
				}));

        /// <summary>
        /// Still works: the setter drives HeaderClickBehavior through the property callback.
        /// </summary>
        [Obsolete]
		public bool IsUserSortByColumnEnabled
			{
			get	{ return (bool)GetValue(IsUserSortByColumnEnabledProperty); }
            set { SetValue(IsUserSortByColumnEnabledProperty, value); }
			}

        public static readonly DependencyProperty MarginProperty
            = FrameworkElement.MarginProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Thickness Margin
			{
			get	{ return (Thickness)GetValue(MarginProperty); }
			set	{ SetValue(MarginProperty, value); }
			}

        public static readonly DependencyProperty PaddingProperty =
			Control.PaddingProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public Thickness Padding
			{
			get	{ return (Thickness)GetValue(PaddingProperty); }
			set	{ SetValue(PaddingProperty, value); }
			}

        /// <summary>
        /// Default true. When a column is connected, this is bound to the column's
        /// GridLineVisibility through a converter.
        /// </summary>
        public static readonly DependencyProperty ShowGridLinesProperty
            = DependencyProperty.Register("ShowGridLines", typeof (bool),
                                          typeof (ColumnDefinitionCollection), new PropertyMetadata(true));

		public bool ShowGridLines
			{
			get { return (bool)GetValue(ShowGridLinesProperty); }
			set { SetValue(ShowGridLinesProperty, value); }
			}

        /// <summary>
        /// Passed down to each column's ShowHeader through the inherited-property map.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = ColumnDefinition.ShowHeaderProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public bool ShowHeader
			{
			get { return (bool)GetValue(ShowHeaderProperty); }
			set { SetValue(ShowHeaderProperty, value); }
			}

        /// <summary>
        /// Passed to each column twice: as its VerticalContentAlignment through the map, and as its
        /// CellVerticalContentAlignment.
        /// </summary>
        public static readonly DependencyProperty VerticalContentAlignmentProperty
            = ColumnDefinition.VerticalContentAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));

		public VerticalAlignment VerticalContentAlignment
			{
			get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); }
			set { SetValue(VerticalContentAlignmentProperty, value); }
			}

		/// <summary>
		/// Called whenever a property value of the collection changes. Updates the inherited values of the
		/// columns and raises a DependencyPropertyChanged event.
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
			{
			// Runs for every dependency property change on the collection.
			// EnsureInheritedProperties returns at once for properties with no column counterpart.
			base.OnPropertyChanged(e);

			EnsureInheritedProperties(e.Property);

		// Raised after the columns have been bound, with the collection as sender.
		var h = PropertyChanged;
		if (h != null)
			{
			h(this, e);
			}
		}

		/// <summary>
		/// Invokes the CollectionChanged event subscribers and triggers a column render data invalidated
		/// event.
		/// </summary>
		/// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
		protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
			{
			// Used for Items changes, FixedColumns changes and index moves alike.
			// CollectionChanged is raised first and RenderDataInvalidated second, carrying the
			// same args and no single column.
			var subscribers = CollectionChanged;
			if (subscribers != null)
				{
				subscribers(this, e);
				}

			OnRenderDataInvalidated(null, ColumnRenderDataInvalidatedReason.CollectionChanged, e);
			}

		/// <summary>
		/// Invokes the ColumnPropertyChanged event subscribers with the specified event arguments.
		/// </summary>
		/// <param name="column">The column.</param>
		/// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
		protected virtual void OnColumnPropertyChanged(ColumnDefinition column, DependencyPropertyChangedEventArgs e)
			{
			// The column, not the collection, is the sender.
			var subscribers = ColumnPropertyChanged;
			if (subscribers != null)
				{
				subscribers(column, e);
				}
			}

		/// <summary>
		/// Invokes the RenderDataInvalidated event listeners if there are no active
		/// RenderDataInvalidatedSuspendHelpers active.
		/// </summary>
		/// <param name="column">The column.</param>
		/// <param name="reason">The reason.</param>
		protected virtual void OnRenderDataInvalidated(ColumnDefinition column, ColumnRenderDataInvalidatedReason reason, object originalEventArgs)
			{
			// While suspended, only the column and reason are recorded. originalEventArgs is
			// dropped, so the merged event raised on Dispose carries none.
			if (_RenderDataInvalidatedSuspendHelper != null)
				{
				_RenderDataInvalidatedSuspendHelper.OnRenderDataInvalidated(column, reason);
				}
			else
				{
				var subscribers = RenderDataInvalidated;
				if (subscribers != null)
					{
					subscribers(this, new ColumnRenderDataInvalidatedEventArgs(column, reason, originalEventArgs));
					}
				}
			}

        /// <summary>
        /// Raises the <see cref="E:ColumnSortChanging"/> event.
        /// </summary>
        /// <param name="args">The <see cref="DevComponents.WPF.Controls.ColumnSortChangingEventArgs"/> instance containing the event data.</param>
        protected virtual void OnColumnSortChanging(ColumnSortChangingEventArgs args)
            {
            // Raised before any column changes; a subscriber may set Cancel on the args to stop
            // UpdateColumnSort.
            var subscribers = ColumnSortChanging;
            if (subscribers != null)
                {
                subscribers(this, args);
                }
            }

        /// <summary>
        /// Raised from the IsSelected branch of the column handler, with Add or Remove and the
        /// single column.
        /// </summary>
        protected virtual void OnSelectedColumnsChanged(NotifyCollectionChangedEventArgs args)
            {
            var subscribers = SelectedColumnsChanged;
            if(subscribers!=null)
                {
                subscribers(this, args);
                }
            }

        /// <summary>
        /// Applied once, when a column is connected. DataContext and GridLineVisibility are bound
        /// without any check. The mapped display properties are bound only where
        /// EnsureInheritedProperty's checks allow, and the error template is copied as a value.
        /// </summary>
        protected virtual void EnsureInheritedProperties(ColumnDefinition columnDefinition)
            {
            columnDefinition.Bind(
                DataContextProperty, this,
                DataContextProperty);

            foreach (var kv in GetColumnInheritedProperties())
                {
                EnsureInheritedProperty(kv.Key, kv.Value, columnDefinition);
                }

            EnsureInheritedProperty(HorizontalContentAlignmentProperty,
                ColumnDefinition.CellHorizontalContentAlignmentProperty,
                columnDefinition);

            EnsureInheritedProperty(VerticalContentAlignmentProperty,
                ColumnDefinition.CellVerticalContentAlignmentProperty,
                columnDefinition);

            // Copies the template itself rather than binding it, so a later change to the
            // collection's error template does not reach columns that are already connected.
            if (Validation.ErrorTemplateProperty.IsUnsetValue(columnDefinition, true)
                && !Validation.ErrorTemplateProperty.IsUnsetValue(this, true))
                {
                Validation.SetErrorTemplate(columnDefinition, 
                    Validation.GetErrorTemplate(this));
                }

            // Unlike the mapped properties, this binding is made without checking whether the
            // column already has its own value.
            columnDefinition.Bind(
                ColumnDefinition.GridLineVisibilityProperty,
                this, ShowGridLinesProperty,
                converter: ValueConverterBase<BooleanToVisibilityConverter>.Default);
            }

        /// <summary>
        /// Copies the grouping descriptions to the GroupingDescriptions collection. This is to ensure the 
        /// lib only processes one grouping descriptions collection.
        /// </summary>
        /// <param name="groupDescriptions">The group descriptions.</param>
        internal void CopyGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions)
            {
            // Replaces the contents of the helper's GroupDescriptions rather than adopting the
            // caller's collection, which is only read.
            GroupingHelper.CopyGroupDescriptions(groupDescriptions);
            }

        /// <summary>
        /// Copies the sort descriptions to the SortDescriptions collection. This is to ensure the 
        /// lib only processes one sort descriptions collection.
        /// </summary>
        internal void CopySortDescriptions(SortDescriptionCollection sortDescriptions)
            {
            // Replaces the contents of the helper's SortDescriptions rather than adopting the
            // caller's collection, which is only read.
            SortingHelper.CopySortDescriptions(sortDescriptions);
            }

        /// <summary>
        /// Determines the widths of all star-sized columns based on the specified available width,
        /// using columns' <see cref="ColumnDefinition.Width"/>'s <see>
        /// <cref>GridLength.Value</cref>
        /// </see>
        /// to determine relative widths, and then uses
        /// columns' <see cref="ColumnDefinition.MinWidth"/> and <see cref="ColumnDefinition.MaxWidth"/>
        /// to clamp these calculated widths. The calculated pixel widths are represented by
        /// <see cref="ColumnDefinition.PixelWidth"/>.
        /// </summary>
        /// <param name="availableWidth">The total width to distribute among all star-sized columns.</param>
        /// <param name="reset">If set to <c>true</c> any columns with a user-set width will be reset.</param>
        /// <returns>
        /// Whether any <see cref="ColumnDefinition.PixelWidth"/> values were changed.
        /// </returns>
        internal bool UpdateStarredColumnWidths(double availableWidth, bool reset)
            {
            // Returns false without touching TotalStarredPixelWidth, so the previous total stays.
            if (double.IsInfinity(availableWidth))
                //infinite width available indicates sizing to content which disables star columns
                {
                return false;
                }

            double totalStarredWidth;
            // Example: availableWidth 500 with a 100-pixel fixed-width column and star columns 1*
            // and 3*. That leaves 400 for the star columns, giving 100 and 300, and
            // TotalStarredPixelWidth becomes 400.
            var changed = UpdatePixelWidthsFromStarredWidths(this, availableWidth, reset, out totalStarredWidth);
            TotalStarredPixelWidth = totalStarredWidth;

            return changed;
            }

        /// <summary>
        /// Searches Items in Items order and returns the first match, or null. The string indexer
        /// instead searches InternalColumns and throws when there is not exactly one match.
        /// </summary>
        internal ColumnDefinition FindColumnFromBindingPath(string path)
            {
            foreach (var column in this)
                {
                if (GetColumnBindingPath(column) == path)
                    {
                    return column;
                    }
                }
            return null;
            }

		/// <summary>
		/// level is a zero-based position in GroupedColumns, one less than a GroupByLevel; a level
		/// at or past the end gives null.
		/// </summary>
		internal ColumnDefinition GetGroupedColumn(int level)
			{
			var columns = GroupedColumns;

			if (columns.Count <= level)
				{
				return null;
				}

			return columns[level];
			}

        /// <summary>
        /// Called from column headers to initiate a column sort
        /// </summary>
        /// <param name="changingColumn"></param>
        /// <param name="sort"></param>
        internal void UpdateColumnSort(ColumnDefinition changingColumn,
            ColumnSort sort)
            {
            // Membership is checked against Items, so a column that is only in FixedColumns is
            // rejected.
            if (!Contains(changingColumn))
                {
                throw new InvalidOperationException("The column is not a member of the collection.");
                }

            SortingHelper.UpdateColumnSort(changingColumn, sort);
            }

        internal void UpdateColumnSort(ColumnDefinition changingColumn, 
            ListSortDirection direction, bool clear)
            {
            // clear wins over direction. Example: Descending with clear false gives
            // ColumnSort.Descending, while any direction with clear true gives None.
            var sort
                = clear
                ? ColumnSort.None
                : direction == ListSortDirection.Ascending
                    ? ColumnSort.Ascending
                    : ColumnSort.Descending;

            UpdateColumnSort(changingColumn, sort);
            }

		/// <summary>
		/// Only the outermost caller gets a helper. A nested call returns null, which a using block
		/// accepts, so its invalidations still go to the outer helper and are raised once when that
		/// helper is disposed. With surpress true, the merged invalidation is dropped on Dispose.
		/// </summary>
		internal IDisposable SuspendRenderDataInvalidated(bool surpress = false)
			{
			if (_RenderDataInvalidatedSuspendHelper != null)
				{
				return null;
				}

			return _RenderDataInvalidatedSuspendHelper = 
				new RenderDataInvalidatedSuspendHelper(this, surpress);
			}

        internal static string GetColumnBindingPath(ColumnDefinition column)
            {
            return column.GetEffectiveBindingPath();
            }

        private void ResetPinOrderedColumns()
            {
            // The next read of PinOrderedColumns rebuilds the list.
            _PinOrderedColumns = null;
            }

        /// <summary>
        /// Handles the column definition property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void HandleColumnDefinitionPropertyChanged(object sender,
            DependencyPropertyChangedEventArgs e)
            {
            // Turns each recognised column property change into a render-invalidation reason,
            // after passing sort, grouping, pin, filter and index changes to the code that keeps
            // the derived state consistent. ColumnPropertyChanged is raised for every change,
            // recognised or not.
            var col = (ColumnDefinition)sender;
            // Stays None for IsSelected and for unrecognised properties, so those raise no
            // RenderDataInvalidated.
            var reason = ColumnRenderDataInvalidatedReason.None;

            if (e.Property == ColumnDefinition.IsSelectedProperty)
                {
                // Add when the column became selected, Remove when its selection was cleared.
                OnSelectedColumnsChanged(new NotifyCollectionChangedEventArgs(col.IsSelected ? NotifyCollectionChangedAction.Add : NotifyCollectionChangedAction.Remove, col));
                }
            else if (e.Property == ColumnDefinition.PixelWidthProperty)
                {
                reason = ColumnRenderDataInvalidatedReason.ColumnPixelWidthChanged;
                }
            else if (e.Property == ColumnDefinition.SortPriorityLevelProperty)
            {
                    // The sorting helper returns false while its own update is under way, so the
                    // follow-on priority changes it makes do not each raise an invalidation.
                    if(SortingHelper.OnColumnSortPriorityLevelChanged(col))
                    {
                    reason = ColumnRenderDataInvalidatedReason.ColumnSortPriorityLevel;
                }
            }
            else if (e.Property == ColumnDefinition.ColumnSortProperty)
                {
                // Returns true for a ColumnSort change the helper itself made, and for an outside
                // change once it has realigned priorities and SortDescriptions.
                if(SortingHelper.OnColumnSortChanged(col))
                    {
                    reason = ColumnRenderDataInvalidatedReason.ColumnSort;
                    }
                }
            else if (e.Property == ColumnDefinition.PinProperty)
            {
                // Fixed columns are re-pinned to follow the other columns' left pinning before the
                // pin-ordered cache is cleared.
                EnsureFixedColumnPinning();

                ResetPinOrderedColumns();

                reason = ColumnRenderDataInvalidatedReason.ColumnPinChanged;
            }
            else if (e.Property == ColumnDefinition.GroupByLevelProperty)
                {
                // GroupByLevel is 1-based, with 0 meaning not grouped. The helper moves the
                // column's entries in GroupedColumns and GroupDescriptions unless it is already
                // mid-update.
                GroupingHelper.OnColumnGroupByLevelChanged(col, (int) e.NewValue, (int) e.OldValue);

                reason = ColumnRenderDataInvalidatedReason.ColumnGroupByLevel;
            }
            else if (e.Property == ColumnDefinition.ColumnFilterProperty)
            {
                // A per-column filter change can switch filtering on or off, so
                // ColumnFilterInternal is recalculated.
                EnsureColumnFilterInternal();

                reason = ColumnRenderDataInvalidatedReason.ColumnFilter;
            }
            else if(e.Property==ColumnDefinition.ColumnIndexProperty)
                {
                // MoveColumn returns early while EnsureColumnIndexes is renumbering, so only an
                // outside change to ColumnIndex triggers the renumber, resync and Move
                // notification. The ColumnIndex invalidation below is raised either way.
                MoveColumn(col, (int) e.OldValue, (int) e.NewValue);

                reason = ColumnRenderDataInvalidatedReason.ColumnIndex;
                }
            else if(e.Property==ColumnDefinition.VisibilityProperty)
                {
                // Focus is dropped only when the focused column collapses; a Hidden column keeps
                // it.
                if (ReferenceEquals(FocusedColumn, col) &&
                    (Visibility)e.NewValue == Visibility.Collapsed)
                    {
                    FocusedColumn = null;
                    }

                reason = ColumnRenderDataInvalidatedReason.ColumnVisibility;
                }
            else if(e.Property==ColumnDefinition.IsColumnVirtualizedProperty)
                {
                reason = ColumnRenderDataInvalidatedReason.ColumnIsVirtualizedChanged;
                }

            if(reason!=ColumnRenderDataInvalidatedReason.None)
                {
                OnRenderDataInvalidated(col, reason, e);
                }

            // Raised last, after any invalidation.
            OnColumnPropertyChanged(col, e);
            }

        /// <summary>
        /// Puts left-pinned columns first, unpinned next and right-pinned last, each group keeping
        /// InternalColumns order. pinRightCount counts the unpinned columns placed so far, so
        /// pinLeftCount + pinRightCount is the slot after the last unpinned column. Example: A
        /// None, B Left, C Right, D None gives B, A, D, C.
        /// </summary>
        private IList<ColumnDefinition> GetPinOrderedColumns()
            {
            // Without pins, the live InternalColumns list is returned, not a copy.
            if (!HasPinnedColumns)
                {
                return InternalColumns;
                }

            var list = new List<ColumnDefinition>(InternalColumns.Count);

            var pinLeftCount = 0;
            var pinRightCount = 0;

            foreach (var c in InternalColumns)
                {
                switch (c.Pin)
                    {
                    case ColumnPin.None:
                        list.Insert(pinLeftCount + pinRightCount++, c);
                        break;
                    case ColumnPin.Left:
                        list.Insert(pinLeftCount++, c);
                        break;
                    // Any pin value other than None or Left is appended at the end.
                    default:
                        // ColumnPin.Right
                        list.Add(c);
                        break;
                    }
                }

            return list;
            }

		/// <summary>
		/// Disconnects the column definition and removed the logical child.
		/// </summary>
		/// <param name="column">The col.</param>
		private void DisconnectColumnDefinition(ColumnDefinition column)
			{
			// Counterpart of EnsureConnected: stops routing the column's changes and removes it
			// from the logical tree. Bindings made by EnsureInheritedProperties are not cleared
			// here.
			column.PropertyChanged -= HandleColumnDefinitionPropertyChanged;

			// Disconnect the Definition from the ColumnDefinitionCollection
			RemoveLogicalChild(column);
			}

		/// <summary>
		/// Ensure's the column is connected back to the ColumnDefinitionCollection
		/// </summary>
		/// <param name="column"></param>
		private void EnsureConnected(ColumnDefinition column)
			{
			// A column already owned by this collection needs no work, which also keeps the
			// handler from being attached twice.
			if (ReferenceEquals(column.ParentCollection, this))
				return;

			// A column moves between collections by first being disconnected from its previous
			// owner.
			if (column.ParentCollection != null)
				{
				column.ParentCollection.DisconnectColumnDefinition(column);
				}

			// The handler is attached before the inheritance bindings are made, so property
			// changes those bindings cause are handled and relayed.
			column.PropertyChanged += HandleColumnDefinitionPropertyChanged;

			// Connect the Definition to the Collection
			AddLogicalChild(column);

			EnsureInheritedProperties(column);
			}

		/// <summary>
		/// Updates ColumnFilterInternal from all columns in InternalColumns;
		/// </summary>
		private void EnsureColumnFilterInternal()
			{
			// Recomputed from scratch each time. The setter raises ColumnFilterChanged only when
			// the value switches between ColumnFilterMethod and null.
			ColumnFilterInternal = HasFilter ? ColumnFilterMethod : (Predicate<object>)null;
			}

        /// <summary>
        /// Filters the item by column collection's filter and/or the inidivudal column definitions column filter.
        /// </summary>
        /// <returns>If no filter or the item passes the filters.</returns>
        private bool ColumnFilterMethod(object item)
		    {
			// The collection-wide filter receives the whole item; when it is null, every item
			// passes this step.
			if (ColumnFilter != null && !ColumnFilter(item)) 
				{
				return false;
				}

			// Each qualifying column filter receives the value GetPropertyValue reads from the
			// item at the column's binding path. The item passes only when every filter returns
			// true. Example: with filters on Name and Age, a false from either one rejects the
			// item.
			foreach (var column in InternalColumns)
				{
                // Virtualized columns and columns that are not Visible (Hidden or Collapsed) are
                // skipped, even when they have a filter.
                if (!column.IsColumnVirtualized && column.Visibility == Visibility.Visible) //We don't need to filter work on columns that aren't visible.
					{
					var columnFilter = column.ColumnFilter;
					if (columnFilter != null)
						{
					    var bindingPath=column.GetEffectiveBindingPath();
					    // A column with a null or empty binding path gives its filter no value to
					    // read, so that filter is not applied.
					    if (!string.IsNullOrEmpty(bindingPath) &&
					        !columnFilter(item.GetPropertyValue(bindingPath)))
					        {
					        return false;
					        }
						}
					}
				}
			return true;
            }

        private void EnsureFixedColumnPinning()
            {
            // Nothing to do until FixedColumns holds a column.
            if (!HasFixedColumns)
                {
                return;
                }

            // Fixed columns follow the Items columns: Left when any column in Items is pinned
            // Left, otherwise None.
            var hasLeftPin = _Items.Where(c => c.Pin == ColumnPin.Left).HasItems();

            foreach (var c in FixedColumns)
                {
                // Setting Pin on a connected fixed column raises the column handler again, which
                // calls back here. The values then match what is already set, so no further change
                // event follows.
                c.Pin = hasLeftPin
                    ? ColumnPin.Left
                    : ColumnPin.None;
                }
            }

        /// <summary>
        /// Synchronizes the internal columns.
        /// </summary>
        private void SyncInternalColumns()
            {
            // Rebuilds InternalColumns in place with inserts and moves rather than a Clear, so
            // entries are reused, new columns are connected and leftover ones are disconnected.
            // Example: InternalColumns F, A, B, C with F fixed and Items now A(0), C(1). F stays
            // at 0, A at 1, and C moves to 2, leaving B at 3, where it is cut and disconnected.
            ResetPinOrderedColumns();

            // The next free slot; after both loops it equals the number of columns that belong in
            // InternalColumns.
            var count = 0;

            // Maintain the ordering of the fixed columns
            var hasFixedCols = HasFixedColumns;
            var fixedCols = hasFixedCols ? FixedColumns : null;
            if (fixedCols != null)
                {
                for (; count < fixedCols.Count; count++)
                    {
                    PlaceInternalColumn(count, fixedCols[count]);
                    }
                }

            // After placement, fixed columns are pinned Left when any non-fixed column is
            // left-pinned, matching EnsureFixedColumnPinning.
            var needsLeftPin = false;

            // Insert all the remaining columns.
            foreach (var c in _Items.OrderBy(c => c.ColumnIndex))
                {
                // A column in both Items and FixedColumns is placed once, in the fixed block.
                if (fixedCols != null && fixedCols.Contains(c))
                    {
                    continue;
                    }

                PlaceInternalColumn(count++, c);

                needsLeftPin |= c.Pin == ColumnPin.Left;
                }

            if (fixedCols != null)
                {
                foreach (var c in fixedCols)
                    {
                    c.Pin = needsLeftPin
                        ? ColumnPin.Left
                        : ColumnPin.None;
                    }
                }

            // Entries past count are columns no longer in Items or FixedColumns.
            var extra = InternalColumns.Count - count;

            var removedColumns = extra > 0
                ? new ColumnDefinition[extra]
                : null;

            if (extra > 0)
                {
                // Each removal shifts the next leftover column down to position count, so every
                // pass reads the same index.
                for (var i = 0; i < extra; i++)
                    {
                    removedColumns[i] = InternalColumns[count];
                    InternalColumns.RemoveAt(count);
                    }
                }

            // Disconnection happens after trimming, so InternalColumns no longer holds a column
            // when its handler and logical parent are removed.
            if (removedColumns != null)
                {
                foreach (var c in removedColumns)
                    {
                    DisconnectColumnDefinition(c);
                    }
                }
            }

        /// <summary>
        /// A column not yet in InternalColumns is connected before insertion, so its handler and
        /// bindings are in place before the insert notification. A column already present is moved
        /// only when it is out of place.
        /// </summary>
        private void PlaceInternalColumn(int index, ColumnDefinition col)
            {
            var oldIndex
                = InternalColumns.IndexOf(col);

            // Insert new columns.
            if (oldIndex < 0)
                {
                EnsureConnected(col);

                InternalColumns.Insert(index, col);
                }

                // Move columns to their new index.
            else if (oldIndex != index)
                {
                InternalColumns.Move(col, index);
                }
            }

        /// <summary>
        /// Called only from the column handler after a ColumnIndex change.
        /// </summary>
        private void MoveColumn(ColumnDefinition column, int oldIndex, int newIndex)
            {
            // Skipped while EnsureColumnIndexes itself is writing indexes, and when the value did
            // not change.
            if (_UpdatingColumnIndexes || oldIndex==newIndex)
                {
                return;
                }

            // The moved column keeps its new index and the others shift around it. InternalColumns
            // then follows the new order before the Move is announced with the new and old index.
            EnsureColumnIndexes(column);

            SyncInternalColumns();

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Move,
                    column, newIndex, oldIndex));
            }

        /// <summary>
        /// Renumbers the other columns in Items consecutively from 0 in ColumnIndex order, stepping
        /// over the index the changed column asked for, which it keeps. Example: A(0), B(1), C(2),
        /// D(3) with D set to 1 sorts as A, B, D, C, since ties keep Items order. A stays 0, B
        /// steps over slot 1 to 2, D keeps 1, and C becomes 3.
        /// </summary>
        private void EnsureColumnIndexes(ColumnDefinition changedColumn)
            {
            // Nothing to number when Items is empty. The flag also stops the index writes below
            // from starting another pass.
            if (Count == 0 || _UpdatingColumnIndexes)
                {
                return;
                }

            _UpdatingColumnIndexes = true;

            // Negative indexes sort as int.MaxValue, so unnumbered columns go last in Items order
            // and receive the highest indexes.
            Func<ColumnDefinition, int> orderBy
                = c =>
                      {
                          var index = c.ColumnIndex;

                          return index < 0
                                     ? int.MaxValue
                                     : index;
                      };

            // A null or negatively indexed changed column gives -1, which turns off the
            // reserved-slot logic and leaves a plain renumbering.
            var newIndex = changedColumn != null ? changedColumn.ColumnIndex : -1;

            // Update the column indexes with the values decided by column order.
            var oldIndex = -1;
            // ToArray fixes the order before any ColumnIndex is written.
            foreach (var col in this.OrderBy(orderBy).ToArray())
                {
                oldIndex++;

                if (newIndex >= 0)
                    {
                    if (ReferenceEquals(col, changedColumn))
                        {
                        // The changed column is skipped, and its slot is given back unless the walk
                        // is exactly at its target index, so the columns that follow close the
                        // gap it left.
                        if (oldIndex != newIndex)
                            {

                            oldIndex--;
                            }

                        continue;
                        }

                    // The walk has reached the slot the changed column asked for; that slot is
                    // stepped over so the changed column keeps it.
                    if (oldIndex == newIndex)
                        {

                        oldIndex++;

                        }
                    }

                // Writing only values that differ avoids needless PropertyChanged events and
                // handler calls.
                if (col.ColumnIndex != oldIndex)
                    {
                    col.ColumnIndex = oldIndex;
                    }
                }

            _UpdatingColumnIndexes = false;
            }

        /// <summary>
        /// Runs on each collection property change. For a mapped property, it binds the column
        /// counterpart on each column in Items that passes EnsureInheritedProperty's checks. The
        /// two content alignments are then bound a second time, to the columns' Cell alignment
        /// properties.
        /// </summary>
        private void EnsureInheritedProperties(DependencyProperty collectionProperty)
            {
            DependencyProperty definitionProperty;

            if (!GetColumnInheritedProperties()
                    .TryGetValue(collectionProperty, out definitionProperty))
                {
                return;
                }

            // Iterates Items, so a column that is only in FixedColumns is not updated here.
            foreach (var columnDefinition in this)
                {
                EnsureInheritedProperty(collectionProperty,
                    definitionProperty, columnDefinition);
                }

            // Reuses definitionProperty for the cell-level counterpart of the two alignments.
            // Every other property ends with null and skips the second loop.
            if (ReferenceEquals(collectionProperty,
                HorizontalContentAlignmentProperty))
                {
                definitionProperty 
                    = ColumnDefinition.CellHorizontalContentAlignmentProperty;
                }
            else if (ReferenceEquals(collectionProperty,
                VerticalContentAlignmentProperty))
                {
                definitionProperty 
                    = ColumnDefinition.CellVerticalContentAlignmentProperty;
                }
            else
                {
                definitionProperty = null;
                }

            if(definitionProperty!=null)
                {
                foreach (var columnDefinition in this)
                    {
                    EnsureInheritedProperty(collectionProperty,
                        definitionProperty, columnDefinition);
                    }
                }
            
            }

        /// <summary>
        /// Builds a new dictionary on each call, with thirteen pairs: each key is a collection
        /// property and each value is the column property it feeds.
        /// </summary>
        private static Dictionary<DependencyProperty, DependencyProperty> GetColumnInheritedProperties()
            {
            return new Dictionary<DependencyProperty, DependencyProperty>
                {
                    {CellStyleProperty, ColumnDefinition.CellStyleProperty},
                    {HeaderBackgroundProperty, ColumnDefinition.HeaderBackgroundProperty},
                    {HeaderClickBehaviorProperty, ColumnDefinition.HeaderClickBehaviorProperty},
                    {HeaderClickModeProperty, ColumnDefinition.HeaderClickModeProperty},
                    {CellPaddingProperty, ColumnDefinition.CellPaddingProperty},
                    {GridLineBrushProperty, ColumnDefinition.GridLineBrushProperty},
                    {GridLineWidthProperty, ColumnDefinition.GridLineWidthProperty},
                    {ShowHeaderProperty, ColumnDefinition.ShowHeaderProperty},
                    {HorizontalContentAlignmentProperty, ColumnDefinition.HorizontalContentAlignmentProperty},
                    {VerticalContentAlignmentProperty, ColumnDefinition.VerticalContentAlignmentProperty},
                    {AllowColumnResizeProperty, ColumnDefinition.AllowColumnResizeProperty},
                    {ContextMenuOptionsProperty, ColumnDefinition.ContextMenuOptionsProperty},
                    { DoubleClickHeaderGridlineSizesToContentProperty,ColumnDefinition.DoubleClickHeaderGridlineSizesToContentProperty}
                };
            }

        /// <summary>
        /// Binds only when the column's IsUnsetValue check finds no value of its own and the
        /// collection's check finds one. A value set directly on a column therefore wins over the
        /// collection's.
        /// </summary>
        private void EnsureInheritedProperty(DependencyProperty collectionProperty,
            DependencyProperty definitionProperty, ColumnDefinition definition)
            {
            if (!definitionProperty.IsUnsetValue(definition, true) ||
                collectionProperty.IsUnsetValue(this, true))
                {
                return;
                }

            definition.Bind(definitionProperty, this, collectionProperty);
            }

        private ColumnGroupingHelper GroupingHelper
            {
            get { return _GroupingHelper ?? (_GroupingHelper = new ColumnGroupingHelper(this)); }
            }

        private ColumnSortingHelper SortingHelper
            {
            get { return _SortingHelper ?? (_SortingHelper = new ColumnSortingHelper(this)); }
            }

        /// <summary>
        /// Determines the pixel width for each of a collection of columns based on a specified total
        /// available width.
        /// </summary>
        /// <remarks>
        /// The columns' <see cref="ColumnDefinition.Width"/>'s star values (stored in
        /// <see langword="GridLength.Value"/>, not <see cref="GridLength.IsStar"/>) are used
        /// to determine relative widths. The result is then clamped to
        /// <see cref="ColumnDefinition.MinWidth"/> and <see cref="ColumnDefinition.MaxWidth"/>.
        /// </remarks>
        /// <param name="columns">The columns to receive new widths.</param>
        /// <param name="availableWidth">The total width to be distributed among the columns.</param>
        /// <param name="reset">If set to <c>true</c> any columns with a user-set width will be reset.</param>
        /// <param name="totalStarredWidth">Will be set to the sum of pixel widths of all
        /// star-sized columns being updated.</param>
        /// <returns>
        /// Whether any <see cref="ColumnDefinition.PixelWidth"/> values changed as a result of
        /// the calculation.
        /// </returns>
        private static bool UpdatePixelWidthsFromStarredWidths(ColumnDefinitionCollection columns,
            double availableWidth, bool reset, out double totalStarredWidth)
            {
            // Whatever other columns do not take is left for auto-sized star columns: non-star
            // columns and star columns with a user-set width subtract their current PixelWidth.
            // Collapsed columns are ignored, but Hidden columns still take their width. The
            // remainder can be negative, in which case SetPixelWidth clamps each star column to
            // its MinWidth.
            var width = availableWidth;

            var tempCol = new List<RelativeColumnWidth>();
            foreach (var col in columns.InternalColumns)
                {
                if (col.Visibility==Visibility.Collapsed)
                    {
                    continue;
                    }

                if (col.Width.IsStar)
                    {
                    // reset clears the user-set flag before the test below, so the column rejoins
                    // the star distribution in this same pass.
                    if (reset)
                        {
                        col.HasUserSetPixelWidth = false;
                        }

                    if (!col.HasUserSetPixelWidth)
                        {
                        tempCol.Add(new RelativeColumnWidth(col));
                        }
                    else
                        {
                        // A star column the user has sized keeps its pixel width and is treated
                        // like a fixed one.
                        width -= col.PixelWidth;
                        }
                    }
                else
                    {
                    width -= col.PixelWidth;
                    }
                }

            // Only the auto-sized star columns take part in the split.
            return SetPixelWidths(tempCol, width, out totalStarredWidth);
            }

        /// <summary>
        /// Sets relative pixel widths based on the columns' star-sized, user-
        /// specified width (as used in GridLength, which is the star value
        /// used in the Width string), and the target widths.
        /// </summary>
        /// <param name="relativeWidths">The column info list.</param>
        /// <param name="availableWidth">The available width.</param>
        /// <param name="totalStarredWidth">Will be set to the total column pixel width.</param>
        /// <returns></returns>
        private static bool SetPixelWidths(List<RelativeColumnWidth> relativeWidths,
            double availableWidth, out double totalStarredWidth)
            {
            // Splits availableWidth by star weight, clamps each share to MinWidth and MaxWidth,
            // hands the difference to FixPixelWidths, and only then writes the results to the
            // columns. Example: 400 pixels over 1* and 3*, with the second capped at MaxWidth 200,
            // gives shares of 100 and 300. The second clamps to 200, leaving 100 unplaced.
            totalStarredWidth = 0;

            // Total star sizes.
            var star = relativeWidths.Sum(r => r.StarWidth);
            // With no star weight to divide by, returns false with totalStarredWidth 0 and no
            // column touched.
            if (star == 0)
                {
                return false;
                }

            // Apply the star widths.
            var floatingWidth = 0d;
            var changed = false;
            foreach (var col in relativeWidths)
                {
                // Each share's overflow is its target minus its clamped width: positive when
                // MaxWidth cut it, negative when MinWidth raised it.
                floatingWidth += col.SetPixelWidth(availableWidth * col.StarWidth / star);
                }

            // An exact comparison with 0: any clamping leaves a non-zero remainder to
            // redistribute.
            if (floatingWidth != 0)
                {
                FixPixelWidths(relativeWidths, floatingWidth);
                }

            foreach (var col in relativeWidths)
                {
                totalStarredWidth += col.PixelWidth;

                // Only columns whose width actually changed are written, and only they make the
                // result true.
                if (col.PixelWidth != col.Column.PixelWidth)
                    {
                    changed = true;
                    col.Column.SetStarredPixelWidth(col.PixelWidth);
                    }
                }

            return changed;
            }

        /// <summary>
        /// Adds any leftover pixels to the non-constrained columns.
        /// </summary>
        /// <param name="relativeWidths">The column info list.</param>
        /// <param name="floatingWidth">The floating width remaining after initial pass of star value sizing.</param>
        private static void FixPixelWidths(IList<RelativeColumnWidth> relativeWidths, double floatingWidth)
            {
            // Get a list of all the non-constrained stars to receive leftover pixels.
            var unfilled = new List<RelativeColumnWidth>(relativeWidths);

            // Each pass splits the remainder over the unclamped columns by star weight; columns
            // that clamp again drop out, and their overflow starts the next pass. Continuing the
            // 1* and 3* example: 100 is left, the 3* column gets 75 but stays at 200 and drops
            // out, and the 1* column gets 25 and reaches 125. The next pass gives it the remaining
            // 75, ending at 200 and 200. Each pass either clears the remainder or removes a
            // column, so the loop ends.
            while (floatingWidth != 0 && unfilled.Count > 0)
                {
                // Get the star sum for the unfilled stars.
                var totalStarWidth = unfilled.Sum(r => r.StarWidth);
                // When only zero-weight columns remain, the remainder is dropped instead of
                // dividing by zero.
                if (totalStarWidth == 0)
                    {
                    break;
                    }

                // Set the target for each star based on its star value size.
                var target = floatingWidth;
                floatingWidth = 0;

                // Iterate columns backwards to keep from iterating the whole thing again.
                for (var i = unfilled.Count - 1; i >= 0; i--)
                    {
                    // Calculate the new width.
                    var col = unfilled[i];
                    // Shares use this pass's star total, so the whole remainder is handed out.
                    var addedWidth = target * col.StarWidth / totalStarWidth;
                    var remainingWidth = col.AddPixelWidth(addedWidth);

                    // Remove this star from the list since we have achieved its max or min width.
                    if (remainingWidth != 0)
                        {
                        unfilled.RemoveAt(i);
                        }

                    // Accumulate the leftover width to get distributed on the next pass.
                    floatingWidth += remainingWidth;
                    }
                }
            }

        /// <summary>
        /// Temporarily holds column width calculations until final pixel widths can be determined.
        /// </summary>
        private class RelativeColumnWidth
            {
            /// <summary>
            /// Bounds are captured once at construction, so a MinWidth or MaxWidth change during a
            /// pass is not seen.
            /// </summary>
            private readonly double _Min;
            private readonly double _Max;

            public RelativeColumnWidth(ColumnDefinition column)
                {
                Column = column;
                // The GridLength value of the star width, for example 3 for 3*.
                StarWidth = column.Width.Value;
                _Min = column.MinWidth;
                _Max = column.MaxWidth;
                }

            public ColumnDefinition Column { get; private set; }

            /// <summary>
            /// Gets the star portion of the column's <see cref="ColumnDefinition.Width"/>.
            /// </summary>
            public double StarWidth { get; private set; }

            /// <summary>
            /// Gets the final pixel width as determined in <see cref="ColumnDefinitionCollection.SetPixelWidths(System.Collections.Generic.List{DevComponents.WPF.Controls.ColumnDefinitionCollection.RelativeColumnWidth},double,out double)"/>.
            /// </summary>
            public double PixelWidth { get; private set; }

            public double SetPixelWidth(double targetWidth)
                {
                // Clamps to the range, with MaxWidth winning if MinWidth is larger, and returns
                // what did not fit. Example with MinWidth 50 and MaxWidth 200: 250 gives 200 and
                // returns 50; 30 gives 50 and returns -20.
                PixelWidth = Math.Min(_Max, Math.Max(_Min, targetWidth));

                return targetWidth - PixelWidth;
                }

            public double AddPixelWidth(double addedWidth)
                {
                // Adds to the current width, clamps again, and returns the overflow of the new
                // total.
                return SetPixelWidth(PixelWidth + addedWidth);
                }
            }

        /// <summary>
        /// Merges every invalidation raised while suspended into at most one RenderDataInvalidated
        /// on Dispose. That event carries either a single column and reason, or a list of distinct
        /// columns that share one reason.
        /// </summary>
        private class RenderDataInvalidatedSuspendHelper : IDisposable
            {
            private readonly ColumnDefinitionCollection _Columns;

            private ColumnDefinition _EventColumn;
            private ColumnRenderDataInvalidatedReason _EventReason;
            private readonly bool _Surpress;
            private List<ColumnDefinition> _EventColumns;

            public RenderDataInvalidatedSuspendHelper(ColumnDefinitionCollection columns,
                bool surpress)
                {
                _Surpress = surpress;

                _Columns = columns;
                }

            public void OnRenderDataInvalidated(ColumnDefinition column, ColumnRenderDataInvalidatedReason reason)
                {
                // The first call records its column and reason. A null column leaves _EventColumn
                // null, so the next call, whatever its reason, is again treated as the first and
                // replaces it.
                if (_EventColumn == null)
                    {
                    _EventColumn = column;
                    _EventReason = reason;

                    return;
                    }

                // A new reason discards everything recorded so far, so only the last reason seen
                // survives. Example: PixelWidth for A, then Visibility for B, leaves just
                // Visibility for B.
                if (_EventReason != reason)
                    {
                    _EventColumn = column;
                    _EventReason = reason;
                    _EventColumns = null;
                    return;
                    }

                // For the same reason on a different column, the list starts with the first column
                // and gains each further column once; a repeat of the same column changes nothing.
                if (!ReferenceEquals(column, _EventColumn))
                    {
                    if (_EventColumns == null)
                        {
                            _EventColumns = new List<ColumnDefinition>
                                {
                                    _EventColumn,
                                    column
                                };
                        }
                    else if (!_EventColumns.Contains(column))
                        {
                        _EventColumns.Add(column);
                        }
                    }
                }

            /// <summary>
            /// Clears the collection's reference first, so invalidations that subscribers raise
            /// during this call are delivered directly instead of being recorded.
            /// </summary>
            public void Dispose()
                {
                _Columns._RenderDataInvalidatedSuspendHelper = null;

                // Nothing is raised when suppressed, or when the recorded reason is None.
                if (_Surpress || _EventReason == ColumnRenderDataInvalidatedReason.None)
                    {
                    return;
                    }

                // Several columns give the list form of the args; otherwise the single column,
                // which may be null, is sent with no event args of its own.
                var args = _EventColumns != null
                    ? new ColumnRenderDataInvalidatedEventArgs(_EventColumns, _EventReason)
                    : new ColumnRenderDataInvalidatedEventArgs(_EventColumn, _EventReason, null);

                var subscribers = _Columns.RenderDataInvalidated;
                if (subscribers != null)
                    {
                    // The helper itself is the sender here, whereas the direct path in
                    // OnRenderDataInvalidated sends the collection.
                    subscribers(this, args);
                    }
                }
            }

        private class GroupedColumnsCollection : DeferableObservableCollection<ColumnDefinition>
            {
            /// <summary>
            /// Inserting a column that is already in the list moves it instead of adding a
            /// duplicate. Example: in A, B, C, inserting A at 2 moves A from 0 to 1, giving B, A,
            /// C.
            /// </summary>
            protected override void InsertItem(int index, ColumnDefinition item)
                {
                // DataGridView.ColumnDefinitionCollection.GroupedColumns is a deferable 
                // collection.

                // Index may change due to defered removal.
                var oldIndex 
                    = IndexOf(item);

                // Inserting a new item.
                if (oldIndex < 0)
                    {
                    base.InsertItem(index, item);
                    return;
                    }

                // Adjust index due to removal of exiting item during defered mode.
                if (oldIndex < index)
                    {
                    index--;
                    }

                // Move the item to the adjusted index.
                if (oldIndex != index)
                    {
                    Move(oldIndex, index);
                    }
                }
            }

        /// <summary>
        /// Keeps three views of grouping consistent: GroupDescriptions, the GroupedColumns row, and
        /// each column's GroupByLevel (1-based, 0 for ungrouped). A change to any one is copied
        /// into the others. The shared _Updating flag makes the follow-on changes this helper
        /// triggers return early instead of bouncing back.
        /// </summary>
        private class ColumnGroupingHelper
            {
            private bool _Updating;

            private readonly ColumnDefinitionCollection _Columns;

            private DeferableObservableCollection<GroupDescription> _GroupDescriptions;
            private DeferableObservableCollection<ColumnDefinition> _GroupedColumns;

            public ColumnGroupingHelper(ColumnDefinitionCollection columns)
                {
                _Columns = columns;
                }

            public bool IsGrouping
                {
                // Counts any kind of group description, including ones that match no column.
                get { return _GroupDescriptions != null && _GroupDescriptions.Count > 0; }
                }

            public DeferableObservableCollection<ColumnDefinition> GroupedColumns
                {
                get
                    {
                    if (_GroupedColumns != null)
                        {
                        return _GroupedColumns;
                        }

                    // Any change to the grouping row, such as a column dragged into it, is turned
                    // into GroupDescriptions entries.
                    _GroupedColumns = new GroupedColumnsCollection();
                    _GroupedColumns.CollectionChanged += (a, b) => SyncGroupDescriptionsWithGroupedColumns();

                    return _GroupedColumns;
                    }
                }

            public DeferableObservableCollection<GroupDescription> GroupDescriptions
                {
                get
                    {
                    if (_GroupDescriptions != null)
                        {
                        return _GroupDescriptions;
                        }

                    _GroupDescriptions = new DeferableObservableCollection<GroupDescription>();

                    // A description change first updates the columns' levels and the grouping row,
                    // then calls ResetAutoSizing(false, false) on the first InternalColumns entry,
                    // then relays ColumnGroupingChanged with the description collection as sender.
                    _GroupDescriptions.CollectionChanged += (s, e) =>
                        {
                        SyncGroupByLevelsWithGroupDescriptions();

                        var first = _Columns.InternalColumns.FirstOrDefault();

                        if (first != null)
                            {
                            first.ResetAutoSizing(false, false);
                            }

                        var subscribers = _Columns.ColumnGroupingChanged;
                        if (subscribers != null)
                            {
                            subscribers(s, e);
                            }
                        };

                    return _GroupDescriptions;
                    }
                }

            public void OnColumnGroupByLevelChanged(ColumnDefinition col, int newValue, int oldValue)
                {
                UpdateGroupByLevels(col, newValue, oldValue);
                }

            /// <summary>
            /// Copies the grouping descriptions to the GroupingDescriptions collection. This is to ensure the 
            /// lib only processes one grouping descriptions collection.
            /// </summary>
            /// <param name="groupDescriptions">The group descriptions.</param>
            internal void CopyGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions)
                {
                // Clearing and refilling happen inside one DeferCollectionChanged scope on the
                // helper's own collection.
                using (GroupDescriptions.DeferCollectionChanged())
                    {
                    GroupDescriptions.Clear();

                    foreach (var grp in groupDescriptions)
                        {
                        GroupDescriptions.Add(grp);
                        }
                    }
                }

            /// <summary>
            /// Writes the grouping row into GroupDescriptions position by position, reusing a
            /// matching entry and inserting otherwise, then trims surplus entries. offset lets one
            /// leading description stay first. Example: with descriptions [custom G] and
            /// GroupedColumns [A], offset becomes 1 and A is inserted after G.
            /// </summary>
            private void SyncGroupDescriptionsWithGroupedColumns()
                {
                if (_Updating)
                    {
                    return;
                    }
                _Updating = true;

                using (GroupDescriptions.DeferCollectionChanged())
                    {
                    var offset = 0;
                    for (var c = 0; c < GroupedColumns.Count; c++)
                        {
                        var groupedColumn = GroupedColumns[c];
                        var propertyName = GetColumnBindingPath(groupedColumn);

                        if (GroupDescriptions.Count <= c + offset)
                            {
                            GroupDescriptions.Add(new PropertyGroupDescription(propertyName));
                            continue;
                            }

                        // The description is read at c + offset, which the check above has
                        // confirmed is within the descriptions.
                        var existingGroup
                            = GroupDescriptions[c + offset] as PropertyGroupDescription;

                        if (existingGroup != null
                            && existingGroup.PropertyName == propertyName)
                            {
                            continue;
                            }

                        // Only the first row position can add an offset: when the existing
                        // description is not a PropertyGroupDescription, or when no column in
                        // InternalColumns has the grouped column's path.
                        if (c == 0)
                            {
                            if (existingGroup == null ||
                                    _Columns.InternalColumns.All(
                                        c1 => GetColumnBindingPath(c1) != propertyName))
                                {
                                offset++;
                                }
                            }

                        // Inserting rather than replacing pushes a non-matching entry later, where
                        // a later position may reuse it or the final trim removes it.
                        GroupDescriptions.Insert(c + offset, new PropertyGroupDescription(propertyName));
                        }

                    // Entries beyond the grouped columns plus any kept leading entry are removed
                    // from the end.
                    for (var i = GroupDescriptions.Count - 1; i >= GroupedColumns.Count + offset; i--)
                        {
                        GroupDescriptions.RemoveAt(i);
                        }

                    // The guard is lowered before the deferral scope closes, so any notifications
                    // released when it is disposed are handled with the guard off.
                    _Updating = false;
                    }
                }

            /// <summary>
            /// Reacts to a direct GroupByLevel change: the column's old description and row entry
            /// are removed, then new ones are inserted at the requested level.
            /// </summary>
            private void UpdateGroupByLevels(ColumnDefinition changedColumn, int newValue, int oldValue)
                {
                if (_Updating)
                    {
                    return;
                    }
                _Updating = true;

                var columnPath = GetColumnBindingPath(changedColumn);
                using (GroupDescriptions.DeferCollectionChanged())
                    using (GroupedColumns.DeferCollectionChanged())
                        {
                        if (oldValue > 0)
                            {
                            GroupedColumns.Remove(changedColumn);
                            var groupDescription = GroupDescriptions.OfType<PropertyGroupDescription>()
                                                                    .FirstOrDefault(d => d.PropertyName == columnPath);

                            if (groupDescription != null)
                                {
                                GroupDescriptions.Remove(groupDescription);
                                }
                            }

                        if (newValue > 0)
                            {
                            // offset counts descriptions that have no row entry, so the row index
                            // is the description index minus offset.
                            var offset = GroupDescriptions.Count - GroupedColumns.Count;
                            // Levels beyond the end are clamped so the entry is appended. Example:
                            // two descriptions and level 5 give insertion at index 2, while the
                            // column's own GroupByLevel still reads 5.
                            if (newValue > GroupDescriptions.Count + 1)
                                {
                                newValue = GroupDescriptions.Count + 1;
                                }
                            GroupDescriptions.Insert(newValue - 1, new PropertyGroupDescription(columnPath));
                            GroupedColumns.Insert(newValue - 1 - offset, changedColumn);
                            }
                        }

                // Unlike the other sync methods, the guard is lowered only after both deferral
                // scopes have closed.
                _Updating = false;
                }

            /// <summary>
            /// Assigns levels 1, 2, 3 to Items columns in description order and sets 0 on every
            /// other Items column. Descriptions that are not PropertyGroupDescription, or that
            /// match no column, are skipped without using a level. Example: [custom G, B, A] gives
            /// B level 1 and A level 2.
            /// </summary>
            private void SyncGroupByLevelsWithGroupDescriptions()
                {
                if (_Updating)
                    {
                    return;
                    }

                _Updating = true;

                var oldzGroups
                    = _Columns.ToList();

                var index = 0;
                foreach (var grpDsc in GroupDescriptions)
                    {
                    var propGrp = grpDsc as PropertyGroupDescription;

                    if (propGrp == null)
                        {
                        continue;
                        }

                    // Columns in Items are matched by binding path. Each level set here raises the
                    // column handler, whose call into UpdateGroupByLevels returns early because of
                    // the guard.
                    var col
                        = _Columns.FirstOrDefault(
                            c =>
                            GetColumnBindingPath(c) ==
                            propGrp.PropertyName);

                    if(col==null)
                        {
                        continue;
                        }

                    // If two descriptions name the same path, the second overwrites the column's
                    // level with the higher value.
                    oldzGroups.Remove(col);
                    col.GroupByLevel = ++index;
                    }

                foreach (var col in oldzGroups)
                    {
                    col.GroupByLevel = 0;
                    }

                _Updating = false;

                // The guard is lowered first so the row sync below is not skipped.
                SyncGroupedColumnsWithGroupByLevels();
                }

            /// <summary>
            /// Rebuilds the grouping row from GroupByLevel, in ascending level order. Level 0
            /// removes a column; an existing entry moves to level minus one; a new one is inserted
            /// there, or appended when that position is past the end. Example: B at level 1 and A
            /// at level 2 on an empty row give B, A.
            /// </summary>
            private void SyncGroupedColumnsWithGroupByLevels()
                {
                if (_Updating)
                    {
                    return;
                    }
                _Updating = true;

                using (GroupedColumns.DeferCollectionChanged())
                    {
                    foreach (var col in _Columns.OrderBy(c => c.GroupByLevel))
                        {
                        var groupingLevel
                            = col.GroupByLevel - 1;

                        if (groupingLevel < 0)
                            {
                            if (GroupedColumns.Contains(col))
                                {
                                GroupedColumns.Remove(col);
                                }

                            continue;
                            }

                        if (GroupedColumns.Contains(col))
                            {
                            var currentLevel
                                = GroupedColumns.IndexOf(col);

                            if (currentLevel != groupingLevel)
                                {
                                GroupedColumns.Move(currentLevel, groupingLevel);
                                }
                            }
                        else
                            {
                            if (GroupedColumns.Count >= groupingLevel)
                                {
                                GroupedColumns.Insert(groupingLevel, col);
                                }
                            else
                                {
                                GroupedColumns.Add(col);
                                }
                            }
                        }
                    }

                _Updating = false;
                }
            }

        /// <summary>
        /// Keeps each column's ColumnSort and SortPriorityLevel in step with SortDescriptions, in
        /// both directions. _UpdatingFlag records which update is in progress: 0 none, 1 setting a
        /// priority, 2 setting a ColumnSort, 4 adjusting priorities or applying descriptions. The
        /// column callbacks read it to decide whether to react and whether to report an
        /// invalidation.
        /// </summary>
        private class ColumnSortingHelper
            {
            private int _UpdatingFlag;

            private readonly ColumnDefinitionCollection _Columns;

            private DeferableSortDescriptionCollection _SortDescriptions;

            public ColumnSortingHelper(ColumnDefinitionCollection columns)
                {
                _Columns = columns;
                }

            public DeferableSortDescriptionCollection SortDescriptions
                {
                get
                    {
                    if (_SortDescriptions != null)
                        {
                        return _SortDescriptions;
                        }

                    _SortDescriptions = new DeferableSortDescriptionCollection();
                    // Only a change made outside this helper (flag 0) is copied into the columns.
                    // ColumnSortChanged is relayed for every change, including the helper's own,
                    // with the description collection as sender.
                    _SortDescriptions.CollectionChanged += (s, e) =>
                    {
                        if (_UpdatingFlag == 0)
                        {
                            // Flag 4 makes the column callbacks triggered by the copy return
                            // false.
                            _UpdatingFlag = 4;
                            UpdateColumnsFromSortDescriptions();
                            _UpdatingFlag = 0;
                        }

                        var subscribers = _Columns.ColumnSortChanged;
                        if (subscribers != null)
                        {
                            subscribers(s, e);
                        }
                    };

                    return _SortDescriptions;
                    }
                }

            public bool IsSorting
                {
                // Checks the field so that asking does not create the description collection.
                get { return _SortDescriptions != null && _SortDescriptions.Count > 0; }
                }

            /// <summary>
            /// Copies the sort descriptions to the SortingDescriptions collection. This is to ensure the 
            /// lib only processes one sort descriptions collection.
            /// </summary>
            /// <param name="sortDescriptions">The sort descriptions.</param>
            internal void CopySortDescriptions(SortDescriptionCollection sortDescriptions)
                {
                // Clearing and refilling happen inside one DeferCollectionChanged scope on the
                // helper's own collection.
                using (SortDescriptions.DeferCollectionChanged())
                    {
                    SortDescriptions.Clear();
                    foreach (var sortDescription in sortDescriptions)
                        {
                        SortDescriptions.Add(sortDescription);
                        }
                    }
                }

            internal void UpdateColumnSort(ColumnDefinition changingColumn,
                ColumnSort sort)
                {
                // Any sorted state goes to priority 1, making the column the primary sort; None
                // and Unsortable go to 0.
                var priorityLevel
                    = sort == ColumnSort.None || sort == ColumnSort.Unsortable
                        ? 0
                        : 1;

                // Returns when neither sort nor priority would change, so no ColumnSortChanging is
                // raised.
                if (changingColumn.ColumnSort == sort &&
                        changingColumn.SortPriorityLevel == priorityLevel)
                    {
                    return;
                    }

                var arg
                    = new ColumnSortChangingEventArgs(changingColumn, sort, priorityLevel);

                _Columns.OnColumnSortChanging(arg);

                if (arg.Cancel)
                    {
                    return;
                    }

                // Example: with A ascending at 1 and B descending at 2, setting C Ascending gives
                // C priority 1, A 2 and B 3, and the descriptions become C, A, B. Under flag 2 the
                // priority callbacks report nothing, and the ColumnSort callback reports one
                // ColumnSort invalidation.
                if (changingColumn.ColumnSort != sort)
                    {
                    _UpdatingFlag = 2; // Setting ColumnSort

                    if (changingColumn.SortPriorityLevel !=
                            priorityLevel)
                        {
                        changingColumn.SortPriorityLevel
                            = priorityLevel;

                        AdjustSortPriorities(changingColumn,
                            priorityLevel);
                        }

                    changingColumn.ColumnSort = sort;
                    }
                else
                    {
                    // Same sort with a new priority, for example an ascending column at priority 2
                    // set ascending again. The others are shifted under flag 4 so they report
                    // nothing, then flag 1 lets the column's own priority change report one
                    // ColumnSortPriorityLevel invalidation.
                    _UpdatingFlag = 4; // Adjusting SortPriorityLevel
                    AdjustSortPriorities(changingColumn, priorityLevel);
                    _UpdatingFlag = 1; // Setting SortPriorityLevel
                    changingColumn.SortPriorityLevel = priorityLevel;
                    }

                // Descriptions are rebuilt from the columns before the flag returns to 0, so their
                // change notification does not flow back into the columns.
                UpdateSortDescriptionsFromColumns();
                _UpdatingFlag = 0;
                }

            /// <summary>
            /// Called when a columns sort property changes.
            /// </summary>
            /// <param name="column">The column.</param>
            /// <returns></returns>
            internal bool OnColumnSortChanged(ColumnDefinition column)
                {
                // Handles a ColumnSort change made outside UpdateColumnSort, for example one set
                // directly on the column. Clearing a sort drops its priority to 0 and closes the
                // gap; a new sort on a column without a priority makes it priority 1 and shifts
                // the others down.
                if (_UpdatingFlag == 1 || _UpdatingFlag == 4)
                    {
                    return false;
                    }

                // A ColumnSort the helper set itself is reported without further work.
                if (_UpdatingFlag == 2)
                    {
                    return true;
                    }

                _UpdatingFlag = 4; // Adjusting SortPriorityLevel

                var sort = column.ColumnSort;
                if (sort == ColumnSort.None || sort == ColumnSort.Unsortable)
                    {
                    if (column.SortPriorityLevel > 0)
                        {
                        column.SortPriorityLevel = 0;
                        AdjustSortPriorities(column, 0);
                        }
                    }
                else if (column.SortPriorityLevel == 0)
                    {
                    column.SortPriorityLevel = 1;
                    AdjustSortPriorities(column, 1);
                    }

                UpdateSortDescriptionsFromColumns();
                _UpdatingFlag = 0;

                return true;
                }

            /// <summary>
            /// Called when a columns sort priority level changes.
            /// </summary>
            /// <param name="column">The column.</param>
            /// <returns></returns>
            internal bool OnColumnSortPriorityLevelChanged(ColumnDefinition column)
                {
                // Handles an outside SortPriorityLevel change. Priority 0 clears an Ascending or
                // Descending sort; a positive priority on a column whose sort is None starts it
                // Ascending; an Unsortable column keeps its sort. The other columns are then
                // renumbered around it.
                if (_UpdatingFlag == 2 || _UpdatingFlag == 4)
                    {
                    return false;
                    }

                // A priority the helper set itself is reported without further work.
                if (_UpdatingFlag == 1)
                    {
                    return true;
                    }

                _UpdatingFlag = 4; // Adjusting SortPriorityLevel
                if (column.SortPriorityLevel == 0)
                    {
                    var sort
                        = column.ColumnSort;

                    if (sort == ColumnSort.Ascending
                        || sort == ColumnSort.Descending)
                        {
                        column.ColumnSort
                            = ColumnSort.None;
                        }
                    }
                else if (column.ColumnSort == ColumnSort.None)
                    {
                    column.ColumnSort = ColumnSort.Ascending;
                    }

                AdjustSortPriorities(column, column.SortPriorityLevel);
                UpdateSortDescriptionsFromColumns();
                _UpdatingFlag = 0;

                return true;
                }

            /// <summary>
            /// Renumbers every other prioritised column 1, 2, 3 in current priority order, skipping
            /// newPriority so the changed column keeps it. OrderBy reads all keys before yielding,
            /// so writing priorities inside the loop does not reorder it. Example: A 1, B 2, C 3,
            /// with B changed to 0, gives A 1 and C 2.
            /// </summary>
            private void AdjustSortPriorities(ColumnDefinition changedColumn,
                int newPriority)
                {
                var ordered
                    = _Columns.InternalColumns.OrderBy(c => c.SortPriorityLevel);

                var count = 0;

                foreach (var col in ordered)
                    {
                    if (ReferenceEquals(col, changedColumn)
                        || col.SortPriorityLevel == 0)
                        {
                        continue;
                        }

                    count++;

                    if (count == newPriority)
                        {
                        count++;
                        }

                    col.SortPriorityLevel = count;
                    }

                foreach (var col in _Columns.InternalColumns)
                    {
                    // A column pushed past MaximumSortPriorityLevel loses its priority and, unless
                    // Unsortable, its sort. Example: with the default of 3, a fourth sorted column
                    // becomes unsorted.
                    if (col.SortPriorityLevel > _Columns.MaximumSortPriorityLevel)
                        {
                        col.SortPriorityLevel = 0;
                        if (col.ColumnSort != ColumnSort.Unsortable)
                            {
                            col.ColumnSort = ColumnSort.None;
                            }
                        }
                    }
                }

            /// <summary>
            /// Builds SortDescriptions in priority order from columns that have a priority above 0
            /// and a direction. An entry that already matches at the same index is reused;
            /// otherwise a new one is inserted, and whatever is left past the last written index is
            /// removed.
            /// </summary>
            private void UpdateSortDescriptionsFromColumns()
                {
                var ordered
                    = _Columns.InternalColumns.OrderBy(c => c.SortPriorityLevel);

                var descriptionIndex = -1;

                using (SortDescriptions.DeferCollectionChanged())
                    {
                    foreach (var col in ordered)
                        {
                        if (col.SortPriorityLevel == 0)
                            {
                            continue;
                            }

                        var sort = col.ColumnSort;

                        if (sort == ColumnSort.Unsortable
                            || sort == ColumnSort.None)
                            {
                            continue;
                            }

                        descriptionIndex++;

                        var columnBindingPath = GetColumnBindingPath(col);
                        var direction = sort == ColumnSort.Ascending
                            ? ListSortDirection.Ascending
                            : ListSortDirection.Descending;

                        var newDescription
                            = new SortDescription(columnBindingPath, direction);

                        try
                            {
                            if (SortDescriptions.Count <= descriptionIndex)
                                {
                                // Past the current end, the description is appended.
                                SortDescriptions.Add(newDescription);
                                continue;
                                }

                            var existingDescription
                                = SortDescriptions[descriptionIndex];

                            // A matching entry at this index is reused, so no change notification
                            // is raised for it.
                            if (existingDescription.PropertyName == columnBindingPath &&
                                existingDescription.Direction == direction)
                                {
                                continue;
                                }

                            SortDescriptions.Insert(descriptionIndex, newDescription);
                            }
                        catch (InvalidOperationException)
                            {
                            // SortDescriptionCollection.Contains() or .Insert();
                            // Throws an Invalid Operation Exception when two columns
                            // have the same name and are both sorted.
                            SortDescriptions.Remove(newDescription);
                            // The clashing column is made Unsortable with priority 0, the others
                            // close the gap, and the rebuild restarts from the beginning; this
                            // pass then returns at once.
                            col.SortPriorityLevel = 0;
                            col.ColumnSort = ColumnSort.Unsortable;
                            AdjustSortPriorities(col, 0);
                            UpdateSortDescriptionsFromColumns();
                            return;
                            }
                        }

                        // Remove any existing descriptions..
                    for (var i = SortDescriptions.Count - 1;
                        i > descriptionIndex; i--)
                        {
                        // descriptionIndex is the last index written, so with no sorted column it
                        // is -1 and every description is removed.
                        SortDescriptions.RemoveAt(i);
                        }
                    }
                }

            /// <summary>
            /// Copies SortDescriptions into the columns. Each description is matched by binding
            /// path to the first InternalColumns column, which takes its direction and the next
            /// priority; unmatched descriptions use no priority. MaximumSortPriorityLevel is not
            /// applied here, and a matched Unsortable column takes the description's direction.
            /// </summary>
            private void UpdateColumnsFromSortDescriptions()
                {
                var columns
                    = _Columns.InternalColumns;

                var hasSorted
                    = new bool[columns.Count];

                // A snapshot, so duplicate descriptions can be removed from SortDescriptions while
                // looping.
                var sorts
                    = SortDescriptions.ToArray();

                var sortsCount
                    = sorts.Length;

                var priorityLevel = 1;

                for (var i = 0; i < sortsCount; i++)
                    {
                    var description = sorts[i];

                    var column = columns.FirstOrDefault(
                        c => GetColumnBindingPath(c) == description.PropertyName);

                    if (column == null)
                        {
                        continue;
                        }

                    var colIndex = columns.IndexOf(column);

                    // Duplicate SortDescriptions could cause an unexpected error when sorting so lets remove them.
                    if (hasSorted[colIndex])
                        {
                            // Only the first description for a column counts; a later description
                            // for the same column does not change its direction or priority.
                            SortDescriptions.Remove(description);
                        }
                    else
                        {
                            hasSorted[colIndex] = true;

                        column.ColumnSort =
                            description.Direction == ListSortDirection.Ascending
                                ? ColumnSort.Ascending
                                : ColumnSort.Descending;

                        column.SortPriorityLevel = priorityLevel++;
                        }
                    }

                // Clear sorting from unsorted columns.
                for (var i = 0; i < columns.Count; i++)
                    {
                    if (hasSorted[i])
                        {
                        continue;
                        }

                    var col = columns[i];
                    var sort = col.ColumnSort;

                    // Unsortable columns keep that state; the others without a description drop to
                    // None with priority 0.
                    if (sort == ColumnSort.None || sort == ColumnSort.Unsortable)
                        {
                        continue;
                        }

                    col.ColumnSort = ColumnSort.None;
                    col.SortPriorityLevel = 0;
                    }
                }
            }
        }
    }
