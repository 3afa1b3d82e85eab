/*
 * Holds the latest aggregated audio-active flag, which the audio monitor writes and
 * HelperServiceWorker reads through the shared singleton.
 */
namespace Intel.Cst.Ipc.HelperService
{
  public class AudioStreamSession : IAudioStreamSession
  {
    private bool audioStreamIsActive;

    public bool GetAudioStreamActive()
    {
      return audioStreamIsActive;
    }

    public void SetAudioStreamActive(bool isActive)
    {
      audioStreamIsActive = isActive;
    }
  }
}
