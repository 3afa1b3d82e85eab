/*
 * Declares a flag that can be read and set, recording whether an audio stream is active.
 */
namespace Intel.Cst.Ipc.HelperService
{
    public interface IAudioStreamSession
    {
        bool GetAudioStreamActive();
        void SetAudioStreamActive(bool isActive);
    }
}
