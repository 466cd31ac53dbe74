/*
 * Loads a smart card processor plugin from an assembly into a separate application domain and
 * unloads it again. LoadProcessorPlugin gets the class type from Utilities and finds its four
 * public static entry points by the names in HSSCProcResources. It runs the setup entry once and
 * reads back the flags it may have changed. It then wraps the four methods and the new domain in
 * an ActiveProcessorPlugin, which from then on owns that domain. UnLoadProcessorPlugin unloads
 * that domain and clears the caller's reference. Both methods turn exceptions into a
 * CommonReturnCode and log them instead of throwing.
 */
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Class HSSCardProcessorPluginUtilities. Implements utility functiosn for the hosting and loading of SCardProcessor objects
    /// </summary>
    public class HSSCardProcessorPluginUtilities
    {
        /// <summary>
        /// Method LoadProcessorPlugin. Instantiates and loads an smartcard processor plugin to the target app domain
        /// </summary>
        /// <param name="assemblyDLLPath"></param>
        /// <param name="domainName"></param>
        /// <param name="fullClassName"></param>
        /// <param name="initializeArguments"></param>
        /// <param name="outLoadedProcessorPlugin"></param>
        /// <returns></returns>
        static public CommonReturnCode LoadProcessorPlugin(string assemblyDLLPath,
                                                           string domainName,
                                                           string fullClassName,
                                                           Dictionary<string, string> initializeArguments,
                                                           out ISCardProcessorPlugin outLoadedProcessorPlugin)
        {
            // The catch block relies on this starting at success: a non-CommonException thrown
            // while it is still success becomes a general failure, otherwise the last code set
            // here is kept.
            CommonReturnCode result = CommonReturnCode.CommonReturnCode_SUCCESS;
            Type assemblyType = null;
            MethodInfo setupProcessorMethodInfo = null;
            MethodInfo getInstanceMethodInfo = null;
            MethodInfo tearDownMethodInfo = null;
            MethodInfo releaseInstanceMethodInfo = null;
            AppDomain createdDomain = null;

            // Stays null unless every step below succeeds, and the finally block copies it to the
            // out parameter, so on any failure the caller gets a null plugin together with a
            // non-success code.
            ISCardProcessorPlugin valueToReturn = null;

            try
            {
                // Only the path and class name are checked here; domainName is passed on to the
                // loader as it is.
                if (string.IsNullOrWhiteSpace(assemblyDLLPath) || string.IsNullOrWhiteSpace(fullClassName))
                {
                    throw new CommonException($"One ore more calling arguments is invalid",
                                              CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT);
                }

                //
                // Load the assembly into an application domain and get the class type
                //
                result = Utilities.LoadAssemblyIntoAppDomainAndGetAssociatedClassType(assemblyDLLPath, domainName, fullClassName, out assemblyType, out createdDomain);

                // The loader's own failure code is carried in the exception, so the catch block
                // returns it unchanged.
                if (result != CommonReturnCode.CommonReturnCode_SUCCESS)
                {
                    throw new CommonException($"LoadAssemblyIntoAppDomainAndGetAssociatedClassType Failed", result);
                }

                //
                // Locate setup processor method
                //
                setupProcessorMethodInfo = assemblyType.GetMethod(HSSCProcResources.PROCESSOR_SETUPPROCESSOR, BindingFlags.Public | BindingFlags.Static);

                // The lookup uses Public and Static only, so an instance method or a non-public
                // method with this name is not found and yields EC_NOT_IMPLEMENTED. All four entry
                // points must exist before setup is called.
                if (setupProcessorMethodInfo == null)
                {
                    throw new CommonException(string.Format(HSSCProcResources.FAILED_TO_LOCATE_SETUPPROCESSOR, fullClassName),
                                              CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED);
                }
                //
                // Locate get instance method
                //
                getInstanceMethodInfo = assemblyType.GetMethod(HSSCProcResources.PROCESSOR_GETINSTANCE, BindingFlags.Public | BindingFlags.Static);

                if (getInstanceMethodInfo == null)
                {
                    throw new CommonException(string.Format(HSSCProcResources.FAILED_TO_LOCATE_GETPROCESSORINSTANCE, fullClassName),
                                              CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED);
                }

                //
                // Locate release instance method
                //
                releaseInstanceMethodInfo = assemblyType.GetMethod(HSSCProcResources.PROCESSOR_RELEASEINSTANCE, BindingFlags.Public | BindingFlags.Static);

                if (releaseInstanceMethodInfo == null)
                {
                    throw new CommonException(string.Format(HSSCProcResources.FAILED_TO_LOCATE_RELEASEPROCESSORINSTANCE, fullClassName),
                                              CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED);
                }

                //
                // Locate teardown method
                //
                tearDownMethodInfo = assemblyType.GetMethod(HSSCProcResources.PROCESSOR_TEARDOWNPROCESSOR, BindingFlags.Public | BindingFlags.Static);

                if (tearDownMethodInfo == null)
                {
                    throw new CommonException(string.Format(HSSCProcResources.FAILED_TO_LOCATE_TEARDOWNPROCESSOR, fullClassName),
                                              CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED);
                }

                // Setup always starts from None; the plugin's flags come only from what setup
                // leaves in the argument array.
                SCardProcessorPluginFlags pluginFlags = SCardProcessorPluginFlags.None;
                // The array is kept in a variable because MethodInfo.Invoke writes ref and out
                // parameter values back into it; if setup takes the flags by value, element 1
                // still holds None afterwards.
                var setupArguments = new object[] { initializeArguments, pluginFlags };

                //
                // Perform processor-specific initialization tasks
                //
                result = (CommonReturnCode)setupProcessorMethodInfo.Invoke(null, setupArguments);

                // When setup reports failure, the plugin is not built and the catch block unloads
                // the domain without calling teardown.
                if (result != CommonReturnCode.CommonReturnCode_SUCCESS)
                {
                    throw new CommonException(string.Format(HSSCProcResources.SETUPPROCESSOR_FAILED, fullClassName), result);
                }

                //
                // Capture output data for horsepower to build injected helper interface
                //
                pluginFlags = (SCardProcessorPluginFlags)setupArguments[1];

                //
                // Create instance of injected helper methods encapsulator
                //
                var injectedObject = new ProcessorMethods()
                {
                    SetupProcessor = setupProcessorMethodInfo,
                    GetInstance = getInstanceMethodInfo,
                    ReleaseInstance = releaseInstanceMethodInfo,
                    TearDownProcessor = tearDownMethodInfo
                };

                // From here the plugin holds createdDomain, and UnLoadProcessorPlugin is the place
                // that releases it. The constructor throws INVALID_INPUT if the loader handed back
                // a null domain.
                valueToReturn = new ActiveProcessorPlugin(pluginFlags, assemblyDLLPath, fullClassName, createdDomain, injectedObject);

            }
            catch (Exception excep)
            {
                string exceptionInfo = string.Empty;


                // The type is compared exactly, so an exception derived from CommonException goes
                // through the general branch and its return code is not read.
                if (excep.GetType() == typeof(CommonException))
                {
                    result = (excep as CommonException).returnCode;

                    exceptionInfo = $"Common Exception occurred - {excep.Message}";

                }
                else
                {
                    // For example, if the setup entry itself throws, Invoke raises a
                    // TargetInvocationException while result is still success, so the method
                    // returns EC_GENERAL_FAILURE.
                    if (result == CommonReturnCode.CommonReturnCode_SUCCESS)
                    {
                        result = CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE;
                    }

                    exceptionInfo = $"Exception occurred - {excep.Message}.";
                }

                // No plugin took ownership of the created domain, so it is unloaded here.
                if (createdDomain != null)
                {
                    Utilities.UnloadAssemblyAppDomain(createdDomain);
                }

                // Logging happens only after the domain has been unloaded, and the
                // null-conditional call skips it when no logger is returned.
                LogManager.GetCurrentClassLogger()?.Error(exceptionInfo);
            }
            finally
            {
                // Runs on every path, so the out parameter is always assigned: the new plugin on
                // success and null otherwise.
                outLoadedProcessorPlugin = valueToReturn;
            }

            return result;
        }

        /// <summary>
        /// Method UnloadProcessorPlugin. Unloads a processor plugin.  Passing by reference to ensure no references outside of stack
        /// </summary>
        /// <param name="processorPlugin"></param>
        /// <returns></returns>
        public static CommonReturnCode UnLoadProcessorPlugin(ref ISCardProcessorPlugin processorPlugin)
        {
            CommonReturnCode result = CommonReturnCode.CommonReturnCode_SUCCESS;

            try
            {
                // A null plugin and a plugin with no domain both give EC_INVALID_OUTPUT, and the
                // caller's reference is still cleared in the finally block.
                if (processorPlugin == null)
                {
                    throw new CommonException($"intfInstance is invalid",
                                              CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT);
                }

                if (processorPlugin.DomainInstance == null)
                {
                    throw new CommonException($"Only assemblies loaded into app domains can be unloaded",
                                              CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT);
                }

                // An unloaded domain throws on FriendlyName, so the name is taken before the unload.
                string domainName = processorPlugin.DomainInstance.FriendlyName;

                // This is the only unload step; the plugin's teardown entry is not invoked here,
                // so any teardown has to be done through the plugin before this call.
                result = Utilities.UnloadAssemblyAppDomain(processorPlugin.DomainInstance);

                if (result != CommonReturnCode.CommonReturnCode_SUCCESS)
                {
                    throw new CommonException($"UnLoadAssemblyAppDomain failed",result);
                }

                // The info message is written only after the unload returned success.
                LogManager.GetCurrentClassLogger()?.Info($"Unloaded Application Domain '{domainName}' for Assembly $'{processorPlugin.AssemblyDLLPath}'");
            }
            catch (Exception excep)
            {
                string exceptionInfo = null;


                // Same rule as in LoadProcessorPlugin: only an exception of exactly type
                // CommonException keeps its own return code.
                if (excep.GetType() == typeof(CommonException))
                {
                    result = (excep as CommonException).returnCode;

                    exceptionInfo = $"{Utilities.__FUNCTION__} : Common Exception occurred - {excep.Message}";

                }
                else
                {
                    // Here result can only still be success if the exception came before or from
                    // the unload call itself, for example when reading FriendlyName throws.
                    if (result == CommonReturnCode.CommonReturnCode_SUCCESS)
                    {
                        result = CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE;
                    }

                    exceptionInfo = $"{Utilities.__FUNCTION__} : Exception occurred - {excep.Message}.";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionInfo);
            }
            finally
            {
                //
                // Set to null in finally block to help ensure no references outside of function
                //
                processorPlugin = null;
            }

            // The caller's reference has already been set to null on every path, so after a failed
            // unload it no longer holds the plugin and cannot retry with it.
            return result;
        }
    }
}
