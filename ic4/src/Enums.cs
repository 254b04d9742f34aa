/*
 * Declares the value sets that the wrapper exchanges with the native library. Each member has an
 * explicit number, so casts in either direction keep their meaning. Several sets are declared out
 * of numeric order or with gaps, so compare members by value and never by declaration position.
 * LogTarget and VersionInfoFlags are bit flags meant to be combined with |. The sink constructors
 * cast PixelFormat members to int before marshalling them to native code.
 */
using System;

namespace ic4
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable UnusedMember.Global

    public enum DisplayNotation
    {
        Automatic = 0,
        Fixed = 1,
        Scientific = 2,
    }

    public enum DisplayRenderPosition
    {
        TopLeft = 0,
        Center = 1,
        StretchTopLeft = 2,
        StretchCenter = 3,
        Custom = 4,
    }

    public enum DisplayType
    {
        Default = 0,
        Win32OpenGL = 1,
    }

    /// <summary>
    /// The numbers are neither contiguous nor ascending. BufferTooSmall (50) is declared after
    /// values above 100, so a range test such as code &gt;= GenICamFeatureNotFound would miss it;
    /// test specific members instead.
    /// </summary>
    public enum ErrorCode
	{
        NoError = 0,
        Unknown = 1,
        Internal = 2,
        OutOfMemory = 4,
        LibraryNotInitialized = 5,
        DriverError = 6,
        InvalidParamVal = 7,
        ConversionNotSupported = 8,
        NoData = 9,
        GenICamFeatureNotFound = 101,
        GenICamDeviceError = 102,
        GenICamTypeMismatch = 103,
        GenICamAccessDenied = 106,
        GenICamNotImplemented = 107,
        GenICamValueError = 108,
        GenICamChunkDataNotConnected = 109,
        BufferTooSmall = 50,
        SnapAborted = 53,
        FileFailedToWriteData = 201,
        FileAccessDenied = 202,
        FilePathNotFound = 203,
        FileFailedToReadData = 204,
        DeviceInvalid = 13,
        DeviceNotFound = 16,
        DeviceError = 17,
        Ambiguous = 18,
        ParseError = 21,
        Timeout = 27,
        Incomplete = 34,
        SinkNotConnected = 38,
        ImageTypeMismatch = 39,
        SinkAlreadyAttached = 40,
        SinkConnectAborted = 41,
	}

    public enum FloatRepresentation
    {
        Linear = 0,
        Logarithmic = 1,
        PureNumber = 2,
    }

    public enum IntRepresentation
    {
        Linear = 0,
        Logarithmic = 1,
        Boolean = 2,
        PureNumber = 3,
        HexNumber = 4,
        IP4Address = 5,
        MacAddress = 6,
    }

    /// <summary>
    /// Off is 0, so a default-initialised LogLevel reads as Off.
    /// </summary>
    public enum LogLevel
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5,
    }

    /// <summary>
    /// Targets combine as bits: StdErr | File is 6, and None (0) selects no target at all.
    /// </summary>
    [Flags]
    public enum LogTarget
    {
        None = 0,
        StdOut = 1,
        StdErr = 2,
        File = 4,
        WinDebug = 8,
    }

	/// <summary>
	/// Values travel as 32-bit signed ints, and several members are negative, so never treat them
	/// as unsigned or as ordered. Unspecified (0) and Invalid (-1) are separate members.
	/// </summary>
	public enum PixelFormat
	{
		Unspecified = 0,
        Mono8 = 17301505,
        Mono10p = 17432646,
        Mono12p = 17563719,
        Mono16 = 17825799,
        BayerBG8 = 17301515,
        BayerBG10p = 17432658,
        BayerBG12p = 17563731,
        BayerBG16 = 17825841,
        BayerGB8 = 17301514,
        BayerGB10p = 17432660,
        BayerGB12p = 17563733,
        BayerGB16 = 17825840,
        BayerGR8 = 17301512,
        BayerGR10p = 17432662,
        BayerGR12p = 17563735,
        BayerGR16 = 17825838,
        BayerRG8 = 17301513,
        BayerRG10p = 17432664,
        BayerRG12p = 17563737,
        BayerRG16 = 17825839,
        BGRa8 = 35651607,
        BGRa16 = 37748817,
        BGR8 = 35127317,
        Mono12Packed = 17563654,
        BayerBG12Packed = 17563693,
        BayerGB12Packed = 17563692,
        BayerGR12Packed = 17563690,
        BayerRG12Packed = 17563691,
        YUV422_8 = 34603058,
        YCbCr422_8 = 34603067,
        YCbCr411_8 = 34340954,
        YCbCr411_8_CbYYCrYY = 34340924,
        PolarizedMono8 = -2130182134,
        PolarizedMono12p = -2129919989,
        PolarizedMono16 = -2129657844,
        PolarizedBayerBG8 = -2130182131,
        PolarizedBayerBG12p = -2129919986,
        PolarizedBayerBG16 = -2129657841,
        PolarizedMono12Packed = -2129919984,
        PolarizedBayerBG12Packed = -2129919983,
        PolarizedADIMono8 = -2111831808,
        PolarizedADIMono16 = -2109734655,
        PolarizedADIRGB8 = -2109734654,
        PolarizedADIRGB16 = -2105540349,
        PolarizedQuadMono8 = -2111831804,
        PolarizedQuadMono16 = -2109734651,
        PolarizedQuadBG8 = -2111831802,
        PolarizedQuadBG16 = -2109734649,
        AnyBayer8 = -2130116863,
        AnyBayer10p = -2129985791,
        AnyBayer12p = -2129854719,
        AnyBayer16 = -2129592575,
        Invalid = -1
    }

	public enum PngCompressionLevel
	{
        // ReSharper disable once UnusedMember.Global
        Auto = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Highest = 4
	}

    public enum PropertyIncrementMode
    {
        Increment = 0,
        ValueSet = 1,
        None = 2,
    }

	/// <summary>
	/// Members are declared alphabetically, not by number. Invalid is 0, so a default-initialised
	/// PropertyType reads as Invalid.
	/// </summary>
	public enum PropertyType
	{
        // ReSharper disable once UnusedMember.Global
        Boolean = 4,
        Category = 7,
        Command = 6,
        EnumEntry = 10,
        Enumeration = 3,
        Float = 2,
        Integer = 1,
        Invalid = 0,
        Port = 9,
        Register = 8,
        String = 5
	}

	/// <summary>
	/// Beginner is 0, so a default-initialised PropertyVisibility reads as Beginner.
	/// </summary>
	public enum PropertyVisibility
	{
        // ReSharper disable once UnusedMember.Global
        Beginner = 0,
        Expert = 1,
        Guru = 2,
        Invisible = 3
	}

    public enum StreamSetupOption
    {
        AcquisitionStart = 0,
        DeferAcquisitionStart = 1,
    }

	public enum TransportLayerType
    {
        // ReSharper disable once UnusedMember.Global
        Unknown = 0,
        GigEVision = 1,
        USB3Vision = 2
    }

    /// <summary>
    /// Driver (4) is declared after Plugins (8). All is its own bit (1), so All | IC4 | Driver is
    /// 7, and no member equals the union of all four bits, which would be 15.
    /// </summary>
    [Flags]
    public enum VersionInfoFlags
    {
        // ReSharper disable once UnusedMember.Global
        Default = 0,
        All = 1,
        IC4 = 2,
        Plugins = 8,
        Driver = 4
    }

    // ReSharper restore InconsistentNaming
}
