namespace Seldanix.GISquirrel
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Input;

    [ComVisible(false)]
    public class AboutViewModel : ViewModelBase
    {
        private RelayCommand _okCommand = null;
        public ICommand OkCommand
        {
            get
            {
                // Created on first read, so every later read returns the same command bound to Ok.
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(this.Ok);
                }
                return _okCommand;
            }
        }
        internal event EventHandler CloseAboutWindowEvent;

        private void Ok(object param)
        {
            // With no subscribers the raise is skipped and OK does nothing.
            if (CloseAboutWindowEvent != null)
            {
                CloseAboutWindowEvent(this, EventArgs.Empty);
            }
        }

        public override string WindowTitle
        {
            get
            {
                return string.Format("About {0}", Properties.Resources.ApplicationName);
            }
        }

        public string ProductName
        {
            get
            {
                return GetAssemblyAttribute<AssemblyTitleAttribute>("Title");
            }
        }

        public string Version
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.Version version = assembly.GetName().Version;
                return string.Format("Version {0}", version);
            }
        }

        public string Copyright
        {
            get
            {
                return GetAssemblyAttribute<AssemblyCopyrightAttribute>("Copyright");
            }
        }

        public string CompanyName
        {
            get
            {
                return GetAssemblyAttribute<AssemblyCompanyAttribute>("Company");
            }
        }

        public string Description
        {
            get
            {
                StringBuilder details = new StringBuilder();
                string description = GetAssemblyAttribute<AssemblyDescriptionAttribute>("Description");
                // A missing or empty description adds nothing, so the text starts with the licence
                // lines. Otherwise AppendLine plus the extra NewLine leaves one blank line before
                // them.
                if (!string.IsNullOrEmpty(description))
                {
                    details.AppendLine(description);
                    details.Append(Environment.NewLine);
                }
                Licence lic = Licence.Instance;
                // Zero seats is shown as an evaluation copy. Any other count shows the licensee
                // and seats; for example, 3 seats ends the text with "Licensed seats: 3".
                if (lic.Seats == 0)
                {
                    details.Append("EVALUATION ONLY.");
                    details.Append(Environment.NewLine);
                    details.AppendFormat("Purchase at {0}", Properties.Resources.ProductUrl);
                }
                else
                {
                    details.Append("Licensed to: ");
                    details.Append(lic.LicenseeName);
                    details.Append(".");
                    details.Append(Environment.NewLine);
                    details.Append("Licensed seats: ");
                    details.Append(lic.Seats);
                }

                return details.ToString();
            }
            set
            {
            }
        }

        /// <summary>
        /// Filled on first use by GetAssemblyAttribute and shared by all instances.
        /// </summary>
        private static Assembly _execAssembly = null;

        /// <summary>
        /// Returns the named property of the first T attribute on the assembly as a string. It
        /// returns null if the assembly lacks T or T has no such property; for example,
        /// AssemblyTitleAttribute with "Title" returns the title text.
        /// </summary>
        internal static string GetAssemblyAttribute<T>(string propertyName) where T : Attribute
        {
            if (_execAssembly == null)
            {
                _execAssembly = Assembly.GetExecutingAssembly();
            }
            if (_execAssembly.IsDefined(typeof(T), false))
            {
                T[] customAttributes = (T[])_execAssembly.GetCustomAttributes(typeof(T), false);
                var attrib = customAttributes[0];
                // The flags cover public, non-public, static and instance properties, so the name
                // is found whatever its kind.
                PropertyInfo pi = typeof(T).GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                if (pi != null)
                {
                    return pi.GetValue(attrib, null).ToString();
                }
            }

            return null;
        }
    }
}
