/*
 * Finds devices on the local IPv4 networks by broadcasting a fixed UDP query and collecting
 * replies until a deadline. Find sends the query to every address BroadcastAddresses computes,
 * then parses each reply, keeps one RememberedDevice per reply id and returns them sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace GatherLinkWindows {
 internal sealed class RememberedDevice { public string Id{ get; set; } public string Name{ get; set; } public string Address{ get; set; } public DateTime LastSeenUtc{ get; set; } }
 internal static class DeviceDiscovery {
  const int Port=38571; const string Query="VELMETIX_LINK_DISCOVER_V1"; const string Response="VELMETIX_LINK_DEVICE_V1";
  public static List<RememberedDevice> Find(int listenMilliseconds){
   var found=new Dictionary<string,RememberedDevice>(StringComparer.OrdinalIgnoreCase);
   // Port 0 lets the OS pick a free local port. The 160 ms receive timeout makes Receive return
   // regularly so the loop can recheck the clock, and listening can overrun the deadline by up to
   // about that long.
   using(var udp=new UdpClient(0)){ udp.EnableBroadcast=true; udp.Client.ReceiveTimeout=160; byte[] query=Encoding.UTF8.GetBytes(Query);
    // A failed send to one address is ignored so the remaining addresses still get the query.
    foreach(IPAddress address in BroadcastAddresses()) try{ udp.Send(query,query.Length,new IPEndPoint(address,Port)); }catch(SocketException){}
    var clock=Stopwatch.StartNew();
    while(clock.ElapsedMilliseconds < listenMilliseconds) try{
     var remote=new IPEndPoint(IPAddress.Any,0); byte[] data=udp.Receive(ref remote); string[] parts=Encoding.UTF8.GetString(data).Split('|'); Guid id; int port;
     // A reply must have exactly four '|' fields (marker, GUID, port 1–65535, name) and come from
     // an IPv4 sender; anything else is skipped.
     if(parts.Length!=4 || parts[0]!=Response || !Guid.TryParse(parts[1],out id) || !int.TryParse(parts[2],out port) || port<1 || port>65535 || remote.Address.AddressFamily!=AddressFamily.InterNetwork) continue;
     string name; try{ name=Uri.UnescapeDataString(parts[3]); }catch{ name="Android 设备"; }
     if(string.IsNullOrWhiteSpace(name)) name="Android 设备";
     found[id.ToString()]=new RememberedDevice{ Id=id.ToString(), Name=name.Trim(), Address="http://" + remote.Address + ":" + port, LastSeenUtc=DateTime.UtcNow };
    }catch(SocketException ex){ if(ex.SocketErrorCode!=SocketError.TimedOut && ex.SocketErrorCode!=SocketError.WouldBlock) break; }
   }
   return found.Values.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
  }
  static IEnumerable<IPAddress> BroadcastAddresses(){
   var result=new HashSet<IPAddress>();
   try{ foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()){ if(nic.OperationalStatus!=OperationalStatus.Up || nic.NetworkInterfaceType==NetworkInterfaceType.Loopback) continue; foreach(UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses){ if(unicast.Address.AddressFamily!=AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address) || unicast.IPv4Mask==null) continue; byte[] ip=unicast.Address.GetAddressBytes(), mask=unicast.IPv4Mask.GetAddressBytes(), broadcast=new byte[4]; for(int i=0;i<4;i++) broadcast[i]=(byte)(ip[i] | ~mask[i]); result.Add(new IPAddress(broadcast)); } } }catch(NetworkInformationException){}
   if(result.Count==0) result.Add(IPAddress.Broadcast);
   return result;
  }
 }
}
