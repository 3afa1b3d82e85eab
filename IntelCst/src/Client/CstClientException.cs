/*
 * Pairs an ErrorType with a description, and wraps such a pair in an exception whose message is
 * that description.
 */
using System;

namespace Intel.Cst.Client
{
    public class Error
    {
        public ErrorType ErrorType { get; set; }
        public string Description { get; set; }

        public static Error None = new Error
        {
            ErrorType = ErrorType.Success,
            Description = null
        };
    }

    public class ErrorException : Exception
    {
        public ErrorType ErrorType
        {
            get  { return ErrorObject.ErrorType; }
            // Writes go into the wrapped Error instance, so anything else holding that same
            // instance sees the change.
            set  { ErrorObject.ErrorType = value; }
        }
        public Error ErrorObject { get; }
        public ErrorException(Error error) : base(error.Description)
        {
            ErrorObject = error;
        }

    }
}
