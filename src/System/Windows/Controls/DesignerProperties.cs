/*
 * Works out once, then caches, whether the code runs in a designer: true when there is no
 * application or its type is the base Application class. The element argument is not used.
 */
using System.Windows;
using System.ComponentModel;

namespace System.Windows.Controls
{
    static class DesignerProperties 
    {
        private static bool? _isInDesignMode;

        public static bool GetIsInDesignMode(DependencyObject element)
        {
            if (!_isInDesignMode.HasValue)
            {
                _isInDesignMode = Application.Current == null || Application.Current.GetType() == typeof(Application);
            }

            return _isInDesignMode.Value;
        }
    }
}
