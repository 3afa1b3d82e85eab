using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Pairs request messages with their responses: each request gets a new RequestID, and
    /// RemoteCall completes when a response carrying that id reaches HandleMessageAsync.
    /// </summary>
    abstract class IpcSynchronizer
    {
        /// <summary>
        /// Milliseconds to wait for a response before RemoteCall throws TimeoutException.
        /// </summary>
        private const int IPC_TIMEOUT = 3000;

        private readonly ILogger logger;
        private readonly ConcurrentDictionary<long, TaskCompletionSource<RequestResponseBaseMessage>> pendingRequests
            = new ConcurrentDictionary<long, TaskCompletionSource<RequestResponseBaseMessage>>();
        private long nextRequestId = 0;

        protected IpcSynchronizer(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Completes the pending call with the response's RequestID; a response nobody waits for
        /// (for example one that came after its timeout) is logged and dropped.
        /// </summary>
        public Task HandleMessageAsync(RequestResponseBaseMessage response)
        {
            if (response.RequestID.HasValue && pendingRequests.TryRemove(response.RequestID.Value, out var pendingRequest))
            {
                pendingRequest.TrySetResult(response);
            }
            else
            {
                logger.LogWarning($"{nameof(IpcSynchronizer)}.{nameof(HandleMessageAsync)}() No pending request for response {response.RequestID}, ignoring...");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the request and waits for its response; throws TimeoutException when none comes
        /// within IPC_TIMEOUT.
        /// </summary>
        public async Task<RequestResponseBaseMessage> RemoteCall(RequestResponseBaseMessage request, CancellationToken token)
        {
            long requestId = Interlocked.Increment(ref nextRequestId);
            request.RequestID = requestId;
            var pendingRequest = new TaskCompletionSource<RequestResponseBaseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            pendingRequests[requestId] = pendingRequest;
            try
            {
                await SendMessageToProxyAsync(request, token).ConfigureAwait(false);
                RequestResponseBaseMessage response = await TaskUtilities.RunWithTimeout(pendingRequest.Task, IPC_TIMEOUT, token).ConfigureAwait(false);
                ProcessResponse(response);
                return response;
            }
            finally
            {
                pendingRequests.TryRemove(requestId, out _);
            }
        }

        protected abstract Task SendMessageToProxyAsync(RequestResponseBaseMessage request, CancellationToken token);

        protected abstract void ProcessResponse(RequestResponseBaseMessage serverResponse);
    }
}
