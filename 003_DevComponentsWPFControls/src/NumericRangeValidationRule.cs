using System;
using System.Globalization;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Fails a numeric value outside Minimum..Maximum; null and non-numeric values pass.
    /// </summary>
    public class NumericRangeValidationRule : ValidationRule
    {
        public NumericRangeValidationRule()
        {
            Minimum = double.NegativeInfinity;
            Maximum = double.PositiveInfinity;
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            double number;
            if( value == null || !double.TryParse( Convert.ToString( value, cultureInfo ), NumberStyles.Any, cultureInfo, out number ) )
                return ValidationResult.ValidResult;

            if( number < Minimum || number > Maximum )
                return new ValidationResult( false, string.Format( cultureInfo, "The value must be between {0} and {1}.", Minimum, Maximum ) );

            return ValidationResult.ValidResult;
        }
    }
}
