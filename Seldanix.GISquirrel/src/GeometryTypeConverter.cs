using System;
using System.Windows.Data;

using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This value converter converts geometry types (esriGeometryType) to valid
	/// string inputs for the geometry type field, and vice versa.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class GeometryTypeConverter : MarkupExtension, IValueConverter
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public GeometryTypeConverter()
		{
		}

		/// <summary>
		/// Converts the layer from a geometry type enumeration or list of enumerations
		/// to a geometry type string or list of strings.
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
				return value;

			// The list branch runs only when the binding target type is exactly IEnumerable.
			if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<esriGeometryType>)
			{
				List<esriGeometryType> geomTypeListValue = value as List<esriGeometryType> ?? ((IEnumerable<esriGeometryType>)value).ToList();
				// Sort works in place, so a source List is also reordered by enum value; other
				// sequences are copied first.
				geomTypeListValue.Sort();
				return geomTypeListValue.Select(gt => esriGeometryTypeToString(gt)).ToList();
			}
			else if (value is esriGeometryType)
			{
				return esriGeometryTypeToString((esriGeometryType)value);
			}

			// Values of any other type pass through unchanged.
			return value;
		}

		/// <summary>
		/// Converts the string or list of strings back to a geometry type enumeration or
		/// list of enumerations.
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
				return value;

			if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<string>)
			{
				// Unrecognised strings come back as esriGeometryAny.
				return (value as IEnumerable<string>).Select(gts => geometryTypeStringToEsriGeometryType(gts)).ToList();
			}
			else if (value is string)
			{
				return geometryTypeStringToEsriGeometryType(value.ToString());
			}

			return value;
		}

		/// <summary>
		/// Only the four editable types have display names. Every other type gives an empty string,
		/// which converts back to esriGeometryAny.
		/// </summary>
		public static string esriGeometryTypeToString(esriGeometryType geomType)
		{
			switch (geomType)
			{
				case esriGeometryType.esriGeometryPoint:
					return "Point";
				case esriGeometryType.esriGeometryMultipoint:
					return "Multipoint";
				case esriGeometryType.esriGeometryPolyline:
					return "Polyline";
				case esriGeometryType.esriGeometryPolygon:
					return "Polygon";
				default:
					return string.Empty;
			} // end switch (geomType)
		}

		public static esriGeometryType geometryTypeStringToEsriGeometryType(string geomTypeString)
		{
			// Matching ignores case. geomTypeString must not be null.
			switch (geomTypeString.ToLower())
			{
				case "point":
					return esriGeometryType.esriGeometryPoint;
				case "multipoint":
					return esriGeometryType.esriGeometryMultipoint;
				case "polyline":
					return esriGeometryType.esriGeometryPolyline;
				case "polygon":
					return esriGeometryType.esriGeometryPolygon;
				default:
					return esriGeometryType.esriGeometryAny;
			} // end switch (geomTypeString.ToLower())
		}

		/// <summary>
		/// Converts an esriGeometryType enumeration to an OGC geometry type string.
		/// </summary>
		/// <param name="geomType">The esriGeometryType.</param>
		/// <returns>The OGC geometry type as a string.</returns>
		public static string esriGeometryTypeToStringOgc(esriGeometryType geomType)
		{
			switch (geomType)
			{
				case esriGeometryType.esriGeometryPoint:
					return "POINT";
				case esriGeometryType.esriGeometryMultipoint:
					return "MULTIPOINT";
				case esriGeometryType.esriGeometryPolyline:
					return "MULTILINESTRING";
				case esriGeometryType.esriGeometryPolygon:
					return "MULTIPOLYGON";
				default:
					return string.Empty;
			} // end switch (geomType)
		}

		/// <summary>
		/// Converts an OGC geometry type string to an esriGeometryType enumeration.
		/// </summary>
		/// <param name="geomTypeStringOgc">The OGC geometry type string.</param>
		/// <returns>The esriGeometryType.</returns>
		public static esriGeometryType geometryTypeStringOgcToEsriGeometryType(string geomTypeStringOgc)
		{
			// Reading accepts both single and multi forms, so LINESTRING and MULTILINESTRING both
			// give a polyline.
			switch (geomTypeStringOgc.ToLower())
			{
				case "point":
					return esriGeometryType.esriGeometryPoint;
				case "multipoint":
					return esriGeometryType.esriGeometryMultipoint;
				case "linestring":
				case "multilinestring":
					return esriGeometryType.esriGeometryPolyline;
				case "polygon":
				case "multipolygon":
					return esriGeometryType.esriGeometryPolygon;
				default:
					return esriGeometryType.esriGeometryAny;
			} // end switch (geomTypeStringOgc.ToLower())
		}

		/// <summary>
		/// Provides this converter to the XAML processor.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider used by the XAML processor. This param is necesssary for the ProvideValue method.</param>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	} // end class GeometryTypeConverter
} // end namespace Seldanix.GISquirrel
