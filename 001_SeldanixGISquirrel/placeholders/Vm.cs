// TEMPORARY compile placeholder: owner deletes this file when the real types exist. Never ships.
using System; using ESRI.ArcGIS.Geometry; using ESRI.ArcGIS.Carto;
namespace Seldanix.GISquirrel {
public class BulkImportViewModel : ViewModelBase { public class ImportDataset {} }
public class StartEditingViewModel : ViewModelBase {}
public class SqlScriptViewModel : ViewModelBase {}
public class RegistrationViewModel : ViewModelBase {}
public class OptionsViewModel : ViewModelBase {}
}
