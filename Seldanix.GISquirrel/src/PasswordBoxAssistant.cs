/*
 * Lets a PasswordBox's Password take part in data binding through an attached string property.
 * Setting BindPassword to true subscribes a handler that copies each typed change into
 * BoundPassword, and a change to BoundPassword from the bound side is written back into Password.
 * The UpdatingPassword flag marks the handler's own write, so the BoundPassword callback does not
 * push that same value back into the box.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// PasswordBox behaviors.
	/// </summary>
	[ComVisible(false)]
	public static class PasswordBoxAssistant
	{
		#region Attached properties

		private static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached(
			"BindPassword",
			typeof(bool),
			typeof(PasswordBoxAssistant),
			new PropertyMetadata(
				false,
				(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
				{
					if (d is PasswordBox pwdBox)
					{
						bool oldValue = Convert.ToBoolean(e.OldValue);
						bool newValue = Convert.ToBoolean(e.NewValue);

						// The callback runs only when the value actually changes, so true to false
						// unsubscribes, false to true subscribes, and the handler is never
						// attached twice.
						if (oldValue == true)
							pwdBox.PasswordChanged -= HandlePasswordChanged;

						if (newValue == true)
							pwdBox.PasswordChanged += HandlePasswordChanged;
					} // if
				}
			)
		);

		private static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached(
			"BoundPassword",
			typeof(string),
			typeof(PasswordBoxAssistant),
			new FrameworkPropertyMetadata(
				string.Empty,
				(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
				{
					// Only boxes with BindPassword switched on react, so a box with binding
					// switched off keeps its own Password.
					if ((d is PasswordBox pwdBox) && (GetBindPassword(pwdBox) == true))
					{
						// The handler is detached while Password is assigned so that the
						// assignment's PasswordChanged does not loop back into BoundPassword. It
						// is reattached afterwards.
						pwdBox.PasswordChanged -= HandlePasswordChanged;

						string newValue = (string)e.NewValue;
						// This is skipped when the change came from HandlePasswordChanged, because
						// Password already holds this value there.
						if (!GetUpdatingPassword(pwdBox))
							pwdBox.Password = newValue;

						pwdBox.PasswordChanged += HandlePasswordChanged;
					} // if
				}
			)
		);

		/// <summary>
		/// No metadata is given, so the default is false.
		/// </summary>
		private static readonly DependencyProperty UpdatingPassword = DependencyProperty.RegisterAttached(
			"UpdatingPassword",
			typeof(bool),
			typeof(PasswordBoxAssistant)
		);
		#endregion

		public static bool GetBindPassword(PasswordBox pb) => (pb != null) && Convert.ToBoolean(pb.GetValue(BindPassword));
		public static void SetBindPassword(PasswordBox pb, bool value)
		{
			if (pb != null)
				pb.SetValue(BindPassword, value);
		} // SetBindPassword

		public static string GetBoundPassword(PasswordBox pb) => pb != null ? (string)pb.GetValue(BoundPassword) : null;
		public static void SetBoundPassword(PasswordBox pb, string value)
		{
			if (pb != null)
				pb.SetValue(BoundPassword, value);
		} // SetBoundPassword

		private static bool GetUpdatingPassword(PasswordBox pb) => (pb != null) && Convert.ToBoolean(pb.GetValue(UpdatingPassword));
		private static void SetUpdatingPassword(PasswordBox pb, bool value)
		{
			if (pb != null)
				pb.SetValue(UpdatingPassword, value);
		} // SetUpdatingPassword

		private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
		{
			if (sender is PasswordBox pwdBox)
			{
				// The flag is raised only around the write, so the BoundPassword callback can tell
				// this write apart from one coming from the bound source.
				SetUpdatingPassword(pwdBox, true);
				SetBoundPassword(pwdBox, pwdBox.Password);
				SetUpdatingPassword(pwdBox, false);
			} // if
		} // HandlePasswordChanged
	} // PasswordBoxAssistant
} // Seldanix.GISquirrel
