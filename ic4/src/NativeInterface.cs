/*
 * Declares the native entry points together with the structs, enums and callback delegates they
 * exchange by value, by ref or through function pointers. Wrapper classes such as Grabber,
 * ImageBuffer and DeviceInfo call these with the IntPtr handles they hold and turn a false
 * one-byte result into an exception through GetLastError. Structs use sequential layout, so their
 * field order is the native memory layout and must not be rearranged. Callback delegates use the
 * cdecl convention; the managed side must keep any delegate reachable for as long as native code
 * may call it after the call that passed it has returned.
 */
using ic4.Internal;
using System;
using System.Runtime.InteropServices;

namespace ic4
{
    /// <summary>
    /// P/Invoke declarations of the native core library. Each function is exported as ic4_ plus
    /// its name in snake case; strings returned by the library are owned by it and read through
    /// the string wrappers at the end.
    /// </summary>
    // ReSharper disable InconsistentNaming
    internal static class NativeInterface
    {
        /// <summary>
        /// Name without prefix or extension; DllImport probing completes it for the platform it
        /// runs on.
        /// </summary>
        private const string Lib = "ic4core";

        /// <summary>
        /// Filled by ImagebufferGetImageType, QueuesinkGetOutputImageType and
        /// SnapsinkGetOutputImageType and read by ImagebufferWrapMemory and VideowriterBeginFileX,
        /// always by ref; ImageType converts it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_IMAGE_TYPE
        {
            public int pixel_format;
            public uint width;
            public uint height;
        }

        /// <summary>
        /// Function pointers native code calls for buffer memory; a delegate stored in this struct
        /// is not kept alive by the marshaller after the call that passes the struct, so its owner
        /// must hold a reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_ALLOCATOR_CALLBACKS
        {
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void ReleaseDelegate(IntPtr context);
            /// <summary>
            /// Reports success as a one-byte bool and hands back buffer_ptr and user_data through
            /// out parameters; buffer_size and alignment arrive as ulong.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public delegate bool AllocateBufferDelegate(IntPtr context, ulong buffer_size, ulong alignment, out IntPtr buffer_ptr, out IntPtr user_data);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void FreeBufferDelegate(IntPtr context, IntPtr buffer_ptr, IntPtr user_data);

            public ReleaseDelegate release;
            public AllocateBufferDelegate allocate_buffer;
            public FreeBufferDelegate free_buffer;
        }

        /// <summary>
        /// Event callbacks of a queue sink; the same lifetime rule applies, since QueuesinkCreate
        /// receives them inside a struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_QUEUESINK_CALLBACKS
        {
            /// <summary>
            /// Receives the image type by ref and a minimum buffer count, and answers with a
            /// one-byte bool.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public delegate bool SinkConnectedDelegate(IntPtr sink, IntPtr context, ref IC4_IMAGE_TYPE image_type, ulong min_buffers_required);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void FramesQueuedDelegate(IntPtr sink, IntPtr context);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void SinkDisconnectedDelegate(IntPtr sink, IntPtr context);

            public SinkConnectedDelegate sink_connected;
            public FramesQueuedDelegate frames_queued;
            public SinkDisconnectedDelegate sink_disconnected;
        }

        /// <summary>
        /// pixel_formats points to num_pixel_formats entries; the callbacks and allocator are
        /// nested by value, so their sizes and order are part of this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_QUEUESINK_CONFIG
        {
            public IC4_QUEUESINK_CALLBACKS callbacks;
            public IntPtr pixel_formats;
            public ulong num_pixel_formats;
            public IC4_ALLOCATOR_CALLBACKS allocator;
            public ulong max_output_buffers;
        }

        /// <summary>
        /// Two queue lengths filled by ref through QueuesinkGetQueueSizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_QUEUESINK_QUEUE_SIZES
        {
            public ulong free_queue_length;
            public ulong output_queue_length;
        }

        /// <summary>
        /// Explicit values because SinkGetMode returns this enum and SinkSetMode takes it as the
        /// native integer; INVALID is -1, outside the other two.
        /// </summary>
        public enum IC4_SINK_MODE
        {
            IC4_SINK_MODE_RUN = 0,
            IC4_SINK_MODE_PAUSE = 1,
            IC4_SINK_MODE_INVALID = -1,
        }

