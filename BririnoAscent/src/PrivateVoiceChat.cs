/*
 * Push-to-talk voice over the private relay. Each Update follows the active launcher's relay,
 * routes incoming voice frames into up to three speaker rings keyed by the sender byte, and, while
 * V or the right stick is held with the window focused and no text field active, sends 20 ms
 * frames of 16-bit PCM from the microphone. A streaming clip's reader callback can run off the
 * main thread to mix the rings, so VoiceRing locks every access.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace Bririno.Ascent{
 public sealed class PrivateVoiceChat:MonoBehaviour{
  int deviceIndex,readPosition;AudioClip capture;string recordingDevice;bool pendingPermission;float captureStarted;
  string[] available=Array.Empty<string>();readonly float[]input=new float[320];PrivateRelayTransport relay;AudioSource output;
  readonly VoiceRing[]speakers={new VoiceRing(),new VoiceRing(),new VoiceRing()};
  readonly int[]speakerIds={-1,-1,-1};readonly float[]lastSpeakerAt=new float[3];
  public bool EnabledByUser{get;private set;}
  public string Status{get;private set;}="마이크 꺼짐";
  public bool MutedPlayback{get;private set;}
  public string SelectedDevice=>available.Length==0?"기본 장치 / 장치 미확인":available[deviceIndex];
  public void ToggleMicrophone(){if(pendingPermission)return;if(EnabledByUser){EnabledByUser=false;EndCapture();Status="마이크 꺼짐";}else StartCoroutine(EnableWithPermission());}
  /// <summary>
  /// The device list is read one frame after the status changes; toggles during that wait are
  /// ignored.
  /// </summary>
  IEnumerator EnableWithPermission(){pendingPermission=true;Status="마이크 권한 확인 중…";yield return null;available=Microphone.devices;deviceIndex=Mathf.Clamp(deviceIndex,0,Mathf.Max(0,available.Length-1));EnabledByUser=available.Length>0;Status=EnabledByUser?"V / 오른쪽 스틱을 누르며 말하기":"마이크를 찾을 수 없습니다";pendingPermission=false;}
  public void NextDevice(){EndCapture();available=Microphone.devices;deviceIndex=available.Length==0?0:(deviceIndex+1)%available.Length;}
  public void TogglePlayback(){MutedPlayback=!MutedPlayback;ClearSpeakers();}
  /// <summary>
  /// The clip is 16000 mono samples at 16 kHz, streamed and looped, so ReadOutput supplies every
  /// sample.
  /// </summary>
  void Awake(){output=gameObject.AddComponent<AudioSource>();output.playOnAwake=false;output.loop=true;output.spatialBlend=0;output.ignoreListenerPause=true;output.volume=.7f;output.clip=AudioClip.Create("Private voice playback (RAM only)",16000,1,16000,true,ReadOutput);output.Play();}
  void ReadOutput(float[]samples){Array.Clear(samples,0,samples.Length);if(MutedPlayback)return;foreach(var speaker in speakers)speaker.Mix(samples);for(int s=0;s<samples.Length;s++)samples[s]=Mathf.Clamp(samples[s],-.9f,.9f);}
  void Update(){var currentRelay=NetworkSessionLauncher.Active?.PrivateRelay;if(currentRelay!=relay){EndCapture();ClearSpeakers();relay=currentRelay;}
   if(relay==null||!relay.Ready){EndCapture();ClearSpeakers();if(EnabledByUser)Status="마이크 준비 · 먼저 방에 참가하세요";return;}
   // At most 24 packets are handled per frame; while muted they are still dequeued so the queue
   // drains.
   for(int received=0;relay.TryVoice(out var packet)&&received++<24;){if(MutedPlayback)continue;int slot=Array.IndexOf(speakerIds,(int)packet[1]);
    // A new sender takes a free slot, or else the slot heard from least recently, which is cleared
    // first.
    if(slot<0){slot=Array.IndexOf(speakerIds,-1);if(slot<0){slot=0;for(int i=1;i<speakers.Length;i++)if(lastSpeakerAt[i]<lastSpeakerAt[slot])slot=i;speakers[slot].Clear();}speakerIds[slot]=packet[1];}
    lastSpeakerAt[slot]=Time.realtimeSinceStartup;speakers[slot].Push(packet);}
   bool typing=EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>()?.isFocused==true;
   bool pushToTalk=Keyboard.current?.vKey.isPressed==true||Gamepad.current?.rightStickButton.isPressed==true;
   if(!EnabledByUser||!Application.isFocused||typing||!pushToTalk){EndCapture();if(EnabledByUser)Status="V / 오른쪽 스틱을 누르며 말하기";return;}
   // Opens a 1-second looping clip at 16 kHz; reading restarts at 0.
   if(capture==null){available=Microphone.devices;if(available.Length==0){Status="마이크 연결이 끊겼습니다";EnabledByUser=false;return;}deviceIndex=Mathf.Clamp(deviceIndex,0,available.Length-1);recordingDevice=available[deviceIndex];capture=Microphone.Start(recordingDevice,true,1,16000);readPosition=0;captureStarted=Time.realtimeSinceStartup;if(capture==null){Status="마이크 사용 불가 · OS 설정 확인";EnabledByUser=false;return;}}
   if(capture.frequency!=16000||capture.channels!=1){EndCapture();EnabledByUser=false;Status="지원하지 않는 마이크 형식";return;}
   // A write position stuck at zero for over 2 seconds is treated as blocked access.
   var writePosition=Microphone.GetPosition(recordingDevice);if(writePosition>0)captureStarted=Time.realtimeSinceStartup;if(writePosition<=0&&Time.realtimeSinceStartup-captureStarted>2){EndCapture();EnabledByUser=false;Status="마이크 차단 · OS 권한 확인";return;}
   Status="음성 전송 중 · 버튼을 놓으면 중지";
   // Unread samples wrap around the clip: write 100, read 15900 gives (100-15900+16000)%16000 =
   // 200. Over 3200 (200 ms) behind, capture skips ahead instead of sending stale audio.
   int buffered=(writePosition-readPosition+capture.samples)%capture.samples;if(buffered>3200){readPosition=writePosition;return;}
   // Up to five 320-sample frames per Update, each scaled to 16-bit and stored low byte first.
   for(int frames=0;buffered>=320&&frames<5;frames++,buffered-=320){if(!capture.GetData(input,readPosition))return;readPosition=(readPosition+320)%capture.samples;var pcm=new byte[640];for(int s=0;s<320;s++){short sample=(short)Mathf.RoundToInt(Mathf.Clamp(input[s],-1,1)*32767);pcm[s*2]=(byte)sample;pcm[s*2+1]=(byte)(sample>>8);}relay.SendVoice(pcm);}
  }
  void EndCapture(){if(capture==null)return;Microphone.End(recordingDevice);Destroy(capture);capture=null;recordingDevice=null;Array.Clear(input,0,input.Length);}
  void ClearSpeakers(){foreach(var speaker in speakers)speaker.Clear();for(int i=0;i<speakerIds.Length;i++)speakerIds[i]=-1;}
  void OnApplicationFocus(bool focused){if(!focused)EndCapture();}
  void OnDisable(){EndCapture();ClearSpeakers();EnabledByUser=false;}
  void OnDestroy(){EndCapture();if(output!=null&&output.clip!=null)Destroy(output.clip);}
  /// <summary>
  /// Fixed 3200-sample (200 ms) ring; Push appends at the tail and Mix consumes from the head.
  /// </summary>
  public sealed class VoiceRing{const int Capacity=3200;readonly float[]buffer=new float[Capacity];readonly object gate=new object();
   int start,length;public int Buffered{get{lock(gate)return length;}}public void Clear(){lock(gate){Array.Clear(buffer,0,buffer.Length);start=length=0;}}
   public void Push(byte[]packet){if(packet==null||packet.Length!=642||packet[0]!=4)return;
    // When a frame would not fit, the whole backlog is discarded rather than overwriting part of
    // it.
    lock(gate){if(length+320>buffer.Length){start=length=0;}
     for(int s=0;s<320;s++)buffer[(start+length+s)%buffer.Length]=(short)(packet[2+s*2]|packet[3+s*2]<<8)/32768f;length+=320;}}
   /// <summary>
   /// Consumed samples are zeroed; on underrun only the buffered count is added, leaving silence
   /// for the rest.
   /// </summary>
   public void Mix(float[]target){lock(gate){int count=Math.Min(target.Length,length);for(int i=0;i<count;i++){target[i]+=buffer[start];buffer[start]=0;start=(start+1)%buffer.Length;}length-=count;}}
  }
 }
}
