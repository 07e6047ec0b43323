using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Seldanix.GISquirrel
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class LongFileNameConverter : MarkupExtension, IValueConverter
	{
		/// <summary>
		/// Static and shared by all instances. A numeric converter parameter replaces it for that
		/// conversion only.
		/// </summary>
		public static int MaxLength = 60;

		public LongFileNameConverter()
		{
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string val = value as string;
			if (!string.IsNullOrEmpty(val))
			{
				int maxFileNameLength;
				if (parameter == null || !int.TryParse(parameter.ToString(), out maxFileNameLength))
				{
					maxFileNameLength = MaxLength;
				}

				if (val.Length > maxFileNameLength)
				{
					// Keeps maxFileNameLength / 2 - 2 characters at each end. With 60 and a
					// 100-character name, the result is 28 + 5 + 28 = 61 characters.
					int substrLen = maxFileNameLength / 2 - 2;
					return val.Substring(0, substrLen) + " ... " + val.Substring(val.Length - substrLen, substrLen);
				}
			}

			return value;
		}

		/// <summary>
		/// Display only; the shortened text is never mapped back.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value;
		}

		/// <summary>
		/// Provides this converter to the XAML processor.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider used by the XAML processor. This param is necesssary for the ProvideValue method.</param>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	} // end class LongFileNameConverter
} // end namespace Seldanix.GISquirrel
