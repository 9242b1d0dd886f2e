/*
 * Configures a boolean property editor with a caption for true, a caption for false, and a null
 * choice when the property type is nullable. A private converter turns the bound value into a
 * caption and an edited caption back into a bool or null, reading the captions from the settings
 * attached to the EditingContentControl passed as the converter parameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
  public class BooleanEditorSettings : EditorSettings
  {
    public enum EditorType
    {
      InLineCheckBox,
      DropDown
    }

    /// <summary>
    /// The captions default to the framework's true and false strings, and in-cell editing is off
    /// by default.
    /// </summary>
    public BooleanEditorSettings()
    {
      this.DisplayNameTrue = bool.TrueString;
      this.DisplayNameFalse = bool.FalseString;
      this.ToStringValueConverter = new BooleanPropertyToStringConverter();
      this.IsInCellEditingEnabled = false;
    }

    protected override ComponentResourceKey DefaultEditorStyleResourceKey
    {
      get
      {
        return EditingContentControl.DefaultBooleanEditorStyleKey;
      }
    }

    public EditorType Type
    { get; set; }

    public string DisplayNameTrue
    { get; set; }

    public string DisplayNameFalse
    { get; set; }

    public bool IsNullable
    {
      get { return this.PropertyType != null && this.PropertyType.IsNullable(); }
    }

    /// <summary>
    /// The list is built on first read and cached, so later changes to the captions or to
    /// NullValueDisplayString do not reach it.
    /// </summary>
    public IList SelectableItems
    {
      get
      {
        if( _SelectableItems != null )
          return _SelectableItems;

        if( this.PropertyType.IsNullable() )
        {
          // For bool? the null entry comes first, then true, then false. Each entry pairs a value
          // with its caption.
          _SelectableItems = new List<Tuple<bool?, string>>()
                               {
                                 new Tuple<bool?, string>( null, this.NullValueDisplayString ),
                                 new Tuple<bool?, string>( true, this.DisplayNameTrue ),
                                 new Tuple<bool?, string>( false, this.DisplayNameFalse )
                               };

          return _SelectableItems;
        }

        _SelectableItems = new List<Tuple<bool, string>>()
                             {
                               new Tuple<bool, string>( true, this.DisplayNameTrue ),
                               new Tuple<bool, string>( false, this.DisplayNameFalse ),
                             };

        return _SelectableItems;
      }
    }

    /// <summary>
    /// Only the two captions are suggested, not the null caption. The list is rebuilt on every
    /// read, and the setter always throws.
    /// </summary>
    public override IList AutoCompleteList
    {
      get
      {
        return new List<string>
                 {
                   this.DisplayNameTrue,
                   this.DisplayNameFalse
                 };
      }
      set { throw new NotSupportedException(); }
    }

    private IList _SelectableItems;

    private class BooleanPropertyToStringConverter : PropertyToStringValueConverter
    {
      public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
      {
        // The parameter must be an EditingContentControl. A value that is not a bool, null
        // included, or settings of another type fall back to the base converter.
        BooleanEditorSettings settings = ( (EditingContentControl)parameter ).EditorSettings as BooleanEditorSettings;
        if( ! ( value is bool ) || settings == null )
          return base.Convert( value, targetType, parameter, culture );

        return ( (bool)value ) ? settings.DisplayNameTrue : settings.DisplayNameFalse;
      }

      public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
      {
        BooleanEditorSettings settings = ( (EditingContentControl)parameter ).EditorSettings as BooleanEditorSettings;
        if( settings == null )
          return base.ConvertBack( value, targetType, parameter, culture );

        string stringValue = (string)value;
        if( stringValue == settings.NullValueDisplayString || stringValue == null )
          return null;

        // Any other string gives true only if it exactly matches DisplayNameTrue, case included.
        // With captions "Yes"/"No", both "No" and "yes" give false.
        return ( stringValue == settings.DisplayNameTrue );
      }
    }
  }
}
