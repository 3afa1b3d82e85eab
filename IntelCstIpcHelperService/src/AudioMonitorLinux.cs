using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Intel.Cst.Ipc.HelperService
{
  /// <summary>
  /// Polls the sound server's playback streams (pactl list sink-inputs) and reports whether any
  /// listed process has an uncorked, that is playing, stream.
  /// </summary>
  [SupportedOSPlatform("linux")]
  internal class AudioMonitorLinux : IAudioMonitor
  {
    private const int POLL_INTERVAL_MS = 1000;
    private readonly ILogger<AudioMonitorLinux> logger;
    private readonly WelnoBexIpcHelperService ipcClient;
    private readonly IAudioStreamSession audioStreamSession;
    /// <summary>
    /// The same process list as AudioMonitorWindows, matched as substrings of lower-cased binary
    /// names; true while the process has a playing stream.
    /// </summary>
    private readonly Dictionary<string, bool> targetProcesses = new Dictionary<string, bool> { { "lync", false }, { "audiodg", false }, { "skype", false } };
    private CancellationTokenSource monitorCancellation;
    private bool soundServerReachable = true;

    public AudioMonitorLinux(
      ILogger<AudioMonitorLinux> logger,
      WelnoBexIpcHelperService ipcClient,
      IAudioStreamSession audioStreamSession
    )
    {
      this.logger = logger;
      this.ipcClient = ipcClient;
      this.audioStreamSession = audioStreamSession;
    }

    /// <summary>
    /// Returns after the first scan; polling goes on until stoppingToken is cancelled or
    /// StopMonitor is called.
    /// </summary>
    public async Task StartMonitor(CancellationToken stoppingToken)
    {
      monitorCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
      await Task.Run(ScanStreams, stoppingToken).ConfigureAwait(false);
      _ = PollStreams(monitorCancellation.Token);
    }

    public void StopMonitor()
    {
      monitorCancellation?.Cancel();
    }

    private async Task PollStreams(CancellationToken token)
    {
      try
      {
        while (true)
        {
          await Task.Delay(POLL_INTERVAL_MS, token).ConfigureAwait(false);
          ScanStreams();
        }
      }
      catch (OperationCanceledException)
      {
        logger.LogTrace($"{nameof(AudioMonitorLinux)}.{nameof(PollStreams)}() stopped.");
      }
    }

    /// <summary>
    /// Without pactl or a running sound server no stream counts as playing; that is logged once
    /// until the server answers again.
    /// </summary>
    private void ScanStreams()
    {
      List<string> playingProcesses = new List<string>();
      try
      {
        playingProcesses = GetPlayingProcesses();
        soundServerReachable = true;
      }
      catch (Exception e)
      {
        if (soundServerReachable)
        {
          logger.LogWarning($"{nameof(AudioMonitorLinux)}.{nameof(ScanStreams)}() Unable to read audio streams, treating them as inactive: {e.Message}");
          soundServerReachable = false;
        }
      }

      foreach (string targetProcessName in targetProcesses.Keys.ToList())
      {
        UpdateProcessState(targetProcessName, playingProcesses.Any(p => p.Contains(targetProcessName)));
      }
    }

    /// <summary>
    /// Each stream is a "Sink Input #N" block holding "Corked: no" while it plays and the property
    /// application.process.binary = "name".
    /// </summary>
    private static List<string> GetPlayingProcesses()
    {
      ProcessStartInfo startInfo = new ProcessStartInfo("pactl", "list sink-inputs") { RedirectStandardOutput = true, RedirectStandardError = true };
      // Untranslated field names.
      startInfo.Environment["LC_ALL"] = "C";
      using Process pactl = Process.Start(startInfo);
      Task<string> error = pactl.StandardError.ReadToEndAsync();
      string output = pactl.StandardOutput.ReadToEnd();
      pactl.WaitForExit();
      if (pactl.ExitCode != 0)
      {
        throw new InvalidOperationException($"pactl exited with {pactl.ExitCode}: {error.Result.Trim()}");
      }

      List<string> playingProcesses = new List<string>();
      foreach (string stream in output.Split("Sink Input #").Skip(1))
      {
        Match binary = Regex.Match(stream, "application\\.process\\.binary = \"([^\"]*)\"");
        if (binary.Success && Regex.IsMatch(stream, @"Corked: no\b"))
        {
          playingProcesses.Add(binary.Groups[1].Value.ToLower());
        }
      }
      return playingProcesses;
    }

    /// <summary>
    /// Notifies only on a real change, as AudioMonitorWindows does.
    /// </summary>
    private void UpdateProcessState(string targetProcess, bool isPlaying)
    {
      if (targetProcesses[targetProcess] != isPlaying)
      {
        targetProcesses[targetProcess] = isPlaying;
        bool audioStreamActive = targetProcesses.Values.Any(p => p);
        logger.LogDebug($"Audio stream of {targetProcess} is now {(isPlaying ? "active" : "inactive")}. Notifying features.");
        audioStreamSession.SetAudioStreamActive(audioStreamActive);
        // The state is sent as the bool's text, "True" or "False".
        ipcClient.SendHelperServiceNotification(NotificationType.AudioActivityChanged, audioStreamActive.ToString());
      }
    }
  }
}
