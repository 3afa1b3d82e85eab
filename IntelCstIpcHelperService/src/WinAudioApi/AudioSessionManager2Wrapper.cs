using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.WinAudioApi
{
  /// <summary>
  /// The session manager of one device: reports new sessions (sender: this wrapper) and passes on
  /// the state changes and disconnects of the sessions it holds (sender: the session's wrapper).
  /// </summary>
  [SupportedOSPlatform("windows")]
  public class AudioSessionManager2Wrapper : IAudioSessionNotification, IDisposable
  {
    private readonly ILogger logger;
    private readonly IAudioSessionManager2 sessionManager;
    private readonly string sourceDeviceId;
    private readonly List<IAudioSessionControlWrapper> audioControls = new List<IAudioSessionControlWrapper>();

    public event EventHandler<IAudioSessionControl2> OnSessionCreated;
    public event EventHandler<AUDIO_SESSION_STATE> OnStateChanged;
    public event EventHandler<AUDIO_SESSION_DISCONNECT_REASON> OnSessionDisconnected;

    public AudioSessionManager2Wrapper(ILogger logger, IAudioSessionManager2 sessionManager, string sourceDeviceId)
    {
      this.logger = logger;
      this.sessionManager = sessionManager;
      this.sourceDeviceId = sourceDeviceId;
    }

    public IAudioSessionManager2 GetCoreSessionManager()
    {
      return sessionManager;
    }

    public string GetSourceDeviceId()
    {
      return sourceDeviceId;
    }

    public List<IAudioSessionControlWrapper> GetAudioSessionControls()
    {
      return audioControls;
    }

    /// <summary>
    /// Subscribes to new sessions, then takes the sessions that already exist, reporting each one's
    /// current state.
    /// </summary>
    public void LoadAudioControls()
    {
      Marshal.ThrowExceptionForHR(sessionManager.RegisterSessionNotification(this));
      Marshal.ThrowExceptionForHR(sessionManager.GetSessionEnumerator(out IAudioSessionEnumerator sessions));
      Marshal.ThrowExceptionForHR(sessions.GetCount(out int count));
      for (int i = 0; i < count; i++)
      {
        Marshal.ThrowExceptionForHR(sessions.GetSession(i, out IAudioSessionControl2 session));
        AudioSessionControl2Wrapper audioControl = new AudioSessionControl2Wrapper(logger, session);
        AddAudioControl(audioControl);
        OnStateChanged?.Invoke(audioControl, audioControl.GetState);
      }
    }

    public void AddAudioControl(AudioSessionControl2Wrapper audioControl)
    {
      audioControl.OnStateChanged += (sender, state) => OnStateChanged?.Invoke(sender, state);
      audioControl.OnSessionDisconnected += (sender, reason) => OnSessionDisconnected?.Invoke(sender, reason);
      audioControls.Add(audioControl);
    }

    public void Dispose()
    {
      sessionManager.UnregisterSessionNotification(this);
      foreach (IAudioSessionControlWrapper audioControl in audioControls)
      {
        (audioControl as IDisposable)?.Dispose();
      }
      audioControls.Clear();
    }

    int IAudioSessionNotification.OnSessionCreated(IAudioSessionControl2 newSession)
    {
      OnSessionCreated?.Invoke(this, newSession);
      return 0;
    }
  }
}
