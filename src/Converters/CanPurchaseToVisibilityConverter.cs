/*
 * Maps a tag to Visible when it has search terms or a purchase URL, the two routes BuyTagCommand
 * can take, and to Collapsed otherwise. Any value that isn't a TagVO, null included, yields
 * Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;
using IxbeTor.VO;

namespace IxbeTor.Converters {
    public class CanPurchaseToVisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is TagVO) {
                TagVO tagVO = (TagVO)value;
                if (!string.IsNullOrEmpty(tagVO.SearchTerms) || !string.IsNullOrEmpty(tagVO.PurchaseUrl)) {
                    return Visibility.Visible;
                } else return Visibility.Collapsed;
            } return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
