using Intel.Cst.Core.EventSource;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Intel.Ipf.CoreLib.IpfConstants;

namespace Intel.Cst.Core.Util;

/// <summary>
/// <see cref="IConnectionUtility"/> implementation to manage IPF-Core related connections and their lifetimes
/// </summary>
/// <remarks>
/// This object should only be accessed through dependency injection
/// </remarks>
internal class ConnectionUtility: IConnectionUtility, IHostedService
{
    private readonly ILogger<ConnectionUtility> logger;
    private readonly IConnection ipfConnection;
    private readonly IClock clock;
    private readonly INonRecoverableErrorEventTrigger nonRecoverableErrorEventTrigger;

    private const int RETRY_DELAY = 500;
    private const int IPF_EXECUTION_TIMEOUT = 3000;

    /// <summary>
    /// Constructor with dependencies given
    /// </summary>
    /// <param name="logger">Logger to log verbose debug information</param>
    /// <param name="ipfConnection">IPF-Core API wrapper</param>
    /// <param name="clock">Clock instance to control execution thread wait times</param>
    /// <param name="nonRecoverableErrorEventTrigger">Event trigger for non-recoverable errors</param>
    public ConnectionUtility(ILogger<ConnectionUtility> logger, IConnection ipfConnection, IClock clock,
        INonRecoverableErrorEventTrigger nonRecoverableErrorEventTrigger) {
        this.logger = logger;
        this.ipfConnection = ipfConnection;
        this.clock = clock;
        this.nonRecoverableErrorEventTrigger = nonRecoverableErrorEventTrigger;
    }

    /// <summary>
    /// Executes an IPF command and returns its <see cref="IpfData"/> response and the command's <see cref="ReturnCode"/>
    /// </summary>
    /// <param name="commandString">Command string to execute</param>
    /// <param name="reqPtr">Request data</param>
    /// <param name="respPtr">Response data</param>
    /// <param name="retryCount">Number of IPF-EF retries to attempt</param>
    /// 
    /// <returns>IpfData and ReturnCode as a tuple</returns>
    public async Task<Tuple<IpfData, ReturnCode>> ExecuteCommand(string commandString, IpfData reqPtr, IpfData respPtr, uint retryCount)
    {
        // The connection is checked before any attempt; a refusal reports a non-recoverable error
        // and returns DENIED with the caller's own response data instead of throwing.
        if (!ipfConnection.ConnectionAllowed()) {
            this.nonRecoverableErrorEventTrigger.ReportNonRecoverableError(typeof(ConnectionUtility));
            this.logger.LogWarning("ConnectionUtility.ExecuteCommand() An IPF command request was received but the connection is unauthorized.");
            return Tuple.Create(respPtr, IpfReturnCodes.DENIED);
        }

        uint currentTry = 0u;
        Tuple<IpfData, ReturnCode>? resp = null;
        // With retryCount 2 this runs up to three attempts (0, 1, 2); retryCount 0 gives one
        // attempt and no retry. Only SESSION_DISCONNECT is retried; other exceptions propagate at
        // once.
        do {
            // Each attempt gets its own token source so cancelling a timed-out attempt never
            // affects a later one, and it is disposed at the end of every iteration.
            using var cancelIpfRequest = new CancellationTokenSource();
            try {
                resp = await TaskUtilities
                    .RunWithTimeout<Tuple<IpfData, ReturnCode>>(this.ipfConnection.Execute(commandString, reqPtr, respPtr, cancelIpfRequest.Token), IPF_EXECUTION_TIMEOUT, cancelIpfRequest.Token)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException x) {
                // The timeout only stops the wait, so the token is cancelled to also stop the
                // underlying Execute call.
                cancelIpfRequest.Cancel();
                // A timeout yields a null IpfData with the TIMEOUT code and is returned, not
                // thrown.
                resp = new Tuple<IpfData, ReturnCode>(null, IpfReturnCodes.TIMEOUT);
                break;  // No need to retry with just a timeout, hence the break
            }
            catch (IpfException x) when (x.ReturnCode == IpfReturnCodes.SESSION_DISCONNECT) {
                // Attempt numbers are shown one-based; checked guards the increment against uint
                // overflow.
                this.logger.LogTrace($"{nameof(ConnectionUtility)}.{nameof(ExecuteCommand)}({commandString}) Session disconnect on attempt {checked(currentTry + 1)}");
                // Between attempts the delay is 500 ms; after the last allowed attempt no delay is
                // taken.
                if (currentTry < retryCount) {
                    await clock.Delay(RETRY_DELAY);
                }
                else {
                    // Continue will exit the loop ending with a thrown IPF exception later with the session
                    // disconnect return code still
                    continue;
                }
            }
        } while (resp == null && (++currentTry) <= retryCount);

        // Exiting IPF command loop due to session being disconnected
        if (resp == null) {
            // resp is still null only when every attempt ended in a session disconnect.
            throw new IpfException("Unable to connect to IPF! Session was repeatedly disconnected and couldn't be restored.", (long)IpfReturnCodes.SESSION_DISCONNECT);
        }
        return resp;
    }

    /// <summary>
    /// Registers for IPF events
    /// </summary>
    /// <param name="eventType">IPF event type</param>
    /// <param name="participantName">Name of the participant or process registering for the event</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// 
    /// <returns>IEventStream - StreamReader</returns>
    /// <exception cref="UnauthorizedAccessException">Raised when the IPF connection is not allowed</exception>
    public async Task<IEventStream> RegisterForEvents(EventType eventType, string participantName, CancellationToken cancellationToken = default)
    {
        // Unlike ExecuteCommand, a refused connection here throws rather than returning a code.
        if (!this.ipfConnection.ConnectionAllowed()) {
            this.nonRecoverableErrorEventTrigger.ReportNonRecoverableError(typeof(ConnectionUtility));
            // Note: This method is always called by another hosted service and can't return an HTTP response when it's denied in its current state. Thus we must throw an exception here.
            this.logger.LogWarning("ConnectionUtility.RegisterForEvents() IPF event registration was requested, however the IPF connection is unauthorized.");
            throw new UnauthorizedAccessException($"Failed to register event: {eventType}.");
        }

        var e = await this.ipfConnection.RegisterForEvents(eventType, participantName, cancellationToken);
        return e;
    }

    /// <summary>
    /// Start method for IHostedService (Empty method)
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown the current connection
    /// </summary>
    /// <param name="cancellationToken"></param>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        this.logger.LogTrace("ConnectionUtility.StopAsync() stopping...");
        // Ensure API is disposed
        await ((IAsyncDisposable)this.ipfConnection).DisposeAsync();
        this.logger.LogTrace("ConnectionUtility.StopAsync() IPF Core SDK unloaded");
    }
}
