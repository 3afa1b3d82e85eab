/*
 * Tracks Windows Core Audio sessions on the default render device and reports whether any session
 * that belongs to a listed process is Active. StartMonitor subscribes to device-enumerator events
 * and scans the default device: it activates an IAudioSessionManager2, wraps it and subscribes to
 * its session events. A change of default device frees the wrappers for the old device and scans
 * again. Session callbacks resolve the owning process name and update the per-process state under
 * audioProcessStateLock. On a change they recompute the aggregate flag, store it in the shared
 * AudioStreamSession and send AudioActivityChanged. defaultDeviceLock serializes scanning, device
 * changes and teardown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Intel.Cst.WinAudioApi;

namespace Intel.Cst.Ipc.HelperService
{
  [SupportedOSPlatform("windows")]
  internal class AudioMonitorWindows : IAudioMonitor
  {

    private readonly ILogger<AudioMonitorWindows> logger;
    private readonly WelnoBexIpcHelperService ipcClient;
    private readonly Intel.Cst.WinAudioApi.MMDeviceEnumeratorWrapper deviceEnumeratorWrapper;
    private readonly Intel.Cst.WinAudioApi.MMDeviceWrapper currentDefaultDevice;
    /// <summary>
    /// Keys are matched as substrings of lower-cased process names, so "skype" also covers a
    /// process named "skypeapp". Each value starts Inactive and holds the last state seen for any
    /// matching session. When a process has several sessions, the most recent event wins.
    /// </summary>
    private readonly Dictionary<string, Intel.Cst.WinAudioApi.AUDIO_SESSION_STATE> targetProcesses =
      new Dictionary<string, Intel.Cst.WinAudioApi.AUDIO_SESSION_STATE> { { "lync", Intel.Cst.WinAudioApi.AUDIO_SESSION_STATE.Inactive }, { "audiodg", Intel.Cst.WinAudioApi.AUDIO_SESSION_STATE.Inactive }, { "skype", Intel.Cst.WinAudioApi.AUDIO_SESSION_STATE.Inactive } };
    private readonly List<Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper> audioSessionManagers = new List<Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper>();
    /// <summary>
    /// A Mutex belongs to the thread that acquired it, so it must be released on that same thread.
    /// Every caller here does that in a finally block on the thread that called WaitOne.
    /// </summary>
    private readonly Mutex defaultDeviceLock = new Mutex();
    private readonly Mutex audioProcessStateLock = new Mutex();
    private readonly IAudioStreamSession audioStreamSession;
    private bool audioStreamActive;
    /// <summary>
    /// Caches the last name resolved for each process id. This lets a session event that arrives
    /// after its process has exited still be matched.
    /// </summary>
    private readonly ConcurrentDictionary<uint, string> processNames = new ConcurrentDictionary<uint, string>();
    /// <summary>
    /// Holds the most recently created wrapper. Every wrapper is also kept in audioSessionManagers,
    /// and that list is what device changes and teardown go through.
    /// </summary>
    private Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper audioSessionManagerHelper;

    public AudioMonitorWindows(
      ILogger<AudioMonitorWindows> logger,
      WelnoBexIpcHelperService ipcClient, 
      IMMDeviceEnumeratorFactory deviceEnumeratorFactory,
      IAudioStreamSession audioStreamSession
    )
    {
      this.logger = logger;
      this.ipcClient = ipcClient;
      this.audioStreamSession = audioStreamSession;
      // Starts empty. ScanDefaultDevice fills in the device and its id, and TearDown releases the
      // device.
      currentDefaultDevice = new MMDeviceWrapper();

      deviceEnumeratorWrapper = deviceEnumeratorFactory.CreateInstance();
     
    }

    public async Task StartMonitor(CancellationToken stoppingToken)
    {
      deviceEnumeratorWrapper.OnDeviceAdded += OnDeviceAdded;
      deviceEnumeratorWrapper.OnDeviceRemoved += OnDeviceRemoved;
      deviceEnumeratorWrapper.OnDefaultDeviceChanged += OnDefaultDeviceChanged;

      // The scan runs on a thread-pool thread. If it fails, the failure is logged at debug level
      // and StartMonitor still completes; the monitor then stays idle until a default-device
      // change triggers another scan.
      await Task.Run(() =>
      {
        if (defaultDeviceLock.WaitOne())
        {
          try
          {
            ScanDefaultDevice();
          }
          catch (Exception e)
          {
            logger.LogDebug($"Unable to locate default audio output device: {e}");
          }
          finally
          {
            defaultDeviceLock.ReleaseMutex();
          }
        }
      }, stoppingToken).ConfigureAwait(false);
    }

    /**
		 *  Stop monitoring.
		*/
    public void StopMonitor()
    {
      // Takes defaultDeviceLock so that teardown cannot run at the same time as a rescan triggered
      // by a device change.
      if (defaultDeviceLock.WaitOne())
      {
        try
        {
          TearDown();
        }
        finally
        {
          defaultDeviceLock.ReleaseMutex();
        }
      }
    }

    /// <summary>
    /// Walks the managers from the end, disposing each wrapper and removing it from the list. It
    /// keeps the core session manager of the last wrapper processed, which is the one at index 0,
    /// and the first session control of the lowest-index wrapper that has one. It releases those
    /// COM references after the loop, then releases and clears the default device.
    /// </summary>
    private void TearDown()
    {
      IAudioSessionManager2 audioSessionManager = null;
      Intel.Cst.WinAudioApi.IAudioSessionControl2 audioSessionControl2 = null;

      // remove session managers
      for (int i = audioSessionManagers.Count - 1; i >= 0; i--)
      {
        Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper newManager = audioSessionManagers[i];

        audioSessionManager = newManager.GetCoreSessionManager();
        List<IAudioSessionControlWrapper> controlWrappers = newManager.GetAudioSessionControls();

        if (controlWrappers.Count > 0)
        {
          IAudioSessionControl2 controlTmp = controlWrappers[0].GetCoreAudioSessionControl();
          if (controlTmp != null)
          {
            audioSessionControl2 = controlTmp;
          }
        }

        // then disconnect all internal events we attached to
        newManager.Dispose();

        // remove session control from our list
        audioSessionManagers.RemoveAt(i);
      }

      if (audioSessionControl2 != null)
      {
        // undo the ref for constructing object
        Marshal.ReleaseComObject(audioSessionControl2);
      }

      if (audioSessionManager != null)
      {
        // undo the ref for constructing object
        Marshal.ReleaseComObject(audioSessionManager);
      }

      // free up any audio devices
      IMMDevice defaultAudioDevice = currentDefaultDevice.GetCoreDevice();
      if (defaultAudioDevice != null)
      {
        // The wrapper's reference is cleared before the COM object is released. The stored device
        // id is left unchanged here.
        currentDefaultDevice.SetCoreDevice(null);

        // undo the ref for constructing object
        Marshal.ReleaseComObject(defaultAudioDevice);
      }
    }

    /// <summary>
    /// Removes null entries, and disposes and removes every wrapper created for deviceId. With a
    /// null deviceId, only null entries are removed. Walking backwards keeps the remaining indexes
    /// valid while items are removed.
    /// </summary>
    private void FreeAudioDevice(string deviceId)
    {
      // remove anything linked to device
      for (int i = audioSessionManagers.Count - 1; i >= 0; i--)
      {

        Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper newManager = audioSessionManagers[i];

        if (newManager == null)
        {
          audioSessionManagers.RemoveAt(i);
        }
        else
        {
          if (deviceId != null && newManager.GetSourceDeviceId() == deviceId)
          {
            // then disconnect all internal events we attached to
            newManager.Dispose();
            audioSessionManagers.RemoveAt(i);
          }
        }
      }
    }

    /// <summary>
    /// Asks for the default render endpoint for the multimedia role. ThrowExceptionForHR throws on
    /// a failing HRESULT. A null device or id clears currentDefaultDevice and throws, so the caller
    /// logs the failure. A failure inside ScanDevice is caught here instead: the current device is
    /// cleared and nothing is logged.
    /// </summary>
    private void ScanDefaultDevice()
    {
      IMMDeviceEnumerator audioDeviceEnumerator = deviceEnumeratorWrapper.GetDeviceEnumerator();
      Marshal.ThrowExceptionForHR(audioDeviceEnumerator.GetDefaultAudioEndpoint(Intel.Cst.WinAudioApi.E_DATA_FLOW.eRender, E_ROLE.eMultimedia, out IMMDevice targetDevice));
      if (targetDevice == null)
      {
        currentDefaultDevice.SetCoreDevice(null);
        currentDefaultDevice.SetDeviceId(null);
        throw new NullReferenceException();
      }
      Marshal.ThrowExceptionForHR(targetDevice.GetId(out string deviceId));

      if (deviceId == null)
      {
        currentDefaultDevice.SetCoreDevice(null);
        currentDefaultDevice.SetDeviceId(null);
        throw new NullReferenceException();
      }

      try
      {
        ScanDevice(targetDevice, deviceId);
        // The device and its id are stored only after ScanDevice has succeeded.
        currentDefaultDevice.SetCoreDevice(targetDevice);
        currentDefaultDevice.SetDeviceId(deviceId);
      }
      catch
      {
        currentDefaultDevice.SetCoreDevice(null);
        currentDefaultDevice.SetDeviceId(null);
      }
    }
    /// <summary>
    /// Activates IAudioSessionManager2 on the device and wraps it together with the device id,
    /// which FreeAudioDevice later matches on. It attaches the three session handlers, loads the
    /// existing sessions with LoadAudioControls, and only then adds the wrapper to the list. A null
    /// or wrong-typed activation result throws before anything is stored.
    /// </summary>
    private void ScanDevice(IMMDevice targetDevice, string deviceId)
    {
      Guid soundSessionIID = AudioIIDs.IID_IAudioSessionManager2;
      Marshal.ThrowExceptionForHR(targetDevice.Activate(ref soundSessionIID, CLSCTX.CLSCTX_ALL, IntPtr.Zero, out object sessionManager));

      if (sessionManager == null)
        throw new NullReferenceException();

      IAudioSessionManager2 audioSessionManager = sessionManager as IAudioSessionManager2;
      if (audioSessionManager == null)
        throw new NullReferenceException();

      audioSessionManagerHelper = new Intel.Cst.WinAudioApi.AudioSessionManager2Wrapper(logger, audioSessionManager, deviceId);

      audioSessionManagerHelper.OnSessionCreated += OnSessionCreated;
      audioSessionManagerHelper.OnStateChanged += OnStateChanged;
      audioSessionManagerHelper.OnSessionDisconnected += OnSessionDisconnected;
      audioSessionManagerHelper.LoadAudioControls();

      audioSessionManagers.Add(audioSessionManagerHelper);
    }
    private void OnDeviceAdded(object sender, string deviceId)
    {
      // currently not used
    }
    private void OnDefaultDeviceChanged(object sender, E_DATA_FLOW dataFlow, E_ROLE role, string deviceId)
    {
      if (defaultDeviceLock.WaitOne())
      {
        try
        {
          FreeAudioDevice(currentDefaultDevice.GetDeviceId());
          ScanDefaultDevice();
        }
        catch (Exception e)
        {
          logger.LogDebug($"Unable to locate default audio output device: {e}");
        }
        finally
        {
          defaultDeviceLock.ReleaseMutex();
        }
      }
    }
    private void OnDeviceRemoved(object sender, string deviceId)
    {
      // currently not used
    }
    private void OnSessionCreated(object sender, IAudioSessionControl2 createdSession)
    {
      // The exact-type check means only a sender of exactly AudioSessionManager2Wrapper, not a
      // subclass, gets the new session wrapped and added. The state is evaluated at once, so a
      // session that is already Active counts without waiting for a state event.
      if (sender.GetType() == typeof(AudioSessionManager2Wrapper))
      {
        AudioSessionManager2Wrapper manager = (AudioSessionManager2Wrapper)sender;
        AudioSessionControl2Wrapper audioController = new AudioSessionControl2Wrapper(logger, createdSession);
        manager.AddAudioControl(audioController);
        OnStateChanged(audioController, audioController.GetState);
      }
      logger.LogDebug("New audio session created");
    }
    private void OnSessionDisconnected(object sender, AUDIO_SESSION_DISCONNECT_REASON disconnectReason)
    {
      // A disconnection is handled as a state change of the same sender.
      OnStateChanged(sender, AUDIO_SESSION_STATE.Inactive);
    }
    private void OnStateChanged(object sender, AUDIO_SESSION_STATE newState)
    {
      // Only session controls are handled here. Calls whose sender is the manager fall through
      // with no effect.
      if (sender.GetType() == typeof(AudioSessionControl2Wrapper))
      {
        AudioSessionControl2Wrapper newAudioSession = (AudioSessionControl2Wrapper)sender;
        string sid = newAudioSession.GetSessionIdentifier;
        uint processId = newAudioSession.GetProcessID;
        AUDIO_SESSION_STATE thisSessionState = newAudioSession.GetState;

        // Process names are cached by id, so a session whose process has already exited is still
        // matched by the name seen earlier.
        string processName;
        // GetProcessById throws ArgumentException when no process has the id, and
        // InvalidOperationException when the process has exited. In that case the cached name is
        // used once and then removed; with no cached name the event is dropped. Example: process
        // 4242 was seen earlier as "lync" and its session ends after the process exits. That event
        // still sets "lync" to the session's state, and a later event for 4242 is ignored.
        try
        {
          Process newProcess = Process.GetProcessById(Convert.ToInt32(processId));
          processName = newProcess.ProcessName.ToLower();
          processNames[processId] = processName;
        }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
        {
          if (!processNames.TryRemove(processId, out processName))
          {
            return;
          }
        }

        logger.LogDebug("Incoming audio stream with SID: " + sid + ", process name: " + processName);


        // Serializes reads and writes of targetProcesses, and the notification that follows, so
        // that two callbacks cannot interleave their updates.
        if (audioProcessStateLock.WaitOne())
        {
          try
          {
            // Update the target process state if needed.
            foreach (var targetProcess in targetProcesses)
            {
              string targetProcessName = targetProcess.Key;

              // One process name can contain several keys, and each matching key is updated.
              if (processName.ToLower().Contains(targetProcessName.ToLower()))
              {
                UpdateProcessState(targetProcessName, thisSessionState);
              }
            }
          }
          catch (Exception e)
          {
            logger.LogDebug($"Unable to update the audio process state: {e}");
          }
          finally
          {
            audioProcessStateLock.ReleaseMutex();
          }
        }
      }
    }
    /// <summary>
    /// Records the new state, and recomputes the aggregate only when the new state differs from the
    /// stored one. Any difference counts, including a change between two states that are not
    /// Active. Such a change sends a notification even though the aggregate value stays the same.
    /// </summary>
    private void UpdateProcessState(string targetProcess, AUDIO_SESSION_STATE newState)
    {
      bool streamActiveStatusChanged = false;
      AUDIO_SESSION_STATE currentProcessState;
      if (targetProcesses.TryGetValue(targetProcess, out currentProcessState))
      {
        if (currentProcessState != newState)
        {
          // this version also tracks any state changes to determine an incoming audio stream
          streamActiveStatusChanged = true;
        }
      }

      targetProcesses[targetProcess] = newState;
      if (streamActiveStatusChanged)
      {
        UpdateAudioStreamStatus();
      }
    }

    /// <summary>
    /// The aggregate is true when at least one target is Active. Example: lync Active and skype
    /// Inactive gives true; once lync turns Inactive, it gives false.
    /// </summary>
    private void UpdateAudioStreamStatus()
    {
      bool newAudioStreamActive = false;
      // Loop through the target process state list to see if there are any active streams.
      foreach (var targetProcess in targetProcesses)
      {
        if (targetProcess.Value == AUDIO_SESSION_STATE.Active)
        {
          newAudioStreamActive = true;
        }
      }
      audioStreamActive = newAudioStreamActive;

      HandleStreamReceived(audioStreamActive);
    }
    /// <summary>
    /// Stores the flag in the shared AudioStreamSession, then sends it as the text "True" or
    /// "False".
    /// </summary>
    private void HandleStreamReceived(bool targetStreamActive)
    {
      audioStreamActive = targetStreamActive;
      logger.LogDebug("An audio stream from a predefined application was detected. Notifying features.");
  
      audioStreamSession.SetAudioStreamActive(targetStreamActive);
      ipcClient.SendHelperServiceNotification(NotificationType.AudioActivityChanged, targetStreamActive.ToString());
    }

  }
}
