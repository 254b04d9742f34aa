/*
 * Wraps native property handles in .NET objects whose class matches the native property type, with
 * PropUnref as each object's release function. Create reads the type and chooses the subclass.
 * GetList fetches a native list, wraps each entry through Create and releases the list. GetValue
 * and SetValue turn a false return from a native getter or setter into an exception built from the
 * library's last error.
 */
using System;
using System.Collections.Generic;

namespace ic4
{
    /// <summary>
    /// Base of all property types; the handle is released through PropUnref.
    /// </summary>
    public abstract class Property : HandleObject
    {
        /// <summary>
        /// Native calls report success as a bool and hand back their result through the out
        /// parameter, which these delegates mirror.
        /// </summary>
        internal delegate bool GetValueDelegate<T>(IntPtr handle, out T value);
        internal delegate bool SetValueDelegate<T>(IntPtr handle, T value);
        internal delegate bool GetListDelegate(IntPtr handle, out IntPtr list);

        /// <summary>
        /// The new object takes over the handle and later releases it with PropUnref.
        /// </summary>
        internal Property(IntPtr handle)
            : base(handle, NativeInterface.PropUnref)
        {
        }

        public bool IsAvailable => NativeInterface.PropIsAvailable(Handle);

        public bool IsLocked => NativeInterface.PropIsLocked(Handle);

        public bool IsReadonly => NativeInterface.PropIsReadonly(Handle);

        /// <summary>
        /// Wraps a property handle in the class of its native type; the object owns the handle.
        /// </summary>
        internal static Property Create(IntPtr handle)
        {
            switch (NativeInterface.PropGetType(handle))
            {
                case PropertyType.Integer: return new PropInteger(handle);
                case PropertyType.Float: return new PropFloat(handle);
                case PropertyType.Enumeration: return new PropEnumeration(handle);
                case PropertyType.Boolean: return new PropBoolean(handle);
                case PropertyType.String: return new PropString(handle);
                case PropertyType.Command: return new PropCommand(handle);
                case PropertyType.Category: return new PropCategory(handle);
                case PropertyType.Register: return new PropRegister(handle);
            }
            // No object took ownership of an unrecognised type, so the handle is released here
            // before the exception leaves.
            NativeInterface.PropUnref(handle);
            throw new IC4Exception(ErrorCode.Internal, "Unexpected property type");
        }

        internal static IEnumerable<Property> GetList(IntPtr handle, GetListDelegate func)
        {
            // A failure throws before the try block, so ProplistUnref never runs on a list that
            // was not obtained.
            if (!func(handle, out var list))
            {
                IC4Exception.ThrowLastError();
            }
            try
            {
                if (!NativeInterface.ProplistSize(list, out var size))
                {
                    IC4Exception.ThrowLastError();
                }
                // The result is filled eagerly, so every entry is wrapped before the finally block
                // releases the list.
                var result = new List<Property>();
                for (ulong i = 0; i < size; ++i)
                {
                    if (!NativeInterface.ProplistAt(list, i, out var prop))
                    {
                        IC4Exception.ThrowLastError();
                    }
                    // Create gives each element handle to its own Property object.
                    result.Add(Create(prop));
                }
                return result;
            }
            finally
            {
                // Runs whether the loop finishes or throws.
                NativeInterface.ProplistUnref(list);
            }
        }

        /// <summary>
        /// If the call fails, ThrowLastError is expected to throw, so the default out value is not
        /// returned.
        /// </summary>
        internal static T GetValue<T>(IntPtr handle, GetValueDelegate<T> func)
        {
            if (!func(handle, out var value))
            {
                IC4Exception.ThrowLastError();
            }
            return value;
        }

        internal static void SetValue<T>(IntPtr handle, T value, SetValueDelegate<T> func)
        {
            if (!func(handle, value))
            {
                IC4Exception.ThrowLastError();
            }
        }
    }

    public class PropCommand : Property
    {
        internal PropCommand(IntPtr handle) : base(handle) { }
    }

    public class PropBoolean : Property
    {
        internal PropBoolean(IntPtr handle) : base(handle) { }
    }

    public class PropEnumeration : Property
    {
        internal PropEnumeration(IntPtr handle) : base(handle) { }
    }

    public class PropCategory : Property
    {
        internal PropCategory(IntPtr handle) : base(handle) { }
    }
}
