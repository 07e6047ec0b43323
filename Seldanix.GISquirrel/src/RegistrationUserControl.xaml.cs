/*
 * A registration form control that exposes a five-part licence key, a licensee name and a seat
 * count as dependency properties, and forwards per-property validation to its data context. When
 * the data context implements IDataErrorInfo, the control maps the registered name of each of its
 * dependency properties that is bound with a path to that path. The indexer then answers an error
 * query by asking the data context about the mapped path. Pasting into any key box trims the
 * clipboard text and spreads five chunks across the key boxes, then moves focus to the name box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for RegistrationUserControl.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class RegistrationUserControl : UserControl, IDataErrorInfo
	{
		#region Dependency properties

		/// <summary>
		/// The field name differs from the registered name. The validation map uses the registered
		/// name, so this property is keyed as "AutoFocus".
		/// </summary>
		static readonly DependencyProperty AutoFocus0Property = DependencyProperty.Register(
			"AutoFocus", typeof(bool), typeof(RegistrationUserControl), new UIPropertyMetadata(false)
		);
		public bool AutoFocus
		{
			get => (bool)GetValue(AutoFocus0Property);
			set => SetValue(AutoFocus0Property, value);
		} // AutoFocus

		static readonly DependencyProperty LicenceKey0Property = DependencyProperty.Register(
			"LicenceKey0", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenceKey0
		{
			get => (string)GetValue(LicenceKey0Property);
			set => SetValue(LicenceKey0Property, value);
		} // LicenceKey0

		static readonly DependencyProperty LicenceKey1Property = DependencyProperty.Register(
			"LicenceKey1", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenceKey1
		{
			get => (string)GetValue(LicenceKey1Property);
			set => SetValue(LicenceKey1Property, value);
		} // LicenceKey1

		static readonly DependencyProperty LicenceKey2Property = DependencyProperty.Register(
			"LicenceKey2", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenceKey2
		{
			get => (string)GetValue(LicenceKey2Property);
			set => SetValue(LicenceKey2Property, value);
		} // LicenceKey2

		static readonly DependencyProperty LicenceKey3Property = DependencyProperty.Register(
			"LicenceKey3", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenceKey3
		{
			get => (string)GetValue(LicenceKey3Property);
			set => SetValue(LicenceKey3Property, value);
		} // LicenceKey3

		static readonly DependencyProperty LicenceKey4Property = DependencyProperty.Register(
			"LicenceKey4", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenceKey4
		{
			get => (string)GetValue(LicenceKey4Property);
			set => SetValue(LicenceKey4Property, value);
		} // LicenceKey4

		static readonly DependencyProperty LicenseeNameProperty = DependencyProperty.Register(
			"LicenseeName", typeof(string), typeof(RegistrationUserControl), new UIPropertyMetadata(null)
		);
		public string LicenseeName
		{
			get => (string)GetValue(LicenseeNameProperty);
			set => SetValue(LicenseeNameProperty, value);
		} // LicenseeName

		/// <summary>
		/// The default is cast to short because a dependency property's default value must match
		/// its registered type.
		/// </summary>
		static readonly DependencyProperty SeatsProperty = DependencyProperty.Register(
			"Seats", typeof(short), typeof(RegistrationUserControl), new UIPropertyMetadata((short)0)
		);
		public short Seats
		{
			get => (short)GetValue(SeatsProperty);
			set => SetValue(SeatsProperty, value);
		} // Seats
		#endregion

		#region Non-dependency properties

		/// <summary>
		/// Returning null means no object-level error is reported. Errors come only from the
		/// per-property indexer.
		/// </summary>
		public string Error => null;

		readonly TextBox _textBoxLicenceKey0;
		readonly TextBox _textBoxLicenceKey1;
		readonly TextBox _textBoxLicenceKey2;
		readonly TextBox _textBoxLicenceKey3;
		readonly TextBox _textBoxLicenceKey4;
		readonly TextBox _textBoxLicenseeName;
		#endregion

		public RegistrationUserControl()
		{
			InitializeComponent();
			// Clearing the ErrorTemplate on the control itself suppresses the default adorner that
			// WPF draws around an element with validation errors.
			Style = new Style(typeof(RegistrationUserControl)) { Setters = { new Setter(Validation.ErrorTemplateProperty, null) } };

			// If a named box is missing from the XAML, a detached TextBox is used instead. The
			// fields are then never null, but such a box is not part of the visual tree.
			_textBoxLicenceKey0 = FindName("TextBoxLicenceKey0") as TextBox ?? new TextBox();
			_textBoxLicenceKey1 = FindName("TextBoxLicenceKey1") as TextBox ?? new TextBox();
			_textBoxLicenceKey2 = FindName("TextBoxLicenceKey2") as TextBox ?? new TextBox();
			_textBoxLicenceKey3 = FindName("TextBoxLicenceKey3") as TextBox ?? new TextBox();
			_textBoxLicenceKey4 = FindName("TextBoxLicenceKey4") as TextBox ?? new TextBox();
			_textBoxLicenseeName = FindName("TextBoxLicenseeName") as TextBox ?? new TextBox();

			// register command handler to handle Paste request
			CommandBinding pasteCommandBinding = new CommandBinding(ApplicationCommands.Paste, OnPaste, OnCanExecutePaste);
			// One CommandBinding instance is shared by the five key boxes. The licensee name box
			// keeps its default paste handling.
			_textBoxLicenceKey0?.CommandBindings?.Add(pasteCommandBinding);
			_textBoxLicenceKey1?.CommandBindings?.Add(pasteCommandBinding);
			_textBoxLicenceKey2?.CommandBindings?.Add(pasteCommandBinding);
			_textBoxLicenceKey3?.CommandBindings?.Add(pasteCommandBinding);
			_textBoxLicenceKey4?.CommandBindings?.Add(pasteCommandBinding);

			// OnDataContextChanged rebuilds the validation map each time a new data context is
			// assigned.
			DataContextChanged += OnDataContextChanged;
			Loaded += OnLoaded;
		} // RegistrationUserControl

		/// <summary>
		/// Required for user validation to work
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				// columnName is a registered property name, which is translated to the binding
				// path before the data context is asked. For example, LicenceKey0 bound to
				// "Key.Part0" queries "Key.Part0". Unmapped names, and a data context without
				// IDataErrorInfo, report no error.
				if ((DataContext is IDataErrorInfo dataContext) && _bindingPaths.TryGetValue(columnName, out string path))
					return dataContext[path];

				return null;
			} // get
		} // this

		/// <summary>
		/// Maps a registered dependency property name to its binding path. It holds entries only
		/// while the data context implements IDataErrorInfo.
		/// </summary>
		readonly Dictionary<string, string> _bindingPaths = new Dictionary<string, string>();

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Focus is set on load, once the box is in the tree and able to take focus.
			if (AutoFocus)
				_textBoxLicenceKey0.Focus();
		} // OnLoaded


		void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The map is cleared first, so a non-IDataErrorInfo context leaves no stale mappings
			// and Add never meets a key from an earlier context. Registered names are unique per
			// owner type, so duplicates cannot arise.
			_bindingPaths.Clear();

			if (e.NewValue is IDataErrorInfo)
			{
				// retrieve all the dependency property fields
				var dependencyPropertyFields = from fi in typeof(RegistrationUserControl).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
											   where fi.FieldType == typeof(DependencyProperty)
											   select new { Name = fi, prop = (DependencyProperty)fi.GetValue(this) };

				// of these only expose the once that are bound to the view model
				var dependencyPropertyFieldValues = from a in dependencyPropertyFields
													let exp = GetBindingExpression(a.prop)
													select new { fl = a.prop, exp };

				// Only properties with a binding expression whose path is non-empty are kept. A
				// property set directly, or bound without a path, gets no entry.
				var dpWithPaths = from a in dependencyPropertyFieldValues
								  let path = a.exp?.ParentBinding?.Path?.Path
								  where (!string.IsNullOrEmpty(path))
								  select new { name = a.fl.Name, path, exp = a.exp };

				// build registered error messages, indexed by name and message path
				foreach (var pair in dpWithPaths)
					_bindingPaths.Add(pair.name, pair.path);

				// "prime the pump" for the error property
				_textBoxLicenceKey0?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				// Each box's current Text is pushed through its binding, so validation is
				// evaluated immediately instead of waiting for the first edit.
				_textBoxLicenceKey1?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				_textBoxLicenceKey2?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				_textBoxLicenceKey3?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				_textBoxLicenceKey4?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				_textBoxLicenseeName?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			} // if
		} // OnDataContextChanged

		void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
		{
			// CanExecute is initially false
			e.CanExecute = false;

			// Paste is offered only while the receiving box is enabled. Any other sender leaves
			// CanExecute false.
			if (sender is TextBox textBox)
			{
				// CanExecute is true if the TextBox is enabled
				e.CanExecute = textBox.IsEnabled;
			}
			else if (sender is PasswordBox passwordBox)
			{
				// CanExecute is true if the PasswordBox is enabled
				e.CanExecute = passwordBox.IsEnabled;
			} // if
		} // OnCanExecutePaste

		void OnPaste(object sender, ExecutedRoutedEventArgs e)
		{
			// Only text content is considered. Otherwise the boxes stay unchanged.
			if (Clipboard.ContainsText())
			{
				// ignore leading and trailing whitespace
				string sourceText = Regex.Replace(Clipboard.GetText(), @"(\A\s+|\s+\z)", "");
				// After trimming, exactly 25 characters are cut by position. Any other length is
				// split on runs of whitespace. Either way, the boxes are filled only when exactly
				// five chunks result.
				string[] keyChunks = null;

				// try to split assuming its a 25-character key with no space breaks (that'd be nice)
				if (sourceText.Length == 25)
				{
					// For example, "ABCDEFGHIJKLMNOPQRSTUVWXY" becomes "ABCDE", "FGHIJ", "KLMNO",
					// "PQRST" and "UVWXY". A 25-character string that contains spaces is still
					// sliced by position.
					keyChunks = new string[5];
					for (int idx = 0; idx <= 4; idx++)
						keyChunks[idx] = sourceText.Substring(idx * 5, 5);
				}
				else
				{
					// that didn't work; try to split it with any kind of space
					keyChunks = Regex.Split(sourceText, @"\s+");
				} // if

				// are we good?
				if (keyChunks.Length == 5)
				{
					// yee-haw!
					_textBoxLicenceKey0.Text = keyChunks[0];
					// Chunks are copied as they are, because the whitespace split does not check
					// lengths. "A BB CCC DDDD EEEEE" fills the boxes with parts of differing
					// length, while a dash-separated key yields one chunk and changes nothing.
					_textBoxLicenceKey1.Text = keyChunks[1];
					_textBoxLicenceKey2.Text = keyChunks[2];
					_textBoxLicenceKey3.Text = keyChunks[3];
					_textBoxLicenceKey4.Text = keyChunks[4];

					// Focus moves to the name box only after a complete five-part fill.
					_textBoxLicenseeName.Focus();
				} // if
			} // if
		} // OnPaste
	} // RegistrationUserControl
} // Seldanix.GISquirrel
