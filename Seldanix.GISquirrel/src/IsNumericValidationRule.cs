/*
 * A WPF validation rule that accepts a value only if its text parses as a double and otherwise
 * reports the ValidationIsNumeric resource message.
 */
namespace Seldanix.GISquirrel
{
    using System.Runtime.InteropServices;
    using System.Windows.Controls;

    [ComVisible(false)]
    public class IsNumericValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);

            // Null becomes an empty string, which does not parse, so null fails.
            string checkMe = (value ?? string.Empty).ToString();

            if (!IsNumeric(checkMe))
            {
                result = new ValidationResult(
                  IsNumeric(checkMe), Properties.Resources.ValidationIsNumeric);
            }

            return result;
        }

        public static bool IsNumeric(string input)
        {
            double number;
            // Parses with the current culture's number format, not the cultureInfo passed to
            // Validate.
            return double.TryParse(input, out number);
        }
    }
}
