/*
 * Builds a dependency-injection container with a trace-level logging setup and the IPC client
 * registrations, then resolves the message transport, the IPC client and a logger for its owner to
 * use. StartBackgroundTasks starts the transport with a token from this object's cancellation
 * source. Dispose cancels that token and, when called explicitly, disposes the container and the
 * token source.
 */
using Intel.Cst.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Intel.Cst.Client
{
    /// <summary>
    /// This class manages service requirements for the Client (e.g. logging, IPC)
    /// </summary>
    internal class CstClientServiceManager : IDisposable
    {
        private readonly IServiceCollection services;
        private readonly CancellationTokenSource backgroundTaskTokenSource;
        public readonly IClientMessageTransport<NamedPipeAppMessageTransport> UserClientMessageTransport;
        public WelnoBexIpcClient IpcClient { get; private set; }
        private readonly object taskLock = new object();
        public readonly Microsoft.Extensions.Logging.ILogger logger;
        private ServiceProvider serviceProvider = null;
        private bool disposedValue = false;
        private bool started = false;
        /// <summary>
        /// Holds the transport's running task and starts as a completed task, so it is never null
        /// before StartBackgroundTasks runs.
        /// </summary>
        private Task messageTransportTask = Task.CompletedTask;

        public CstClientServiceManager(IFeatureCallback callback)
        {
            services = new ServiceCollection();
            services.AddLogging(builder =>
            {
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                builder.ClearProviders().AddProvider(new CstClientLoggerProvider());
            });
            services.AddIpcClient(callback);
            serviceProvider = services.BuildServiceProvider();

            UserClientMessageTransport = serviceProvider.GetRequiredService<IClientMessageTransport<NamedPipeAppMessageTransport>>();
            IpcClient = serviceProvider.GetRequiredService<WelnoBexIpcClient>();
            // After ClearProviders, CstClientLoggerProvider is the only registered
            // ILoggerProvider, so this resolves it and creates a logger with the category
            // ClientBackendLink.
            logger = serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerProvider>()
                .CreateLogger("ClientBackendLink");

            backgroundTaskTokenSource = new CancellationTokenSource();
        }

        public void StartBackgroundTasks()
        {
            if (disposedValue)
                throw new ObjectDisposedException("CstClientServiceManager", "Cannot start background task on disposed object!");
            lock(taskLock)
            {
                // The started flag is checked and set under the lock, so repeated or concurrent
                // calls start the transport only once.
                if (!started)
                {
                    started = true;
                    messageTransportTask = UserClientMessageTransport.StartAsync(backgroundTaskTokenSource.Token);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Cancellation also runs on the finalizer path to stop the transport loop. Only an
                // explicit Dispose call disposes the container and the token source.
                backgroundTaskTokenSource?.Cancel();

                if (disposing)
                {
                    serviceProvider.Dispose();
                    serviceProvider = null;
                    backgroundTaskTokenSource?.Dispose();
                }
                disposedValue = true;

            }
        }

        ~CstClientServiceManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
