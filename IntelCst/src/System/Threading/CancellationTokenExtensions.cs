/*
 * Lets code write await token: the await completes when cancellation is requested and then throws
 * OperationCanceledException, so it can only end in that exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace System.Threading
{
    internal static class CancellationTokenExtensions
    {
        // Gives the ability to await on a CancellationToken
        internal static IAwaitable GetAwaiter(this CancellationToken ct) { return new CancellationTokenAwaiter(ct); }

        private struct CancellationTokenAwaiter : IAwaitable
        {
            internal CancellationToken token;

            public CancellationTokenAwaiter(CancellationToken cancellationToken)
            {
                token = cancellationToken;
            }

            public object GetResult()
            {
                if (this.IsCompleted) { throw new OperationCanceledException(); }
                else throw new InvalidOperationException("Still running.");
            }

            public bool IsCompleted => token.IsCancellationRequested;

            /// <summary>
            /// The registration is not kept, so the continuation stays registered until the token
            /// is cancelled; a token that is never cancelled never resumes the awaiting method.
            /// </summary>
            public void OnCompleted(Action continuation) { token.Register(continuation); }
            public void UnsafeOnCompleted(Action continuation) { token.Register(continuation); }
        }

        internal interface IAwaitable : ICriticalNotifyCompletion
        {
            bool IsCompleted { get; }
            Object GetResult();
        }
    }
}
