namespace Ipf
{
    /// <summary>
    /// Values are sent to native code as ints: NONE is 0 and the rest count up by one, so CONFIG is
    /// 5. Inserting a member in the middle shifts every later value and breaks the native mapping.
    /// New members go at the end or take explicit values.
    /// </summary>
    public enum SchemaType
    {
        /// <summary>
        /// None.
        /// </summary>
        NONE = 0,
        /// <summary>
        /// Raw data.
        /// </summary>
        DATA,
        /// <summary>
        /// Event data.
        /// </summary>
        EVENT,
        /// <summary>
        /// Command data.
        /// </summary>
        COMMAND,
        /// <summary>
        /// Result data.
        /// </summary>
        RESULT,
        /// <summary>
        /// Config data.
        /// </summary>
        CONFIG,
        /// <summary>
        /// Alias of <see cref="EVENT"/>: notification data.
        /// </summary>
        NOTIFICATION = EVENT,
    }

    /// <summary>
    /// Codes are implicitly numbered 0 through 24: IPF_ERR_INVALIDPARAM is 4, IPF_ERR_SETVALUE is
    /// 12 and IPF_ERR_NOTFOUND is 24. Order must match the native codes. A native code outside this
    /// range still casts into the enum without error and shows as a bare number, so checks should
    /// compare against IPF_ERR_OK rather than assume a named member.
    /// </summary>
    public enum IpfError
    {
        /// <summary>
        /// No error.
        /// </summary>
        IPF_ERR_OK = 0,
        /// <summary>
        /// An unknown error occurred.
        /// </summary>
        IPF_ERR_UNKNOWN,
        /// <summary>
        /// An unexpected error occurred.
        /// </summary>
        IPF_ERR_UNEXPECTED,
        /// <summary>
        /// Failed to allocate memory.
        /// </summary>
        IPF_ERR_MEMORY,
        /// <summary>
        /// A method is called with invalid parameter(s).
        /// </summary>
        IPF_ERR_INVALIDPARAM,
        /// <summary>
        /// Failed to create an instance.
        /// </summary>
        IPF_ERR_CREATE,
        /// <summary>
        /// Failed to get the specified item.
        /// </summary>
        IPF_ERR_GETNODE,
        /// <summary>
        /// Failed to get the schema for the specified item.
        /// </summary>
        IPF_ERR_GETSCHEMA,
        /// <summary>
        /// Failed to query nodes.
        /// </summary>
        IPF_ERR_QUERYNODE,
        /// <summary>
        /// Failed to execute the command.
        /// </summary>
        IPF_ERR_EXECCMD,
        /// <summary>
        /// Failed to register the callback.
        /// </summary>
        IPF_ERR_REGISTER,
        /// <summary>
        /// Failed to unregister the callback.
        /// </summary>
        IPF_ERR_UNREGISTER,
        /// <summary>
        /// Failed to set the value of the specified item.
        /// </summary>
        IPF_ERR_SETVALUE,
        /// <summary>
        /// Failed to get the value of the specified item.
        /// </summary>
        IPF_ERR_GETVALUE,
        /// <summary>
        /// Undefined.
        /// </summary>
        IPF_ERR_GETKEYVAL,
        /// <summary>
        /// Failed to get the key values.
        /// </summary>
        IPF_ERR_GETKEYVALS,
        /// <summary>
        /// Failed to enumerated the keys.
        /// </summary>
        IPF_ERR_ENUMKEYS,
        /// <summary>
        /// Failed to enumerated the key values.
        /// </summary>
        IPF_ERR_ENUMKEYVALS,
        /// <summary>
        /// Failed to validate it as a valid JSON.
        /// </summary>
        IPF_ERR_VALIDATE,
        /// <summary>
        /// Failed to update the value of the specified item.
        /// </summary>
        IPF_ERR_UPDATEJSON,
        /// <summary>
        /// Failed to Beautify the JSON.
        /// </summary>
        IPF_ERR_BEAUTIFYJSON,
        /// <summary>
        /// Provided buffer is too small.
        /// </summary>
        IPF_ERR_BUFFERTOOSMALL,
        /// <summary>
        /// Failed when result is expected to be an array but it is not.
        /// </summary>
        IPF_ERR_JARRAYEXPECTED,
        /// <summary>
        /// Failed to get the capabilities of the specified item.
        /// </summary>
        IPF_ERR_GETCAPABILITIES,
        /// <summary>
        /// No data for the specified item.
        /// </summary>
        IPF_ERR_NOTFOUND,
    }
}
