#nullable enable

using System;
using System.Collections.Generic;

namespace Ipf
{
    /// <summary>
    /// Exception type used to describe a generic error condition within the IPF framework.
    /// This exception class is similar in its generic nature to the <see cref="Exception"/> class.
    /// </summary>
    public class IpfException : Exception
    {
        /// <summary>
        /// The value of this field indicate which IPF error condition happened 
        /// that resulted in this exception.
        /// </summary>
        public readonly IpfError error;

        /// <summary>
        /// Construct an <see cref="IpfException"/> instance with the matching <see cref="IpfError"/> and message.
        /// </summary>
        /// <param name="error"> Detailed IPF error value describing the error condition that occurred.</param>
        /// <param name="message">Message string describing the error condition that occurred.</param>
        public IpfException(IpfError error, string message)  : base(message)
        {
            // Holds the native result code unchanged, except when reading the native error details
            // failed; CheckError then passes IPF_ERR_UNKNOWN.
            this.error = error;
        }
    }

    /// <summary>
    /// Static class containing map of <see cref="String"/> to <see cref="IpfException"/> types.
    /// Used internally by the framework to deduce IPF exception type from messages received 
    /// by the managed IPF framework wrapper via the native C framework wrapper from the native C++ framework.
    /// </summary>
    internal static class ExceptionMap
    {
        /// <summary>
        /// Each key must match, character for character, the type name the native side reports,
        /// including the "class Ipf::" prefix. CheckError turns any name not listed here into a
        /// plain IpfException.
        /// </summary>
        public const string IPF_EXCEPTION = "class Ipf::IpfException";
        
        public const string FRAMEWORK_EXCEPTION = "class Ipf::FrameworkException";
        
        public const string PROVIDER_EXCEPTION = "class Ipf::ProviderException";
        
        public const string LIMIT_EXCEEDED_EXCEPTION = "class Ipf::LimitExceededException";
        
        /// <summary>
        /// Inside namespace Ipf this name and JsonException bind to the framework's own types ahead
        /// of System.TimeoutException. The factory must return an IpfException, so nothing else
        /// would compile.
        /// </summary>
        public const string TIMEOUT_EXCEPTION = "class Ipf::TimeoutException";
        
        public const string INVALID_ARGUMENT_EXCEPTION = "class Ipf::InvalidArgumentException";
        
        public const string ACCESS_DENIED_EXCEPTION = "class Ipf::AccessDeniedException";
        
        public const string JSON_EXCEPTION = "class Ipf::JsonException";
        
        /// <summary>
        /// A new native type needs both a constant and a map entry. A duplicate key makes the
        /// collection initializer throw the first time the class is used.
        /// </summary>
        public const string PROVIDER_NOT_FOUND_EXCEPTION = "class Ipf::ProviderNotFoundException";

        /// <summary>
        /// Map of <see cref="String"/> to <see cref="IpfException"/> containing casting delegates that can be used to cast 
        /// from the native C++ framework supplied IPF exception controls to an appropriate managed IPF exception control.
        /// </summary>
        public static readonly IDictionary<String, Func<IpfError, String, IpfException>> UnmanagedToManagedExceptionMap = new Dictionary<String, Func<IpfError, String, IpfException>>() {
            { IPF_EXCEPTION, (IpfError error, String message) => new IpfException(error, message) },
            { FRAMEWORK_EXCEPTION, (IpfError error, String message) => new FrameworkException(error, message) },
            { PROVIDER_EXCEPTION, (IpfError error, String message) => new ProviderException(error, message) },
            { LIMIT_EXCEEDED_EXCEPTION, (IpfError error, String message) => new LimitExceededException(error, message) },
            { TIMEOUT_EXCEPTION, (IpfError error, String message) => new TimeoutException(error, message) },
            { INVALID_ARGUMENT_EXCEPTION, (IpfError error, String message) => new InvalidArgumentException(error, message) },
            { ACCESS_DENIED_EXCEPTION, (IpfError error, String message) => new AccessDeniedException(error, message) },
            { JSON_EXCEPTION, (IpfError error, String message) => new JsonException(error, message) },
            { PROVIDER_NOT_FOUND_EXCEPTION, (IpfError error, String message) => new ProviderNotFoundException(error, message) }
        };
    }
}
