/*
 * Makes a CancellationToken directly awaitable. The awaiter counts as complete once cancellation
 * has been requested; otherwise it registers the continuation on the token. GetResult then throws
 * OperationCanceledException, so awaiting a token never returns normally and always ends by
 * throwing once the token is cancelled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace System.Threading
{
  internal static class CancellationTokenExtensions
  {
    internal static IAwaitable GetAwaiter(this CancellationToken ct)
    {
      return new CancellationTokenAwaiter(ct);
    }

    // Only used locally to help with TaskCanceledExceptions.
    internal interface IAwaitable : System.Runtime.CompilerServices.ICriticalNotifyCompletion
    {
      bool IsCompleted { get; }

      object GetResult();
    }

    private struct CancellationTokenAwaiter : IAwaitable
    {
      internal CancellationToken token;
      public CancellationTokenAwaiter(CancellationToken cancellationToken)
      {
        token = cancellationToken;
      }

      public Object GetResult()
      {
        if (IsCompleted)
        {
          throw new OperationCanceledException();
        } // Delay is still ongoing.
        // Reached only if GetResult is called before cancellation. The await pattern does not do
        // that, because the continuation runs only after the token has been cancelled.
        throw new InvalidOperationException("Still running.");
      }

      public bool IsCompleted
      {
        get
        {
          return token.IsCancellationRequested;
        }
      }

      public void OnCompleted(Action continuation)
      {
        token.Register(continuation);
      }

      public void UnsafeOnCompleted(Action continuation)
      {
        token.Register(continuation);
      }
    }
  }
}
