/*
 * Holds one pairing of a target field with a source field and their geodatabase field types, plus
 * display strings for both sides.
 */
using System;
using System.Collections.Generic;

using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel {
	[System.Runtime.InteropServices.ComVisible(false)]
	public class FieldPair {

		public string TargetField { get; set; }
        public esriFieldType TargetFieldType { get; set; }
		public string TargetFieldString {
            // Strips the enum type name from the value name, so field LEN of type
            // esriFieldTypeDouble shows as "LEN [Double]".
            get { return String.Format("{0} [{1}]", TargetField, TargetFieldType.ToString().Replace(typeof(esriFieldType).Name, String.Empty)); }
		}
		public string SourceField { get; set; }
		public string SourceFieldString {
            get { return String.Format("{0} [{1}]", SourceField, SourceFieldType.ToString().Replace(typeof(esriFieldType).Name, String.Empty)); }
		}
        public esriFieldType SourceFieldType { get; set; }
        public List<string> SourceFields { get; set; }
	}
}
