/*
 * Four WPF value converters turn bool-like binding values into display strings, booleans or
 * Visibility. Each one accepts a bool, or a string compared against "True"; the first two also
 * accept an int, where only 1 counts as true. The Re variants invert the result, and the two
 * Visibility converters are one-way because their ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MeltaVel.AgentApp.Converters
{
    public class BoolConverter : IValueConverter
    {
        /// <summary>
        /// Returns a string, not a bool: for example 5 gives "False", a double gives "Unknown" and
        /// null gives "Null", so the target receives text rather than a boolean.
        /// </summary>
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // 处理 bool 类型
            if (value is bool b)
                return b ? "True" : "False";

            // 处理字符串类型
            if (value is string s)
                return s.Equals("True", StringComparison.OrdinalIgnoreCase) ? "True" : "False";

            // 处理整型类型（1为True）
            if (value is int i)
                return i == 1 ? "True" : "False";

            // 处理null值
            if (value == null)
                return "Null";

            // 默认值
            return "Unknown";
        }

        /// <summary>
        /// Reverses Convert for the string case: "true" in any casing gives true, while any other
        /// value, including null or the string "Null", falls through to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // 转换字符串为 bool
            if (value is string s)
                return s.Equals("True", StringComparison.OrdinalIgnoreCase);

            // 转换 bool 为bool
            if (value is bool b)
                return b;

            // 转换整型为bool
            if (value is int i)
                return i == 1;

            return false;
        }
    }

    public class ReBoolConverter : IValueConverter
    {
        /// <summary>
        /// Returns the opposite bool; null and unrecognised types give true, because they are
        /// treated as not true before inversion.
        /// </summary>
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // 处理 bool 类型
            if (value is bool b)
                return !b;

            // 处理字符串类型
            if (value is string s)
                return !s.Equals("True", StringComparison.OrdinalIgnoreCase);

            // 处理整型类型（1为True）
            if (value is int i)
                return i != 1;

            // 处理null值
            // 默认值
            return true;
        }

        /// <summary>
        /// Inverts again on the way back, so true sent through Convert and then ConvertBack comes
        /// back as true; unrecognised values give false.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // 转换字符串为 bool
            if (value is string s)
                return !s.Equals("True", StringComparison.OrdinalIgnoreCase);

            // 转换 bool 为反向的bool
            if (value is bool b)
                return !b;

            // 转换整型为bool
            if (value is int i)
                return i != 1;

            // 默认值
            return false;
        }
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;

            // Non-bool values are formatted and compared case-sensitively, so "True" shows the
            // element while "true", 1 or null (which formats as an empty string) collapse it.
            return $"{value}" == "True" ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ReBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Collapsed : Visibility.Visible;

            // Mirrors the check above: "True" collapses the element, and anything else, including
            // null, leaves it visible.
            return $"{value}" == "True" ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
