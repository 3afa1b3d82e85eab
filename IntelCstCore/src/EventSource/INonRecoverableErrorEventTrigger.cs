/*
 * Declares a way to report a non-recoverable error, identifying the type it came from.
 */
using System;

namespace Intel.Cst.Core.EventSource
{
    internal interface INonRecoverableErrorEventTrigger
    {
        void ReportNonRecoverableError(Type source);
    }
}
