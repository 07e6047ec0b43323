using System;
using System.Globalization;
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The licence key and licensee name kept in the shared settings file, and the evaluation
    /// limits that apply while no licensed seat is held: a row limit and a period counted from
    /// the first use, which is recorded in the same file.
    /// </summary>
    internal class Licence
    {
        private const string LicenceKeySetting = "LicenceKey";
        private const string LicenseeNameSetting = "LicenseeName";
        private const string EvaluationStartSetting = "EvaluationStart";
        private const int EvaluationDays = 30;

        private static Licence _instance;

        private Licence()
        {
            LoadLicenceKey();
        }

        internal static Licence Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Licence();
                return _instance;
            }
        }

        internal string LicenceKey { get; set; }

        internal string LicenseeName { get; set; }

        /// <summary>
        /// Licensed seats; no key is checked, so none are held and the evaluation limits apply.
        /// </summary>
        internal int Seats
        {
            get { return 0; }
        }

        internal int EvaluationLimitRecords
        {
            get { return 100; }
        }

        internal bool EvaluationTimeElapsed
        {
            get { return Seats == 0 && DateTime.Now > EvaluationStart.AddDays(EvaluationDays); }
        }

        /// <summary>
        /// The first use, recorded in the shared settings file when it is not there yet.
        /// </summary>
        private DateTime EvaluationStart
        {
            get
            {
                var settings = AppSettings.Instance(AppSettings.Config.SharedFile);
                DateTime start;
                if (!DateTime.TryParse(settings.GetSetting(EvaluationStartSetting), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out start))
                {
                    start = DateTime.Now;
                    settings.SaveSetting(EvaluationStartSetting, start.ToString("o", CultureInfo.InvariantCulture));
                }
                return start;
            }
        }

        internal void LoadLicenceKey()
        {
            var settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            LicenceKey = settings.GetSetting(LicenceKeySetting);
            LicenseeName = settings.GetSetting(LicenseeNameSetting);
        }

        internal void DisplayEvaluationDialog()
        {
            if (Seats == 0)
                MessageBox.Show(string.Format("This is an evaluation copy: imports stop after {0} records.", EvaluationLimitRecords),
                    Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
