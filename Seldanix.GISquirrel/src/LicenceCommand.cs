/*
 * Opens the modal Registration dialog and, when it closes, either saves or reloads the licence.
 * The view model's close event carries a save flag to CloseLicenceWindow. On true, the key and
 * licensee name held by the Licence singleton are written to the shared settings file; on false,
 * LoadLicenceKey is called instead.
 */
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
    [ComVisible(true)]
    [Guid("01BE0166-705D-4F66-AF23-56A10478921D")]
    public class LicenceCommand : CommandBaseClass
    {
        private RegistrationWindow _licenceWindow;
        private RegistrationViewModel _licenceWindowViewModel;

        public override void OnClick()
        {
            ShowLicenceWindow();
        }

        public override string Message
        {
            get
            {
                return "Registration";
            }
        }

        public override string Caption
        {
            get { return "&Registration"; }
        }

        public override bool Enabled
        {
            get
            {
                // Always enabled, unlike the commands gated on licence seats or evaluation time,
                // so registration stays reachable.
                return true;
            }
        }

        private void ShowLicenceWindow()
        {
            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    _licenceWindow = new RegistrationWindow();
                    _licenceWindowViewModel = new RegistrationViewModel();


                    _licenceWindowViewModel.CloseLicenceWindowEvent += 
                      new RegistrationViewModel.CloseLicenceWindowEventEventHandler(CloseLicenceWindow);

                    _licenceWindow.DataContext = _licenceWindowViewModel;

                    WindowInteropHelper wih = new WindowInteropHelper(_licenceWindow);
                    wih.Owner = new IntPtr(_app.hWnd);

                    _licenceWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
                      MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        private void CloseLicenceWindow(bool saveLicence)
        {
            // The shared-file settings are obtained before the dialog closes, and they are written
            // only when the save flag is set.
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);

            _licenceWindowViewModel.CloseLicenceWindowEvent -= 
              new RegistrationViewModel.CloseLicenceWindowEventEventHandler(CloseLicenceWindow);

            _licenceWindow.Close();
            if (saveLicence)
            {
                // Key and licensee name are saved as two separate settings, both read from the
                // Licence singleton at this moment.
                settings.SaveSetting("LicenceKey", Licence.Instance.LicenceKey);
                settings.SaveSetting("LicenseeName", Licence.Instance.LicenseeName);
            }
            else
            {
                // When the flag is not set, the licence key is reloaded through the singleton and
                // its current values are not written.
                Licence.Instance.LoadLicenceKey();
            }
        }
    }
}
