using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System;
using System.Collections.Generic;
using System.Linq;

using Seldanix.GISquirrel.Properties;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Editor;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This value converter derives labels for editable layers.
	/// Editable layer labels have the form [layer prefix][database name][layer delimiter][editing group][layer delimiter][layer name],
	/// where the layer prefix is the string defined in Seldanix.GISquirrel.Properties.Resources.EditingLayerPrefix,
	/// database name is the name of the database of the connection associated with the layer,
	///	layer delimiter is the string defined in Seldanix.GISquirrel.Properties.Resources.EditingLayerDelimiter,
	///	editing group is the optional editing group of the layer, and
	///	layer name is the actual name of the layer.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class EditLayerConverter : MarkupExtension, IValueConverter
	{
		/// <summary>
		/// Tally of how many layers share one editing group label; labels with a count of 1 are
		/// removed once all layers are seen.
		/// </summary>
		struct LayerGroupCount
		{
			public string GroupName;
			public int Count;
		} // end struct LayerGroupCount

		/// <summary>
		/// These pieces are stored regex-escaped, so Regex.Unescape turns them into " (" and ")"
		/// when a duplicate suffix is built.
		/// </summary>
		private const string _layerNameDuplicateSuffixPre = @" \(";
		private const string _layerNameDuplicateSuffixPost = @"\)";
		/// <summary>
		/// Matches a label ending in " (N)". For example "Roads (2)" gives layer_name "Roads" and
		/// suffix_num 2.
		/// </summary>
		private const string _layerNameDuplicatePattern = @"\A(?<layer_name>.+)(?<suffix> \((?<suffix_num>[0-9]+)\))\z";

		/// <summary>
		/// The List predicates take one argument, so the value they compare against is put in these
		/// static fields just before each FindAll, FindIndex or RemoveAll call.
		/// </summary>
		private static string _layerName;
		private static string _nameFind;

		/// <summary>
		/// GetLayers maps labels back against this list. It must be set, in the same order used to
		/// build the labels, before a label is converted back.
		/// </summary>
		internal static List<IGeoFeatureLayer> Layers;

		/// <summary>
		/// Constructor
		/// </summary>
		public EditLayerConverter()
		{
		}

		/// <summary>
		/// Converts the list of IGeoFeatureLayers to a list of editable layer names,
		/// numbering duplicate names.
		/// </summary>
		/// <param name="value">The object to be converted.</param>
		/// <param name="targetType">The destination data type.</param>
		/// <param name="parameter">A "converter command" used to determine how to convert the data.</param>
		/// <param name="culture">The language, region, and any other cultural specifics to use during the conversion.</param>
		/// <returns>The object that has been converted, or "DependencyProperty.UnsetValue,"
		/// which causes no change to the target property's current value.</returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return GetLayerNames(value as List<IGeoFeatureLayer>);
		}

		/// <summary>
		/// Returns labels in input order, and an empty list for null or empty input. Each editing
		/// group label is placed just ahead of the first layer of that group.
		/// </summary>
		internal static List<string> GetLayerNames(List<IGeoFeatureLayer> layers)
		{
			List<string> layerNameList = new List<string>();
			if (layers != null && layers.Any())
			{
				List<LayerGroupCount> groupCountList = new List<LayerGroupCount>();
				foreach (IGeoFeatureLayer featLayer in layers)
				{
					DbFeatureClass dbFeatClass = new DbFeatureClass(featLayer);

					// With a single layer, no group labels are offered.
					if (layers.Count > 1)
					{
						string editingGroupName = EditingGroupName(dbFeatClass);
						if (!string.IsNullOrEmpty(editingGroupName))
						{
							if (!layerNameList.Contains(editingGroupName))
							{
								layerNameList.Add(editingGroupName);

								LayerGroupCount lgc = new LayerGroupCount();
								lgc.GroupName = editingGroupName;
								lgc.Count = 1;
								groupCountList.Add(lgc);
							}
							else
							{
								// FindLayerGroupCountPredicate reads _nameFind, so it is set
								// before the search.
								_nameFind = editingGroupName;
								int index = groupCountList.FindIndex(FindLayerGroupCountPredicate);
								if (index != -1)
								{
									// LayerGroupCount is a struct, so the copy is incremented and
									// then written back into the list.
									LayerGroupCount lgc = groupCountList[index];
									lgc.Count++;
									groupCountList[index] = lgc;
								}
							}
						} // end if (!string.IsNullOrEmpty(editingGroupName))
					} // end if (layers.Count > 1)

					string name = EditLayerName(featLayer, dbFeatClass);
					// A repeated label is bumped until it is unique: "A", then "A (1)", then "A
					// (2)".
					while (layerNameList.Contains(name))
					{
						name = NextLayerNameSuffix(name, layerNameList);
					} // end while (layerNameList.Contains(name))

					layerNameList.Add(name);
				} // end foreach (IGeoFeatureLayer featLayer in layers)

				// A group that holds only one layer loses its label. RemoveAll drops every entry
				// equal to that label.
				foreach (LayerGroupCount lgc in groupCountList)
				{
					if (lgc.Count == 1)
					{
						_nameFind = lgc.GroupName;
						layerNameList.RemoveAll(FindLayerName);
					}
				} // end foreach (LayerGroupCount lgc in groupCountList)
			} // end if (layers != null && layers.Any())

			return layerNameList;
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
			return GetLayers(value as string);
		}

		/// <summary>
		/// A group label returns every layer in the group. Otherwise " (N)" picks the N-th layer
		/// with the same base label, matching the numbering from GetLayerNames. Returns null for an
		/// empty label or when Layers is null or empty.
		/// </summary>
		internal static List<IGeoFeatureLayer> GetLayers(string layerName)
		{
			if (!string.IsNullOrEmpty(layerName) &&
				Layers != null && Layers.Any())
			{
				_layerName = layerName;
				// Group labels are tested before any suffix is stripped.
				if (IsEditingGroup(_layerName))
				{
					return Layers.FindAll(MatchEditingGroup);
				}

				int suffixNum = -1;
				_layerName = StripLayerNameSuffix(layerName, out suffixNum);

				List<IGeoFeatureLayer> featLayerList = Layers.FindAll(MatchLayerName);
				if (suffixNum != -1 && suffixNum < featLayerList.Count)
				{
					return new List<IGeoFeatureLayer>() { featLayerList[suffixNum] };
				}
				else if (suffixNum != -1)
				{
					// No such duplicate: the " (N)" is part of the layer's own name.
					_layerName = layerName;
					featLayerList = Layers.FindAll(MatchLayerName);
				}

				return featLayerList;
			} // end if (!string.IsNullOrEmpty(layerName) &&
			  //       Layers != null && Layers.Any())

			return null;
		}

		/// <summary>
		/// Compares the unsuffixed label, so every edit layer that shares it is returned.
		/// </summary>
		internal static List<IGeoFeatureLayer> FindEditLayer(List<IGeoFeatureLayer> editLayers, IGeoFeatureLayer layer)
		{
			_layerName = EditLayerName(layer, new DbFeatureClass(layer));
			return editLayers.FindAll(MatchLayerName);
		}

		internal static List<IGeoFeatureLayer> FindEditGroupLayers(List<IGeoFeatureLayer> editLayers, string databaseName, string groupName)
		{
			_layerName = EditingGroupName(databaseName, groupName);
			return editLayers.FindAll(MatchEditingGroup);
		}

		/// <summary>
		/// An empty search label matches nothing.
		/// </summary>
		private static bool MatchLayerName(IGeoFeatureLayer layer)
		{
			if (string.IsNullOrEmpty(_layerName))
				return false;

			DbFeatureClass layerDbFeatClass = new DbFeatureClass(layer);
			return EditLayerName(layer, layerDbFeatClass).Equals(_layerName);
		}

		private static bool MatchEditingGroup(IGeoFeatureLayer layer)
		{
			if (string.IsNullOrEmpty(_layerName))
				return false;

			return EditingGroupName(new DbFeatureClass(layer)).Equals(_layerName);
		}

		/// <summary>
		/// For example, "Roads" becomes "Roads (1)" and "Roads (1)" becomes "Roads (2)".
		/// </summary>
		private static string NextLayerNameSuffix(string layerName, List<string> layerList)
		{
			int suffixNum = -1;
			layerName = StripLayerNameSuffix(layerName, out suffixNum);
			if (suffixNum != -1)
			{
				layerName += Regex.Unescape(_layerNameDuplicateSuffixPre) + System.Convert.ToString(suffixNum + 1) + Regex.Unescape(_layerNameDuplicateSuffixPost);
			}
			else
			{
				layerName += Regex.Unescape(_layerNameDuplicateSuffixPre) + 1 + Regex.Unescape(_layerNameDuplicateSuffixPost);
			} // end if (suffixNum != -1) : else

			return layerName;
		}

		/// <summary>
		/// Returns the name without a trailing " (N)" and sets N. Otherwise returns the input
		/// unchanged with -1.
		/// </summary>
		private static string StripLayerNameSuffix(string layerName, out int suffixNum)
		{
			if (string.IsNullOrEmpty(layerName))
			{
				suffixNum = -1;
				return layerName;
			}

			Match m = Regex.Match(layerName, _layerNameDuplicatePattern);
			if (!m.Groups["suffix"].Success)
			{
				suffixNum = -1;
				return layerName;
			}

			layerName = m.Groups["layer_name"].Value;
			if (m.Groups["suffix_num"].Success)
			{
				suffixNum = System.Convert.ToInt32(m.Groups["suffix_num"].Value);
			}
			else
			{
				suffixNum = -1;
			}

			return layerName;
		}

		/// <summary>
		/// Builds prefix + database + delimiter + [group + delimiter] + name. A layer name
		/// qualified as "database." loses that qualifier, so database "Db" with layer "Db.Roads"
		/// ends in "Roads". Returns an empty string when either argument is null.
		/// </summary>
		private static string EditLayerName(IGeoFeatureLayer layer, DbFeatureClass layerDbFeatClass)
		{
			if (layer == null || layerDbFeatClass == null)
				return string.Empty;

			string layerName = layer.Name;
			string editLayerName = Properties.Resources.EditingLayerPrefix;

			editLayerName += layerDbFeatClass.ConnectionFile.Database + Properties.Resources.EditingLayerDelimiter;

			if (layerName.StartsWith(layerDbFeatClass.ConnectionFile.Database + "."))
			{
				layerName = layerName.Remove(0, layerDbFeatClass.ConnectionFile.Database.Length + 1);
			}

			if (!string.IsNullOrEmpty(layerDbFeatClass.EditingGroup))
			{
				editLayerName += layerDbFeatClass.EditingGroup + Properties.Resources.EditingLayerDelimiter;
			}

			editLayerName += layerName;
			return editLayerName;
		}

		/// <summary>
		/// Returns the text after the last delimiter, once the layer prefix is removed.
		/// </summary>
		internal static string LayerName(string editLayerName, DbFeatureClass layerDbFeatClass)
		{
			if (string.IsNullOrEmpty(editLayerName))
				return string.Empty;

			if (editLayerName.StartsWith(Resources.EditingLayerPrefix))
				editLayerName = editLayerName.Remove(0, Resources.EditingLayerPrefix.Length);

			string[] delimiters = new string[] { Properties.Resources.EditingLayerDelimiter };
			string[] parts = editLayerName.Split(delimiters, StringSplitOptions.None);
			return parts[parts.Length - 1];
		}

		private static string EditingGroupName(DbFeatureClass layerDbFeatClass)
		{
			if (layerDbFeatClass == null)
				return string.Empty;

			string groupName = layerDbFeatClass.EditingGroup;
			if (!string.IsNullOrEmpty(groupName))
			{
				return EditingGroupName(layerDbFeatClass.ConnectionFile.Database, groupName);
			}

			return string.Empty;
		}

		/// <summary>
		/// For example, database "Db" and group "Net" give group prefix + "Db" + delimiter + "Net".
		/// </summary>
		private static string EditingGroupName(string databaseName, string groupName)
		{
			return Properties.Resources.EditingGroupPrefix + databaseName + Properties.Resources.EditingLayerDelimiter + groupName;
		}

		/// <summary>
		/// True only when, after the group prefix and any " (N)" are removed, exactly one delimiter
		/// remains, which separates database from group.
		/// </summary>
		internal static bool IsEditingGroup(string name)
		{
			if (string.IsNullOrEmpty(name) || !name.StartsWith(Properties.Resources.EditingGroupPrefix))
				return false;

			int suffixNum;
			name = StripLayerNameSuffix(name, out suffixNum);

			string[] delimiters = new string[] { Properties.Resources.EditingLayerDelimiter };
			string[] parts = name.Remove(0, Properties.Resources.EditingGroupPrefix.Length).Split(delimiters, StringSplitOptions.None);
			return parts.Length == 2;
		}

		private static bool FindLayerGroupCountPredicate(LayerGroupCount lgc)
		{
			return lgc.GroupName == _nameFind;
		}

		private static bool FindLayerName(string name)
		{
			return name == _nameFind;
		}

		/// <summary>
		/// Provides this converter to the XAML processor.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider used by the XAML processor. This param is necesssary for the ProvideValue method.</param>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// Returning this instance lets XAML use the converter inline as a markup extension,
			// with no resource entry.
			return this;
		}
	} // end class EditLayerConverter
} // end namespace Seldanix.GISquirrel
