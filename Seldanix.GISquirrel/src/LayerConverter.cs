using System.Windows.Data;
using ESRI.ArcGIS.Carto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This value converter converts geoprocesssing layers (IGeoFeatureLayer) and layer lists
	/// (IGeoFeatureLayers) to valid string and string list inputs for the layer field, and vice versa.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class LayerConverter : MarkupExtension, IValueConverter
	{
		/// <summary>
		/// Holds the list from the last list conversion forward. It is static and shared by all
		/// instances, and ConvertBack looks names up in it.
		/// </summary>
		private static IEnumerable<IGeoFeatureLayer> _layers;

		/// <summary>
		/// Constructor
		/// </summary>
		public LayerConverter()
		{
		}

		/// <summary>
		/// Converts the layer from IGeoFeatureLayer to layer name.
		/// </summary>
		/// <param name="value">The object to be converted.</param>
		/// <param name="targetType">The destination data type.</param>
		/// <param name="parameter">A "converter command" used to determine how to convert the data.</param>
		/// <param name="culture">The language, region, and any other cultural specifics to use during the conversion.</param>
		/// <returns>The object that has been converted, or "DependencyProperty.UnsetValue,"
		/// which causes no change to the target property's current value.</returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return value;
			}

			// Only a list conversion to an IEnumerable target updates the remembered layers.
			// Converting a single layer does not.
			if (typeof(System.Collections.IEnumerable).Equals(targetType) && value is IEnumerable<IGeoFeatureLayer>)
			{
				_layers = value as IEnumerable<IGeoFeatureLayer>;
				return _layers.Select(fl => fl.Name).ToList();
			}
			else if (value is IGeoFeatureLayer)
			{
				return (value as IGeoFeatureLayer).Name;
			}

			return value;
		}

		/// <summary>
		/// Converts the layer name back to an IGeoFeatureLayer
		/// </summary>
		/// <param name="value">The object to be converted.</param>
		/// <param name="targetType">The destination data type.</param>
		/// <param name="parameter">A "converter command" used to determine how to convert the data.</param>
		/// <param name="culture">The culture of the conversion.</param>
		/// <returns>The object that has been converted, or "DependencyProperty.UnsetValue,"
		/// which causes no change to the target property's current value.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return value;
			}

			if (typeof(System.Collections.IEnumerable).Equals(targetType) && value is IEnumerable<string>)
			{
				// Keeps the order of the names. A name matching no layer is dropped, and a name
				// shared by two layers yields both.
				return (value as IEnumerable<string>).Join(_layers, v => v, l => l.Name, (v, l) => l).ToList();
			}
			else if (value is string)
			{
				// Gives the first layer with that name, or null when none matches.
				return _layers.FirstOrDefault(l => l.Name.Equals(value));
			}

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
	} // end class LayerConverter
} // end namespace Seldanix.GISquirrel
