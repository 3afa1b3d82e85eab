using System;

namespace Intel.Cst.Core.Util.Ipf
{
    /// <summary>
    /// These calls are made in pairs: first get the size, then allocate a char array of that many
    /// characters and get the list. Every return value is 0 on success and nonzero on error. The
    /// list holds strings that each end in a null, so a caller has to split on nulls instead of
    /// reading one string.
    /// </summary>
    public interface ICfgMgr32Proxy
    {
        /// <summary>
        /// This routine obtains a list of device IDs for all device instances that are currently present
        /// in the computer or are registered in the CurrentControl hardware tree branch, but are not
        /// currently present. Optionally, the list can contain the device IDs of devices of a particular
        /// device setup class, of all devices that are enumerated by a specified enumerator, or of devices
        /// that match both characteristics.
        /// </summary>
        /// <param name="idListlen">A value that supplies the size of the output buffer in characters</param>
        /// <param name="filter">A NULL terminated string representing the filter used for the GUID</param>
        /// <param name="ulFlags">Reserved for internal operating system use</param>
        /// <returns>All values equal to 0 indicate a return success. All values non-zero indicate a return error.</returns>
        uint Get_Device_ID_List_Size(
            ref uint idListlen,
            string filter,
            uint ulFlags);

        /// <summary>
        /// This routine obtains a list of device IDs for all device instances that are currently present
        /// in the computer or are registered in the CurrentControl hardware tree branch, but are not
        /// currently present.This routine obtains a list of device IDs for all device instances that are
        /// currently present or are registered in the CurrentControl hardware tree branch, but are not
        /// currently present.Optionally, the list can contain the device IDs of devices of a particular
        /// device setup class, of all devices that are enumerated by a specified enumerator, or of
        /// devices that match both characteristics.
        /// </summary>
        /// <param name="filter">A NULL terminated string representing the filter used for the GUID.</param>
        /// <param name="buffer">An output buffer that receives the list of device IDs. The caller allocates
        /// this buffer. Each device ID in the buffer is formatted in one of the following ways:<br/>
        /// 1) Enumerator\Device<br/>
        /// 2) Enumerator\Device\InstanceID</param>
        /// <param name="bufferLength">A value that specifies the length of the output buffer, Buffer, in characters</param>
        /// <param name="ulFlags">Reserved for internal operating system use</param>
        /// <returns>All values equal to 0 indicate a return success. All values non-zero indicate a return error.</returns>
        uint Get_Device_ID_List(
            string filter,
            char[] buffer,
            uint bufferLength,
            uint ulFlags);

        /// <summary>
        /// This routine retrieves a list of the device interfaces that are currently present for a specified
        /// device class.
        /// </summary>
        /// <param name="size">A value that specifies the size of the output buffer, in characters.</param>
        /// <param name="interfaceClassGuid">A reference to the GUID for the device interface class to search
        /// for.</param>
        /// <param name="deviceID">A reference to an optional string that can be used to filter the search.
        /// This parameter is generic. Each device bus defines a different format for this filter.</param>
        /// <param name="ulFlags">Reserved for internal operating system use.</param>
        /// <returns>All values equal to 0 indicate a return success. All values non-zero indicate a return error.</returns>
        uint Get_Device_Interface_List_Size(
            out uint size,
            ref Guid interfaceClassGuid,
            string deviceID,
            uint ulFlags);

        /// <summary>
        /// This routine retrieves a list of the device interfaces that are currently present for a specified
        /// device class.
        /// </summary>
        /// <param name="interfaceClassGuid">A reference to the GUID for the device interface class to search
        /// for.</param>
        /// <param name="deviceID">A reference to an optional string that can be used to filter the search.
        /// This parameter is generic. Each device bus defines a different format for this filter.</param>
        /// <param name="buffer">An output buffer that receives the list of device interface instances.
        /// This list is formatted as null-terminated strings that can be passed to other interfaces.</param>
        /// <param name="bufferLength">A value that specifies the size of the output buffer, in characters.
        /// </param>
        /// <param name="ulFlags">Reserved for internal operating system use.</param>
        /// <returns>All values equal to 0 indicate a return success. All values non-zero indicate a return error.</returns>
        uint Get_Device_Interface_List(
            ref Guid interfaceClassGuid,
            string deviceID,
            char[] buffer,
            uint bufferLength,
            uint ulFlags);
    }
}
