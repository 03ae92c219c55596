/*
 * Registers two attached string properties, IsCheckedOnData and IsCheckedOffData, that XAML can
 * set on any element. No metadata is passed, so an unset value reads as null. Only setters are
 * defined, so code reads the values through GetValue with the property fields.
 */
using System.Windows;

namespace quadeZa.classes
{
    static class CustomCheckBoxClass
    {
        public static readonly DependencyProperty IsCheckedOnDataProperty =
            DependencyProperty.RegisterAttached("IsCheckedOnData", typeof(string), typeof(CustomCheckBoxClass));

        public static readonly DependencyProperty IsCheckedOffDataProperty =
            DependencyProperty.RegisterAttached("IsCheckedOffData", typeof(string), typeof(CustomCheckBoxClass));

        public static void SetIsCheckedOnData(DependencyObject element, string value)
        {
            element.SetValue(IsCheckedOnDataProperty, value);
        }

        public static void SetIsCheckedOffData(DependencyObject element, string value)
        {
            element.SetValue(IsCheckedOffDataProperty, value);
        }
    }
}
