/*
 * Turns a DatePicker into a click-to-open picker through an attached bool property. Setting it to
 * true hooks the picker's Loaded and PreviewMouseLeftButtonUp events. On load, the template's
 * DatePickerTextBox is found by a depth-first walk of the visual tree; it is made read-only with
 * an invisible selection and caret and widened over the button column, and the PART_Button toggle
 * is collapsed. A left-button release then queues the drop-down opening on the dispatcher. Setting
 * the property back to false removes both picker handlers but leaves template changes already made
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralvelia.Utils
{
    public static class DatePickerBehavior
    {
        public static readonly DependencyProperty EnableSmartPickerProperty =
            DependencyProperty.RegisterAttached("EnableSmartPicker", typeof(bool), typeof(DatePickerBehavior),
                new PropertyMetadata(false, OnEnableSmartPickerChanged));

        public static bool GetEnableSmartPicker(DependencyObject obj) => (bool)obj.GetValue(EnableSmartPickerProperty);
        public static void SetEnableSmartPicker(DependencyObject obj, bool value) => obj.SetValue(EnableSmartPickerProperty, value);

        private static void OnEnableSmartPickerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a DatePicker, the value is stored but has no effect.
            if (d is not DatePicker dp) return;

            if ((bool)e.NewValue)
            {
                // The template changes happen only on a Loaded event raised after the value
                // becomes true.
                dp.Loaded += DatePicker_Loaded;
                dp.PreviewMouseLeftButtonUp += DatePicker_PreviewMouseLeftButtonUp;
            }
            else
            {
                dp.Loaded -= DatePicker_Loaded;
                dp.PreviewMouseLeftButtonUp -= DatePicker_PreviewMouseLeftButtonUp;
            }
        }

        private static void DatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DatePicker dp) return;

            // FindVisualChildren is lazy, so FirstOrDefault stops the walk at the first
            // DatePickerTextBox in depth-first order.
            var textBox = FindVisualChildren<DatePickerTextBox>(dp).FirstOrDefault();
            if (textBox != null)
            {
                textBox.IsReadOnly = true;
                textBox.SelectionBrush = Brushes.Transparent;
                textBox.SelectionOpacity = 0;
                textBox.CaretBrush = Brushes.Transparent;

                // Loaded can fire again when the picker is re-added to the tree, so removing
                // before adding keeps a single focus handler on the text box.
                textBox.GotKeyboardFocus -= DatePickerTextBox_GotKeyboardFocus;
                textBox.GotKeyboardFocus += DatePickerTextBox_GotKeyboardFocus;
                textBox.Cursor = Cursors.Hand;

                // Force le rempli : on étend la TextBox sur toute la cellule
                Grid.SetColumnSpan(textBox, 2);
            }

            var toggleButton = dp.Template?.FindName("PART_Button", dp) as UIElement;
            if (toggleButton != null)
            {
                toggleButton.Visibility = Visibility.Collapsed;
            }

            dp.Cursor = Cursors.Hand;
        }

        private static void DatePicker_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DatePicker datePicker) return;

            // Si le popup est déjà ouvert, on ne fait rien
            if (datePicker.IsDropDownOpen) return;

            // BeginInvoke diffère l'ouverture jusqu'à la fin du traitement du clic.
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                // This is checked again because the drop-down may have opened between the click
                // and this queued callback.
                if (!datePicker.IsDropDownOpen)
                {
                    datePicker.Focus();
                    datePicker.IsDropDownOpen = true;
                }
            }));
        }

        // Annule toute sélection de texte lorsque la zone de saisie reçoit le focus clavier
        private static void DatePickerTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is DatePickerTextBox textBox)
            {
                textBox.Select(0, 0);
            }
        }

        /// <summary>
        /// Yields each descendant of type T in depth-first pre-order, so a node comes before its
        /// own children.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) yield return t;
                foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
            }
        }
    }
}
