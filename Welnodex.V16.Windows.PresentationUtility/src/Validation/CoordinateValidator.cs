using System.Globalization;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.PresentationUtility.Validation
{
    /// <summary>
    /// Accepts a number between the given bounds, written with "." as decimal separator as the
    /// bindings read it.
    /// </summary>
    public abstract class CoordinateValidator : ValidationRule
    {
        private readonly double _minimum;
        private readonly double _maximum;

        protected CoordinateValidator(double minimum, double maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public ValidationResult Validate(object value)
        {
            return Validate(value, CultureInfo.InvariantCulture);
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            bool isValid = double.TryParse(value as string, NumberStyles.Float, cultureInfo, out double number)
                           && number >= _minimum && number <= _maximum;

            return isValid ? ValidationResult.ValidResult : new ValidationResult(false, null);
        }
    }

    /// <summary>
    /// Longitude in degrees, -180 to 180.
    /// </summary>
    public class LongitudeValidator : CoordinateValidator
    {
        public LongitudeValidator() : base(-180, 180)
        {
        }
    }

    /// <summary>
    /// Latitude in degrees, -90 to 90.
    /// </summary>
    public class LatitudeValidator : CoordinateValidator
    {
        public LatitudeValidator() : base(-90, 90)
        {
        }
    }
}
