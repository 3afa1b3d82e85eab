/*
 * Subscribes a caller's JSON callback to a named IPF-EF event path and returns a disposable
 * registration. RegisterEvent checks its arguments and wraps the callback in a Callback object. It
 * hands that object a delegate that unregisters a native handler from the client. The Callback's
 * thread is started before the native registration, and the Callback is returned as the
 * IDisposable handle. If starting or registering throws, the Callback is disposed and the
 * exception propagates. The unregister delegate ignores an ObjectDisposedException from an already
 * disposed connection, so teardown does not fail for that reason.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util;

internal sealed class EfEventManager : IEfEventManager
{
    private readonly ILogger<EfEventManager> logger;
    private readonly global::Ipf.IIpfEfClient ipf;

    public EfEventManager(ILogger<EfEventManager> logger, global::Ipf.IIpfEfClient ipf)
    {
        ArgumentNullException.ThrowIfNull(ipf);
        this.logger = logger;
        this.ipf = ipf;
    }

    /// <summary>
    /// A null callback throws ArgumentNullException. An event path that is null, empty or
    /// whitespace also throws ArgumentNullException, not ArgumentException.
    /// </summary>
    private static void CheckEventParameters(string? eventPath, Func<JObject, Task>? callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        if (string.IsNullOrWhiteSpace(eventPath))
        {
            throw new ArgumentNullException(nameof(eventPath));
        }
    }

    public IDisposable RegisterEvent(string? eventPath, Func<JObject, Task> callback, CancellationToken shutdownToken)
    {
        CheckEventParameters(eventPath, callback);

        var eventCallback = new Callback(
            logger: logger, 
            callback: callback,
            eventPath: eventPath,
            unregisterNativeHandler: (efHandler) => 
            { 
                // Dispose should never fail, so an already disposed IPF-EF connection is ignored here
                try
                {
                    // The null-forgiving operator holds because CheckEventParameters has already
                    // rejected a null path. The lambda captures the same path that was registered.
                    ipf.UnregisterEvent(eventPath!, efHandler);
                }
                catch (ObjectDisposedException)
                {
                    logger.LogTrace("EfEventManager.RegisterEvent IPF-EF connection disposed, unregister not needed.");
                }
            });

        try
        {
            // Start the callback thread before Registering the event in case CST-EF generates an event before the thread begins
            eventCallback.StartThread(shutdownToken);

            // Registration comes after StartThread, so a handler that fires immediately already
            // has a running thread to deliver to.
            ipf.RegisterEvent(eventPath!, eventCallback.efHandler, 0, eventData: null);
            logger.LogDebug("{ClassName}.{MethodName}() Registered to event {EventPath}", nameof(EfEventManager),
                nameof(RegisterEvent), eventPath);
            return eventCallback;
        }
        catch (Exception)
        {
            // On any failure, the partly set up Callback is disposed before rethrowing, so the
            // caller never receives a handle to it.
            eventCallback.Dispose();
            throw;
        }
    }
}
