namespace Intel.Cst.WinAudioApi
{
  /// <summary>
  /// The current default render device and its id.
  /// </summary>
  public class MMDeviceWrapper
  {
    private IMMDevice coreDevice;
    private string deviceId;

    public IMMDevice GetCoreDevice()
    {
      return coreDevice;
    }

    public void SetCoreDevice(IMMDevice device)
    {
      coreDevice = device;
    }

    public string GetDeviceId()
    {
      return deviceId;
    }

    public void SetDeviceId(string id)
    {
      deviceId = id;
    }
  }
}
