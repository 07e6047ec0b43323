using System;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
/// <summary>
/// Synopsis:
/// Abstract base class for command implementation. 
/// 
/// Description:
/// <para>Extends the ICommand interface that provides the means for commands to interact with IApplication.  It is the 
/// responsibility of the add-in to track the dynamic state of the command. For example, disabling a command when it is 
/// not applicable for a particular configuration of ArcMap. The Enabled property must be updated during IApplication 
/// startup and whenever a document is opened or closed (add-ins may optionally want to update their commands whenever 
/// document changes occur).</para>
/// </summary>
[ComVisible(true)]
public abstract class CommandBaseClass : ICommand
{

    
  /// <summary>
  /// Set in OnCreate from the hook. It is null before then, or when the hook is null, so every
  /// derived command checks it before using hWnd.
  /// </summary>
  protected IApplication _app;

  /// <summary>
  /// Null when the extension is not loaded, or when the object found is not a GISquirrelExtension.
  /// </summary>
  protected GISquirrelExtension _gisqExtension;

  /// <summary>
  /// Hides the default constructor, so that only commands that implement the abstract methods can be instantiated.
  /// </summary>
  protected CommandBaseClass()
  {}

# region Abstract methods and properties declaration

  /// <summary>
  /// Called when the command is clicked in the user interface. Put your command processing here.
  /// </summary>
  public abstract void OnClick();

  /// <summary>
  /// Displays the name of the command in the status bar
  /// </summary>
  public abstract string Message { get; }

  /// <summary>
  /// The command name as it will appear in menus and toolbars.
  /// </summary>
  /// <remarks>Required</remarks>
  public abstract string Caption { get; }

# endregion
# region ESRI COM registration methods (required by ArcGIS) and ICommand properties/methods (override as needed)

  /// <summary>
  /// Runs during COM registration. It files the class under the ArcMap command category so it
  /// appears in the Customize dialog. Unreg removes it again.
  /// </summary>
  [ComRegisterFunction()]
  public static void Reg(string regKey)
  {
    MxCommands.Register(regKey);
  }
  [ComUnregisterFunction()]
  public static void Unreg(string regKey)
  {
    MxCommands.Unregister(regKey);
  }

  /// <summary>
  /// Icon to be displayed for this command (ICommand implemetation). Doesn't do anything as ArcMap will provide an icon anyway. 
  /// </summary>
  public int Bitmap
  {
    // Zero means no bitmap is supplied.
    get { return 0; }
  }

  /// <summary>
  /// Called after instantiation by the application (ICommand implementation).
  /// Circumstances that call this method:
  ///  -The command item has been instantiated. This occurs every time the item is loaded into memory. It could be once per session if the command item is displayed on a visible toolbar or it could many times per session if the command is only present on a menu.
  ///  -The user interface item that contains the command item has been instantiated. If the command is located on a toolbar or menu, this method is called after the toolbar or menu itself has been instantiated.
  /// </summary>
  /// <param name="hook">ahook </param>
  public virtual void OnCreate(object hook)
  {
    _app = (IApplication)hook;

    if (_app != null)
    {
      UID addinUID = new UIDClass();
      // The extension is looked up by its ProgID string rather than a GUID. This must match the
      // extension's registered ProgID or _gisqExtension stays null.
      addinUID.Value = "GISquirrelPlugin.GISquirrelExtension";

      //Getting the GISquirrel extension
      _gisqExtension = _app.FindExtensionByCLSID(addinUID) as GISquirrelExtension;
    }
  }

  /// <summary>
  /// Displays the tooltip of the command in the status bar
  /// (ICommand implementation).
  /// </summary>
  public virtual string Tooltip
  {
    // Follows Message, so commands whose Message changes with Enabled also change their tooltip.
    get { return Message; }
  }

  /// <summary>
  /// Specifies a HTML page to be displayed in the Help window when the command is clicked
  /// (ICommand implementation).
  /// </summary>
  public virtual int HelpContextID
  {
    get { return 0; }
  }

  /// <summary>
  /// A unique string identifier for each command (ICommand implementation).
  /// </summary>
  public virtual string Name
  {
    get
    {
      // Only spaces are removed. For example, Category "C" with Caption "&Bulk Import" gives
      // "C_&BulkImport". Renaming a caption therefore renames the command.
      return Category + "_" + Caption.Replace(" ", string.Empty);
    }
  }

  /// <summary>
  /// Specifies if the command should appear in a checked state (ICommand implementation).
  /// </summary>
  public virtual bool Checked
  {
    get { return false; }
  }

  /// <summary>
  /// Specifies if the command should be enabled (ICommand implementation).
  /// </summary>
  public virtual bool Enabled
  {
    get { return true; }
  }

  /// <summary>
  /// Specifies the HTML help file (ICommand implementation).
  /// </summary>
  public virtual string HelpFile
  {
    get { return null; }
  }

  /// <summary>
  /// Specifies the category in which the command is shown in ArcMap when the Customize Dialog is invoked.
  /// </summary>
  public virtual string Category
  {
    get { return Seldanix.GISquirrel.Properties.Resources.ApplicationName; }
  }
# endregion
}
}
