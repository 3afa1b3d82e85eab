/*
 * Wraps a Windows Core Audio device enumerator so that its endpoint notifications reach managed
 * code as .NET events. The factory creates the COM enumerator and hands it to the wrapper. The
 * wrapper's constructor registers the wrapper itself as the notification callback. From then on,
 * added, removed and default-changed notifications go to the matching events, and state and
 * property changes are ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Intel.Cst.WinAudioApi
{
  public delegate void DefaultDeviceChangedHandler(object sender, E_DATA_FLOW dataFlow, E_ROLE role, string deviceId);

  public interface IMMDeviceEnumeratorFactory
  {
    MMDeviceEnumeratorWrapper CreateInstance();
  }

  [SupportedOSPlatform("windows")]
  public class MMDeviceEnumeratorFactory : IMMDeviceEnumeratorFactory
  {
    public MMDeviceEnumeratorWrapper CreateInstance()
    {
      return new MMDeviceEnumeratorWrapper((IMMDeviceEnumerator)new MMDeviceEnumeratorComObject());
    }
  }

  /// <summary>
  /// Holds the system device enumerator and turns its endpoint notifications into events.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public class MMDeviceEnumeratorWrapper : IMMNotificationClient
  {
    private readonly IMMDeviceEnumerator deviceEnumerator;

    public event EventHandler<string> OnDeviceAdded;
    public event EventHandler<string> OnDeviceRemoved;
    public event DefaultDeviceChangedHandler OnDefaultDeviceChanged;

    public MMDeviceEnumeratorWrapper(IMMDeviceEnumerator deviceEnumerator)
    {
      this.deviceEnumerator = deviceEnumerator;
      // Registration happens inside the constructor, so a notification that arrives before anyone
      // subscribes finds a null event and is skipped. A failing HRESULT becomes an exception, and
      // no wrapper is returned.
      Marshal.ThrowExceptionForHR(deviceEnumerator.RegisterEndpointNotificationCallback(this));
    }

    public IMMDeviceEnumerator GetDeviceEnumerator()
    {
      return deviceEnumerator;
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, uint newState)
    {
    }

    void IMMNotificationClient.OnDeviceAdded(string deviceId)
    {
      // The null-conditional invoke drops the notification when there are no subscribers; the
      // other forwarding methods behave the same way.
      OnDeviceAdded?.Invoke(this, deviceId);
    }

    void IMMNotificationClient.OnDeviceRemoved(string deviceId)
    {
      OnDeviceRemoved?.Invoke(this, deviceId);
    }

    void IMMNotificationClient.OnDefaultDeviceChanged(E_DATA_FLOW dataFlow, E_ROLE role, string defaultDeviceId)
    {
      OnDefaultDeviceChanged?.Invoke(this, dataFlow, role, defaultDeviceId);
    }

    void IMMNotificationClient.OnPropertyValueChanged(string deviceId, PROPERTYKEY key)
    {
    }
  }
}
