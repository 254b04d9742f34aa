using System;
using System.Collections.Generic;
using System.IO;
using ic4.Internal;
using System.Runtime.InteropServices;
using System.Linq;

namespace ic4
{
    /// <summary>
    /// Encapsulates access to the device properties using the IC4 property system.
    /// 
    /// Access functions only work for the simple property types
    /// * Integer
    /// * Float
    /// * Boolean
    /// * String
    /// * Enumeration
    /// 
    /// For complex property types, use the Find(...) functions to return a pointer to the approriate object:
    /// * PropCommand
    /// * PropInteger
    /// * PropFloat
    /// * PropEnumeration
    /// * PropBoolean
    /// * PropString
    /// * PropRegister
    /// * PropCategory
    /// </summary>
    public class PropertyMap : HandleObject
    {
        internal PropertyMap(IntPtr handle) : base(handle, NativeInterface.PropmapUnref)
        {
        }

        /*! Execute a command. This uses the IC4 property mechanism to execute a command.
         *
         * @param commandName property id of the command property, e.g. "PtpAcquisitionStart"
         */
        public void ExecuteCommand(String commandName)
        {
            if (commandName == null)
            {
                throw new ArgumentNullException(nameof(commandName));
            }
            // PropmapExecuteCommand reports success as a bool. A false result is turned into an
            // exception through IC4Exception.ThrowLastError, so returning normally means the
            // native call returned true.
            if (!NativeInterface.PropmapExecuteCommand(Handle, commandName))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Execute a command. This uses the IC4 property mechanism to execute a command.
        /// </summary>
        /// <param name="commandId">the PropIdCommand identifying the command, e.g. PropId.PTP_ACQUISITION_START</param>
        public void ExecuteCommand(PropIdCommand commandId)
        {
            // The typed overload only unwraps the name stored in the PropIdCommand. It then
            // delegates to the string overload, which does the native call and the error
            // conversion.
            if (commandId == null) {
                throw new ArgumentNullException(nameof(commandId));
            }
            ExecuteCommand(commandId.PropName);
        }
 
        /// <summary>
        /// Non-throwing counterpart of ExecuteCommand. A null name yields false without any native
        /// call, and a native failure comes back as false instead of an exception, so the caller
        /// has to check the result.
        /// </summary>
        public bool TryExecuteCommand(String commandName)
        {
            if (commandName == null)
            {
                return false;
            }
            return NativeInterface.PropmapExecuteCommand(Handle, commandName);
        }

        /// <summary>
        /// Calls PropmapExecuteCommand with the stored name directly instead of going through
        /// TryExecuteCommand(String). The contract is the same: false on a null id or on native
        /// failure.
        /// </summary>
        public bool TryExecuteCommand(PropIdCommand commandId)
        {
            if (commandId == null)
            {
                return false;
            }
            return NativeInterface.PropmapExecuteCommand(Handle, commandId.PropName);
        }


        /// <summary>
        /// The null check runs before TrySetValue on purpose. TrySetValue returns false for a null
        /// name without touching the native map, so without this check a null name would reach
        /// ThrowLastError instead of raising ArgumentNullException.
        /// </summary>
        public void SetValue(String propName, Int64 value)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            // Success and failure are decided entirely by the Try variant. Only its false result
            // is converted into an exception here.
            if (!TrySetValue(propName, value))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Same pattern as the Int64 overload. A Double is routed through TrySetValue and
        /// PropmapSetValueDouble, and a false result becomes an exception via ThrowLastError.
        /// </summary>
        public void SetValue(String propName, Double value)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            if (!TrySetValue(propName, value))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Same pattern for bool, which ends in PropmapSetValueBool.
        /// </summary>
        public void SetValue(String propName, bool value)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            if (!TrySetValue(propName, value))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Both the name and the value are checked, and each gets its own ArgumentNullException
        /// naming the offending parameter. This happens before TrySetValue does any UTF-8
        /// conversion.
        /// </summary>
        public void SetValue(String propName, String value)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (!TrySetValue(propName, value))
            {
                IC4Exception.ThrowLastError(null);
            }
        }


        /// <summary>
        /// The throwing SetValue overloads and the PropId-typed overloads of this class all end in
        /// one of the four TrySetValue(String, ...) methods. These four are the only setters that
        /// call the native map by name.
        /// </summary>
        public bool TrySetValue(String propName, Int64 value)
        {
            if (propName == null)
            {
                return false;
            }
            return NativeInterface.PropmapSetValueInt64(Handle, propName, value);
        }

        /// <summary>
        /// Any rejection by PropmapSetValueDouble shows up only as a false return. Nothing is
        /// thrown here.
        /// </summary>
        public bool TrySetValue(String propName, Double value)
        {
            if (propName == null)
            {
                return false;
            }
            return NativeInterface.PropmapSetValueDouble(Handle, propName, value);
        }

        /// <summary>
        /// A bool is passed to PropmapSetValueBool as is. As with the other Try setters, a null
        /// name returns false before any native call.
        /// </summary>
        public bool TrySetValue(String propName, bool value)
        {
            if (propName == null)
            {
                return false;
            }
            return NativeInterface.PropmapSetValueBool(Handle, propName, value);
        }

        /// <summary>
        /// A null value is treated like a null name and returns false, because there would be no
        /// text to convert.
        /// </summary>
        public bool TrySetValue(String propName, String value)
        {
            if (propName == null)
            {
                return false;
            }
            if (value == null)
            {
                return false;
            }
            // The managed string is converted into a UTF-8 buffer, and its Data pointer is passed
            // to PropmapSetValueString. The using block keeps that buffer alive until the native
            // call has returned, then disposes it.
            using (var valueUTF8 = UTF8Array.FromString(value))
            {
                return NativeInterface.PropmapSetValueString(Handle, propName, valueUTF8.Data);
            }
        }


