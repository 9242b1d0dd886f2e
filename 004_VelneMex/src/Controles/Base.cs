/*
 * WPF binding converters and validation rules used by the forms' controls. The converters map
 * between bools and '1'/'0' characters, or between bools and Visibility values through a generic
 * BooleanConverter whose subclasses only fix the two target values. The rules return Spanish
 * messages. The optional-field rules accept null, DBNull or empty input, pass anything else to a
 * Base.Fun check, and turn any exception into a fixed result.
 */
using TorleLio;
using MahApps.Metro;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
namespace VelneMex.Controles
{
    /// <summary>
    /// Pairs a character-coded flag with a bool: Convert reads, ConvertBack writes.
    /// </summary>
    public class BooleanToChar : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True only when the value's string form is exactly "1", so the char '1', the string
            // "1" and the int 1 all give true; a null value throws here.
            return value.ToString() == "1";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True gives '1', while false or null gives '0'; a boxed value that is not a bool
            // makes the cast throw.
            return (bool?)value == true ? '1' : '0';
        }
    }

    /// <summary>
    /// Maps a bool to one of two fixed values of T and back, with the pair set once by the subclass
    /// constructor.
    /// </summary>
    public class BooleanConverter<T> : System.Windows.Data.IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a bool, null included, yields False, so a missing source is
            // shown as the false state.
            return value is bool && (bool)value ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Round-trips only the True value: for BooleanToVisibilityInvertConverter, Collapsed
            // gives true and Visible or anything else gives false.
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }



    /// <summary>
    /// True gives Collapsed, false or non-bool gives Visible, the reverse of the usual mapping.
    /// </summary>
    public sealed class BooleanToVisibilityInvertConverter : BooleanConverter<Visibility>
    {
        public BooleanToVisibilityInvertConverter() : base(Visibility.Collapsed, Visibility.Visible) { }
    }

    public sealed class BooleanToVisibilityConverterHidden : BooleanConverter<Visibility>
    {
        /// <summary>
        /// False gives Hidden rather than Collapsed, so the element keeps its layout space while
        /// invisible.
        /// </summary>
        public BooleanToVisibilityConverterHidden() : base(Visibility.Visible, Visibility.Hidden) { }
    }

    public sealed class BooleanToVisibilityInvertConverterHidden : BooleanConverter<Visibility>
    {
        public BooleanToVisibilityInvertConverterHidden() : base(Visibility.Hidden, Visibility.Visible) { }
    }




    /// <summary>
    /// Any value other than null or DBNull passes, including an empty string, which suits a
    /// selection bound to a combo box.
    /// </summary>
    public class ComboObligatorioRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                if (value != null && value != DBNull.Value) return new System.Windows.Controls.ValidationResult(true, null);
            }
            catch { }
            return new System.Windows.Controls.ValidationResult(false, "Es obligatorio");
            
        }
    }
    public class ObligatorioRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Unlike the combo rule, only a DateTime or a non-empty string passes; numbers and
            // other types fall through to failure, while a whitespace-only string passes.
            if (value == null) return new System.Windows.Controls.ValidationResult(false, "Es obligatorio");
            try
            {
                if (value.GetType().Equals(typeof(DateTime)))
                {
                    DateTime dt = new DateTime();
                    if (DateTime.TryParse(((DateTime)value).ToString(), out dt))
                        return new System.Windows.Controls.ValidationResult(true, null);                    
                }
                else if (value is string && !string.IsNullOrEmpty((string)value)) 
                    return new System.Windows.Controls.ValidationResult(true, null);  

            }
            catch { }
            return new System.Windows.Controls.ValidationResult(false, "Es obligatorio");

        }
    }

    
    public class DNIRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                // ValidaDni returns an error text, and an empty or null result means valid; a null
                // value throws on ToString and ends as "Es obligatorio".
                string ret = Base.Fun.ValidaDni(value.ToString().ToUpper());
                return new System.Windows.Controls.ValidationResult(string.IsNullOrEmpty(ret), ret);

            }
            catch { }
            return new System.Windows.Controls.ValidationResult(false, "Es obligatorio");

        }
    }
    public class EmailRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Blank input is valid, so the field stays optional and only entered text is checked.
            if (value == null || value == DBNull.Value || value.ToString() == string.Empty)
                return new System.Windows.Controls.ValidationResult(true, string.Empty);

            try
            {
                return new System.Windows.Controls.ValidationResult(Base.Fun.ValidateEmail(value.ToString()), "Email incorrecto");

            }
            catch { }
            return new System.Windows.Controls.ValidationResult(false, "Email incorrecto");

        }
    }
    public class IBANRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Hyphens, underscores and spaces are removed only for this blank test; for example
            // "____-____" counts as empty and valid.
            if(value == null || value == DBNull.Value || value.ToString().Replace("-","").Replace("_","").Replace(" ",string.Empty)==string.Empty) 
                return new System.Windows.Controls.ValidationResult(true, string.Empty);
            
            try
            {
                // Only hyphens and underscores are stripped before validation, so "ES12-3456"
                // reaches ValidateBankAccount as "ES123456" with any spaces kept.
                return new System.Windows.Controls.ValidationResult(Base.Fun.ValidateBankAccount(value.ToString().Replace("-", "").Replace("_", "")), "IBAN incorrecto");

            }
            catch { }            
            return new System.Windows.Controls.ValidationResult(true, "IBAN incompleto");

        }
    }
    public class CuentaContaRule : System.Windows.Controls.ValidationRule
    {
        public string Cuenta { get; set; }
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null || value == DBNull.Value || value.ToString() == string.Empty)
                return new System.Windows.Controls.ValidationResult(true, string.Empty);

            try
            {
                // The value's text is passed as is to ValidateCuentaConta.
                return new System.Windows.Controls.ValidationResult(Base.Fun.ValidateCuentaConta(value.ToString() ), "Cuenta incorrecta");

            }
            catch { }
            return new System.Windows.Controls.ValidationResult(true, "Cuenta incompleta");

        }
    }

    public class SqlDateTimeRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null || value == DBNull.Value || value.ToString() == string.Empty)
                return new System.Windows.Controls.ValidationResult(true, string.Empty);

            try
            {
                // Accepts dates within SqlDateTime's range, starting at 1 January 1753; a value
                // that is not a DateTime, such as a string, fails the cast and ends in the catch.
                return new System.Windows.Controls.ValidationResult((DateTime)value>= System.Data.SqlTypes.SqlDateTime.MinValue.Value && (DateTime)value <= System.Data.SqlTypes.SqlDateTime.MaxValue.Value, "Fecha incorrecta");

            }
            catch { }
            return new System.Windows.Controls.ValidationResult(false, "Fecha incorrecta");

        }
    }
}
