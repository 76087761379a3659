/*
 * Persists settings and transfer history as JSON files under a data folder, taken from
 * GATHER_LINK_DATA_DIR or else local application data. LoadSettings repairs missing or invalid
 * values and writes back only when it changed one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace GatherLinkWindows {
 internal static class LocalStore {
  static readonly string Root = Environment.GetEnvironmentVariable("GATHER_LINK_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GatherLink");

  public static AppSettings LoadSettings(){
   AppSettings value=Read<AppSettings>("settings.json") ?? new AppSettings();
   bool changed=false;
   if(value.RememberedDevices==null){ value.RememberedDevices=new List<RememberedDevice>(); changed=true; }
   Guid id; if(!Guid.TryParse(value.WindowsClientId, out id)){ value.WindowsClientId=Guid.NewGuid().ToString(); changed=true; }
   // The theme is forced to midnight only once; the flag keeps later loads from overriding a theme
   // chosen afterwards.
   if(!value.MidnightDefaultApplied){ value.Theme="midnight"; value.MidnightDefaultApplied=true; changed=true; }
   if(changed) Write("settings.json",value);
   return value;
  }
  public static List<TransferRecord> LoadHistory(){ return Read<List<TransferRecord>>("history.json") ?? new List<TransferRecord>(); }
  public static void SaveSettings(AppSettings value){ Write("settings.json", value); }
  public static void SaveHistory(List<TransferRecord> value){ Write("history.json", value); }

  static T Read<T>(string name) where T: class {
   // Any failure, such as a missing file or malformed JSON, gives null, so callers fall back to
   // defaults.
   try { return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(Path.Combine(Root,name))); }
   catch { return null; }
  }
  /// <summary>
  /// The JSON is written to a .tmp file first and then replaces or becomes the target, so a failed
  /// write leaves the previous file intact.
  /// </summary>
  static void Write(string name, object value){ Directory.CreateDirectory(Root); string target=Path.Combine(Root,name), temp=target+".tmp"; File.WriteAllText(temp,new JavaScriptSerializer().Serialize(value),System.Text.Encoding.UTF8); if(File.Exists(target)) File.Replace(temp,target,null); else File.Move(temp,target); }
 }
}
