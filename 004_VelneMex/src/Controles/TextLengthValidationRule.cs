using System.Globalization;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Regla de validación: el texto no puede pasar de MaximumLength caracteres.
    /// </summary>
    public class TextLengthValidationRule : ValidationRule
    {
        public int MaximumLength { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string Texto = value?.ToString() ?? "";
            return Texto.Length > MaximumLength
                ? new ValidationResult(false, "Máximo " + MaximumLength + " caracteres")
                : ValidationResult.ValidResult;
        }
    }
}
