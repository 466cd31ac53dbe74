using System.Reflection;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Interface used to expose communication with plugin SCProcessor methods
    /// </summary>
    public interface IProcessorMethods
    {
        /// <summary>
        /// Property returns or sets the set_up_processor_ MethodInfo
        /// </summary>
        MethodInfo SetupProcessor { get; set; }
        /// <summary>
        /// Property returns or sets the get_instance_ MethodInfo
        /// </summary>
        MethodInfo GetInstance { get; set; }
        /// <summary>
        /// Property returns or sets the release_instance MethodInfo
        /// </summary>
        MethodInfo ReleaseInstance { get; set; }
        /// <summary>
        /// Property returns or sets the tear_down_processor MethodInfo
        /// </summary>
        MethodInfo TearDownProcessor { get; set; }
    };
}
