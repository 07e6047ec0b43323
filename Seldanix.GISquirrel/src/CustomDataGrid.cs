/*
 * A DataGrid whose AllowEditOnValidationError property, when true, answers the BeginEdit
 * can-execute query itself with yes. Cells can then enter edit mode where the base grid would
 * refuse, such as while a row has a validation error.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    public class CustomDataGrid : DataGrid
    {
        public bool AllowEditOnValidationError
        {
            get
            {
                return (bool)GetValue(AllowEditOnValidationErrorProperty);
            }
            set
            {
                SetValue(AllowEditOnValidationErrorProperty, value);
            }
        }
        /// <summary>
        /// The default is false, so the base behaviour applies unless the property is set.
        /// </summary>
        private static readonly DependencyProperty AllowEditOnValidationErrorProperty =
           DependencyProperty.Register("AllowEditOnValidationError", typeof(bool), typeof(CustomDataGrid), new PropertyMetadata(false));
        protected override void OnCanExecuteBeginEdit(CanExecuteRoutedEventArgs e)
        {
            if (AllowEditOnValidationError)
            {
                e.CanExecute = true;
                // Marking the query handled keeps the base grid's check from overriding the yes.
                e.Handled = true;
            }
            else
                base.OnCanExecuteBeginEdit(e);
        }
    }
}
