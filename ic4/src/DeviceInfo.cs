/*
 * Wraps a device-info handle that DevinfoUnref releases; each name property reads its string from
 * the native library anew.
 */
using ic4.Internal;
using System;

namespace ic4
{
    public class DeviceInfo : HandleObject
    {
        internal DeviceInfo(IntPtr handle)
            : base(handle, NativeInterface.DevinfoUnref)
        {
        }

        public string ModelName => StringHelper.Get(Handle, NativeInterface.DevinfoGetModelName);

        public string UniqueName => StringHelper.Get(Handle, NativeInterface.DevinfoGetUniqueName);
    }
}
