/*
 * Negates a boolean binding value in both directions, for both plain bool and nullable bool
 * targets.
 */
using System;
using System.Windows.Data;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class InverseBooleanConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(Boolean))
            {
                return !(Boolean)value;
            }
            else if (targetType == typeof(Boolean?))
            {
                Boolean? val = (Boolean?)value;
                // A null nullable input stays null; true becomes false and false becomes true.
                return val.HasValue ? !val.Value : val;
            }
            else
            {
                // Any other target type, such as string or object, ends with an exception instead
                // of a converted value.
                throw new InvalidOperationException("The target must be a boolean");
            }
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // Negation is its own inverse, so converting back reuses Convert unchanged.
            return Convert(value, targetType, parameter, culture);
        }
    }
}
