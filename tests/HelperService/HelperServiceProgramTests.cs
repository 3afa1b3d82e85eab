/*
 * Runs the helper program's real host against a hand-built service end of the helper pipe. It
 * checks that the helper says hello, answers AppInstalled and AudioStreamIsActive commands, and
 * sends a notification when its applications folder changes. The service end is a broker, a server
 * transport whose pipe servers deserialize through a recording wrapper, and a caller that sends
 * over that transport. A response handler joins the broker to that caller. XDG_DATA_HOME points at
 * a temp folder during the test and is restored afterwards.
 */
using System.Collections.Concurrent;
using Intel.Cst.Ipc;
using Intel.Cst.Ipc.HelperService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Intel.Cst.Tests.HelperService;

/// <summary>
/// The helper service program, with its own registrations, against the service's end of the real
/// helper pipe (IntelCstHelperServicePipe) built from IntelCst. Its applications folder is
/// $XDG_DATA_HOME/applications, pointed at a temp folder.
/// </summary>
[Collection("IntelCstHelperServicePipe")]
public class HelperServiceProgramTests
{
    /// <summary>
    /// Records every message the service's end reads from the pipe.
    /// </summary>
    private sealed class ReceivedMessages(IMessageDeserializer inner) : IMessageDeserializer
    {
        /// <summary>
        /// The pipe reader writes to this queue while the test polls it, so it must be a concurrent
        /// collection.
        /// </summary>
        public readonly ConcurrentQueue<BaseMessage> All = new();
        public BaseMessage Deserialize(string theMessage)
        {
            // The message is recorded, then returned unchanged, so the transport behaves as it
            // would with the plain translator.
            BaseMessage message = inner.Deserialize(theMessage);
            All.Enqueue(message);
            return message;
        }

        public async Task WaitUntil(Func<IEnumerable<BaseMessage>, bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a
            // timeout fails the test instead of returning quietly.
            for (int i = 0; i < 100 && !condition(All); i++)
                await Task.Delay(50);
            Assert.True(condition(All));
        }
    }

    [Fact]
    public async Task HelperSaysHelloAndAnswersTheServicesCommands()
    {
        string dataHome = Directory.CreateTempSubdirectory().FullName;
        string applications = Directory.CreateDirectory(Path.Combine(dataHome, "applications")).FullName;
        // This is the only entry in the folder, so ExampleApp is expected to count as installed
        // and MissingApp, which has no file, is not.
        File.WriteAllText(Path.Combine(applications, "ExampleApp.desktop"), "[Desktop Entry]\n");
        // Kept so the finally block can restore this process-wide variable.
        string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        ILoggerFactory loggers = NullLoggerFactory.Instance;
        var translator = new JsonMessageTranslator();
        var received = new ReceivedMessages(translator);
        var broker = new MessageBroker(loggers.CreateLogger<MessageBroker>());
        var serverTransport = new HelperServiceMessageTransport(loggers.CreateLogger<NamedPipeServerMessageTransport<NamedPipeHelperServiceMessageTransport>>(),
            broker, translator, new NamedPipeServerStreamFactory(), new PipeServerFactory(loggers, translator, received));
        // Only the helper transport is given to the proxy, so the caller's commands go out over
        // the helper pipe.
        var caller = new CstServerIpcCaller(loggers.CreateLogger<CstServerIpcCaller>(), new ServerMessageProxy(null, null, serverTransport));
        // Its reference is discarded, so the test relies on construction alone to link it to the
        // broker and the caller.
        _ = new CstIpcCommandResponseHandler(loggers.CreateLogger<CstIpcCommandResponseHandler>(), broker, caller);
        // The service end is started before the helper host, so the helper has a listening pipe to
        // connect to.
        await serverTransport.StartAsync(CancellationToken.None);

        using IHost helper = Program.CreateHostBuilder([]).Build();
        await helper.StartAsync();
        try
        {
            // Commands are sent only after the helper's hello has been read, so the pipe is known
            // to be connected.
            await received.WaitUntil(all => all.Any(m => m is HelperServiceHelloMessage));

            Assert.Equal("True", await Ask(caller, CommandType.AppInstalled, new AppIsInstalledCommand("ExampleApp")));
            Assert.Equal("False", await Ask(caller, CommandType.AppInstalled, new AppIsInstalledCommand("MissingApp")));

            // The first AppInstalled started the watcher on the applications folder.
            static bool AppChanged(BaseMessage m) => m is HelperServiceNotificationMessage n && n.NotificationType == NotificationType.ApplicationChanged;
            // Counts the change notifications already seen, so the wait below needs a new one
            // rather than being met by an earlier one.
            int changes = received.All.Count(AppChanged);
            File.WriteAllText(Path.Combine(applications, "OtherApp.desktop"), "[Desktop Entry]\n");
            await received.WaitUntil(all => all.Count(AppChanged) > changes);

            // The session comes from the helper host's own services, so the flag set here is the
            // one the next command's answer reflects.
            helper.Services.GetRequiredService<IAudioStreamSession>().SetAudioStreamActive(true);
            Assert.Equal("True", await Ask(caller, CommandType.AudioStreamIsActive, new AudioStreamIsActiveCommand()));
        }
        finally
        {
            // The service's end goes first: the helper's pipe reader ends only when the pipe closes.
            await serverTransport.StopAsync(CancellationToken.None);
            serverTransport.Dispose();
            await helper.StopAsync();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // The recursive delete removes the applications folder and both .desktop files with
            // it.
            Directory.Delete(dataHome, true);
        }
    }

    private static async Task<string> Ask(CstServerIpcCaller caller, CommandType commandType, object command)
    {
        // The cast below assumes the reply is a command response, so any other message type fails
        // the test with InvalidCastException.
        var response = await caller.RemoteCall(new HelperServiceCommandMessage(commandType, command), CancellationToken.None);
        return ((HelperServiceCommandResponseMessage)response).ResponsePayload;
    }
}
