using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A column of an AdvGrid or AdvTree; unset look properties come from the owning ColumnDefinitionCollection.
    /// </summary>
    public class ColumnDefinition : FrameworkContentElement
    {
        public static readonly DependencyProperty AllowColumnResizeProperty = Register( "AllowColumnResize", typeof( bool ), true );
        public static readonly DependencyProperty BindingPathProperty = Register( "BindingPath", typeof( string ), null );
        public static readonly DependencyProperty CellHorizontalContentAlignmentProperty = Register( "CellHorizontalContentAlignment", typeof( HorizontalAlignment ), HorizontalAlignment.Stretch );
        public static readonly DependencyProperty CellVerticalContentAlignmentProperty = Register( "CellVerticalContentAlignment", typeof( VerticalAlignment ), VerticalAlignment.Center );
        public static readonly DependencyProperty CellPaddingProperty = Register( "CellPadding", typeof( Thickness ), default( Thickness ) );
        public static readonly DependencyProperty CellStyleProperty = Register( "CellStyle", typeof( Style ), null );
        public static readonly DependencyProperty ColumnFilterProperty = Register( "ColumnFilter", typeof( Predicate<object> ), null );
        public static readonly DependencyProperty ColumnIndexProperty = Register( "ColumnIndex", typeof( int ), -1 );
        public static readonly DependencyProperty ColumnSortProperty = Register( "ColumnSort", typeof( ColumnSort ), ColumnSort.None );
        public static readonly DependencyProperty ContextMenuOptionsProperty = Register( "ContextMenuOptions", typeof( ColumnHeaderContextMenuOptions ),
            ColumnHeaderContextMenuOptions.Sort | ColumnHeaderContextMenuOptions.Group | ColumnHeaderContextMenuOptions.Hide | ColumnHeaderContextMenuOptions.Pin );
        public static readonly DependencyProperty DoubleClickHeaderGridlineSizesToContentProperty = Register( "DoubleClickHeaderGridlineSizesToContent", typeof( bool ), true );
        public static readonly DependencyProperty GridLineBrushProperty = Register( "GridLineBrush", typeof( Brush ), null );
        public static readonly DependencyProperty GridLineVisibilityProperty = Register( "GridLineVisibility", typeof( Visibility ), Visibility.Visible );
        public static readonly DependencyProperty GridLineWidthProperty = Register( "GridLineWidth", typeof( double ), 1d );
        public static readonly DependencyProperty GroupByLevelProperty = Register( "GroupByLevel", typeof( int ), 0 );
        public static readonly DependencyProperty HeaderProperty = Register( "Header", typeof( object ), null );
        public static readonly DependencyProperty HeaderBackgroundProperty = Register( "HeaderBackground", typeof( Brush ), null );
        public static readonly DependencyProperty HeaderBorderThicknessProperty = Register( "HeaderBorderThickness", typeof( Thickness ), default( Thickness ) );
        public static readonly DependencyProperty HeaderClickBehaviorProperty = Register( "HeaderClickBehavior", typeof( ColumnHeaderClickBehavior ), ColumnHeaderClickBehavior.SortByColumn );
        public static readonly DependencyProperty HeaderClickModeProperty = Register( "HeaderClickMode", typeof( ClickMode ), ClickMode.Release );
        public static readonly DependencyProperty HeaderGridLineVisibilityProperty = Register( "HeaderGridLineVisibility", typeof( Visibility ), Visibility.Visible );
        public static readonly DependencyProperty HeaderTemplateProperty = Register( "HeaderTemplate", typeof( DataTemplate ), null );
        public static readonly DependencyProperty HeaderTemplateSelectorProperty = Register( "HeaderTemplateSelector", typeof( DataTemplateSelector ), null );
        public static readonly DependencyProperty HorizontalContentAlignmentProperty = Control.HorizontalContentAlignmentProperty.AddOwner( typeof( ColumnDefinition ) );
        public static readonly DependencyProperty IsColumnVirtualizedProperty = Register( "IsColumnVirtualized", typeof( bool ), false );
        public static readonly DependencyProperty IsSelectedProperty = Register( "IsSelected", typeof( bool ), false );
        public static readonly DependencyProperty MaxWidthProperty = Register( "MaxWidth", typeof( double ), double.PositiveInfinity );
        public static readonly DependencyProperty MinWidthProperty = Register( "MinWidth", typeof( double ), 0d );
        public static readonly DependencyProperty PaddingProperty = Control.PaddingProperty.AddOwner( typeof( ColumnDefinition ) );
        public static readonly DependencyProperty PinProperty = Register( "Pin", typeof( ColumnPin ), ColumnPin.None );
        public static readonly DependencyProperty PixelWidthProperty = Register( "PixelWidth", typeof( double ), double.NaN );
        public static readonly DependencyProperty ShowHeaderProperty = Register( "ShowHeader", typeof( bool ), true );
        public static readonly DependencyProperty SortPriorityLevelProperty = Register( "SortPriorityLevel", typeof( int ), 0 );
        public static readonly DependencyProperty VerticalContentAlignmentProperty = Control.VerticalContentAlignmentProperty.AddOwner( typeof( ColumnDefinition ) );
        public static readonly DependencyProperty VisibilityProperty = Register( "Visibility", typeof( Visibility ), Visibility.Visible );
        public static readonly DependencyProperty WidthProperty = Register( "Width", typeof( GridLength ), GridLength.Auto );

        private static DependencyProperty Register( string name, Type type, object defaultValue )
        {
            return DependencyProperty.Register( name, type, typeof( ColumnDefinition ), new PropertyMetadata( defaultValue ) );
        }

        private ICommand _PinCommand;

        public ColumnDefinition()
        {
            IsSelectable = true;
            CellIsSelectable = true;
            CanGroupBy = true;
        }

        public event DependencyPropertyChangedEventHandler PropertyChanged;

        public bool AllowColumnResize { get { return (bool)GetValue( AllowColumnResizeProperty ); } set { SetValue( AllowColumnResizeProperty, value ); } }

        /// <summary>
        /// Path of the item property the column shows, sorts, groups and filters by.
        /// </summary>
        public string BindingPath { get { return (string)GetValue( BindingPathProperty ); } set { SetValue( BindingPathProperty, value ); } }

        public Predicate<object> ColumnFilter { get { return (Predicate<object>)GetValue( ColumnFilterProperty ); } set { SetValue( ColumnFilterProperty, value ); } }

        public int ColumnIndex { get { return (int)GetValue( ColumnIndexProperty ); } set { SetValue( ColumnIndexProperty, value ); } }

        public ColumnSort ColumnSort { get { return (ColumnSort)GetValue( ColumnSortProperty ); } set { SetValue( ColumnSortProperty, value ); } }

        public ColumnHeaderContextMenuOptions ContextMenuOptions { get { return (ColumnHeaderContextMenuOptions)GetValue( ContextMenuOptionsProperty ); } set { SetValue( ContextMenuOptionsProperty, value ); } }

        public Visibility GridLineVisibility { get { return (Visibility)GetValue( GridLineVisibilityProperty ); } set { SetValue( GridLineVisibilityProperty, value ); } }

        public double GridLineWidth { get { return (double)GetValue( GridLineWidthProperty ); } set { SetValue( GridLineWidthProperty, value ); } }

        public int GroupByLevel { get { return (int)GetValue( GroupByLevelProperty ); } set { SetValue( GroupByLevelProperty, value ); } }

        public object Header { get { return GetValue( HeaderProperty ); } set { SetValue( HeaderProperty, value ); } }

        public ColumnHeaderClickBehavior HeaderClickBehavior { get { return (ColumnHeaderClickBehavior)GetValue( HeaderClickBehaviorProperty ); } set { SetValue( HeaderClickBehaviorProperty, value ); } }

        public Visibility HeaderGridLineVisibility { get { return (Visibility)GetValue( HeaderGridLineVisibilityProperty ); } set { SetValue( HeaderGridLineVisibilityProperty, value ); } }

        public DataTemplate HeaderTemplate { get { return (DataTemplate)GetValue( HeaderTemplateProperty ); } set { SetValue( HeaderTemplateProperty, value ); } }

        public DataTemplateSelector HeaderTemplateSelector { get { return (DataTemplateSelector)GetValue( HeaderTemplateSelectorProperty ); } set { SetValue( HeaderTemplateSelectorProperty, value ); } }

        public bool IsColumnVirtualized { get { return (bool)GetValue( IsColumnVirtualizedProperty ); } set { SetValue( IsColumnVirtualizedProperty, value ); } }

        public bool IsSelected { get { return (bool)GetValue( IsSelectedProperty ); } set { SetValue( IsSelectedProperty, value ); } }

        public double MaxWidth { get { return (double)GetValue( MaxWidthProperty ); } set { SetValue( MaxWidthProperty, value ); } }

        public double MinWidth { get { return (double)GetValue( MinWidthProperty ); } set { SetValue( MinWidthProperty, value ); } }

        public Thickness Padding { get { return (Thickness)GetValue( PaddingProperty ); } set { SetValue( PaddingProperty, value ); } }

        public ColumnPin Pin { get { return (ColumnPin)GetValue( PinProperty ); } set { SetValue( PinProperty, value ); } }

        /// <summary>
        /// The width the column is drawn with; NaN until an auto sized column has been measured.
        /// </summary>
        public double PixelWidth { get { return (double)GetValue( PixelWidthProperty ); } private set { SetValue( PixelWidthProperty, value ); } }

        public int SortPriorityLevel { get { return (int)GetValue( SortPriorityLevelProperty ); } set { SetValue( SortPriorityLevelProperty, value ); } }

        public Visibility Visibility { get { return (Visibility)GetValue( VisibilityProperty ); } set { SetValue( VisibilityProperty, value ); } }

        public GridLength Width { get { return (GridLength)GetValue( WidthProperty ); } set { SetValue( WidthProperty, value ); } }

        public bool CanGroupBy { get; set; }

        public bool CellIsSelectable { get; set; }

        public bool IsLocked { get; set; }

        public bool IsSelectable { get; set; }

        public bool HasUserSetPixelWidth { get; internal set; }

        public bool IsAutoSizing
        {
            get { return Width.IsAuto && !HasUserSetPixelWidth; }
        }

        public ColumnDefinitionCollection ParentCollection
        {
            get { return Parent as ColumnDefinitionCollection; }
        }

        /// <summary>
        /// Pins the column to the side given as parameter (a ColumnPin).
        /// </summary>
        public ICommand PinCommand
        {
            get { return _PinCommand ?? ( _PinCommand = new RelayCommand( p => Pin = (ColumnPin)p ) ); }
        }

        public string GetEffectiveBindingPath()
        {
            return BindingPath;
        }

        /// <summary>
        /// Sets the width the user dragged to; it stays until the column is reset.
        /// </summary>
        public void UserSetPixelWidth( double width )
        {
            HasUserSetPixelWidth = true;
            PixelWidth = Math.Min( MaxWidth, Math.Max( MinWidth, width ) );
        }

        internal void SetStarredPixelWidth( double width )
        {
            PixelWidth = width;
        }

        /// <summary>
        /// Lets an auto sized column grow to fit a cell measured at the given width.
        /// </summary>
        internal void RegisterWidthForAutoSize( double width, bool grow )
        {
            if( !IsAutoSizing )
                return;
            width = Math.Min( MaxWidth, Math.Max( MinWidth, width ) );
            if( double.IsNaN( PixelWidth ) || ( grow ? width > PixelWidth : width != PixelWidth ) )
                PixelWidth = width;
        }

        /// <summary>
        /// Makes auto sized columns measure again; also forgets a user set width when asked.
        /// </summary>
        internal void ResetAutoSizing( bool clearUserSetWidth, bool allColumns )
        {
            var columns = allColumns && ParentCollection != null ? (System.Collections.Generic.IEnumerable<ColumnDefinition>)ParentCollection : new[] { this };
            foreach( var column in columns )
            {
                if( clearUserSetWidth )
                    column.HasUserSetPixelWidth = false;
                if( column.IsAutoSizing )
                    column.PixelWidth = double.NaN;
            }
        }

        /// <summary>
        /// Tells the panels to lay the column out again although its width did not change.
        /// </summary>
        internal void RaisePixelWidthChanged()
        {
            var handler = PropertyChanged;
            if( handler != null )
                handler( this, new DependencyPropertyChangedEventArgs( PixelWidthProperty, PixelWidth, PixelWidth ) );
        }

        protected override void OnPropertyChanged( DependencyPropertyChangedEventArgs e )
        {
            base.OnPropertyChanged( e );

            if( e.Property == WidthProperty || e.Property == MinWidthProperty || e.Property == MaxWidthProperty )
            {
                var width = Width;
                if( width.IsAbsolute && !HasUserSetPixelWidth )
                    PixelWidth = Math.Min( MaxWidth, Math.Max( MinWidth, width.Value ) );
                else if( width.IsAuto && !HasUserSetPixelWidth )
                    PixelWidth = double.NaN;
            }

            var handler = PropertyChanged;
            if( handler != null )
                handler( this, e );
        }
    }
}