        public enum IC4_SNAPSINK_ALLOCATION_STRATEGY
        {
            IC4_SNAPSINK_ALLOCATION_STRATEGY_DEFAULT = 0,
            IC4_SNAPSINK_ALLOCATION_STRATEGY_CUSTOM = 1,
        }

        /// <summary>
        /// Configuration passed by ref to SnapsinkCreate: the allocation strategy, four buffer
        /// counts, a pixel format array with its count and an allocator block, in this exact order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_SNAPSINK_CONFIG
        {
            public IC4_SNAPSINK_ALLOCATION_STRATEGY strategy;
            public ulong num_buffers_alloc_on_connect;
            public ulong num_buffers_allocation_threshold;
            public ulong num_buffers_free_threshold;
            public ulong num_buffers_max;
            public IntPtr pixel_formats;
            public ulong num_pixel_formats;
            public IC4_ALLOCATOR_CALLBACKS allocator;
        }

        /// <summary>
        /// Nine unsigned counters grouped by stage: device, transform and sink.
        /// Grabber.StreamStatistics passes a zeroed instance by ref and converts it with
        /// StreamStatistics.FromNative.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IC4_STREAM_STATS_V2
        {
            public ulong device_delivered;
            public ulong device_transmission_error;
            public ulong device_transform_underrun;
            public ulong device_underrun;
            public ulong transform_delivered;
            public ulong transform_underrun;
            public ulong sink_delivered;
            public ulong sink_underrun;
            public ulong sink_ignored;
        }

        /// <summary>
        /// Container and codec choice for VideowriterCreate, H264 as 0 and H265 as 1.
        /// </summary>
        public enum IC4_VIDEO_WRITER_TYPE
        {
            IC4_VIDEO_WRITER_MP4_H264 = 0,
            IC4_VIDEO_WRITER_MP4_H265 = 1,
        }

        /// <summary>
        /// Native code calls it with a byte count and writes the serialized data to the returned
        /// pointer; Grabber.DeviceSaveState answers with the address of a pinned managed array. It
        /// is only needed during the call that receives it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr SerializationAllocator(ulong size);

        /// <summary>
        /// Release callback for ImagebufferWrapMemory; unlike SerializationAllocator it runs after
        /// that call has returned, which is why ImageBuffer.FromMemory keeps it in a GCHandle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ReleaseMemoryDelegate(IntPtr ptr, ulong buffer_size, IntPtr user_ptr);

