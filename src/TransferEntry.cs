/*
 * Holds one transfer row for a bound view. Only Status, Detail and Progress raise PropertyChanged,
 * so changes to the other properties are not announced.
 */
using System.ComponentModel;

namespace GatherLinkWindows {
 internal sealed class TransferEntry:INotifyPropertyChanged {
  public string Name{ get; set; }
  public string Direction{ get; set; }
  public string Source{ get; set; }
  public string Target{ get; set; }
  public string Route{ get; set; }
  public long Size{ get; set; }
  /// <summary>
  /// A new entry starts with fixed text for the waiting, queued state.
  /// </summary>
  string _status="等待中"; public string Status{ get{return _status;} set{_status=value;Changed("Status");} }
  string _detail="已加入队列"; public string Detail{ get{return _detail;} set{_detail=value;Changed("Detail");} }
  double _progress; public double Progress{ get{return _progress;} set{_progress=value;Changed("Progress");} }
  public event PropertyChangedEventHandler PropertyChanged;
  /// <summary>
  /// The event is raised on every set, even when the value is unchanged.
  /// </summary>
  void Changed(string name){ if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs(name)); }
 }
}
