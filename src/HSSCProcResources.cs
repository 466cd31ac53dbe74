namespace HSSmartCardProcessor
{
    /// <summary>
    /// Class HSSCProcResources. Entry point names and messages used when loading a processor plugin
    /// </summary>
    public static class HSSCProcResources
    {
        /// <summary>
        /// Name of the plugin's setup entry point
        /// </summary>
        public const string PROCESSOR_SETUPPROCESSOR = "SetupProcessor";
        /// <summary>
        /// Name of the plugin's get instance entry point
        /// </summary>
        public const string PROCESSOR_GETINSTANCE = "GetProcessorInstance";
        /// <summary>
        /// Name of the plugin's release instance entry point
        /// </summary>
        public const string PROCESSOR_RELEASEINSTANCE = "ReleaseProcessorInstance";
        /// <summary>
        /// Name of the plugin's teardown entry point
        /// </summary>
        public const string PROCESSOR_TEARDOWNPROCESSOR = "TearDownProcessor";
        /// <summary>
        /// Message for a class without the setup entry point; {0} is the class name
        /// </summary>
        public const string FAILED_TO_LOCATE_SETUPPROCESSOR = "Failed to locate public static method SetupProcessor in class '{0}'";
        /// <summary>
        /// Message for a class without the get instance entry point; {0} is the class name
        /// </summary>
        public const string FAILED_TO_LOCATE_GETPROCESSORINSTANCE = "Failed to locate public static method GetProcessorInstance in class '{0}'";
        /// <summary>
        /// Message for a class without the release instance entry point; {0} is the class name
        /// </summary>
        public const string FAILED_TO_LOCATE_RELEASEPROCESSORINSTANCE = "Failed to locate public static method ReleaseProcessorInstance in class '{0}'";
        /// <summary>
        /// Message for a class without the teardown entry point; {0} is the class name
        /// </summary>
        public const string FAILED_TO_LOCATE_TEARDOWNPROCESSOR = "Failed to locate public static method TearDownProcessor in class '{0}'";
        /// <summary>
        /// Message for a setup entry point that returned a failure code; {0} is the class name
        /// </summary>
        public const string SETUPPROCESSOR_FAILED = "SetupProcessor failed for class '{0}'";
    }
}
