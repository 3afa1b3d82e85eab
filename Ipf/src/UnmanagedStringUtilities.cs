using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ipf
{
    /// <summary>
    /// Class of utility methods to interact with unmanaged native strings and convert them to managed strings and vice-versa.
    /// </summary>
    internal static class UnmanagedStringUtilities
    {
        /// <summary>
        /// UTF8 encoding object used to encode/decode CStr (strings) to and from native pointers.
        /// </summary>
        private static readonly UTF8Encoding encoding = new UTF8Encoding(true, true);

        /// <summary>
        /// Get the length of the native string upto the specified maximum length.
        /// This operations scans the native string so the call isn't cheap for long native strings.
        /// </summary>
        /// <param name="pNativeString">Unmanaged (unsafe) pointer to a byte array containing the native string.</param>
        /// <param name="maxLength">Maximum supported length for the native string to be.</param>
        /// <returns>Length of string if successfule, throws an exception otherwise.</returns>
        /// <exception cref="ArgumentNullException">Thrown if pNativeString is null.</exception>
        /// <exception cref="ArgumentException">Thrown if string is not found within the upto specified maximum length.</exception>
        private static unsafe int GetUnmanagedStrLength(byte* pNativeString, int maxLength)
        {
            if (pNativeString == null)
            {
                throw new ArgumentNullException(nameof(pNativeString));
            }

            int length;
            byte* pNativeStringIndex = pNativeString;

            // The loop stops at the first zero byte or after maxLength bytes. The byte at index
            // maxLength is never read.
            for (length = 0; *pNativeStringIndex != 0 && length < maxLength; length++, pNativeStringIndex++)
            {
            }

            // length equals maxLength both when no terminator was found and when the terminator
            // sits exactly at index maxLength. So at most maxLength - 1 bytes are accepted; with
            // 256, a 255-byte name passes and a 256-byte one throws.
            if (length == maxLength)
            {
                throw new ArgumentException("pNativeString was not a null-terminated string!", nameof(pNativeString));
            }

            return length;
        }

        /// <summary>
        /// Convert native encoding UTF8 .NET string from native unmanaged pointer.
        /// </summary>
        /// <param name="pNativeData">Unmanaged (unsafe) pointer to a byte array containing the native string.</param>
        /// <param name="maxLength">Maximum supported length for the native string to be.</param>
        /// <returns>Managed string if successfule, throws an exception otherwise.</returns>
        public static unsafe String PtrToStringUtf8(IntPtr pNativeData, Int32 maxLength = Int32.MaxValue)
        {
            if (pNativeData == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(pNativeData));
            }

            byte* pByteArray = (byte*)pNativeData;

            // Without a maxLength argument, the scan may run up to Int32.MaxValue bytes.
            Int32 length = GetUnmanagedStrLength(pByteArray, maxLength);

            // length counts bytes, not characters. The encoding throws on invalid bytes, so
            // malformed UTF-8 raises an exception instead of producing replacement characters.
            return encoding.GetString(pByteArray, length);
        }
    }

    /// <summary>
    /// Custom marshaling class used by the library to encoded and decoded native UTF-8-encoded strings to/from managed .NET strings.
    /// </summary>
    internal class Utf8StringMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// Instance object of the custom marshaler instance method of this class.
        /// </summary>
        /// <param name="cookie">Unused.</param>
        /// <returns>Returns an instance of Utf8StringMarshaler class.</returns>
        public static ICustomMarshaler GetInstance(String cookie)
        {
            // The marshaler holds no state and ignores the cookie.
            return new Utf8StringMarshaler();
        }

        /// <summary>
        /// Convert native pointer to native UTF-8 encoded string to a managed .NET String object.
        /// </summary>
        /// <param name="pNativeData">Unmanaged (unsafe) pointer to a native string containing a UTF-8 encoded string.</param>
        /// <returns>Managed string object with the contents of the native string or null instance otherwise.</returns>
        public Object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
            {
                // A zero pointer becomes a null string instead of throwing.
                return null;
            }

            try
            {
                return UnmanagedStringUtilities.PtrToStringUtf8(pNativeData);
            }
            catch (Exception)
            {
            }

            // Any conversion failure, such as malformed UTF-8, also gives the callback a null
            // string.
            return null;
        }

        /// <summary>
        /// Convert managed .NET string to native string encoded as UTF-8.
        /// </summary>
        /// <param name="managedObject">A .NET String object to encode as UTF-8 and copy into unmanaged native memory.</param>
        /// <returns>Native pointer, or System.IntPtr.Zero if the conversion failed.</returns>
        public IntPtr MarshalManagedToNative(Object managedObject)
        {
            if (managedObject == null)
            {
                return IntPtr.Zero;
            }

            if (managedObject is String obj)
            {
                if (obj.Length == Int32.MaxValue)
                {
                    throw new ArgumentException("Provided string too long!", nameof(managedObject));
                }

                byte[] bytes = Encoding.UTF8.GetBytes(obj);
                // One extra byte holds the terminator. For example, "é" encodes to 2 bytes, so 3
                // bytes are allocated.
                IntPtr unmanagedMemoryHandle = Marshal.AllocHGlobal(bytes.Length + 1);
                Marshal.Copy(bytes, 0, unmanagedMemoryHandle, bytes.Length);
                Marshal.WriteByte(unmanagedMemoryHandle, bytes.Length, 0);
                return unmanagedMemoryHandle;
            }

            throw new ArgumentException("Cannot convert non-Strings to UTF-8!", nameof(managedObject));
        }

        /// <summary>
        /// Free system memory at the provided offset within the native memory block.
        /// </summary>
        /// <param name="pNativeData">Pointer to the native memory block.</param>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            // Frees the block from MarshalManagedToNative. The runtime calls this after the native
            // call returns, so native code must copy the string if it keeps it.
            Marshal.FreeHGlobal(pNativeData);
        }

        /// <summary>
        /// Clean-up managed data.
        /// </summary>
        /// <param name="managedObj"></param>
        public void CleanUpManagedData(Object managedObj)
        {
        }

        /// <summary>
        /// Get number of data bytes in the native data if it were a block of unmanaged memory.
        /// </summary>
        /// <returns>Native string length in bytes.</returns>
        public Int32 GetNativeDataSize()
        {
            // -1 is the value ICustomMarshaler expects when the marshaled type is not a value
            // type.
            return -1;
        }
    }
}
