/*
 * Declares conversion of a value to a target type and back, taking a default for the forward
 * direction.
 */
using System;

namespace ZentaRia.Data.DataIntegration
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object defaultValue);
        object ConvertBack(object value, Type targetType);
    }
}
