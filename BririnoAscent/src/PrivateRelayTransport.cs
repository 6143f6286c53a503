/*
 * Carries Netcode traffic and voice over one WebSocket to a relay room. StartServer or StartClient
 * creates a Run whose Work task connects, sends a create or join hello, waits for a ready reply,
 * then reads binary messages into bounded queues while SendLoop drains the outbound queue. Packets
 * begin with a type byte (1 connect, 2 data, 3 disconnect, 4 voice) and a client-id byte. Any size
 * or protocol violation marks the Run failed, which PollEvent reports once as TransportFailure.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
namespace Bririno.Ascent{
 public sealed class PrivateRelayTransport:NetworkTransport{
  /// <summary>
  /// MaxPacket is Send's 262144-byte payload limit plus the two header bytes; MaxQueuedBytes (2
  /// MiB) bounds both queued-byte counters.
  /// </summary>
  public const string Endpoint="wss://coop-relay.example/coop-relay";const int MaxPacket=262146,MaxQueuedBytes=2<<20;string code="";Run run;bool host,failureDelivered;
  /// <summary>
  /// Per-connection state shared with the background tasks; Shutdown detaches a Run so a stale task
  /// cannot touch its successor. Failed is a 0/1 flag.
  /// </summary>
  private sealed class Run{public int OutBytes,InBytes,Failed,VoiceReceived;public volatile bool Ready;public readonly ClientWebSocket Socket=new ClientWebSocket();public readonly CancellationTokenSource Stop=new CancellationTokenSource();
   public readonly ConcurrentQueue<byte[]> Out=new ConcurrentQueue<byte[]>(),In=new ConcurrentQueue<byte[]>(),Voice=new ConcurrentQueue<byte[]>();public readonly SemaphoreSlim Signal=new SemaphoreSlim(0);}
  public string RoomCode=>run?.Ready==true?code:"";public bool Ready=>run?.Ready==true;
  public int VoiceFramesReceived=>run==null?0:Volatile.Read(ref run.VoiceReceived);
  public string Status=>run==null?"OFFLINE":run.Failed!=0?"CONNECTION LOST / ROOM UNAVAILABLE":run.Ready?"CONNECTED":"CONNECTING...";
  public string DisplayStatus=>run==null?"연결 안 됨":run.Failed!=0?"연결 끊김 / 참가할 수 없는 방":run.Ready?"연결됨":"연결 중…";
  /// <summary>
  /// Accepts exactly 24 lowercase hex characters, the form a host code takes.
  /// </summary>
  public static bool ValidCode(string value)=>value!=null&&Regex.IsMatch(value,@"\A[a-f0-9]{24}\z");
  public static string NormalizeCode(string value)=>(value??"").Trim().Replace("-","").ToLowerInvariant();
  public void Configure(bool asHost,string room=""){host=asHost;code=NormalizeCode(room);
   // A host ignores room and draws 12 random bytes, written as 24 lowercase hex digits.
   if(asHost){byte[]b=new byte[12];using(var r=RandomNumberGenerator.Create()){r.GetBytes(b);code=BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}}}
  public override void Initialize(NetworkManager networkManager=null){}
  public override bool StartServer()=>host&&Begin();public override bool StartClient()=>!host&&Begin();
  /// <summary>
  /// An invalid code fails before any network work; otherwise any previous Run is torn down and
  /// failureDelivered reset.
  /// </summary>
  bool Begin(){if(!ValidCode(code))return false;Shutdown();failureDelivered=false;var r=run=new Run();r.Socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);
   var hello=Encoding.UTF8.GetBytes("{\"v\":1,\"protocol\":69,\"op\":\""+(host?"create":"join")+"\",\"room\":\""+code+"\"}");
   // A -ascentRelayLoopbackPort=N argument with N from 1 to 65535 redirects to a loopback
   // WebSocket on port N; 25 is the prefix's length.
   string endpoint=Endpoint;foreach(var argument in Environment.GetCommandLineArgs())if(argument.StartsWith("-ascentRelayLoopbackPort=",StringComparison.Ordinal)&&ushort.TryParse(argument.Substring(25),out ushort port)&&port>0)endpoint="ws://127.0.0.1:"+port+"/coop-relay";
   Task.Run(()=>Work(r,endpoint,hello));return true;}
  static void Abort(Run r){r.Stop.Cancel();try{r.Socket.Abort();}catch(ObjectDisposedException){}}
  static void Fail(Run r){Interlocked.Exchange(ref r.Failed,1);r.Ready=false;Abort(r);}
  static async Task Work(Run r,string endpoint,byte[]hello){Task sender=null;try{
   using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(r.Stop.Token)){deadline.CancelAfter(10000);await r.Socket.ConnectAsync(new Uri(endpoint),deadline.Token);await r.Socket.SendAsync(new ArraySegment<byte>(hello),WebSocketMessageType.Text,true,deadline.Token);
    // The reply must be one complete text frame of at most 256 bytes containing a ready op;
    // anything else throws and fails the Run.
    var buffer=new byte[MaxPacket];var welcome=await r.Socket.ReceiveAsync(new ArraySegment<byte>(buffer),deadline.Token);if(welcome.MessageType!=WebSocketMessageType.Text||!welcome.EndOfMessage||welcome.Count>256||!Encoding.UTF8.GetString(buffer,0,welcome.Count).Contains("\"op\":\"ready\""))throw new InvalidOperationException();
    r.Ready=true;sender=SendLoop(r);
    while(!r.Stop.IsCancellationRequested){int count=0;WebSocketReceiveResult result;do{result=await r.Socket.ReceiveAsync(new ArraySegment<byte>(buffer,count,buffer.Length-count),r.Stop.Token);if(result.MessageType!=WebSocketMessageType.Binary)throw new InvalidOperationException();count+=result.Count;if(count>=buffer.Length&&!result.EndOfMessage)throw new InvalidOperationException();}while(!result.EndOfMessage);
     // A non-binary frame, a message that fills the buffer without ending, or one shorter than the
     // two-byte header ends the Run.
     if(count<2)throw new InvalidOperationException();byte[]packet=new byte[count];Buffer.BlockCopy(buffer,0,packet,0,count);
     // Voice messages must be exactly 642 bytes; only the newest 12 are kept.
     if(packet[0]==4){if(count!=642)throw new InvalidOperationException();Interlocked.Increment(ref r.VoiceReceived);while(r.Voice.Count>=12)r.Voice.TryDequeue(out _);r.Voice.Enqueue(packet);}
     else if((packet[0]==1||packet[0]==2||packet[0]==3)&&Interlocked.Add(ref r.InBytes,count)<=MaxQueuedBytes&&r.In.Count<2048)r.In.Enqueue(packet);
     else throw new InvalidOperationException();
    }
   }}catch{if(!r.Stop.IsCancellationRequested)Fail(r);}finally{r.Ready=false;Abort(r);if(sender!=null){try{await sender;}catch{}}r.Socket.Dispose();}}
  /// <summary>
  /// Waits on Signal, then drains every queued packet with 5 seconds per send; a timeout or error
  /// fails the Run unless Stop was requested.
  /// </summary>
  static async Task SendLoop(Run r){try{while(!r.Stop.IsCancellationRequested){await r.Signal.WaitAsync(r.Stop.Token);while(r.Out.TryDequeue(out var packet)){Interlocked.Add(ref r.OutBytes,-packet.Length);using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(r.Stop.Token)){deadline.CancelAfter(5000);await r.Socket.SendAsync(new ArraySegment<byte>(packet),WebSocketMessageType.Binary,true,deadline.Token);}}}}catch{if(!r.Stop.IsCancellationRequested)Fail(r);}}
  /// <summary>
  /// Voice is best effort: it is dropped before Ready or once more than 16 KiB waits, whereas other
  /// packets overflowing 2 MiB or 2048 entries fail the Run.
  /// </summary>
  void Enqueue(byte[]packet,bool voice=false){var r=run;if(r==null||r.Failed!=0||r.Stop.IsCancellationRequested)return;if(voice&&(!r.Ready||Volatile.Read(ref r.OutBytes)>16*1024))return;
   if(Interlocked.Add(ref r.OutBytes,packet.Length)>MaxQueuedBytes||r.Out.Count>=2048){Fail(r);return;}r.Out.Enqueue(packet);r.Signal.Release();}
  /// <summary>
  /// Out-of-range ids or payload sizes fail the Run; the packet is type 2, the target id, then the
  /// payload.
  /// </summary>
  public override void Send(ulong clientId,ArraySegment<byte> payload,NetworkDelivery networkDelivery){if(clientId>254||payload.Count==0||payload.Count>262144){if(run!=null)Fail(run);return;}var packet=new byte[payload.Count+2];packet[0]=2;packet[1]=(byte)clientId;Buffer.BlockCopy(payload.Array,payload.Offset,packet,2,payload.Count);Enqueue(packet);}
  public void SendVoice(byte[]pcm){if(pcm?.Length!=640)return;var packet=new byte[642];packet[0]=4;Buffer.BlockCopy(pcm,0,packet,2,640);Enqueue(packet,true);}
  public bool TryVoice(out byte[]packet){packet=null;return run!=null&&run.Voice.TryDequeue(out packet);}
  public override NetworkEvent PollEvent(out ulong clientId,out ArraySegment<byte> payload,out float receiveTime){clientId=0;payload=default;receiveTime=Time.realtimeSinceStartup;var r=run;if(r==null)return NetworkEvent.Nothing;if(r.Failed!=0&&!failureDelivered){failureDelivered=true;return NetworkEvent.TransportFailure;}
   if(!r.In.TryDequeue(out var packet))return NetworkEvent.Nothing;Interlocked.Add(ref r.InBytes,-packet.Length);clientId=packet[1];if(packet[0]==1)return NetworkEvent.Connect;if(packet[0]==3)return NetworkEvent.Disconnect;payload=new ArraySegment<byte>(packet,2,packet.Length-2);return NetworkEvent.Data;}
  public override void DisconnectRemoteClient(ulong clientId){if(host&&clientId>0&&clientId<=254)Enqueue(new byte[]{3,(byte)clientId});}
  public override void DisconnectLocalClient()=>Shutdown();
  public override ulong GetCurrentRtt(ulong clientId)=>0;
  /// <summary>
  /// Clearing run first makes later Send and PollEvent calls no-ops; cancelling Stop lets Work exit
  /// without recording a failure.
  /// </summary>
  public override void Shutdown(){var r=run;run=null;if(r==null)return;r.Ready=false;Abort(r);}
  public override ulong ServerClientId=>0;
  void OnDestroy()=>Shutdown();
 }
}
