/*
 * Serialises opening and closing of a single session behind a one-slot semaphore, tracking whether
 * a session is absent, being built or ready. ReconnectAsync decides whether to run the supplied
 * reconnect delegate, which ReconnectLoop retries every three seconds until it yields a session,
 * is cancelled, or hits an UnauthorizedAccessException. DisconnectAsync cancels any pending
 * attempt, takes the semaphore, then repeats the disconnect delegate until it returns true.
 */
using Microsoft.Extensions.Logging;

namespace Intel.Ipf.CoreLib.Native;

/// <summary>
/// Helper class to manage (re)initialization of the IPF connection.
/// </summary>
/// <param name="reconnectMethod">
/// Method to call whenever we want to (re)open the connection to IPF.
/// </param>
/// <param name="disconnectMethod">
/// Method to call whenever we want to close the connection to IPF.
/// </param>
/// <param name="logger"></param>
internal class ConnectionInitializer(
    ConnectionInitializer.Reconnect reconnectMethod,
    ConnectionInitializer.Disconnect disconnectMethod,
    ILogger logger)
{
    public delegate Task<bool> Disconnect(Session session, bool delay);

    public delegate Task<Session> Reconnect(CancellationToken cancellationToken = default);

    private enum State
    {
        Undefined,
        Initializing,
        Initialized
    }

    private State state = State.Undefined;

    /// <summary>
    /// Cancelled by DisconnectAsync to stop an in-flight ReconnectLoop, then replaced, because a
    /// cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource endToken = new CancellationTokenSource();

    private Session currentSession = Session.None;

    /// <summary>
    /// Held for a whole reconnect attempt; the Task.Run body in ReconnectAsync releases it, not the
    /// caller.
    /// </summary>
    private readonly SemaphoreSlim reconnectLocker = new SemaphoreSlim(1, 1);

    public Session GetSession()
    {
        return currentSession;
    }

    public void InvalidateSession()
    {
        currentSession = Session.None;
    }

    public async Task<bool> DisconnectAsync()
    {
        using var scope = logger.BeginScope(new Dictionary<string, object> {["Method"] = nameof(DisconnectAsync)});
        logger.Log(LogLevel.Trace, "Stopping any ongoing connection initialization...");
        // Cancelling before waiting makes a lock holder sleeping in ReconnectLoop throw and
        // release the semaphore, so the wait below can finish.
        endToken.Cancel();

        await reconnectLocker.WaitAsync();

        logger.Log(LogLevel.Trace, "Connection initializations halted.");

        // Replace the cancelled token source so later initializations can run.
        endToken = new CancellationTokenSource();
        
        var shutdownResult = false;
        // No retry limit: the loop ends only when the disconnect delegate returns true, with
        // exceptions counted as failure.
        do
        {
            try
            {
                shutdownResult = await disconnectMethod(currentSession, true);
            }
            catch (Exception e)
            {
                shutdownResult = false;
                logger.Log(LogLevel.Trace, $"this.disconnectMethod() threw a {e.GetType().Name}");
            }
        } while (shutdownResult == false);
        
        logger.Log(LogLevel.Trace, $"this.disconnectMethod() completed successfully.");

        currentSession = Session.None;
        state = State.Undefined;
        reconnectLocker.Release();

        return shutdownResult;
    }

    public async Task<Session> ReconnectAsync(bool force, Session? forceSession = null,
        CancellationToken cancellationToken = default)
    {
        //slightly dangerous code here because it's an outer race condition. As long as one of the calls is blocked on acquiring the locker
        //state can only be initialized or uninitialized, so we don't double call our enter or exit method
        await reconnectLocker.WaitAsync();

        // Runs a new attempt when there is no session, when forced while ready, or when
        // forceSession carries the current tag. A disconnect for an older session (say tag 4 while
        // the current tag is 5) is ignored and the current session is returned.
        if ((state == State.Undefined) ||
            (force && (state == State.Initialized)) ||
            (forceSession?.SessionTag == currentSession.SessionTag))
        {
            state = State.Initializing;
            // The semaphore stays held across this await and is released inside the body on both
            // success and failure.
            return await Task.Run(async () =>
            {
                Session id;
                try
                {
                    using var cancel = CancellationTokenSource.CreateLinkedTokenSource(endToken.Token, cancellationToken);
                    
                    id = await ReconnectLoop(cancel.Token);
                }
                catch (Exception)
                {
                    // Resetting to Undefined lets the next non-forced call start a fresh attempt.
                    currentSession = Session.None;
                    state = State.Undefined;
                    reconnectLocker.Release();
                    throw;
                }

                currentSession = id;
                // If ReconnectLoop broke out on an unauthorized error, id is Session.None yet the
                // state still becomes Initialized, so later non-forced calls return None without
                // retrying.
                state = State.Initialized;
                reconnectLocker.Release();

                return id;
            }); //avoid threading issues
        }

        reconnectLocker.Release();
        if (forceSession != null)
        {
            logger?.Log(LogLevel.Trace, 
                "{ClassName}.{MethodName}() Suppressing reconnect loop for session {Session} because it was already cleared",
                nameof(ConnectionInitializer), nameof(ReconnectAsync), forceSession.Value);
        }
        return currentSession;
        
    }
        
    private async Task<Session> ReconnectLoop(CancellationToken cancellationToken = default)
    {
        using var scope = logger.BeginScope(new Dictionary<string, object>
        {
            ["Method"] = "Reconnect"
        });

        var first = true;
        Session newSession = Session.None;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
                    
            // Only retries after the first pass wait, and the wait honours cancellation.
            if (first == false)
            {
                logger.LogTrace("Previously connected to IPF, delaying...");
                await Task.Delay(3000, cancellationToken);
            }

            first = false;
                    
            logger.LogTrace("Recreating IPF connection...");
            try
            {
                newSession = await reconnectMethod(cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                logger.LogError("Unauthorized connection to IPF detected - aborting.");
                // Stops retrying; newSession is still Session.None at this point.
                break;
            }
            catch (Exception e)
            {
                newSession = Session.None;
                logger.LogWarning("Failed to initialize IPF connection due to {0}, {1}", e.GetType().Name, e);
            }
        } while (newSession.Equals(Session.None));
                
        logger.LogTrace("Finished (re)connecting to IPF.");

        return newSession;
    }
}