        /// <summary>
        /// Integer IDs carry only a name. This overload unwraps it and reuses SetValue(String,
        /// Int64) with its null check and error conversion.
        /// </summary>
        public void SetValue(PropIdInteger integerId, Int64 value)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            SetValue(integerId.PropName, value);
        }

        /// <summary>
        /// Sets an enumeration by its numeric value, not by entry name. The PixelFormat is written
        /// through the integer setter under the enumeration's property name.
        /// </summary>
        public void SetValue(PropIdEnumeration enumerationId, PixelFormat pixelFormat)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            // The cast goes through uint first, so the 32-bit pattern is zero-extended. An enum
            // value whose bit pattern is 0xFFFFFFFF becomes 4294967295, not -1, in the Int64
            // passed on.
            SetValue(enumerationId.PropName, (Int64)(uint)pixelFormat);
        }

        /// <summary>
        /// Non-throwing integer setter by ID. A null id returns false before the name is read.
        /// </summary>
        public bool TrySetValue(PropIdInteger integerId, Int64 value)
        {
            if (integerId == null)
            {
                return false;
            }
            return TrySetValue(integerId.PropName, value);
        }

        /// <summary>
        /// Non-throwing variant of the PixelFormat setter, with the same uint-then-Int64 conversion
        /// of the enum value.
        /// </summary>
        public bool TrySetValue(PropIdEnumeration enumerationId, PixelFormat pixelFormat)
        {
            if (enumerationId == null)
            {
                return false;
            }
            return TrySetValue(enumerationId.PropName, (Int64)(uint)pixelFormat);
        }


        /// <summary>
        /// Float IDs unwrap to their name and use the Double setter, so failures surface through
        /// ThrowLastError.
        /// </summary>
        public void SetValue(PropIdFloat floatId, Double value)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            SetValue(floatId.PropName, value);
        }

        /// <summary>
        /// A null float id returns false. Otherwise the result of TrySetValue(String, Double) is
        /// passed straight back.
        /// </summary>
        public bool TrySetValue(PropIdFloat floatId, Double value)
        {
            if (floatId == null)
            {
                return false;
            }
            return TrySetValue(floatId.PropName, value);
        }

        /// <summary>
        /// Boolean IDs unwrap to their name and use the bool setter.
        /// </summary>
        public void SetValue(PropIdBoolean boolId, bool value)
        {
            if (boolId == null)
            {
                throw new ArgumentNullException(nameof(boolId));
            }
            SetValue(boolId.PropName, value);
        }

        /// <summary>
        /// Writes a bool through the boolean setter under an enumeration's name. Whether the native
        /// map accepts a bool for that property is decided by PropmapSetValueBool.
        /// </summary>
        public void SetValue(PropIdEnumeration enumerationId, bool value)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            SetValue(enumerationId.PropName, value);
        }

        /// <summary>
        /// Non-throwing bool setter by boolean ID. A null id yields false.
        /// </summary>
        public bool TrySetValue(PropIdBoolean boolId, bool value)
        {
            if (boolId == null)
            {
                return false;
            }
            return TrySetValue(boolId.PropName, value);
        }

        /// <summary>
        /// Non-throwing bool write to an enumeration name. The result of PropmapSetValueBool is
        /// returned unchanged.
        /// </summary>
        public bool TrySetValue(PropIdEnumeration enumerationId, bool value)
        {
            if (enumerationId == null)
            {
                return false;
            }
            return TrySetValue(enumerationId.PropName, value);
        }


        /// <summary>
        /// Both checks return false without a native call. The name comes from the PropIdString,
        /// and the text goes through the UTF-8 string setter.
        /// </summary>
        public bool TrySetValue(PropIdString stringId, String value)
        {
            if (stringId == null)
            {
                return false;
            }
            if (value == null)
            {
                return false;
            }
            return TrySetValue(stringId.PropName, value);
        }

        /// <summary>
        /// Selects an enumeration entry by its name. The entry text is sent through the UTF-8
        /// string setter under the enumeration's property name.
        /// </summary>
        public bool TrySetValue(PropIdEnumeration enumerationId, String entryName)
        {
            if (enumerationId == null)
            {
                return false;
            }
            if (entryName == null)
            {
                return false;
            }
            return TrySetValue(enumerationId.PropName, entryName);
        }

        /// <summary>
        /// The value is not checked here. A null value reaches TrySetValue(String, String), which
        /// also returns false for it.
        /// </summary>
        public bool TrySetValue(PropIdBoolean boolId, String value)
        {
            if (boolId == null)
            {
                return false;
            }
            return TrySetValue(boolId.PropName, value);
        }


        /// <summary>
        /// The value is checked again here so that the exception names the parameter before the ID
        /// is unwrapped.
        /// </summary>
        public void SetValue(PropIdString stringId, String value)
        {
            if (stringId == null)
            {
                throw new ArgumentNullException(nameof(stringId));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            SetValue(stringId.PropName, value);
        }

        /// <summary>
        /// Throwing variant of selecting an enumeration entry by name. The entry text travels the
        /// same UTF-8 path as a string property.
        /// </summary>
        public void SetValue(PropIdEnumeration enumerationId, String entryName)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            if (entryName == null)
            {
                throw new ArgumentNullException(nameof(entryName));
            }
            SetValue(enumerationId.PropName, entryName);
        }

        /// <summary>
        /// The value is not checked here. A null value is still rejected with an
        /// ArgumentNullException for value, raised inside SetValue(String, String).
        /// </summary>
        public void SetValue(PropIdBoolean boolId, String value)
        {
            if (boolId == null)
            {
                throw new ArgumentNullException(nameof(boolId));
            }
            SetValue(boolId.PropName, value);
        }



        /// <summary>
        /// Moves the property to its minimum with a single native call, PropmapSetValueMinimum.
        /// Failure becomes an exception via ThrowLastError.
        /// </summary>
        public void SetValueMinimum(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            if (!TrySetValueMinimum(propName))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Minimum and maximum overloads exist here for integer and float IDs. Both unwrap the name
        /// and call the string version.
        /// </summary>
        public void SetValueMinimum(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            SetValueMinimum(integerId.PropName);
        }

        public void SetValueMinimum(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            SetValueMinimum(floatId.PropName);
        }

        /// <summary>
        /// A null name returns false. Otherwise the native call's bool is returned as is.
        /// </summary>
        public bool TrySetValueMinimum(String propName)
        {
            if (propName == null)
            {
                return false;
            }
            return NativeInterface.PropmapSetValueMinimum(Handle, propName);
        }

        /// <summary>
        /// Integer-ID variant of TrySetValueMinimum. A null id returns false without reading
        /// PropName.
        /// </summary>
        public bool TrySetValueMinimum(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                return false;
            }
            return TrySetValueMinimum(integerId.PropName);
        }

        /// <summary>
        /// Float-ID variant of TrySetValueMinimum, with the same false-on-null rule.
        /// </summary>
        public bool TrySetValueMinimum(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                return false;
            }
            return TrySetValueMinimum(floatId.PropName);
        }



        /// <summary>
        /// Mirror of SetValueMinimum for the upper bound, using PropmapSetValueMaximum.
        /// </summary>
        public void SetValueMaximum(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            if (!TrySetValueMaximum(propName))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        public void SetValueMaximum(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            SetValueMaximum(integerId.PropName);
        }

        public void SetValueMaximum(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            SetValueMaximum(floatId.PropName);
        }

        /// <summary>
        /// Non-throwing maximum setter. A null name short-circuits to false.
        /// </summary>
        public bool TrySetValueMaximum(String propName)
        {
            if (propName == null)
            {
                return false;
            }
            return NativeInterface.PropmapSetValueMaximum(Handle, propName);
        }

        /// <summary>
        /// Integer-ID variant of TrySetValueMaximum.
        /// </summary>
        public bool TrySetValueMaximum(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                return false;
            }
            return TrySetValueMaximum(integerId.PropName);
        }

        /// <summary>
        /// Float-ID variant of TrySetValueMaximum.
        /// </summary>
        public bool TrySetValueMaximum(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                return false;
            }
            return TrySetValueMaximum(floatId.PropName);
        }




        /*! retrieves an integer property
         * @param propName id of the property to retrieve
         * @return the retrieved integer value
         */
        public Int64 GetValueLong(String propName)
        {
            // val is always assigned through the out parameter. It is the property's value only
            // when PropmapGetValueInt64 returns true, and the false path calls ThrowLastError
            // first.
            Int64 val;
            // This getter has no managed null check on propName. The name goes straight to the
            // native call.
            if (!NativeInterface.PropmapGetValueInt64(Handle, propName, out val))
            {
                IC4Exception.ThrowLastError(null);
            }
            return val;
        }

        /*! retrieves a floating point property
         * @param propName id of the property to retrieve
         * @return the retrieved floating-point value
         */
        public Double GetValueDouble(String propName)
        {
            Double val;
            // Same success-flag pattern as GetValueLong, using PropmapGetValueDouble.
            if (!NativeInterface.PropmapGetValueDouble(Handle, propName, out val))
            {
                IC4Exception.ThrowLastError(null);
            }
            return val;

        }

        /*! retrieves a boolean property
         * @param propName id of the property to retrieve
         * @return the retrieved boolean value
         */
        public bool GetValueBool(String propName)
        {
            bool val;
            // Same success-flag pattern, using PropmapGetValueBool.
            if (!NativeInterface.PropmapGetValueBool(Handle, propName, out val))
            {
                IC4Exception.ThrowLastError(null);
            }
            return val;
        }

        /*! retrieves a string property
         * @param propName id of the property to retrieve
         * @return the retrieved string value
         */
        public String GetValueString(String propName)
        {
            // Two-attempt read. The first call offers a 16-byte buffer, and cnt is passed by ref
            // so the native call can change it before the second attempt.
            ulong cnt = 16;
            // The ulong length is narrowed with (int) to size the buffer. Returning inside using
            // reads arr.String before the buffer is disposed.
            using (var arr = UTF8Array.WithLength((int)cnt))
            {
                if (NativeInterface.PropmapGetValueString(Handle, propName, arr.Data, ref cnt))
                {
                    return arr.String;
                }
            }
            // The second buffer is sized from whatever cnt holds after the first call. Example: a
            // value needing 40 bytes fails the 16-byte attempt, and if cnt is left at 40, this
            // call allocates 40 bytes and succeeds.
            using (var arr = UTF8Array.WithLength((int)cnt))
            {
                if (NativeInterface.PropmapGetValueString(Handle, propName, arr.Data, ref cnt))
                {
                    return arr.String;
                }
            }
            // Reached only when both attempts returned false. The native failure is then turned
            // into an exception.
            IC4Exception.ThrowLastError(null);
            // ThrowLastError is an ordinary method call as far as the language is concerned, so
            // this path still needs a return value.
            return null;
        }



        /*! retrieves an integer property
         * @param integerId The PropIdInteger of the property to retrieve
         * @return the integer value
         */
        public Int64 GetValueLong(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            // Typed getters only unwrap the name. The value comes from the string-based getter and
            // its ThrowLastError handling.
            return GetValueLong(integerId.PropName);
        }

        /*! retrieves a boolean property
         * @param booleanId The PropIdBoolean of the property to retrieve
         * @return a 64-bit integer that is either 0 or 1
         */
        public Int64 GetValueLong(PropIdBoolean booleanId)
        {
            if (booleanId == null)
            {
                throw new ArgumentNullException(nameof(booleanId));
            }
            // Reads a boolean through the Int64 getter, passing the boolean's name. The numeric
            // form is whatever PropmapGetValueInt64 produces for it.
            return GetValueLong(booleanId.PropName);
        }

        /*! retrieves an enumeration property
         * @param enumerationId The PropIdEnumeration of the property to retrieve
         * @return the value of the enumeration
         */
        public PixelFormat GetValueLong(PropIdEnumeration enumerationId)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            // The Int64 is cast to PixelFormat without a range check. A number with no matching
            // enum member still comes back as that number.
            return (PixelFormat)GetValueLong(enumerationId.PropName);
        }

        /*! retrieves a floating-point property
         * @param integerId The PropIdInteger of the property to retrieve
         * @return the floating-point value
         */
        public Double GetValueDouble(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            // Reads an integer property through the Double getter. Any conversion is left to
            // PropmapGetValueDouble.
            return GetValueDouble(integerId.PropName);
        }

        /*! retrieves a floating-point property
         * @param floatId The PropIdFloat of the property to retrieve
         * @return the floating-point value
         */
        public Double GetValueDouble(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            // Float IDs unwrap to their name for the Double getter.
            return GetValueDouble(floatId.PropName);
        }

        /*! retrieves a boolean property
         * @param booleanId The PropIdBoolean of the property to retrieve
         * @return a bool value
         */
        public bool GetValueBool(PropIdBoolean booleanId)
        {
            if (booleanId == null)
            {
                throw new ArgumentNullException(nameof(booleanId));
            }
            // Boolean IDs unwrap to their name for the bool getter.
            return GetValueBool(booleanId.PropName);
        }

        /*! retrieves a boolean property that is accessed via an enumeration property
         * @param enumerationId The PropIdEnumeration of the property to retrieve
         * @return a bool value
         */
        public bool GetValueBool(PropIdEnumeration enumerationId)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            // Reads an enumeration through the bool getter by its name. The result is whatever
            // PropmapGetValueBool reports.
            return GetValueBool(enumerationId.PropName);
        }

        /*! retrieves a string representation of an integer property
         * @param integerId The PropIdInteger of the property to retrieve
         * @return the string representation of the integer property
         */
        public String GetValueString(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            // The text of every typed GetValueString overload comes from the two-attempt buffer
            // read in GetValueString(String).
            return GetValueString(integerId.PropName);
        }

        /*! retrieves a string representation of a floating-point property
         * @param floatId The PropIdFloat of the property to retrieve
         * @return the string representation of the floating-point property
         */
        public String GetValueString(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            // Float value as text, by name. The formatting is done by the native getter.
            return GetValueString(floatId.PropName);
        }

        /*! retrieves a string representation of a boolean property
         * @param booleanId The PropIdBoolean of the property to retrieve
         * @return the string representation of the boolean property, one of "true" or "false"
         */
        public String GetValueString(PropIdBoolean booleanId)
        {
            if (booleanId == null)
            {
                throw new ArgumentNullException(nameof(booleanId));
            }
            // Boolean value as text, using the same string read path.
            return GetValueString(booleanId.PropName);
        }

        /*! retrieves a string representation of an enumeration property
         * @param enumerationId The PropIdEnumeration of the property to retrieve
         * @return the string representation of the enumeration property
         */
        public String GetValueString(PropIdEnumeration enumerationId)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            // Enumeration value as text, using the same string read path.
            return GetValueString(enumerationId.PropName);
        }

        /*! retrieves a string property
         * @param stringId The PropIdString of the property to retrieve
         * @return the string value
         */
        public String GetValueString(PropIdString stringId)
        {
            if (stringId == null)
            {
                throw new ArgumentNullException(nameof(stringId));
            }
            // String IDs unwrap to their name for the string getter.
            return GetValueString(stringId.PropName);
        }

        public void ConnectChunkData (ImageBuffer buffer)
        {
            // A null buffer is passed as IntPtr.Zero instead of being rejected. Otherwise the
            // buffer's own native handle is handed to PropmapConnectChunkdata.
            if (!NativeInterface.PropmapConnectChunkdata(Handle, buffer != null ? buffer.Handle : IntPtr.Zero))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        /// <summary>
        /// Generic lookup. On success the raw handle is wrapped by Property.Create, while the typed
        /// TryFind methods below construct their own wrapper class directly. prop is set to null on
        /// both failure paths, so the out value is always assigned.
        /// </summary>
        public bool TryFind(String propName, out Property prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFind(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = Property.Create(hProp);
            return true;
        }

        /// <summary>
        /// Throwing lookup built on TryFind. The explicit null check keeps a null name from
        /// reaching ThrowLastError, since TryFind returns false for it without a native call.
        /// </summary>
        public Property Find(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            Property prop;
            if (!TryFind(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// The indexer delegates to Find, so a failed lookup raises an exception instead of
        /// producing null.
        /// </summary>
        public Property this[String propName]
        {
            get {
                return Find(propName);
            }
        }

        /// <summary>
        /// The FindX methods share one shape: a null check, then TryFindX, then ThrowLastError on
        /// false. Changing one TryFindX changes the matching FindX accordingly.
        /// </summary>
        public PropCommand FindCommand(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropCommand prop;
            if (!TryFindCommand(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Integer lookup by name. The PropInteger wrapper comes from TryFindInteger.
        /// </summary>
        public PropInteger FindInteger(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropInteger prop;
            if (!TryFindInteger(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Float lookup by name through TryFindFloat.
        /// </summary>
        public PropFloat FindFloat(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropFloat prop;
            if (!TryFindFloat(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Boolean lookup by name through TryFindBoolean.
        /// </summary>
        public PropBoolean FindBoolean(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropBoolean prop;
            if (!TryFindBoolean(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Enumeration lookup by name through TryFindEnumeration.
        /// </summary>
        public PropEnumeration FindEnumeration(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropEnumeration prop;
            if (!TryFindEnumeration(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// String lookup by name through TryFindString.
        /// </summary>
        public PropString FindString(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropString prop;
            if (!TryFindString(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Register lookup by name through TryFindRegister.
        /// </summary>
        public PropRegister FindRegister(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropRegister prop;
            if (!TryFindRegister(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }

        /// <summary>
        /// Category lookup by name through TryFindCategory. This is the only FindX that has no
        /// PropId-typed counterpart in this class.
        /// </summary>
        public PropCategory FindCategory(String propName)
        {
            if (propName == null)
            {
                throw new ArgumentNullException(nameof(propName));
            }
            PropCategory prop;
            if (!TryFindCategory(propName, out prop))
            {
                IC4Exception.ThrowLastError(null);
            }
            return prop;
        }


        /// <summary>
        /// Each TryFindX uses its own native lookup function, here PropmapFindCommand, and wraps
        /// the returned handle in the matching class. prop is nulled on both failure paths.
        /// </summary>
        public bool TryFindCommand(String propName, out PropCommand prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindCommand(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            // The wrapper is created only after the native lookup succeeded, so it is never built
            // around an unset handle.
            prop = new PropCommand(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindInteger, and on success wraps the handle in a new PropInteger.
        /// </summary>
        public bool TryFindInteger(String propName, out PropInteger prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindInteger(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropInteger(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindFloat, and on success wraps the handle in a new PropFloat.
        /// </summary>
        public bool TryFindFloat(String propName, out PropFloat prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindFloat(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropFloat(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindBoolean, and on success wraps the handle in a new PropBoolean.
        /// </summary>
        public bool TryFindBoolean(String propName, out PropBoolean prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindBoolean(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropBoolean(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindEnumeration, and on success wraps the handle in a new PropEnumeration.
        /// </summary>
        public bool TryFindEnumeration(String propName, out PropEnumeration prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindEnumeration(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropEnumeration(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindString, and on success wraps the handle in a new PropString.
        /// </summary>
        public bool TryFindString(String propName, out PropString prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindString(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropString(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindRegister, and on success wraps the handle in a new PropRegister.
        /// </summary>
        public bool TryFindRegister(String propName, out PropRegister prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindRegister(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropRegister(hProp);
            return true;
        }

        /// <summary>
        /// Uses PropmapFindCategory, and on success wraps the handle in a new PropCategory.
        /// </summary>
        public bool TryFindCategory(String propName, out PropCategory prop)
        {
            if (propName == null)
            {
                prop = null;
                return false;
            }
            IntPtr hProp;
            if (!NativeInterface.PropmapFindCategory(Handle, propName, out hProp))
            {
                prop = null;
                return false;
            }
            prop = new PropCategory(hProp);
            return true;
        }


        /// <summary>
        /// Find the Property object identified by the PropIdCommand identifier. The returned PropCommand object allows to call the command.
        /// </summary>
        /// <param name="commandId">the PropIdCommand identifying the command, e.g. PropId.ACQUISITION_START</param>
        public PropCommand Find(PropIdCommand commandId)
        {
            if (commandId == null)
            {
                throw new ArgumentNullException(nameof(commandId));
            }
            // Delegates to FindCommand, so a failed lookup surfaces as an exception from
            // ThrowLastError.
            return FindCommand(commandId.PropName);
        }

        public PropInteger Find(PropIdInteger integerId)
        {
            if (integerId == null)
            {
                throw new ArgumentNullException(nameof(integerId));
            }
            // The ID type picks the overload, and the overload picks the typed FindX. Here that is
            // FindInteger.
            return FindInteger(integerId.PropName);
        }

        public PropFloat Find(PropIdFloat floatId)
        {
            if (floatId == null)
            {
                throw new ArgumentNullException(nameof(floatId));
            }
            // The float ID resolves through FindFloat.
            return FindFloat(floatId.PropName);
        }

        public PropBoolean Find(PropIdBoolean booleanId)
        {
            if (booleanId == null)
            {
                throw new ArgumentNullException(nameof(booleanId));
            }
            // The boolean ID resolves through FindBoolean.
            return FindBoolean(booleanId.PropName);
        }

        public PropEnumeration Find(PropIdEnumeration enumerationId)
        {
            if (enumerationId == null)
            {
                throw new ArgumentNullException(nameof(enumerationId));
            }
            // The enumeration ID resolves through FindEnumeration.
            return FindEnumeration(enumerationId.PropName);
        }

        public PropString Find(PropIdString stringId)
        {
            if (stringId == null)
            {
                throw new ArgumentNullException(nameof(stringId));
            }
            // The string ID resolves through FindString.
            return FindString(stringId.PropName);
        }

        public PropRegister Find(PropIdRegister registerId)
        {
            if (registerId == null)
            {
                throw new ArgumentNullException(nameof(registerId));
            }
            // The register ID resolves through FindRegister.
            return FindRegister(registerId.PropName);
        }


        /// <summary>
        /// Find the Property object identified by the PropIdCommand identifier. The returned PropCommand object allows to call the command.
        /// </summary>
        /// <param name="commandId">the PropIdCommand identifying the command, e.g. PropId.ACQUISITION_START</param>
        public bool TryFind(PropIdCommand commandId, out PropCommand prop)
        {
            // A null id sets prop to null and returns false. Otherwise the lookup is
            // TryFindCommand with the stored name.
            if (commandId == null)
            {
                prop = null;
                return false;
            }
            return TryFindCommand(commandId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup. The out value comes straight from TryFindInteger.
        /// </summary>
        public bool TryFind(PropIdInteger integerId, out PropInteger prop)
        {
            if (integerId == null)
            {
                prop = null;
                return false;
            }
            return TryFindInteger(integerId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup through TryFindFloat.
        /// </summary>
        public bool TryFind(PropIdFloat floatId, out PropFloat prop)
        {
            if (floatId == null)
            {
                prop = null;
                return false;
            }
            return TryFindFloat(floatId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup through TryFindBoolean.
        /// </summary>
        public bool TryFind(PropIdBoolean booleanId, out PropBoolean prop)
        {
            if (booleanId == null)
            {
                prop = null;
                return false;
            }
            return TryFindBoolean(booleanId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup through TryFindEnumeration.
        /// </summary>
        public bool TryFind(PropIdEnumeration enumerationId, out PropEnumeration prop)
        {
            if (enumerationId == null)
            {
                prop = null;
                return false;
            }
            return TryFindEnumeration(enumerationId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup through TryFindString.
        /// </summary>
        public bool TryFind(PropIdString stringId, out PropString prop)
        {
            if (stringId == null)
            {
                prop = null;
                return false;
            }
            return TryFindString(stringId.PropName, out prop);
        }

        /// <summary>
        /// Typed non-throwing lookup through TryFindRegister.
        /// </summary>
        public bool TryFind(PropIdRegister registerId, out PropRegister prop)
        {
            if (registerId == null)
            {
                prop = null;
                return false;
            }
            return TryFindRegister(registerId.PropName, out prop);
        }


        /// <summary>
        /// The typed indexers resolve through Find. map[id] therefore returns the strongly typed
        /// wrapper and throws on a null id or a failed lookup.
        /// </summary>
        public PropCommand this[PropIdCommand commandId]
        {
            get {
                return Find(commandId);
            }
        }

        public PropInteger this[PropIdInteger integerId]
        {
            get {
                return Find(integerId);
            }
        }

        public PropFloat this[PropIdFloat floatId]
        {
            get {
                return Find(floatId);
            }
        }

        public PropBoolean this[PropIdBoolean booleanId]
        {
            get {
                return Find(booleanId);
            }
        }

        public PropEnumeration this[PropIdEnumeration enumerationId]
        {
            get {
                return Find(enumerationId);
            }
        }

        public PropString this[PropIdString stringId]
        {
            get {
                return Find(stringId);
            }
        }

        public PropRegister this[PropIdRegister registerId]
        {
            get {
                return Find(registerId);
            }
        }

        public IEnumerable<Property> All
        {
            get
            {
                // Lists the map's properties by handing the map handle and PropmapGetAll to
                // Property.GetList. The native listing and the wrapping happen there.
                return Property.GetList(Handle, NativeInterface.PropmapGetAll);
            }
        }

        public byte[] Serialize()
        {
            // arr and arrHandle are captured by the allocator lambda. After the native call they
            // record whether the allocator ran and which array it produced.
            GCHandle? arrHandle = null;
            byte[] arr = null;
            // The native side asks for memory through this callback. Example: a request with sz =
            // 1024 creates a 1024-byte array, pins it and returns its address, so the native code
            // writes directly into the array that Serialize returns.
            var allocator = new NativeInterface.SerializationAllocator((ulong sz) =>
            {
                arr = new byte[sz];
                arrHandle = GCHandle.Alloc(arr, GCHandleType.Pinned);
                return arrHandle.Value.AddrOfPinnedObject();
            });
            IntPtr data;
            ulong len;
            // The pin is released only after the native call has finished writing, and also when
            // serialization fails after the allocator ran; freeing it earlier would let the array
            // move while the native side still used its address.
            try
            {
                if (!NativeInterface.PropmapSerializeToMemory(Handle, allocator, out data, out len))
                {
                    IC4Exception.ThrowLastError(null);
                }
            }
            finally
            {
                arrHandle?.Free();
            }
            // Free does not reset the nullable, so HasValue still tells whether the allocator was
            // called. A successful call that never allocated is reported as an Internal error.
            if (!arrHandle.HasValue)
            {
                throw new IC4Exception(ErrorCode.Internal, "Unexpected !arrHandle.HasValue");
            }
            if (arr == null)
            {
                throw new IC4Exception(ErrorCode.Internal, "Unexpected arr == null");
            }
            // The returned array has exactly the length the allocator was asked for.
            return arr;
        }


        public void Serialize(System.IO.Stream strm)
        {
            if (strm == null)
            {
                throw new ArgumentNullException(nameof(strm));
            }
            // The whole serialized blob is produced in memory first, then written with a single
            // Write call at the stream's current position. The stream is neither flushed nor
            // closed here.
            var data = Serialize();
            strm.Write(data, 0, data.Length);
        }

        public void Serialize(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            // The file variant lets PropmapSerializeToFileX write the file itself, without a
            // managed buffer.
            if (!NativeInterface.PropmapSerializeToFileX(Handle, fileName))
            {
                IC4Exception.ThrowLastError(null);
            }
        }

        public void DeSerialize(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // The array is pinned so its address stays fixed while PropmapDeserializeFromMemory
            // reads data.Length bytes. The finally releases the pin on both success and failure.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (!NativeInterface.PropmapDeserializeFromMemory(Handle, handle.AddrOfPinnedObject(), (ulong)data.Length))
                {
                    IC4Exception.ThrowLastError(null);
                }
            }
            finally
            {
                handle.Free();
            }

        }

        public void DeSerialize(System.IO.Stream strm)
        {
            if (strm == null)
            {
                throw new ArgumentNullException(nameof(strm));
            }
            // Reads from the current position to the end; CopyTo repeats Read until it returns 0.
            var data = new System.IO.MemoryStream();
            strm.CopyTo(data);
            // ToArray copies the buffered bytes into an array of exactly the data's length. The
            // byte-array overload then pins that array.
            DeSerialize(data.ToArray());
        }

        public void DeSerialize(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            // The file variant hands the path to PropmapDeserializeFromFileX.
            if (!NativeInterface.PropmapDeserializeFromFileX(Handle, fileName))
            {
                IC4Exception.ThrowLastError(null);
            }

        }

    }

    /// Represents a floating-point property.
    public class PropFloat : Property
    {
        /// <summary>
        /// Float wrapper over a native property handle. Value and the range getters go through the
        /// base-class GetValue/SetValue helpers, while TryGetValue and TrySetValue return the
        /// native bool without any exception path of their own.
        /// </summary>
        internal PropFloat(IntPtr handle) : base(handle)
        {
        }

        public PropertyIncrementMode IncrementMode
        {
            get
            {
                // The native result is cast straight to PropertyIncrementMode, with no check that
                // it names a defined member.
                return (PropertyIncrementMode)NativeInterface.PropFloatGetIncMode(Handle);
            }
        }

        public Double Increment
        {
            get
            {
                // Increment, Minimum, Maximum and Value all read through the generic GetValue
                // helper, each with its own native getter.
                return GetValue<Double>(Handle, NativeInterface.PropFloatGetInc);
            }
        }

        public Double Minimum
        {
            get
            {
                return GetValue<Double>(Handle, NativeInterface.PropFloatGetMin);
            }
        }

        public Double Maximum
        {
            get
            {
                return GetValue<Double>(Handle, NativeInterface.PropFloatGetMax);
            }
        }

        public Double Value
        {
            get
            {
                return GetValue<Double>(Handle, NativeInterface.PropFloatGetValue);
            }
            set
            {
                // The setter passes the new value with PropFloatSetValue to the base helper. Error
                // handling is left to that helper.
                SetValue<Double>(Handle, value, NativeInterface.PropFloatSetValue);
            }
        }

        public DisplayNotation DisplayNotation
        {
            get
            {
                // Cast directly from the native result without validation, like IncrementMode.
                return (DisplayNotation)NativeInterface.PropFloatGetDisplayNotation(Handle);
            }
        }

        public FloatRepresentation Representation
        {
            get
            {
                // Cast directly from the native result without validation.
                return (FloatRepresentation)NativeInterface.PropFloatGetRepresentation(Handle);
            }
        }

        public String Unit
        {
            get
            {
                // The unit text is fetched through StringHelper.Get with the native unit getter.
                return StringHelper.Get(Handle, NativeInterface.PropFloatGetUnit);
            }
        }

        public Int64 DisplayPrecision
        {
            get
            {
                // Returned as the native value, with no success flag to check.
                return NativeInterface.PropFloatGetDisplayPrecision(Handle);
            }
        }

        public IReadOnlyList<Double> ValidValueSet
        {
            get
            {
                // Two-phase read. The first call passes a null array and ct 0 so that ct is set,
                // and the second fills an array of exactly that size. If ct becomes 3, a double[3]
                // is allocated and passed with ct 3.
                ulong ct = 0;
                if (!NativeInterface.PropFloatGetValidValueSet(Handle, null, ref ct))
                {
                    IC4Exception.ThrowLastError(null);
                }
                var arr = new double[ct];
                if (!NativeInterface.PropFloatGetValidValueSet(Handle, arr, ref ct))
                {
                    IC4Exception.ThrowLastError(null);
                }
                // The filled array itself is returned as the IReadOnlyList.
                return arr;
            }
        }

        public bool TryGetValue(out Double val)
        {
            // Non-throwing read. On false, val holds whatever the native call left in it.
            return NativeInterface.PropFloatGetValue(Handle, out val);
        }

        public bool TrySetValue(Double val)
        {
            // Non-throwing write. The native bool is returned unchanged.
            return NativeInterface.PropFloatSetValue(Handle, val);
        }

    }

    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdInteger
    {
        /// <summary>
        /// PropName is the only state of an ID. It is set once by the internal constructor and used
        /// by PropertyMap as the lookup key.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        /// <summary>
        /// Internal constructor, so IDs of this type are created only inside the library.
        /// </summary>
        internal PropIdInteger(String propName)
        {
            this.PropName = propName;
        }

        /// <summary>
        /// ToString returns the property name, which makes an ID print as the name it looks up.
        /// </summary>
        public override String ToString()
        {
            return PropName;
        }
    }

    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdFloat
    {
        /// <summary>
        /// Same shape as PropIdInteger. The type only selects which PropertyMap overloads accept
        /// it.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdFloat(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }


    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdCommand
    {
        /// <summary>
        /// Command ID. Holds the name that ExecuteCommand and FindCommand pass on.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdCommand(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }


    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdEnumeration
    {
        /// <summary>
        /// Enumeration ID. Its name is used for numeric, bool, string and PixelFormat access in
        /// PropertyMap.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdEnumeration(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }


    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdBoolean
    {
        /// <summary>
        /// Boolean ID. Its name is used by the bool, Int64 and string accessors.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdBoolean(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }

    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdString
    {
        /// <summary>
        /// String ID. Its name is used by the UTF-8 string setter and the buffered string getter.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdString(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }

    /// <summary>
    /// Objects of this type hold an ID to refer to a property in a PropertyMap.
    /// </summary>
    public class PropIdRegister
    {
        /// <summary>
        /// Register ID. Its name is used by FindRegister and TryFindRegister.
        /// </summary>
        internal String PropName
        {
            get; private set;
        }

        internal PropIdRegister(String propName)
        {
            this.PropName = propName;
        }

        public override String ToString()
        {
            return PropName;
        }
    }

    /// <summary>
    /// Represents a integer property.
    /// </summary>
    public class PropInteger : Property
    {
        /// <summary>
        /// Integer wrapper. It follows the same split as PropFloat: base helpers for the
        /// properties, and direct native calls for the Try methods.
        /// </summary>
        internal PropInteger(IntPtr handle) : base(handle)
        {
        }


        /// <summary>
        /// For an integer property, sets the one passed as argument (mandatory) to the value of the property.
        /// </summary>
        public bool TryGetValue(out Int64 val)
        {
            return NativeInterface.PropIntegerGetValue(Handle, out val);
        }

        /// <summary>
        /// Sets an integer property value. If the property is locked, the call will fail and will return false.
        /// </summary>
        public bool TrySetValue(Int64 val)
        {
            return NativeInterface.PropIntegerSetValue(Handle, val);
        }

        public Int64 Minimum
        {
            get
            {
                // Minimum, Maximum, Increment and Value read through the generic GetValue helper
                // with the matching integer getter.
                return GetValue<Int64>(Handle, NativeInterface.PropIntegerGetMin);
            }
        }

        public Int64 Maximum
        {
            get
            {
                return GetValue<Int64>(Handle, NativeInterface.PropIntegerGetMax);
            }
        }

        public Int64 Value
        {
            get
            {
                return GetValue<Int64>(Handle, NativeInterface.PropIntegerGetValue);
            }
            set
            {
                // The setter passes the value with PropIntegerSetValue to the base helper.
                SetValue<Int64>(Handle, value, NativeInterface.PropIntegerSetValue);
            }
        }

        public IntRepresentation Representation
        {
            get
            {
                // Cast directly from the native result to IntRepresentation without validation.
                return (IntRepresentation)NativeInterface.PropIntegerGetRepresentation(Handle);
            }
        }

        public String Unit
        {
            get
            {
                // The unit text is fetched through StringHelper.Get.
                return StringHelper.Get(Handle, NativeInterface.PropIntegerGetUnit);
            }
        }

        public PropertyIncrementMode IncrementMode
        {
            get
            {
                // Cast directly from the native result to PropertyIncrementMode without
                // validation.
                return (PropertyIncrementMode)NativeInterface.PropIntegerGetIncMode(Handle);
            }
        }

        public Int64 Increment
        {
            get
            {
                return GetValue<Int64>(Handle, NativeInterface.PropIntegerGetInc);
            }
        }

        public IReadOnlyList<Int64> ValidValueSet
        {
            get
            {
                // Same two-phase pattern as PropFloat.ValidValueSet. The count is queried with a
                // null array, then an Int64 array of that size is filled.
                ulong ct = 0;
                if (!NativeInterface.PropIntegerGetValidValueSet(Handle, null, ref ct))
                {
                    IC4Exception.ThrowLastError(null);
                }
                var arr = new Int64[ct];
                if (!NativeInterface.PropIntegerGetValidValueSet(Handle, arr, ref ct))
                {
                    IC4Exception.ThrowLastError(null);
                }
                return arr;
            }
        }

    }


    /// <summary>
    /// Represents a register property. This type of property allows direct read and write access to device Registers.
    /// </summary>
    public class PropRegister : Property
    {
        /// <summary>
        /// Register wrapper. It exposes the register's size and its raw bytes.
        /// </summary>
        internal PropRegister(IntPtr handle) : base(handle)
        {
        }

        public ulong Size
        {
            get
            {
                // Size is queried from the native side on every access.
                return GetValue<ulong>(Handle, NativeInterface.PropRegisterGetSize);
            }
        }

        public unsafe IReadOnlyList<Byte> Value
        {
            get
            {
                // Each read queries Size and allocates that many bytes. A 4-byte register yields a
                // new byte[4] on every get.
                var value = new Byte[Size];
                // fixed pins the array for the duration of PropRegisterGetValue, so the pointer
                // stays valid while the native code writes into it.
                fixed (Byte* buffer = value)
                {
                    if (!NativeInterface.PropRegisterGetValue(Handle, (IntPtr)buffer, (ulong)value.Length))
                    {
                        IC4Exception.ThrowLastError(null);
                    }
                }
                return value;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                // ToArray copies the list into a new array that fixed can pin. For an empty list,
                // fixed yields a null pointer, which is passed together with a length of 0.
                fixed (Byte* buffer = value.ToArray())
                {
                    // The length passed is the caller's Count, not the register's Size.
                    if (!NativeInterface.PropRegisterSetValue(Handle, (IntPtr)buffer, (ulong)value.Count))
                    {
                        IC4Exception.ThrowLastError(null);
                    }
                }
            }
        }

    }
}
