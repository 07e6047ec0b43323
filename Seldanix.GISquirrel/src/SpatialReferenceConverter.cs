using System.Text.RegularExpressions;
using System.Windows.Data;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using System.Windows;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This value converter converts spatial reference objects (ISpatialReference) to valid
	/// string inputs for the SR field, and vice versa.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SpatialReferenceConverter : MarkupExtension, IValueConverter
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public SpatialReferenceConverter()
		{
		}

		/// <summary>
		/// Converts a spatial reference, a spatial reference code, or a list of either
		/// to spatial reference strings (or, for a list of codes, to spatial references).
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
			
			// With an IEnumerable target, spatial references become strings, but codes become
			// spatial reference objects.
			if (targetType.Equals(typeof(System.Collections.IEnumerable)))
			{
				if (value is IEnumerable<ISpatialReference>)
				{
					return (value as IEnumerable<ISpatialReference>).Select(sr => ComposeSpatialRefString(sr)).ToList();
				}
				else if (value is IEnumerable<int>)
				{
					return (value as IEnumerable<int>).Select(srid => GetSpatialReferenceSystem(srid)).ToList();
				}
			}
			else
			{
				if (value is int)
				{
					int srid = System.Convert.ToInt32(value);
					return ComposeSpatialRefString(GetSpatialReferenceSystem(srid));
				}
				else if (value is ISpatialReference)
				{
					return ComposeSpatialRefString(value as ISpatialReference);
				}
			}

			return value;
		}

		/// <summary>
		/// Converts a spatial reference string or list of strings back to spatial references.
		/// </summary>
		/// <param name="value">The object to be converted.</param>
		/// <param name="targetType">The destination data type.</param>
		/// <param name="parameter">A "converter command" used to determine how to convert the data.</param>
		/// <param name="culture">The culture of the conversion.</param>
		/// <returns>The object that has been converted, or "DependencyProperty.UnsetValue,"
		/// which causes no change to the target property's current value.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Any exception raised while converting back, including while the list is
			// materialised, returns the input unchanged.
			if (value == null)
				return value;

			try 
			{
				string sr_name = string.Empty;
				int sr_code = -1;
				if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is List<string>)
				{
					// Strings that do not parse are dropped from the result rather than mapped to
					// an unknown system.
					return (value as List<string>).Select(srs => new {str = srs, srid = SplitSpatialRefString(srs, out sr_name)})
						.Where(a => a.srid != -1)
						.Select(a => GetSpatialReferenceSystem(a.srid)).ToList();
				}
				else if (value is string)
				{
					if ((sr_code = SplitSpatialRefString(value.ToString(), out sr_name)) != -1)
					{
						return GetSpatialReferenceSystem(sr_code);
					}
					
					// A single string that does not parse gives an unknown coordinate system, not
					// the input value.
					return new UnknownCoordinateSystemClass(); // unknown spatial reference system
				}
			}
			catch { }

			return value;
		}

		/// <summary>
		/// A code is classed by the ArcObjects enum that defines it, with geographic enums checked
		/// before projected ones. A code in none of them gives an unknown coordinate system.
		/// </summary>
		private ISpatialReference GetSpatialReferenceSystem(int srid)
		{
			ISpatialReferenceFactory2 srf = new SpatialReferenceEnvironmentClass();
			if (Enum.IsDefined(typeof(esriSRGeoCSType), srid) ||
					Enum.IsDefined(typeof(esriSRGeoCS2Type), srid) ||
					Enum.IsDefined(typeof(esriSRGeoCS3Type), srid))
			{
				return srf.CreateGeographicCoordinateSystem(srid);
			}
			else if (Enum.IsDefined(typeof(esriSRProjCSType), srid) ||
					Enum.IsDefined(typeof(esriSRProjCS2Type), srid) ||
					Enum.IsDefined(typeof(esriSRProjCS3Type), srid) ||
					Enum.IsDefined(typeof(esriSRProjCS4Type), srid))
			{
				return srf.CreateProjectedCoordinateSystem(srid);
			}

			return new UnknownCoordinateSystemClass(); // unknown spatial reference system
		}

		private const string _srNameDelimPrefix = @"[";
		private const string _srNameDelimSuffix = @"]";
		/// <summary>
		/// Accepts "name [code]" with optional whitespace. The name must be word characters only,
		/// so "Abc_1 [1234]" parses but a name containing spaces does not.
		/// </summary>
		Regex _srNameRegex = new Regex(@"\A\s*(?<name>\w+)\s*" + Regex.Escape(_srNameDelimPrefix) + @"(?<code>\d+)" + Regex.Escape(_srNameDelimSuffix) + @"\s*\z");

		private string ComposeSpatialRefString(ISpatialReference sr)
		{
			// For example, name "Abc" and factory code 1234 give "Abc [1234]". Only names made of
			// word characters parse back.
			return string.Format("{0} {1}{2}{3}", sr.Name, _srNameDelimPrefix, sr.FactoryCode, _srNameDelimSuffix);
		}

		private int SplitSpatialRefString(string srString, out string srName)
		{
			try
			{
				Match m = _srNameRegex.Match(srString);
				if (m.Groups["name"].Success && m.Groups["code"].Success)
				{
					srName = m.Groups["name"].Value;
					// A code too large for int throws here and falls through to -1.
					return System.Convert.ToInt32(m.Groups["code"].Value);
				}
			}
			catch { }

			srName = string.Empty;
			return -1;
		}

		/// <summary>
		/// Provides this converter to the XAML processor.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider used by the XAML processor. This param is necesssary for the ProvideValue method.</param>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	} // end class SpatialReferenceConverter

	/// <summary>
	/// Provides all of the spatial reference systems supported by ESRI.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	static class ASSpatialReferences
	{
		/// <summary>
		/// Built on first read and cached. Assigning null forces a rebuild on the next read.
		/// </summary>
		private static List<ISpatialReference> _spatialReferences = null;

		internal static List<ISpatialReference> SpatialReferences
		{
			get
			{
				if (_spatialReferences == null)
				{
					_spatialReferences = GetSpatialReferences();
				} // end if (_spatialReferences == null)

				return _spatialReferences;
			} // end get()

			set { _spatialReferences = value; }
		} // end static IList<ISpatialReference> SpatialReferences

		/// <summary>
		/// Gets a list of the ESRI-defined spatial reference systems
		/// </summary>
		/// <returns>A list of ISpatialReferences.</returns>
		private static List<ISpatialReference> GetSpatialReferences()
		{
			// Result order: the unknown system first, then geographic systems sorted, then
			// projected systems sorted. Codes the factory cannot build are skipped.
			try
			{
				List<ISpatialReference> srs = new List<ISpatialReference>();
				Sorter<ISpatialReference> sorter = new Sorter<ISpatialReference>();
				ISpatialReferenceFactory2 srf = new SpatialReferenceEnvironmentClass();

				foreach (int i in Enum.GetValues(typeof(esriSRGeoCSType)))
				{
					try
					{
						srs.Add(srf.CreateGeographicCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				foreach (int i in Enum.GetValues(typeof(esriSRGeoCS2Type)))
				{
					try
					{
						srs.Add(srf.CreateGeographicCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				foreach (int i in Enum.GetValues(typeof(esriSRGeoCS3Type)))
				{
					try
					{
						srs.Add(srf.CreateGeographicCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				sorter.SortString = "Name";
				srs.Sort(sorter);

				List<ISpatialReference> projection = new List<ISpatialReference>();

				foreach (int i in Enum.GetValues(typeof(esriSRProjCSType)))
				{
					try
					{
						projection.Add(srf.CreateProjectedCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				foreach (int i in Enum.GetValues(typeof(esriSRProjCS2Type)))
				{
					try
					{
						projection.Add(srf.CreateProjectedCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				foreach (int i in Enum.GetValues(typeof(esriSRProjCS3Type)))
				{
					try
					{
						projection.Add(srf.CreateProjectedCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				foreach (int i in Enum.GetValues(typeof(esriSRProjCS4Type)))
				{
					try
					{
						projection.Add(srf.CreateProjectedCoordinateSystem(i) as ISpatialReference);
					}
					catch
					{
					} // end try-catch
				} // end foreach int

				projection.Sort(sorter);
				srs.AddRange(projection);
				// Inserted after sorting so that it always stays at index 0.
				srs.Insert(0, new UnknownCoordinateSystemClass());

				return srs;
			}
			catch (Exception objException)
			{
				// The exception is rethrown after being shown, so the cache stays null and the
				// next read tries again.
				System.Windows.MessageBox.Show(objException.Message);
				throw;
			}
		} // end private static List<ISpatialReference> GetSpatialReferences()
	} // end static class ASSpatialReferences
} // end namespace Seldanix.GISquirrel