        // Library and errors
        [DllImport(Lib, EntryPoint = "ic4_init_library")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitLibrary();
        /// <summary>
        /// Fills an ErrorCode and a message pointer; IC4Exception.ThrowLastError turns the pointer
        /// into a string with StringHelper.PtrToStringUTF8 and does not free it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_get_last_error")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetLastError(out ErrorCode code, out IntPtr message);

        // Image buffers
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_unref")]
        public static extern void ImagebufferUnref(IntPtr buffer);
        /// <summary>
        /// The caller's struct is overwritten only as far as the native side fills it;
        /// ImageBuffer.ImageType converts it only after the flag says success.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_get_image_type")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ImagebufferGetImageType(IntPtr buffer, ref IC4_IMAGE_TYPE image_type);
        /// <summary>
        /// This and the next two return their value directly with no success flag, so ImageBuffer
        /// has no error to check for them.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_get_ptr")]
        public static extern IntPtr ImagebufferGetPtr(IntPtr buffer);
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_get_pitch")]
        public static extern long ImagebufferGetPitch(IntPtr buffer);
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_get_buffer_size")]
        public static extern ulong ImagebufferGetBufferSize(IntPtr buffer);
        /// <summary>
        /// The memory at data is not copied by this declaration; on_release is marshalled as a
        /// function pointer and the user pointer is passed through as given, IntPtr.Zero in
        /// FromMemory.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_wrap_memory")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ImagebufferWrapMemory(out IntPtr buffer, IntPtr data, ulong buffer_size, long pitch, ref IC4_IMAGE_TYPE image_type, ReleaseMemoryDelegate on_release, IntPtr on_release_user_ptr);
        /// <summary>
        /// Source comes first, destination second; flags is ImageBuffer.CopyOptions cast to uint.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_copy")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ImagebufferCopy(IntPtr source, IntPtr destination, uint flags);
        /// <summary>
        /// The path is a managed string marshalled with DllImport's default character set, and the
        /// last argument travels as a one-byte bool.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_imagebuffer_save_as_bmp_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ImagebufferSaveAsBmpX(IntPtr buffer, string path, [MarshalAs(UnmanagedType.U1)] bool store_bayer_raw_data_as_monochrome);

        // Properties
        [DllImport(Lib, EntryPoint = "ic4_prop_unref")]
        public static extern void PropUnref(IntPtr prop);
        /// <summary>
        /// Returns the property type as the enum directly rather than through a success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_get_type")]
        public static extern PropertyType PropGetType(IntPtr prop);
        /// <summary>
        /// Here and in the next two declarations the one-byte result is the property state itself,
        /// with no separate success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_is_available")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIsAvailable(IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_prop_is_locked")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIsLocked(IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_prop_is_readonly")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIsReadonly(IntPtr prop);

        [DllImport(Lib, EntryPoint = "ic4_proplist_unref")]
        public static extern void ProplistUnref(IntPtr list);
        /// <summary>
        /// ProplistSize reports the number of entries and ProplistAt reads one by index, each
        /// returning a success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_proplist_size")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ProplistSize(IntPtr list, out ulong size);
        [DllImport(Lib, EntryPoint = "ic4_proplist_at")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool ProplistAt(IntPtr list, ulong index, out IntPtr prop);

        /// <summary>
        /// Value, minimum, maximum and increment of an integer property come back through out
        /// parameters as long.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerGetValue(IntPtr prop, out long value);
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_set_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerSetValue(IntPtr prop, long value);
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_min")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerGetMin(IntPtr prop, out long value);
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_max")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerGetMax(IntPtr prop, out long value);
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_inc")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerGetInc(IntPtr prop, out long value);
        /// <summary>
        /// Increment mode and representation come back as plain ints, left for the caller to
        /// interpret.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_inc_mode")]
        public static extern int PropIntegerGetIncMode(IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_representation")]
        public static extern int PropIntegerGetRepresentation(IntPtr prop);
        /// <summary>
        /// The [In, Out] array is copied to native memory and back, and count is passed by ref so
        /// the native side can read and change it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_valid_value_set")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropIntegerGetValidValueSet(IntPtr prop, [In, Out] long[] values, ref ulong count);
        /// <summary>
        /// Private because it returns a library-owned string pointer; PropIntegerGetUnit at the end
        /// converts it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_integer_get_unit")]
        private static extern IntPtr ic4_prop_integer_get_unit(IntPtr prop);

        /// <summary>
        /// The float accessors mirror the integer ones with double in place of long.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatGetValue(IntPtr prop, out double value);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_set_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatSetValue(IntPtr prop, double value);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_min")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatGetMin(IntPtr prop, out double value);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_max")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatGetMax(IntPtr prop, out double value);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_inc")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatGetInc(IntPtr prop, out double value);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_inc_mode")]
        public static extern int PropFloatGetIncMode(IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_representation")]
        public static extern int PropFloatGetRepresentation(IntPtr prop);
        /// <summary>
        /// Notation comes back as a plain int and precision as a long, both without a success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_display_notation")]
        public static extern int PropFloatGetDisplayNotation(IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_display_precision")]
        public static extern long PropFloatGetDisplayPrecision(IntPtr prop);
        /// <summary>
        /// Same array and ref count pattern as the integer valid value set, with doubles.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_valid_value_set")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropFloatGetValidValueSet(IntPtr prop, [In, Out] double[] values, ref ulong count);
        /// <summary>
        /// Reached through PropFloatGetUnit, which converts the pointer.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_float_get_unit")]
        private static extern IntPtr ic4_prop_float_get_unit(IntPtr prop);

        /// <summary>
        /// The caller supplies raw memory and its length by ref; the native side reads and may
        /// change length.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_string_get_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropStringGetValue(IntPtr prop, IntPtr buffer, ref ulong length);
        /// <summary>
        /// Takes raw bytes and a length rather than a managed string, so the bytes are written
        /// exactly as the caller prepared them.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_string_set_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropStringSetValue(IntPtr prop, IntPtr buffer, ulong length);
        /// <summary>
        /// Maximum string length comes back through an out ulong.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_string_get_max_len")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropStringGetMaxLen(IntPtr prop, out ulong max_length);

        /// <summary>
        /// Register properties move raw bytes: the size comes first, then reads and writes pass a
        /// buffer with its length.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_prop_register_get_size")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropRegisterGetSize(IntPtr prop, out ulong size);
        [DllImport(Lib, EntryPoint = "ic4_prop_register_get_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropRegisterGetValue(IntPtr prop, IntPtr buffer, ulong length);
        [DllImport(Lib, EntryPoint = "ic4_prop_register_set_value")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropRegisterSetValue(IntPtr prop, IntPtr buffer, ulong length);

        // Property maps
        [DllImport(Lib, EntryPoint = "ic4_propmap_unref")]
        public static extern void PropmapUnref(IntPtr map);
        /// <summary>
        /// Property maps look up properties by name; the name is a managed string marshalled with
        /// the default character set.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_execute_command")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapExecuteCommand(IntPtr map, string name);
        [DllImport(Lib, EntryPoint = "ic4_propmap_get_value_int64")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapGetValueInt64(IntPtr map, string name, out long value);
        [DllImport(Lib, EntryPoint = "ic4_propmap_get_value_double")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapGetValueDouble(IntPtr map, string name, out double value);
        /// <summary>
        /// The out bool is marshalled as one byte like the success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_get_value_bool")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapGetValueBool(IntPtr map, string name, [MarshalAs(UnmanagedType.U1)] out bool value);
        /// <summary>
        /// Uses the same caller-supplied buffer and ref length as PropStringGetValue, addressed by
        /// name.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_get_value_string")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapGetValueString(IntPtr map, string name, IntPtr buffer, ref ulong length);
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_int64")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueInt64(IntPtr map, string name, long value);
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_double")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueDouble(IntPtr map, string name, double value);
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_bool")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueBool(IntPtr map, string name, [MarshalAs(UnmanagedType.U1)] bool value);
        /// <summary>
        /// Unlike the name, the value is passed as a raw pointer prepared by the caller.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_string")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueString(IntPtr map, string name, IntPtr value);
        /// <summary>
        /// Sets the named property to its minimum, and the next declaration to its maximum, without
        /// passing a value.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_minimum")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueMinimum(IntPtr map, string name);
        [DllImport(Lib, EntryPoint = "ic4_propmap_set_value_maximum")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSetValueMaximum(IntPtr map, string name);
        /// <summary>
        /// The untyped lookup and the typed variants below all return a property handle through an
        /// out IntPtr.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_find")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFind(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_command")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindCommand(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_integer")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindInteger(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_float")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindFloat(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_boolean")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindBoolean(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_enumeration")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindEnumeration(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_string")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindString(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_register")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindRegister(IntPtr map, string name, out IntPtr prop);
        [DllImport(Lib, EntryPoint = "ic4_propmap_find_category")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapFindCategory(IntPtr map, string name, out IntPtr prop);
        /// <summary>
        /// Returns one list handle, the kind of handle ProplistSize and ProplistAt take.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_get_all")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapGetAll(IntPtr map, out IntPtr list);
        /// <summary>
        /// Takes a map handle and a buffer handle.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_connect_chunkdata")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapConnectChunkdata(IntPtr map, IntPtr buffer);
        /// <summary>
        /// Same allocator callback pattern as GrabberDeviceSaveState, with data and size returned
        /// through out parameters.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_serialize_to_memory")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSerializeToMemory(IntPtr map, SerializationAllocator alloc, out IntPtr data, out ulong data_size);
        /// <summary>
        /// Takes a pointer and a size, so a caller passing a managed array must pin it first, as
        /// Grabber.DeviceOpenFromState does.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_deserialize_from_memory")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapDeserializeFromMemory(IntPtr map, IntPtr data, ulong data_size);
        /// <summary>
        /// Path-based variants of serialize and deserialize with managed string paths.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_propmap_serialize_to_file_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapSerializeToFileX(IntPtr map, string path);
        [DllImport(Lib, EntryPoint = "ic4_propmap_deserialize_from_file_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PropmapDeserializeFromFileX(IntPtr map, string path);

        // Sinks
        [DllImport(Lib, EntryPoint = "ic4_sink_unref")]
        public static extern void SinkUnref(IntPtr sink);
        /// <summary>
        /// The one-byte result is the answer itself, not a success flag.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_sink_is_attached")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SinkIsAttached(IntPtr sink);
        /// <summary>
        /// Returns the mode directly; IC4_SINK_MODE_INVALID is the enum's value outside run and
        /// pause.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_sink_get_mode")]
        public static extern IC4_SINK_MODE SinkGetMode(IntPtr sink);
        [DllImport(Lib, EntryPoint = "ic4_sink_set_mode")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SinkSetMode(IntPtr sink, IC4_SINK_MODE mode);

        /// <summary>
        /// The config is passed by ref, and every callback and allocator delegate inside it has to
        /// stay reachable for as long as the sink can call them.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_queuesink_create")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkCreate(out IntPtr sink, ref IC4_QUEUESINK_CONFIG config);
        /// <summary>
        /// The buffer count is a ulong.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_queuesink_alloc_and_queue_buffers")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkAllocAndQueueBuffers(IntPtr sink, ulong num_buffers);
        /// <summary>
        /// Hands out a buffer handle through an out IntPtr.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_queuesink_pop_output_buffer")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkPopOutputBuffer(IntPtr sink, out IntPtr buffer);
        /// <summary>
        /// Two one-byte bools: the success flag and the out answer.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_queuesink_is_cancel_requested")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkIsCancelRequested(IntPtr sink, [MarshalAs(UnmanagedType.U1)] out bool cancel_requested);
        /// <summary>
        /// The structs for queue sizes and output image type are filled by ref.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_queuesink_get_queue_sizes")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkGetQueueSizes(IntPtr sink, ref IC4_QUEUESINK_QUEUE_SIZES sizes);
        [DllImport(Lib, EntryPoint = "ic4_queuesink_get_output_image_type")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool QueuesinkGetOutputImageType(IntPtr sink, ref IC4_IMAGE_TYPE image_type);

        /// <summary>
        /// Passes IC4_SNAPSINK_CONFIG by ref, like QueuesinkCreate does with its config.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_snapsink_create")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SnapsinkCreate(out IntPtr sink, ref IC4_SNAPSINK_CONFIG config);
        [DllImport(Lib, EntryPoint = "ic4_snapsink_get_output_image_type")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SnapsinkGetOutputImageType(IntPtr sink, ref IC4_IMAGE_TYPE image_type);
        /// <summary>
        /// Timeout in milliseconds as a long; the buffer handle comes back through an out IntPtr.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_snapsink_snap_single")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SnapsinkSnapSingle(IntPtr sink, out IntPtr buffer, long timeout_ms);
        /// <summary>
        /// Returns a ulong rather than a success flag; [Out] copies the handles native code wrote
        /// into buffers back after the call.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_snapsink_snap_sequence")]
        public static extern ulong SnapsinkSnapSequence(IntPtr sink, [Out] IntPtr[] buffers, ulong count, long timeout_ms);

        // Grabber and device
        [DllImport(Lib, EntryPoint = "ic4_grabber_create")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberCreate(out IntPtr grabber);
        /// <summary>
        /// The release function Grabber's constructor hands to its base.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_unref")]
        public static extern void GrabberUnref(IntPtr grabber);
        /// <summary>
        /// The one-byte result of this and GrabberIsStreaming is the answer, so Grabber returns it
        /// without any error check.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_is_device_valid")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberIsDeviceValid(IntPtr grabber);
        [DllImport(Lib, EntryPoint = "ic4_grabber_is_streaming")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberIsStreaming(IntPtr grabber);
        /// <summary>
        /// The out handle is what Grabber.DeviceInfo wraps.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_get_device")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberGetDevice(IntPtr grabber, out IntPtr device_info);
        /// <summary>
        /// The out handle is what Grabber.DevicePropertyMap wraps in a new PropertyMap.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_get_property_map")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceGetPropertyMap(IntPtr grabber, out IntPtr map);
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_close")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceClose(IntPtr grabber);
        /// <summary>
        /// Takes a pointer and a size; Grabber pins its byte array around this call.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_open_from_state")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceOpenFromState(IntPtr grabber, IntPtr data, ulong data_size);
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_open_from_state_file_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceOpenFromStateFileX(IntPtr grabber, string path);
        /// <summary>
        /// The allocator delegate is only needed during this call, so the local in
        /// Grabber.DeviceSaveState is enough to keep it alive.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_save_state")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceSaveState(IntPtr grabber, SerializationAllocator alloc, out IntPtr data, out ulong data_size);
        [DllImport(Lib, EntryPoint = "ic4_grabber_device_save_state_to_file_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberDeviceSaveStateToFileX(IntPtr grabber, string path);
        /// <summary>
        /// The display argument is a raw handle; Grabber.StreamSetup passes IntPtr.Zero for it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_stream_setup")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberStreamSetup(IntPtr grabber, IntPtr sink, IntPtr display, [MarshalAs(UnmanagedType.U1)] bool start_acquisition);
        [DllImport(Lib, EntryPoint = "ic4_grabber_stream_stop")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberStreamStop(IntPtr grabber);
        /// <summary>
        /// Fills the caller's zeroed stats struct by ref.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_grabber_get_stream_stats")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GrabberGetStreamStats(IntPtr grabber, ref IC4_STREAM_STATS_V2 stats);

        /// <summary>
        /// The release function DeviceInfo's constructor hands to its base.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_devinfo_unref")]
        public static extern void DevinfoUnref(IntPtr device_info);
        /// <summary>
        /// Private string-pointer sources for DevinfoGetModelName and DevinfoGetUniqueName below.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_devinfo_get_model_name")]
        private static extern IntPtr ic4_devinfo_get_model_name(IntPtr device_info);
        [DllImport(Lib, EntryPoint = "ic4_devinfo_get_unique_name")]
        private static extern IntPtr ic4_devinfo_get_unique_name(IntPtr device_info);

        // Video writer
        [DllImport(Lib, EntryPoint = "ic4_videowriter_create")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterCreate(IC4_VIDEO_WRITER_TYPE type, out IntPtr writer);
        /// <summary>
        /// Releases a video writer handle from VideowriterCreate.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_videowriter_unref")]
        public static extern void VideowriterUnref(IntPtr writer);
        /// <summary>
        /// The path is a managed string, the image type goes by ref and the frame rate as a double.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_videowriter_begin_file_x")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterBeginFileX(IntPtr writer, string path, ref IC4_IMAGE_TYPE image_type, double frame_rate);
        [DllImport(Lib, EntryPoint = "ic4_videowriter_finish_file")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterFinishFile(IntPtr writer);
        [DllImport(Lib, EntryPoint = "ic4_videowriter_add_frame")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterAddFrame(IntPtr writer, IntPtr buffer);
        [DllImport(Lib, EntryPoint = "ic4_videowriter_add_frame_copy")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterAddFrameCopy(IntPtr writer, IntPtr buffer);
        /// <summary>
        /// Returns a property map handle for the writer, like the grabber's device property map.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ic4_videowriter_get_property_map")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool VideowriterGetPropertyMap(IntPtr writer, out IntPtr map);

        // Strings owned by the library, converted without freeing them
        public static string PropIntegerGetUnit(IntPtr prop) => StringHelper.PtrToStringUTF8(ic4_prop_integer_get_unit(prop));
        /// <summary>
        /// Each wrapper converts the returned pointer with StringHelper.PtrToStringUTF8.
        /// </summary>
        public static string PropFloatGetUnit(IntPtr prop) => StringHelper.PtrToStringUTF8(ic4_prop_float_get_unit(prop));
        /// <summary>
        /// DeviceInfo passes these wrappers as method groups to StringHelper.Get together with its
        /// handle.
        /// </summary>
        public static string DevinfoGetModelName(IntPtr device_info) => StringHelper.PtrToStringUTF8(ic4_devinfo_get_model_name(device_info));
        public static string DevinfoGetUniqueName(IntPtr device_info) => StringHelper.PtrToStringUTF8(ic4_devinfo_get_unique_name(device_info));
    }
}
