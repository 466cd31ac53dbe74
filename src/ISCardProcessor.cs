using HSUtils;
using System;
using System.Collections.Generic;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Enumeration SCardProcessorFlags. Processor (per instance) API behaviors.
    /// </summary>
    [Flags]
    public enum SCardProcessorFlags
    {
        /// <summary>
        /// Represents no flags applied - default
        /// </summary>
        None = 0
    }

    /// <summary>
    /// Interface ISCardProcessor. Defines a base interface for implementing smratcard processor objects
    /// </summary>
    public interface ISCardProcessor
    {
        /// <summary>
        /// Property returns or sets the parent_base_ object
        /// </summary>
        ISCardProcessorPlugin Parent { get; set; }

        /// <summary>
        /// Pproperty returns or sets the proc_flags_
        /// </summary>
        SCardProcessorFlags ProcessorFlags { get; set; }

        /// <summary>
        /// Method InitializeProcessor
        /// </summary>
        /// <param name="initArguments"></param>
        /// <returns></returns>
        CommonReturnCode InitializeProcessor(Dictionary<string, String> initArguments);

        /// <summary>
        /// Property returns _bInitialized_
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Property returns _bReadOnly_
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// Method UninitializeProcessor
        /// </summary>
        /// <returns></returns>
        CommonReturnCode UninitializeProcessor();

    }
}
