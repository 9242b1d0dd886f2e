/*
 * Base settings for editors that edit a value in a separate dialog window instead of in the cell.
 * The constructor turns in-cell editing off, sets a default title and leaves the width and height
 * at NaN. The remaining properties describe the window's type, style, content template and content
 * binding. OnDialogWindowPreparedToOpen is an empty virtual hook that subclasses can fill.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{

    public class DialogWindowEditorSettings : EditorSettings
    {
        public DialogWindowEditorSettings()
        {
            IsInCellEditingEnabled = false;
            DialogWindowTitle = "Dialog Window";
            // WPF treats NaN as an automatic size for Width and Height, so these defaults mean no
            // fixed size.
            WindowWidth = Double.NaN;
            WindowHeight = Double.NaN;
        }

        public virtual Size InitialWindowMinSize { get; set; }

        public double WindowHeight { get; set; }

        public double WindowWidth { get; set; }

        public Binding WindowContentBinding { get; set; }

        public bool CreateNewIfNull { get; set; }

        public string DialogWindowTitle { get; set; }

        public Type DialogWindowType { get; set; }

        public DataTemplate DialogWindowContentTemplate { get; set; }

        public Style DialogWindowStyle { get; set; }

        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultDialogWindowEditorStyleKey; }
        }

        /// <summary>
        /// Does nothing here; subclasses override it to adjust the Window they receive.
        /// </summary>
        public virtual void OnDialogWindowPreparedToOpen(Window dialogWindow)
        {

        }
    }
}
