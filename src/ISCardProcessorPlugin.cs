using HSUtils;
using System;
using System.Collections.Generic;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Enumeration SCardProcessorPluginFlags. Processor plugin hosting behaviors.
    /// </summary>
    [Flags]
    public enum SCardProcessorPluginFlags
    {
        /// <summary>
        /// Represents no flags applied.
        /// </summary>
        None = 0,
        /// <summary>
        /// Represents there can be only one instance of this plugin per hosting application domain
        /// </summary>
        Singleton = 1 << 0,
        /// <summary>
        /// Represents that each instance of the plugin requested by horsepower are independently allocated from the
        /// processor's source code. Otherwise horsepower will intercept A allocation request and return the stored instance
        /// </summary>
        AllocatedInstance = 1 << 1,
        /// <summary>
        /// Represents that when an instance of the plugin is to be released, it is up to the source code to do the work. Otherwise
        /// horsepower will intercept a release request and return the stored instance.
        /// </summary>
        ProcessorDeallocates = 1 << 2
    }

    /// <summary>
    /// Interface ISCardProcessorPlugin. Interface that allows horsepower to host different smartcard processor plugins to manage API method invocation.
    /// </summary>
    public interface ISCardProcessorPlugin
    {
        /// <summary>
        /// Property returns _flags_
        /// </summary>
        SCardProcessorPluginFlags PluginFlags { get; }

        /// <summary>
        /// Property returns assembly app domain instance
        /// </summary>
        AppDomain DomainInstance { get; }

        /// <summary>
        /// Property returns assembly file path
        /// </summary>
        String AssemblyDLLPath { get; }

        /// <summary>
        /// Property returns assembly class name
        /// </summary>
        String ClassName { get; }

        /// <summary>
        /// Setup input arguments for the specific method call implementation.
        /// </summary>
        /// <param name="initializeArguments"></param>
        /// <returns></returns>
        CommonReturnCode SetupProcessor(Dictionary<string,string> initializeArguments);

        /// <summary>
        /// Method GetProcessorInstance
        /// </summary>
        /// <param name="instanceArguments"></param>
        /// <param name="initObj"></param>
        /// <returns></returns>
        object GetProcessorInstance(Dictionary<string,string> instanceArguments, Object initObj);

        /// <summary>
        /// Method ReleaseProcessorInstance
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        CommonReturnCode ReleaseProcessorInstance(ref object instance);

        /// <summary>
        /// Method TeatDownProcessor
        /// </summary>
        /// <returns></returns>
        CommonReturnCode TearDownProcessor();
    }
}
