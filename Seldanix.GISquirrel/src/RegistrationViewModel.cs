/*
 * Backs the registration window. The constructor splits a stored 25-character licence key into
 * five parts for five text boxes. The indexer validates each part and the name through
 * IDataErrorInfo. Error returns the first message found, and SaveCommand is enabled only while
 * Error is empty. Save joins the five parts back into one key and sets it and the name on the
 * Licence singleton; Cancel changes nothing. Both commands then raise CloseLicenceWindowEvent.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The licence key, entered in five parts of five characters, and the licensee name. Save
    /// puts them into Licence; the listener stores them in the shared settings file.
    /// </summary>
    [ComVisible(false)]
    public class RegistrationViewModel : ViewModelBase, IDataErrorInfo
    {
        private const int KeyPartLength = 5;

        internal delegate void CloseLicenceWindowEventEventHandler(bool save);
        internal event CloseLicenceWindowEventEventHandler CloseLicenceWindowEvent;

        /// <summary>
        /// The five parts are each KeyPartLength characters long, giving the 25-character key that
        /// Save joins and the constructor splits.
        /// </summary>
        private readonly string[] _keyParts = new string[5];

        public RegistrationViewModel()
        {
            // A stored key of 25 characters is shown in its five parts; any other stored key
            // leaves the parts empty.
            string key = Licence.Instance.LicenceKey;
            if (key != null && key.Length == KeyPartLength * _keyParts.Length)
            {
                for (int i = 0; i < _keyParts.Length; i++)
                    _keyParts[i] = key.Substring(i * KeyPartLength, KeyPartLength);
            }
            LicenseeName = Licence.Instance.LicenseeName;
        }

        public override string WindowTitle
        {
            get { return "Registration"; }
        }

        public string LicenceKey0
        {
            get { return _keyParts[0]; }
            set { _keyParts[0] = value; }
        }

        public string LicenceKey1
        {
            get { return _keyParts[1]; }
            set { _keyParts[1] = value; }
        }

        public string LicenceKey2
        {
            get { return _keyParts[2]; }
            set { _keyParts[2] = value; }
        }

        public string LicenceKey3
        {
            get { return _keyParts[3]; }
            set { _keyParts[3] = value; }
        }

        public string LicenceKey4
        {
            get { return _keyParts[4]; }
            set { _keyParts[4] = value; }
        }

        public string LicenseeName { get; set; }

        public ICommand SaveCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Concat joins the parts in order. Save is only enabled when every part is
                    // five non-space characters, so the result is always 25 characters.
                    Licence.Instance.LicenceKey = string.Concat(_keyParts);
                    Licence.Instance.LicenseeName = LicenseeName;
                    CloseLicenceWindowEvent?.Invoke(true);
                },
                param => string.IsNullOrEmpty(Error));
            }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(param => CloseLicenceWindowEvent?.Invoke(false)); }
        }

        #region IDataErrorInfo Members

        public string Error
        {
            get
            {
                // The properties are checked in this order: the five key parts, then the name. A
                // bad second part is reported before a missing name.
                return (new[] { "LicenceKey0", "LicenceKey1", "LicenceKey2", "LicenceKey3", "LicenceKey4", "LicenseeName" })
                    .Select(p => this[p]).FirstOrDefault(e => e != null);
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Each key part must hold five characters, without spaces; the name must not be
                // empty.
                if (columnName.StartsWith("LicenceKey"))
                {
                    // The part index comes from the last character of the property name. For
                    // example, "LicenceKey3" gives '3' − '0' = 3.
                    string part = _keyParts[columnName[columnName.Length - 1] - '0'];
                    // A part that is still null counts as wrong, just like one of the wrong length
                    // or one containing whitespace.
                    if (part == null || part.Length != KeyPartLength || part.Any(char.IsWhiteSpace))
                        return string.Format("Enter the {0} characters of this part of the key", KeyPartLength);
                }
                else if (columnName == "LicenseeName" && string.IsNullOrWhiteSpace(LicenseeName))
                    return "Enter the licensee name";
                return null;
            }
        }

        #endregion
    }
}
