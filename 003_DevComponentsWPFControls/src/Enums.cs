using System;

namespace DevComponents.WPF.Controls
{
    public enum ColumnHeaderClickBehavior
    {
        None,
        /// <summary>Same as None.</summary>
        Nothing = None,
        SortByColumn,
        SortByColumnWithClear,
        SelectColumn
    }

    [Flags]
    public enum ColumnHeaderContextMenuOptions
    {
        None = 0,
        Sort = 1,
        Group = 2,
        Hide = 4,
        Pin = 8
    }

    public enum ColumnPin
    {
        None,
        /// <summary>Same as None.</summary>
        NotPinned = None,
        Left,
        Right
    }

    public enum ColumnRenderDataInvalidatedReason
    {
        None,
        CollectionChanged,
        ColumnFilter,
        ColumnGroupByLevel,
        ColumnIndex,
        ColumnIsVirtualizedChanged,
        ColumnPinChanged,
        ColumnPixelWidthChanged,
        ColumnSort,
        ColumnSortPriorityLevel,
        ColumnVisibility
    }

    public enum ColumnSort
    {
        None,
        Ascending,
        Descending,
        Unsortable
    }

    /// <summary>
    /// What starts editing a data form field; GotFocus allows every action on a focused field, PreviewFocus edits on focus.
    /// </summary>
    [Flags]
    public enum DataFormFieldBeginEditTrigger
    {
        MouseDownFocused = 1,
        TextInput = 2,
        EnterKeyDown = 4,
        GotFocus = MouseDownFocused | TextInput | EnterKeyDown,
        PreviewFocus = 8
    }

    public enum DataFormFieldEnterKeyAction
    {
        None,
        CommitEdit,
        CommitAndEndEdit,
        CommitAndMoveNext
    }

    public enum EditEndingAction
    {
        Commit,
        Cancel
    }

    public enum InsertionAdornerMode
    {
        InsertBefore,
        InsertAfter,
        InsertInto
    }

    public enum InsertionAdornerLineCapPosition
    {
        Start,
        End,
        Both
    }

    public enum PinnedColumnSeparatorVisibilityOption
    {
        HeaderOnly,
        HeaderOnlyWhenGrouping
    }

    public enum PropertySorting
    {
        Unsorted,
        Ascending,
        Descending
    }

    public enum RowPin
    {
        Top,
        Bottom
    }

    /// <summary>
    /// How a table virtualizes rows and cells: Standard discards containers out of view, Recycling reuses them.
    /// </summary>
    public enum TableVirtualizingMode
    {
        None,
        Standard,
        Recycling
    }

    /// <summary>
    /// Whether a tree node's selection box spans the whole row or only the node content.
    /// </summary>
    public enum AdvTreeSelectionBoxType
    {
        Full
    }

    /// <summary>
    /// The unit of a vertical scroll offset: items or pixels.
    /// </summary>
    public enum LayoutUnit
    {
        Logical,
        Pixel
    }

    public enum AutoCompleteMode
    {
        None
    }
}
