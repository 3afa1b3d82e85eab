using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.WinAudioApi
{
  public interface IAudioSessionControlWrapper
  {
    IAudioSessionControl2 GetCoreAudioSessionControl();
  }

  /// <summary>
  /// One audio session; registers for its events and raises state changes and disconnects with
  /// itself as sender.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public class AudioSessionControl2Wrapper : IAudioSessionControlWrapper, IAudioSessionEvents, IDisposable
  {
    private readonly ILogger logger;
    private readonly IAudioSessionControl2 sessionControl;

    public event EventHandler<AUDIO_SESSION_STATE> OnStateChanged;
    public event EventHandler<AUDIO_SESSION_DISCONNECT_REASON> OnSessionDisconnected;

    public AudioSessionControl2Wrapper(ILogger logger, IAudioSessionControl2 sessionControl)
    {
      this.logger = logger;
      this.sessionControl = sessionControl;
      Marshal.ThrowExceptionForHR(sessionControl.RegisterAudioSessionNotification(this));
    }

    public AUDIO_SESSION_STATE GetState
    {
      get
      {
        Marshal.ThrowExceptionForHR(sessionControl.GetState(out AUDIO_SESSION_STATE state));
        return state;
      }
    }

    public string GetSessionIdentifier
    {
      get
      {
        Marshal.ThrowExceptionForHR(sessionControl.GetSessionIdentifier(out string sessionId));
        return sessionId;
      }
    }

    public uint GetProcessID
    {
      get
      {
        Marshal.ThrowExceptionForHR(sessionControl.GetProcessId(out uint processId));
        return processId;
      }
    }

    public IAudioSessionControl2 GetCoreAudioSessionControl()
    {
      return sessionControl;
    }

    public void Dispose()
    {
      sessionControl.UnregisterAudioSessionNotification(this);
    }

    int IAudioSessionEvents.OnStateChanged(AUDIO_SESSION_STATE newState)
    {
      logger.LogDebug($"{nameof(AudioSessionControl2Wrapper)}.{nameof(OnStateChanged)}() {newState}");
      OnStateChanged?.Invoke(this, newState);
      return 0;
    }

    int IAudioSessionEvents.OnSessionDisconnected(AUDIO_SESSION_DISCONNECT_REASON disconnectReason)
    {
      OnSessionDisconnected?.Invoke(this, disconnectReason);
      return 0;
    }

    int IAudioSessionEvents.OnDisplayNameChanged(string newDisplayName, ref Guid eventContext) => 0;
    int IAudioSessionEvents.OnIconPathChanged(string newIconPath, ref Guid eventContext) => 0;
    int IAudioSessionEvents.OnSimpleVolumeChanged(float newVolume, bool newMute, ref Guid eventContext) => 0;
    int IAudioSessionEvents.OnChannelVolumeChanged(uint channelCount, IntPtr newChannelVolumeArray, uint changedChannel, ref Guid eventContext) => 0;
    int IAudioSessionEvents.OnGroupingParamChanged(ref Guid newGroupingParam, ref Guid eventContext) => 0;
  }
}
