using System.Windows;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Interaction logic for CommonResources.xaml
	/// </summary>
	public partial class CommonResources : ResourceDictionary
	{
		#region Static

		/// <summary>
		/// Identifies resource used to provide default foreground.
		/// </summary>
		public static readonly ComponentResourceKey ForegroundKey = new ComponentResourceKey(typeof(CommonResources), "ForegroundKey");
		/// <summary>
		/// Identifies resource used to provide default highlight brush.
		/// </summary>
		public static readonly ComponentResourceKey HighlightKey = new ComponentResourceKey(typeof(CommonResources), "HighlightKey");
		/// <summary>
		/// Identifies resource used to provide default highlight color.
		/// </summary>
		public static readonly ComponentResourceKey HighlightColorKey = new ComponentResourceKey(typeof(CommonResources), "HighlightColorKey");
		/// <summary>
		/// Identifies resource used to provide default highlight foreground brush.
		/// </summary>
		public static readonly ComponentResourceKey HighlightForegroundKey = new ComponentResourceKey(typeof(CommonResources), "HighlightForegroundKey");
		/// <summary>
		/// Identifies resource used to provide default highlight foreground color.
		/// </summary>
		public static readonly ComponentResourceKey HighlightForegroundColorKey = new ComponentResourceKey(typeof(CommonResources), "HighlightForegroundColorKey");
		/// <summary>
		/// Identifies resource used to provide common disabled foreground.
		/// </summary>
		public static readonly ComponentResourceKey DisabledForegroundKey = new ComponentResourceKey(typeof(CommonResources), "DisabledForegroundKey");
		/// <summary>
		/// Identifies resource used to provide text box style.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxStyleKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxStyleKey");
		/// <summary>
		/// Identifies resource used to provide padding.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxPaddingKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxPaddingKey");
		/// <summary>
		/// Identifies resource used to provide default text caret brush.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxCaretBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxCaretBrushKey");
		/// <summary>
		/// Identifies resource used to provide selection brush.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxSelectionBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxSelectionBrushKey");
		/// <summary>
		/// Identifies resource used to provide default foreground brush.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxForegroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxForegroundKey");
		/// <summary>
		/// Identifies resource used to provide default border.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxBorderBrushKey");
		/// <summary>
		/// Identifies resource used to provide default background color.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxBackgroundKey");
		/// <summary>
		/// Identifies resource used to provide border mouse over resources.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxMouseOverBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxMouseOverBorderBrushKey");
		/// <summary>
		/// Identifies resource used to provide background mouse over resources.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxMouseOverBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxMouseOverBackgroundKey");
		/// <summary>
		/// Identifies resource used to provide border focused resources.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxFocusedBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxFocusedBorderBrushKey");
		/// <summary>
		/// Identifies resource used to provide background focused resources.
		/// </summary>
		public static readonly ComponentResourceKey TextBoxFocusedBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxFocusedBackgroundKey");

		#endregion

		/// <summary>
		/// Initializes new instance of the <see cref="CommonResources"/> class.
		/// </summary>
		public CommonResources()
		{
			// The assignments below have to run after InitializeComponent, so they replace any
			// same-named entries loaded from the XAML.
			InitializeComponent();

            // This will set-up highlight colors based on Windows preferences
            this["HighlightColorKey"] = SystemColors.HighlightColor;
            // The system colours are read once, at construction. A later change to the Windows
            // setting is not picked up by an existing dictionary. The plain string keys are
            // separate entries from the static ComponentResourceKey fields.
            this["HighlightForegroundColorKey"] = SystemColors.HighlightTextColor;
		}
	}
}
