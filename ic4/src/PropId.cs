/*
 * Holds one static, read-only identifier for each standard device feature, built once from the
 * feature's name string. The identifier type follows the kind of value the feature carries: float
 * for gain and exposure time, enumeration for the auto, mode, selector and source features, and
 * command for the software trigger.
 */
namespace ic4
{
    /// <summary>
    /// Identifiers of the standard device features.
    /// </summary>
    public static class PropId
    {
        public static readonly PropIdEnumeration PixelFormat = new PropIdEnumeration("PixelFormat");
        public static readonly PropIdFloat Gain = new PropIdFloat("Gain");
        public static readonly PropIdEnumeration GainAuto = new PropIdEnumeration("GainAuto");
        public static readonly PropIdFloat ExposureTime = new PropIdFloat("ExposureTime");
        public static readonly PropIdEnumeration ExposureAuto = new PropIdEnumeration("ExposureAuto");
        public static readonly PropIdEnumeration ExposureTimeMode = new PropIdEnumeration("ExposureTimeMode");
        public static readonly PropIdEnumeration ExposureTimeSelector = new PropIdEnumeration("ExposureTimeSelector");
        public static readonly PropIdEnumeration TriggerMode = new PropIdEnumeration("TriggerMode");
        public static readonly PropIdEnumeration TriggerSelector = new PropIdEnumeration("TriggerSelector");
        public static readonly PropIdEnumeration TriggerSource = new PropIdEnumeration("TriggerSource");
        /// <summary>
        /// The only command-typed identifier in the list.
        /// </summary>
        public static readonly PropIdCommand TriggerSoftware = new PropIdCommand("TriggerSoftware");
    }
}
