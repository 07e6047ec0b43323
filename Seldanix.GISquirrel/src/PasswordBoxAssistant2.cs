using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{

    /// <summary>
    /// Attached properties that carry a PasswordBox's Password to and from a binding through
    /// BoundPassword. Nothing flows until BindPassword is set to true on the box.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class PasswordBoxAssistant2
    {
        #region BoundPassword

        private static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant2),
                                                new FrameworkPropertyMetadata(string.Empty,
                                                                              OnBoundPasswordChanged));

        /// <summary>
        /// Per-box flag that is true only while HandlePasswordChanged copies the box's own text
        /// into BoundPassword.
        /// </summary>
        private static readonly DependencyProperty UpdatingPassword =
           DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant2));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (box == null || !GetBindPassword(d)) { return; }

            // avoid recursive updating by ignoring the box's changed event
            box.PasswordChanged -= HandlePasswordChanged;

            string newPassword = (string)e.NewValue;

            // Skipped when the change came from the box itself, so the box is never overwritten
            // with the value it just produced.
            if (!GetUpdatingPassword(box))
            {
                box.Password = newPassword;
            }

            // update the handler to handle future changes to the password
            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // when the BindPassword attached property is set on a PasswordBox,
            // start listening to its PasswordChanged event

            var box = dp as PasswordBox;

            if (box == null) { return; }

            bool wasBound = System.Convert.ToBoolean(e.OldValue);
            bool needToBind = System.Convert.ToBoolean(e.NewValue);

            // Old and new values are handled separately, so turning binding off detaches the
            // handler and turning it on attaches it once.
            if (wasBound) { box.PasswordChanged -= HandlePasswordChanged; }

            if (needToBind) { box.PasswordChanged += HandlePasswordChanged; }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = sender as PasswordBox;

            // set a flag to indicate that we're updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property
            SetBoundPassword(box, box.Password);
            // Cleared straight away so that later values set from the view model are written into
            // the box again.
            SetUpdatingPassword(box, false);
        }
        #endregion

        #region BindPassword

        private static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached("BindPassword",
            typeof(bool), typeof(PasswordBoxAssistant2), new PropertyMetadata(false, OnBindPasswordChanged));

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return Convert.ToBoolean(dp.GetValue(BindPassword));
        }
        #endregion

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return Convert.ToBoolean(dp.GetValue(UpdatingPassword));
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
