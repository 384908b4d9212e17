/*
 * Turns four bound values (container width, current value, minimum, maximum) into a bar width
 * proportional to where the value sits in the range, falling back to 0 on bad input.
 */
using System;
using System.Windows.Data;

namespace QuasaVik.Prestarter
{
    public class ProgressBarWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length != 4)
                return 0.0;

            // The casts throw unless every value is a boxed double, and the catch then yields 0.
            try
            {
                double parentWidth = (double)values[0];
                double currentValue = (double)values[1];
                double minimum = (double)values[2];
                double maximum = (double)values[3];

                // A zero or negative span would divide by zero or invert the bar.
                if (maximum <= minimum) return 0.0;
                
                // Example: width 200, value 30, range 0–120 gives 0.25, so the width is 50.
                double percent = (currentValue - minimum) / (maximum - minimum);
                return parentWidth * percent;
            }
            catch
            {
                return 0.0;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
