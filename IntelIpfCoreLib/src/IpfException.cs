/*
 * An exception for IPF operation errors that can carry an optional numeric code, readable either
 * raw through Code or as a ReturnCode value. Both properties share the single Code value, so
 * setting either one changes what the other returns.
 */
using System;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Represents error which can occur during IPF operation.
    /// </summary>
    public class IpfException : Exception
    {
        #region Constructor

        public IpfException()
        {
        }

        public IpfException(string message) : base(message)
        {
        }

        /// <summary>
        /// Of the constructors, only this one sets Code; otherwise it stays null until assigned.
        /// </summary>
        public IpfException(string message, long? code) : base(message)
        {
            this.Code = code;
        }

        public IpfException(string message, Exception inner) : base(message, inner)
        {
        }

        #endregion

        #region Properties

        public long? Code { get; set; }

        public ReturnCode? ReturnCode
        {
            get
            {
                // A null Code gives a null ReturnCode; otherwise the cast result is returned, or
                // null if the conversion throws.
                return (Code != null) ? CastRetrunCodeFromCode() : null;

                ReturnCode? CastRetrunCodeFromCode()
                {
                    try
                    {
                        return (ReturnCode?)Code;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    Code = null;
                }
                else
                {
                    // Stores the enum's numeric value, so reading ReturnCode back casts that same
                    // number.
                    Code = (long)value.Value;
                }
            }
        }
        #endregion
    }
}
