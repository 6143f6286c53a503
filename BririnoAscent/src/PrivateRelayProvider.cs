/*
 * Adapts the relay transport to the launcher's provider interface. Attach finds or adds the
 * transport component on a GameObject and remembers it for AdvertisedAddress, then ConfigureHost
 * or ConfigureClient sets its role before it starts.
 */
using Unity.Netcode;
using UnityEngine;
namespace Bririno.Ascent{
 public sealed class PrivateRelayProvider:IAscentNetworkTransportProvider{
  PrivateRelayTransport transport;
  public string ProviderName=>"WELRARA PRIVATE RELAY";public bool IsAvailable=>true;public bool SupportsInternetRelay=>true;
  public string AdvertisedAddress=>transport?.RoomCode??"";
  public NetworkTransport Attach(GameObject target){var r=target.GetComponent<PrivateRelayTransport>();if(r==null)r=target.AddComponent<PrivateRelayTransport>();return transport=r;}
  public bool ConfigureHost(NetworkTransport target,ushort port,out string error){error="";if(target is not PrivateRelayTransport r)return false;r.Configure(true,"");return true;}
  /// <summary>
  /// Only the normalized copy is validated here; Configure normalizes the raw address itself.
  /// </summary>
  public bool ConfigureClient(NetworkTransport target,string address,out string error){error="INVALID_ROOM_CODE";if(target is not PrivateRelayTransport r||!PrivateRelayTransport.ValidCode(PrivateRelayTransport.NormalizeCode(address)))return false;r.Configure(false,address);error="";return true;}
 }
}
