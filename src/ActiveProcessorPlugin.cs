using HSUtils;
using System;
using System.Reflection;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Injected plugin wrapper for executing processor API methods.
    /// </summary>
    public class ActiveProcessorPlugin : ISCardProcessorPlugin
    {
        /// <summary>
        /// private member 
        /// </summary>
        private ProcessorMethods _methods;
        /// <summary>
        /// private member 
        /// </summary>
        private AppDomain _domainInstance;
        /// <summary>
        /// private member 
        /// </summary>
        private SCardProcessorPluginFlags _pluginFlags;
        /// <summary>
        /// private member 
        /// </summary>
        private object _guard = new object();
        /// <summary>
        /// private member 
        /// </summary>
        private string _assemblyDLLPath = string.Empty;
        /// <summary>
        /// private member 
        /// </summary>
        private string _className = string.Empty;

        /// <summary>
        /// Constructor for this object - Public access
        /// </summary>
        /// <param name="pluginFlags"></param>
        /// <param name="assemblyDLLPath"></param>
        /// <param name="className"></param>
        /// <param name="domainInstance"></param>
        /// <param name="methods"></param>
        /// <exception cref="CommonException"></exception>
        public ActiveProcessorPlugin(SCardProcessorPluginFlags pluginFlags,
                                     string assemblyDLLPath,
                                     string className,
                                     AppDomain domainInstance,
                                     ProcessorMethods methods)
        {
            // All four inputs are required. The flags are taken as given, so None is accepted.
            if (string.IsNullOrWhiteSpace(assemblyDLLPath) ||
                string.IsNullOrWhiteSpace(className) ||
                domainInstance == null ||
                methods == null)
            {
                throw new CommonException($"One or more calling arguments to the constructor is invalid", CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT);
            }


            // The domain is stored so that UnLoadProcessorPlugin can unload it through
            // DomainInstance.
            this._pluginFlags = pluginFlags;
            this._domainInstance = domainInstance;
            this._assemblyDLLPath = assemblyDLLPath;
            this._className = className;
            // The MethodInfo objects are static entry points, so every Invoke below passes null as
            // its target.
            this._methods = methods;
        }

        /// <summary>
        /// Property returns the_domain_instance_
        /// </summary>
        public AppDomain DomainInstance { get { return _domainInstance; } }
        /// <summary>
        /// Property returns _assembly_DLL_path_
        /// </summary>
        public string AssemblyDLLPath { get { return _assemblyDLLPath; } }

        /// <summary>
        /// Property returns _class_name_
        /// </summary>
        public string ClassName { get { return _className; } }

        /// <summary>
        /// Property returns _plugin_flags_
        /// </summary>
        public SCardProcessorPluginFlags PluginFlags { get { return _pluginFlags; } }

        /// <summary>
        /// Method SetupProcessor. Execute injected setup processor entry for class
        /// </summary>
        /// <param name="initializeArguments"></param>
        /// <returns></returns>
        public CommonReturnCode SetupProcessor(System.Collections.Generic.Dictionary<string, string> initializeArguments)
        {
            CommonReturnCode returnCode = CommonReturnCode.CommonReturnCode_SUCCESS;

            // Calls on one plugin are serialized through _guard, so entry points in one domain
            // never run at the same time through this wrapper.
            lock (_guard)
            {
                // The cast to CommonReturnCode assumes the invoked entry point returns that enum.
                // Any other return type throws InvalidCastException here.
                returnCode = (CommonReturnCode)this._methods.SetupProcessor.Invoke(null, new object[] { initializeArguments, this._pluginFlags });
            }

            return returnCode;
        }

        /// <summary>
        /// Method GetProcessorInstance.  Execute injected GetProcessorInstance entry of class
        /// </summary>
        /// <param name="instanceArguments"></param>
        /// <param name="initObj"></param>
        /// <returns></returns>
        public object GetProcessorInstance(System.Collections.Generic.Dictionary<string, string> instanceArguments, Object initObj)
        {
            object instanceObj = null;

            // The result comes straight from the plugin. Null is passed back to the caller
            // unchanged.
            lock (_guard)
            {
                instanceObj = this._methods.GetInstance.Invoke(null, new object[] { instanceArguments, initObj });
            }

            return instanceObj;
        }

        /// <summary>
        /// Method ReleaseProcessorInstance. Execute injected ReleaseProcessorInstance entry of class
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public CommonReturnCode ReleaseProcessorInstance(ref object instance)
        {
            CommonReturnCode returnCode = CommonReturnCode.CommonReturnCode_SUCCESS;
            // This call does not take _guard, so it can overlap with the locked entry points.
            returnCode = (CommonReturnCode)this._methods.ReleaseInstance.Invoke(null, new object[] { instance });

            // The caller's reference is cleared after the release call, even when the release
            // returns a failure code.
            instance = null;
            return returnCode;
        }

        /// <summary>
        /// Method TearDownProcessor. Execute injected TearDownProcessor entry of class
        /// </summary>
        /// <returns></returns>
        public CommonReturnCode TearDownProcessor()
        {
            CommonReturnCode returnCode = CommonReturnCode.CommonReturnCode_SUCCESS;

            lock (_guard)
            {
                // Teardown takes no arguments, so null is passed for both the target and the
                // parameter list.
                returnCode = (CommonReturnCode)this._methods.TearDownProcessor.Invoke(null, null);
            }

            return returnCode;
        }
    }


    /// <summary>
    /// Class for processor setup methods - Injected into the plugin object
    /// </summary>
    public class ProcessorMethods : IProcessorMethods
    {
        /// <summary>
        /// Property returns or sets the set_up_processor MethodInfo
        /// </summary>
        public MethodInfo SetupProcessor { get; set; }
        /// <summary>
        /// Property returns or sets the get_instance MethodInfo
        /// </summary>
        public MethodInfo GetInstance { get; set; }
        /// <summary>
        /// Property returns or sets the release_instance MethodInfo
        /// </summary>
        public MethodInfo ReleaseInstance { get; set; }
        /// <summary>
        /// Property returns or sets the tearDown_processor MethodInfo
        /// </summary>
        public MethodInfo TearDownProcessor { get; set; }
    }
}
