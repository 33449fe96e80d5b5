using System.Globalization;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.PresentationUtility.Validation
{
    /// <summary>
    /// Accepts a service hour counter: a whole number of hours that fits the device's four bytes.
    /// </summary>
    public class HourCounterValidator : ValidationRule
    {
        public ValidationResult Validate(object value)
        {
            return Validate(value, CultureInfo.InvariantCulture);
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            bool isValid = uint.TryParse(value as string, NumberStyles.None, cultureInfo, out _);

            return isValid ? ValidationResult.ValidResult : new ValidationResult(false, null);
        }
    }
}
