using HSSmartCardProcessor;
using HSUtils;
using System;
using System.Collections.Generic;

namespace HSSmartCardProcessorExample
{
    /// <summary>
    /// Class SamplePlugin. A processor plugin with the four entry points that LoadProcessorPlugin looks for
    /// </summary>
    public class SamplePlugin
    {
        /// <summary>
        /// Method SetupProcessor. Reports the hosting flags of this plugin
        /// </summary>
        /// <param name="initializeArguments"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, ref SCardProcessorPluginFlags flags)
        {
            flags = SCardProcessorPluginFlags.AllocatedInstance;
            return CommonReturnCode.CommonReturnCode_SUCCESS;
        }

        /// <summary>
        /// Method GetProcessorInstance. Allocates a processor instance named by the arguments
        /// </summary>
        /// <param name="instanceArguments"></param>
        /// <param name="initObj"></param>
        /// <returns></returns>
        public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
        {
            return $"sample processor {instanceArguments["name"]}";
        }

        /// <summary>
        /// Method ReleaseProcessorInstance. Releases a processor instance
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static CommonReturnCode ReleaseProcessorInstance(object instance)
        {
            return instance == null ? CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT : CommonReturnCode.CommonReturnCode_SUCCESS;
        }

        /// <summary>
        /// Method TearDownProcessor. Tears the processor down
        /// </summary>
        /// <returns></returns>
        public static CommonReturnCode TearDownProcessor()
        {
            return CommonReturnCode.CommonReturnCode_SUCCESS;
        }
    }

    /// <summary>
    /// Class Program. Loads a processor plugin, uses two instances of it and unloads it
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Method Main. Takes no arguments to load SamplePlugin, or a plugin DLL path and its full class name
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            string assemblyDLLPath = args.Length == 2 ? args[0] : typeof(SamplePlugin).Assembly.Location;
            string className = args.Length == 2 ? args[1] : typeof(SamplePlugin).FullName;

            CommonReturnCode result = HSSCardProcessorPluginUtilities.LoadProcessorPlugin(assemblyDLLPath, "ExamplePluginDomain", className,
                                                                                         new Dictionary<string, string>(), out ISCardProcessorPlugin plugin);
            Console.WriteLine($"LoadProcessorPlugin: {result} (flags {plugin?.PluginFlags})");

            if (result != CommonReturnCode.CommonReturnCode_SUCCESS)
            {
                return 1;
            }

            Console.WriteLine($"SetupProcessor: {plugin.SetupProcessor(new Dictionary<string, string>())}");

            var instances = new object[2];

            for (int i = 0; i < instances.Length; i++)
            {
                instances[i] = plugin.GetProcessorInstance(new Dictionary<string, string> { { "name", (i + 1).ToString() } }, null);
                Console.WriteLine($"GetProcessorInstance {i + 1}: {(instances[i] != null ? CommonReturnCode.CommonReturnCode_SUCCESS : CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT)} ({instances[i]})");
            }

            for (int i = 0; i < instances.Length; i++)
            {
                Console.WriteLine($"ReleaseProcessorInstance {i + 1}: {plugin.ReleaseProcessorInstance(ref instances[i])}");
            }

            Console.WriteLine($"TearDownProcessor: {plugin.TearDownProcessor()}");
            Console.WriteLine($"UnLoadProcessorPlugin: {HSSCardProcessorPluginUtilities.UnLoadProcessorPlugin(ref plugin)}");
            return 0;
        }
    }
}
