/*
 * Connects the helper side, built by the AddIpcHelperService registration, to a hand-built service
 * side over the helper pipe. It checks one command going to the helper and one notification coming
 * back. On the service side, a transport, a caller, a response handler and a notification handler
 * share one broker. The helper side answers from a recording ICommandHandler, and its hosted
 * services are started and stopped directly.
 */
using Intel.Cst.Ipc;
using Intel.Cst.Ipc.HelperService.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Intel.Cst.Tests.IntelCst;

/// <summary>
/// The helper service's side as AddIpcHelperService registers it, talking over the real helper
/// pipe (IntelCstHelperServicePipe) to the service's side of that pipe.
/// </summary>
[Collection("IntelCstHelperServicePipe")]
public class HelperServicePipeTests
{
    /// <summary>
    /// Records the app it was asked about and reports every app as installed; its other answers are
    /// fixed.
    /// </summary>
    private sealed class Helper : ICommandHandler
    {
        public string AskedApp;
        public bool ApplicationIsInstalledForCurrentUser(string targetApplication) { AskedApp = targetApplication; return true; }
        public bool AudioStreamIsActiveForCurrentUser() => false;
        public void StopApplicationMonitor() { }
    }

    /// <summary>
    /// Only the first notification type completes Received, because TrySetResult ignores later
    /// ones, and RegisterHandler stores nothing.
    /// </summary>
    private sealed class Notifications : IProcessNotificationHandler
    {
        public readonly TaskCompletionSource<NotificationType> Received = new();
        public Task ProcessNotification(NotificationType notificationType, string notificationPayload = null)
        {
            Received.TrySetResult(notificationType);
            return Task.CompletedTask;
        }
        public void RegisterHandler(NotificationType notificationType, Func<NotificationType, string, Task> functionPtr) { }
    }

    [Fact]
    public async Task CommandAndNotificationCrossTheHelperPipe()
    {
        ILoggerFactory loggers = NullLoggerFactory.Instance;
        var translator = new JsonMessageTranslator();
        var broker = new MessageBroker(loggers.CreateLogger<MessageBroker>());
        var serverTransport = new HelperServiceMessageTransport(loggers.CreateLogger<NamedPipeServerMessageTransport<NamedPipeHelperServiceMessageTransport>>(),
            broker, translator, new NamedPipeServerStreamFactory(), new PipeServerFactory(loggers, translator, translator));
        var caller = new CstServerIpcCaller(loggers.CreateLogger<CstServerIpcCaller>(), new ServerMessageProxy(null, null, serverTransport));
        _ = new CstIpcCommandResponseHandler(loggers.CreateLogger<CstIpcCommandResponseHandler>(), broker, caller);
        var notifications = new Notifications();
        // Its reference is dropped, so only its construction links the broker to the test's
        // notification handler.
        _ = new CstIpcNotificationHandler(loggers.CreateLogger<CstIpcNotificationHandler>(), broker, notifications);
        await serverTransport.StartAsync(CancellationToken.None);

        var helper = new Helper();
        // The recording helper is registered as ICommandHandler before AddIpcHelperService, so the
        // helper side answers commands from it.
        await using var helperSide = new ServiceCollection().AddLogging().AddSingleton<ICommandHandler>(helper).AddIpcHelperService().BuildServiceProvider();
        var helperService = helperSide.GetRequiredService<WelnoBexIpcHelperService>();
        // No host runs here, so each hosted service is started by hand.
        foreach (var hosted in helperSide.GetServices<IHostedService>())
            await hosted.StartAsync(CancellationToken.None);
        try
        {
            // Waits up to about five seconds for the helper to connect. It does not assert, so a
            // missing connection shows up as a failed call below.
            for (int i = 0; i < 100 && !serverTransport.IsConnected(); i++)
                await Task.Delay(50);

            var response = (HelperServiceCommandResponseMessage)await caller.RemoteCall(
                new HelperServiceCommandMessage(Ipc.CommandType.AppInstalled, new AppIsInstalledCommand("notepad")), CancellationToken.None);
            Assert.Equal("notepad", helper.AskedApp);
            // The bool answer travels as its ToString text.
            Assert.Equal(true.ToString(), response.ResponsePayload);

            await helperService.SendHelperServiceNotification(NotificationType.ApplicationChanged);
            // The helper sends ApplicationChanged, and the service side is expected to see
            // NewApplicationInstalled, so the type is translated on the way.
            Assert.Equal(NotificationType.NewApplicationInstalled, await notifications.Received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            // The server goes first: the helper's reader only ends once its pipe closes.
            await serverTransport.StopAsync(CancellationToken.None);
            serverTransport.Dispose();
            // One token is passed to every StopAsync below and is cancelled five seconds after it
            // is created, so all the stops share that time.
            using var stopping = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            foreach (var hosted in helperSide.GetServices<IHostedService>())
                await hosted.StopAsync(stopping.Token);
        }
    }
}
