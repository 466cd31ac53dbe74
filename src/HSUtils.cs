using NLog;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HSUtils
{
    /// <summary>
    /// Enumeration CommonReturnCode. Result codes shared by the library's methods.
    /// </summary>
    public enum CommonReturnCode
    {
        /// <summary>
        /// The call succeeded
        /// </summary>
        CommonReturnCode_SUCCESS = 0,
        /// <summary>
        /// The call failed for a reason no other code names
        /// </summary>
        CommonReturnCode_EC_GENERAL_FAILURE,
        /// <summary>
        /// One or more inputs are invalid
        /// </summary>
        CommonReturnCode_EC_INVALID_INPUT,
        /// <summary>
        /// One or more outputs are invalid
        /// </summary>
        CommonReturnCode_EC_INVALID_OUTPUT,
        /// <summary>
        /// A required method is not implemented
        /// </summary>
        CommonReturnCode_EC_NOT_IMPLEMENTED
    }

    /// <summary>
    /// Class CommonException. An exception that carries a CommonReturnCode.
    /// </summary>
    public class CommonException : Exception
    {
        /// <summary>
        /// Constructor for this object - Public access
        /// </summary>
        /// <param name="message"></param>
        /// <param name="code"></param>
        public CommonException(string message, CommonReturnCode code) : base(message)
        {
            this.returnCode = code;
        }

        /// <summary>
        /// Property returns the return code carried by this exception
        /// </summary>
        public CommonReturnCode returnCode { get; }
    }

    /// <summary>
    /// Class Utilities. Helpers for loading assemblies into application domains.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Property returns the name of the method that reads it
        /// </summary>
        public static string __FUNCTION__
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new StackFrame(1).GetMethod().Name; }
        }

        /// <summary>
        /// Method LoadAssemblyIntoAppDomainAndGetAssociatedClassType. Creates an application domain, loads the
        /// assembly into it and returns the class type, loaded from the same file into the calling domain
        /// </summary>
        /// <param name="assemblyDLLPath"></param>
        /// <param name="domainName"></param>
        /// <param name="fullClassName"></param>
        /// <param name="classType"></param>
        /// <param name="createdDomain"></param>
        /// <returns></returns>
        public static CommonReturnCode LoadAssemblyIntoAppDomainAndGetAssociatedClassType(string assemblyDLLPath,
                                                                                         string domainName,
                                                                                         string fullClassName,
                                                                                         out Type classType,
                                                                                         out AppDomain createdDomain)
        {
            classType = null;
            createdDomain = null;
            AppDomain domain = null;

            try
            {
                domain = AppDomain.CreateDomain(domainName);

                var loader = (AssemblyLoader)domain.CreateInstanceFromAndUnwrap(typeof(AssemblyLoader).Assembly.Location,
                                                                                typeof(AssemblyLoader).FullName);
                loader.LoadClassType(assemblyDLLPath, fullClassName);

                // Loading by path lets the calling domain use a plugin that lies outside its own folder
                classType = Assembly.LoadFrom(assemblyDLLPath).GetType(fullClassName, true);
                createdDomain = domain;
            }
            catch (Exception excep)
            {
                if (domain != null)
                {
                    UnloadAssemblyAppDomain(domain);
                }

                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {excep.Message}.");
                return CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE;
            }

            return CommonReturnCode.CommonReturnCode_SUCCESS;
        }

        /// <summary>
        /// Method UnloadAssemblyAppDomain. Unloads an application domain and the assemblies loaded into it
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public static CommonReturnCode UnloadAssemblyAppDomain(AppDomain domain)
        {
            try
            {
                AppDomain.Unload(domain);
            }
            catch (Exception excep)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {excep.Message}.");
                return CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE;
            }

            return CommonReturnCode.CommonReturnCode_SUCCESS;
        }

        /// <summary>
        /// Class AssemblyLoader. Created inside the new application domain to load the assembly there
        /// </summary>
        private sealed class AssemblyLoader : MarshalByRefObject
        {
            /// <summary>
            /// Method LoadClassType. Loads the assembly into this domain and checks that it holds the class
            /// </summary>
            /// <param name="assemblyDLLPath"></param>
            /// <param name="fullClassName"></param>
            public void LoadClassType(string assemblyDLLPath, string fullClassName)
            {
                Assembly.LoadFrom(assemblyDLLPath).GetType(fullClassName, true);
            }
        }
    }
}
