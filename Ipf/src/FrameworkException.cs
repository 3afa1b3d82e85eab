using System;

namespace Ipf
{
    /// <summary>This exception is raised when the client detects a framework error, e.g. invalid response, missing fields etc.</summary>
    public class FrameworkException : IpfException
    {
        /// <summary>Create a new instance of the error</summary>
        /// <param name="error">The enum value that matches the error code from the ipf</param>
        /// <param name="message">The description from the framework</param>
        public FrameworkException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is raised when a non-framework error is returned.</summary>
    public class ProviderException : IpfException
    {
        /// <summary>
        /// This type derives from IpfException rather than FrameworkException, so a catch of
        /// FrameworkException does not handle provider errors.
        /// </summary>
        public ProviderException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is raised when the IPF refuses to service a request due to overload or other resource limitations.</summary>
    /// <remarks>Creates a new instance of the error</remarks>
    /// <inheritdoc cref="FrameworkException"/>
    public class LimitExceededException : FrameworkException
    {
        /// <summary>
        /// Every subclass below derives from FrameworkException, so its catch block must come
        /// before one for FrameworkException or it is never reached.
        /// </summary>
        public LimitExceededException(IpfError error, string message) : base(error, message)
        {
        }
    }
    
    /// <summary>This exception is raised when the response takes too long to arrive</summary>
    /// <remarks>Creates a new instance of the error</remarks>
    /// <inheritdoc cref="FrameworkException"/>
    public class TimeoutException : FrameworkException
    {
        /// <summary>
        /// This type shares its name with System.TimeoutException but derives from
        /// FrameworkException, so a catch of System.TimeoutException will not catch it. Inside
        /// namespace Ipf, the bare name resolves to this class.
        /// </summary>
        public TimeoutException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is raised when the IPF rejects a request parameter</summary>
    /// <remarks>Creates a new instance of the error</remarks>
    public class InvalidArgumentException : FrameworkException
    {
        public InvalidArgumentException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is raised when the authentication fails</summary>
    /// <inheritdoc cref="FrameworkException"/>
    public class AccessDeniedException : FrameworkException
    {
        public AccessDeniedException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is raised when the client is not able to convert a request/response to <see cref="System.String"/>.</summary>
    public class JsonException : FrameworkException
    {
        /// <summary>
        /// This name also exists in Newtonsoft.Json, so a file importing both namespaces must
        /// qualify it to avoid an ambiguous reference.
        /// </summary>
        public JsonException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>
    /// Raised when the requested provider is not found.
    /// </summary>
    public class ProviderNotFoundException : FrameworkException
    {
        public ProviderNotFoundException(IpfError error, string message) : base(error, message)
        {
        }
    }

    /// <summary>This exception is no longer used and will throw compiler errors if called</summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [Obsolete("C++/CLI is not used for this wrapper. Do not use this because it will never be thrown", true)]
    public class ClientApiCliException : FrameworkException
    {
        /// <summary>
        /// Obsolete with error set to true makes any use of this type fail to compile, so existing
        /// callers must drop their references.
        /// </summary>
        public ClientApiCliException(IpfError error, string message) : base(error, message)
        {
        }
    }
}
