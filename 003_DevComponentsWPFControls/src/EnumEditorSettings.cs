/*
 * Configures an enum property editor (drop-down or in-line) whose options are the enum members,
 * shown with captions that can be overridden. A member's caption comes from DisplayNames by
 * position in Enum.GetValues order, then from its DescriptionAttribute, then from its name. A
 * private converter uses the same lookup in both directions. For [Flags] enums it joins the set
 * members' captions with SeparatorToken and, going back, splits on that token and ORs the parsed
 * parts. Conversions that fail fall back to the base PropertyToStringValueConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace DevComponents.WPF.Controls
{
  public class EnumEditorSettings : EditorSettings
  {
    public enum EditorType
    {
      DropDown,
      InLine
    }

    public EnumEditorSettings()
    {
      this.SeparatorToken = ", ";
      this.IsInCellEditingEnabled = false;
      this.IsButtonHighlightedOnMouseOver = true;
      this.ToStringValueConverter = new EnumEditorDescriptorValueConverter();
    }

    /// <summary>
    /// The captions must follow Enum.GetValues order, so the first caption labels the first value
    /// returned there.
    /// </summary>
    public EnumEditorSettings( params string[] displayNames )
      : this()
    {
      _DisplayNames = displayNames;
    }

    public EnumEditorSettings( EditorType type, params string[] displayNames )
      : this( displayNames )
    {
      this.Type = type;
    }

    protected override ComponentResourceKey DefaultEditorStyleResourceKey
    {
      get
      {
        return EditingContentControl.DefaultEnumEditorStyleKey;
      }
    }

    public override IList AutoCompleteList
    {
      get { return GetAutoCompleteList(); }
      set { throw new NotSupportedException( "AutoComplete list is created automatically from enum display names." ); }
    }

    public EditorType Type
    { get; set; }

    public bool IsFlags
    {
      get
      {
        Type enumType = GetEnumType( this.PropertyType );
        return ( enumType != null && enumType.GetCustomAttributes( typeof( FlagsAttribute ), true ).Any() );
      }
    }

    public IList DisplayNames
    {
      get { return _DisplayNames ?? ( _DisplayNames = new List<string>() ); }
      set { _DisplayNames = value; }
    }

    public string SeparatorToken
    { get; set; }

    public bool Sort
    { get; set; }

    public object IgnoredValues
    { get; set; }

    private IList _DisplayNames;

    /// <summary>
    /// Yields one caption per enum member in Enum.GetValues order. If no enum type can be resolved,
    /// the raw DisplayNames list is returned instead.
    /// </summary>
    private IList GetAutoCompleteList()
    {
      Type enumType = GetEnumType( this.PropertyType );
      if( enumType == null )
        return DisplayNames;

      Array enumValues = enumType.GetEnumValues();
      List<string> suggestions = new List<string>( enumValues.Length );
      foreach( int enumValue in enumValues )
      {
        suggestions.Add( EnumEditorSettings.GetEnumName( enumType, enumValue, this.DisplayNames, enumValues ) );
      }

      return suggestions;
    }

    /// <summary>
    /// A nullable type is unwrapped to its underlying type, and null is returned if that type is
    /// not an enum. Other types are returned unchanged.
    /// </summary>
    private static Type GetEnumType( Type propertyType )
    {
      Type enumType = propertyType;
      if( ( propertyType != null ) && propertyType.IsNullable() )
      {
        enumType = Nullable.GetUnderlyingType( propertyType );
        if( ! enumType.IsEnum )
          enumType = null;
      }
      return enumType;
    }

    /// <summary>
    /// Resolution order: the caption at the value's position in enumValues, if DisplayNames is long
    /// enough; then a non-blank DescriptionAttribute; then the member name. A value that matches no
    /// member, such as 5 in an enum with members 0 and 1, is shown as its number, "5".
    /// </summary>
    private static string GetEnumName( Type enumType, int value, IList displayNames, Array enumValues )
    {
      object obj = Enum.ToObject( enumType, value );

      if( displayNames != null )
      {
        int index = Array.IndexOf( enumValues, obj );
        if( index >= 0 && index < displayNames.Count )
          return (string)displayNames[ index ];
      }

      string enumName = enumType.GetEnumName( obj );

      if( !string.IsNullOrEmpty( enumName ) )
      {
        DescriptionAttribute descriptionAttribute =
            (DescriptionAttribute)enumType.GetField( enumName ).GetCustomAttributes( typeof( DescriptionAttribute ), false ).FirstOrDefault();

        if( ( descriptionAttribute != null ) && ( !string.IsNullOrWhiteSpace( descriptionAttribute.Description ) ) )
        {
          enumName = descriptionAttribute.Description;
        }
      }
      else
      {
        enumName = obj.ToString();
      }

      return enumName;
    }

    private class EnumEditorDescriptorValueConverter : PropertyToStringValueConverter
    {
      public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
      {
        EnumEditorSettings settings = ( (EditingContentControl)parameter ).EditorSettings as EnumEditorSettings;
        if( settings == null )
          return base.Convert( value, targetType, parameter, culture );

        // A missing PropertyType is set from the first non-null value, which changes the shared
        // settings instance.
        if( settings.PropertyType == null && value != null )
          settings.PropertyType = value.GetType();

        if( settings.PropertyType == null )
          return base.Convert( value, targetType, parameter, culture );

        if( value == null && settings.PropertyType.IsNullable() )
          return settings.NullValueDisplayString;

        Type type = EnumEditorSettings.GetEnumType( settings.PropertyType );
        if( type == null )
          return base.Convert( value, targetType, parameter, culture );

        try
        {
          // An empty string from BuildDisplayName is a valid result. Any exception falls through
          // to the base converter.
          string displayName = BuildDisplayName( settings.DisplayNames, value, type, settings.SeparatorToken );
          if( displayName != null || value == null )
            return displayName;
        }
        catch
        {
        }

        return base.Convert( value, targetType, parameter, culture );
      }

      public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
      {
        EnumEditorSettings settings = ( (EditingContentControl)parameter ).EditorSettings as EnumEditorSettings;
        if( settings == null )
          return base.ConvertBack( value, targetType, parameter, culture );

        string stringValue = value as string;

        if( ( settings.PropertyType == null ) || ( stringValue == null ) )
          return base.ConvertBack( value, targetType, parameter, culture );

        // The null caption gives null only for nullable property types. Otherwise it is parsed
        // like any other caption.
        if( stringValue == settings.NullValueDisplayString && settings.PropertyType.IsNullable() )
          return null;

        try
        {
          // Unknown captions, or a type that is not an enum, throw inside the call and end up in
          // the base ConvertBack.
          return GetEnumValue( stringValue, EnumEditorSettings.GetEnumType( settings.PropertyType ), settings.DisplayNames, settings.SeparatorToken );
        }
        catch
        {
        }

        return base.ConvertBack( value, targetType, parameter, culture );
      }

      private static string BuildDisplayName( IList displayNames, object value, Type type, string separatorToken )
      {
        if( value == null )
          return string.Empty;

        // The value is converted to int, so only int-convertible values are handled here.
        int intValue = (int)System.Convert.ChangeType( value, typeof( int ) );
        Array enumValues = Enum.GetValues( type );

        if( type.GetCustomAttributes( typeof( FlagsAttribute ), false ).Length == 0 )
        {
          return EnumEditorSettings.GetEnumName( type, intValue, displayNames, enumValues );
        }
        else
        {
          StringBuilder displayNameSb = new StringBuilder();
          foreach( int enumValue in enumValues )
          {
            // The zero member is considered only when the value itself is zero. With None=0, A=1,
            // B=2, C=4, the value 3 gives "A, B" and the value 0 gives "None".
            if( enumValue != 0 || intValue == 0 )
            {
              // Composite members whose bits are all set are listed too. If no member matches, the
              // result is an empty string.
              if( ( intValue & enumValue ) == enumValue )
              {
                if( displayNameSb.Length > 0 )
                {
                  displayNameSb.Append( separatorToken );
                }

                displayNameSb.Append( EnumEditorSettings.GetEnumName( type, enumValue, displayNames, enumValues ) );
              }
            }
          }
          return displayNameSb.ToString();
        }
      }

      private static object GetEnumValue( string displayName, Type type, IList displayNames, string separatorToken )
      {
        int? intValue;

        Array enumValues = Enum.GetValues( type );
        if( type.GetCustomAttributes( typeof( FlagsAttribute ), false ).Length == 0 )
        {
          intValue = GetEnumIntValueNoFlags( displayName, type, displayNames, enumValues );
        }
        else //flags
        {
          intValue = 0; //starting value for flags type
          // Splitting uses the exact token. With ", " the text "A, B" becomes "A" and "B", while
          // "A,B" stays one part and fails to parse.
          string[] valueParts = displayName.Split( new[] { separatorToken }, StringSplitOptions.None );

          foreach( string part in valueParts )
          {
            var singleIntVal = GetEnumIntValueNoFlags( part, type, displayNames, enumValues );

            //if any of enum values is invalid - null the whole value.
            if( singleIntVal == null )
            {
              intValue = null;
              break;
            }

            // With A=1 and B=2 the parts OR together to 3.
            intValue = intValue | singleIntVal;
          }
        }

        // A null or negative result returns the original text rather than an enum value.
        return ( intValue >= 0 ) ? Enum.ToObject( type, intValue ) : displayName;
      }

      private static int? GetEnumIntValueNoFlags( string displayName, Type type, IList displayNames, Array enumValues )
      {
        // An exact entry in DisplayNames wins, and its index is mapped to the value at the same
        // position in Enum.GetValues order.
        if( displayNames.Contains( displayName ) )
        {
          return (int)enumValues.GetValue( displayNames.IndexOf( displayName ) );
        }
        else
        {
          // Otherwise the text is compared with each member's resolved caption, which covers
          // description texts and plain member names.
          foreach( int enumValue in enumValues )
          {
            if( EnumEditorSettings.GetEnumName( type, enumValue, displayNames, enumValues ) == displayName )
            {
              return enumValue;
            }
          }
        }

        throw new ArgumentException( string.Format( "{0} is not a valid value for {1}", displayName, type.Name ) );
      }
    }
  }
}
