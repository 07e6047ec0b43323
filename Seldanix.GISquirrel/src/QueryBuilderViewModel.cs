/*
 * Backs a query builder window for a single feature class. The constructor lists the fields that
 * can be used in a where clause. The insert commands splice a field name, an operator, or a value
 * into WhereClause at the caret. The view binds that caret to SelectionStart and SelectionLength,
 * and each insert moves it past the new text. UniqueValuesCommand reads every feature's value of
 * the selected field into a sorted list of distinct SQL literals, which GoTo searches.
 * VerifyCommand runs the clause against the feature class. OK passes the clause to the listener
 * and Cancel passes null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Builds a where clause for a feature class from its fields, operators and the fields'
    /// values. Text is inserted at the caret of the where clause box, replacing its selection.
    /// </summary>
    [ComVisible(false)]
    public class QueryBuilderViewModel : ViewModelBase
    {
        internal delegate void CloseQueryBuilderEventHandler(string whereClause);
        /// <summary>
        /// The listener receives the clause on OK and null on Cancel, so it can tell a cancelled
        /// dialog from an empty clause.
        /// </summary>
        internal event CloseQueryBuilderEventHandler CloseQueryBuilderEvent;

        private IFeatureClass _featureClass;
        /// <summary>
        /// The setter maps null to empty, so this field is never null and Insert can always take
        /// its Length.
        /// </summary>
        private string _whereClause = string.Empty;
        private string _goTo;

        public QueryBuilderViewModel(IFeatureClass featureClass)
        {
            _featureClass = featureClass;
            Fields = new List<string>();
            for (int i = 0; i < featureClass.Fields.FieldCount; i++)
            {
                IField field = featureClass.Fields.get_Field(i);
                // Geometry, blob and raster fields are left out of the list. Every other field
                // type, including the object id, is offered.
                if (field.Type != esriFieldType.esriFieldTypeGeometry && field.Type != esriFieldType.esriFieldTypeBlob && field.Type != esriFieldType.esriFieldTypeRaster)
                    Fields.Add(field.Name);
            }
        }

        public override string WindowTitle
        {
            get { return "Query Builder"; }
        }

        public string Header
        {
            get { return string.Format("SELECT * FROM {0} WHERE:", ((IDataset)_featureClass).Name); }
        }

        public List<string> Fields { get; private set; }

        public string SelectedField { get; set; }

        /// <summary>
        /// The distinct values of the field read by UniqueValuesCommand, written as SQL literals.
        /// </summary>
        public List<string> Values { get; private set; }

        public string SelectedValue { get; set; }

        /// <summary>
        /// Selects the first value that starts with the text typed.
        /// </summary>
        public string GoTo
        {
            get { return _goTo; }
            set
            {
                _goTo = value;
                if (Values != null && !string.IsNullOrEmpty(value))
                {
                    // A leading quote is trimmed before matching, so typing "ab" selects
                    // "'Abbey'". Numbers match on their text, so typing "1" can find "12". Date
                    // literals begin with the word date, so a typed year does not match them. When
                    // nothing matches, the previous selection is kept.
                    SelectedValue = Values.FirstOrDefault(v => v.TrimStart('\'').StartsWith(value, StringComparison.CurrentCultureIgnoreCase)) ?? SelectedValue;
                    // SelectedValue has no notification of its own, so the change is announced
                    // here even when the value did not change.
                    OnPropertyChanged(nameof(SelectedValue));
                }
            }
        }

        public string WhereClause
        {
            get { return _whereClause; }
            set { _whereClause = value ?? string.Empty; }
        }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        /// <summary>
        /// The parameter is the text inserted; the operator buttons pass theirs.
        /// </summary>
        public ICommand InsertCommand
        {
            get { return new RelayCommand(param => Insert(param as string)); }
        }

        public ICommand InsertFieldCommand
        {
            // The command is disabled while no field is selected. The same guard applies to
            // UniqueValuesCommand.
            get { return new RelayCommand(param => Insert(SelectedField), param => SelectedField != null); }
        }

        public ICommand InsertValueCommand
        {
            get { return new RelayCommand(param => Insert(SelectedValue), param => SelectedValue != null); }
        }

        public ICommand UniqueValuesCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    int index = _featureClass.FindField(SelectedField);
                    esriFieldType fieldType = _featureClass.Fields.get_Field(index).Type;
                    // The set keeps each distinct value once and orders values by their own
                    // comparison before they become text. For example, 10, 2, 2 becomes 2, 10, not
                    // "10" before "2".
                    var values = new SortedSet<object>();
                    // A null filter returns every feature. The recycling cursor reuses one feature
                    // object per row, which is fine here because only the value is kept before the
                    // next row is read.
                    IFeatureCursor cursor = _featureClass.Search(null, true);
                    IFeature feature;
                    while ((feature = cursor.NextFeature()) != null)
                    {
                        object value = feature.get_Value(index);
                        // Null and DBNull values are skipped, so empty values never appear in the
                        // list.
                        if (value != null && !(value is DBNull))
                            values.Add(value);
                    }
                    Values = values.Select(v => Literal(v, fieldType)).ToList();
                    OnPropertyChanged(nameof(Values));
                },
                param => SelectedField != null);
            }
        }

        public ICommand ClearCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // The WhereClause setter raises no notification, so the change is announced
                    // here for the text box to update.
                    WhereClause = string.Empty;
                    OnPropertyChanged(nameof(WhereClause));
                });
            }
        }

        /// <summary>
        /// Counts the features the where clause selects; an invalid clause shows the error.
        /// </summary>
        public ICommand VerifyCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        // Only whether the query throws matters; the count it returns is
                        // discarded.
                        _featureClass.FeatureCount(new QueryFilterClass { WhereClause = WhereClause });
                        MessageBox.Show(_window, "The expression was successfully verified.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(_window, "The expression is not valid:\n" + e.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
        }

        public ICommand OkCommand
        {
            get { return new RelayCommand(param => CloseQueryBuilderEvent?.Invoke(WhereClause)); }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(param => CloseQueryBuilderEvent?.Invoke(null)); }
        }

        private void Insert(string text)
        {
            int start = Math.Min(SelectionStart, _whereClause.Length);
            int length = Math.Min(SelectionLength, _whereClause.Length - start);
            // Worked examples. With clause "A = 1", start 4, length 1 and text "2", the result is
            // "A = 2" with the caret at 5. With a start of 9 on that 5-character clause, the start
            // is clamped to 5 and the length to 0, so the text is appended.
            _whereClause = _whereClause.Remove(start, length).Insert(start, text);
            // The text is announced before the caret values, so the bound text box already holds
            // the new text when the new position arrives.
            OnPropertyChanged(nameof(WhereClause));
            // The caret is placed after the inserted text and the selection is collapsed, so the
            // next insert follows on.
            SelectionStart = start + text.Length;
            SelectionLength = 0;
            OnPropertyChanged(nameof(SelectionStart));
            OnPropertyChanged(nameof(SelectionLength));
        }

        /// <summary>
        /// Text is quoted with its quotes doubled, dates are written as the host writes them
        /// (date 'yyyy-mm-dd hh:mm:ss'), numbers in the invariant culture.
        /// </summary>
        private static string Literal(object value, esriFieldType fieldType)
        {
            switch (fieldType)
            {
                case esriFieldType.esriFieldTypeString:
                case esriFieldType.esriFieldTypeGUID:
                case esriFieldType.esriFieldTypeGlobalID:
                case esriFieldType.esriFieldTypeXML:
                    // Embedded quotes are doubled, so O'Brien becomes 'O''Brien'. GUID, global id
                    // and XML values are quoted the same way.
                    return "'" + value.ToString().Replace("'", "''") + "'";
                case esriFieldType.esriFieldTypeDate:
                    return "date '" + Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                default:
                    // The invariant culture keeps 1.5 as "1.5" even where the current culture
                    // would write "1,5".
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
