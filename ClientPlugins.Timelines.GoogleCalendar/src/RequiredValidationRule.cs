/*
 * A WPF validation rule that fails any value whose text form is empty and passes everything else.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var validationResult = new ValidationResult(true, null);
            // Replacing null with an empty string lets the length check below run without a null
            // reference and report null as invalid.
            if (value == null)
            {
                value = string.Empty;
            }
            if (value.ToString().Length <= 0)
            {
                validationResult = new ValidationResult(false, "Minnimum is 1 character");
            }
            return validationResult;
        }
    }
}
