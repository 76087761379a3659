/*
 * Defines the persisted data shapes: AppSettings with its defaults, and TransferRecord for history
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace GatherLinkWindows {
 internal sealed class AppSettings {
  public string DownloadDirectory{ get; set; }
  public string Theme{ get; set; }
  public bool RememberDevices{ get; set; }
  public List<RememberedDevice> RememberedDevices{ get; set; }
  public string WindowsClientId{ get; set; }
  public bool AutoRefresh{ get; set; }
  public int RefreshSeconds{ get; set; }
  public string ConflictPolicy{ get; set; }
  public bool CompletionSound{ get; set; }
  public bool MidnightDefaultApplied{ get; set; }
  public bool ReduceMotion{ get; set; }
  public string UpdateManifestUrl{ get; set; }
  /// <summary>
  /// JavaScriptSerializer builds objects through this constructor, so keys absent from a saved file
  /// keep these defaults. Booleans not set here start false, and UpdateManifestUrl starts null.
  /// </summary>
  public AppSettings() { DownloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads","Gather Link"); Theme="midnight"; RememberDevices=true; RememberedDevices=new List<RememberedDevice>(); WindowsClientId=Guid.NewGuid().ToString(); AutoRefresh=true; RefreshSeconds=10; ConflictPolicy="rename"; }
 }
 /// <summary>
 /// Plain record of one past transfer; LocalStore saves these as a list.
 /// </summary>
 internal sealed class TransferRecord { public string Name{ get; set; } public string Direction{ get; set; } public string Status{ get; set; } public string Detail{ get; set; } public string Path{ get; set; } public DateTime Time{ get; set; } }
}
