/*
 * Tests drive HSSCardProcessorPluginUtilities.LoadProcessorPlugin and the ISCardProcessorPlugin it
 * returns against plugin classes compiled into this test assembly or into a temporary DLL.
 * RecordingPlugin keeps what each entry point receives in static fields and returns a settable
 * Result, so a test can check both the arguments passed in and the codes passed back. xUnit
 * creates a new ProcessorPluginTests for each test, so the constructor resets those statics first
 * and Dispose unloads any plugin still held. Each test loads through Load, which fills _plugin via
 * the out parameter.
 */
using HSUtils;
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace HSSmartCardProcessor.Tests
{
    /// <summary>
    /// Test plugin that records what its entry points receive
    /// </summary>
    public class RecordingPlugin
    {
        /// <summary>
        /// Static state shared by every test; the constructor resets it, so tests in this class
        /// must not run in parallel with each other.
        /// </summary>
        public static Dictionary<string, string> Arguments;
        public static object InitObj;
        public static object Created;
        public static object Released;
        public static CommonReturnCode Result;

        public static CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, ref SCardProcessorPluginFlags flags)
        {
            // A copy, so Assert.Equal at the load test compares contents, while
            // GetProcessorInstance stores the caller's own dictionary for Assert.Same.
            Arguments = new Dictionary<string, string>(initializeArguments);
            // Fixed non-default flags, so the load test can tell that PluginFlags came from this
            // setup call.
            flags = SCardProcessorPluginFlags.Singleton | SCardProcessorPluginFlags.ProcessorDeallocates;
            return Result;
        }

        public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
        {
            Arguments = instanceArguments;
            InitObj = initObj;
            // A fresh object on each call lets Assert.Same tell this instance apart from any
            // other.
            Created = new object();
            return Created;
        }

        public static CommonReturnCode ReleaseProcessorInstance(object instance)
        {
            // Recorded before the caller's reference is cleared, so the release test can compare
            // it with the original object.
            Released = instance;
            return Result;
        }

        public static CommonReturnCode TearDownProcessor()
        {
            // Returning the shared Result lets a test check that the plugin's code comes back
            // unchanged.
            return Result;
        }
    }

    /// <summary>
    /// Test plugin without a TearDownProcessor entry point
    /// </summary>
    public class IncompletePlugin
    {
        /// <summary>
        /// TearDownProcessor is left out on purpose, so the theory expects
        /// CommonReturnCode_EC_NOT_IMPLEMENTED for this class.
        /// </summary>
        public static CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, ref SCardProcessorPluginFlags flags) => CommonReturnCode.CommonReturnCode_SUCCESS;
        public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj) => null;
        public static CommonReturnCode ReleaseProcessorInstance(object instance) => CommonReturnCode.CommonReturnCode_SUCCESS;
    }

    public class ProcessorPluginTests : IDisposable
    {
        /// <summary>
        /// Prefix that turns a nested test class name into the full name the loader looks up;
        /// FolderPlugin has no namespace and is passed bare.
        /// </summary>
        private const string Namespace = "HSSmartCardProcessor.Tests.";
        private ISCardProcessorPlugin _plugin;

        public ProcessorPluginTests()
        {
            RecordingPlugin.Arguments = null;
            RecordingPlugin.InitObj = null;
            RecordingPlugin.Created = null;
            RecordingPlugin.Released = null;
            RecordingPlugin.Result = CommonReturnCode.CommonReturnCode_SUCCESS;
        }

        public void Dispose()
        {
            if (this._plugin != null)
            {
                // Passed by ref; a test that already unloaded leaves _plugin null, so unloading is
                // skipped here.
                HSSCardProcessorPluginUtilities.UnLoadProcessorPlugin(ref this._plugin);
            }
        }

        private CommonReturnCode Load(string className, Dictionary<string, string> arguments, string assemblyDLLPath = null)
        {
            // A null path falls back to this test assembly, which holds RecordingPlugin and
            // IncompletePlugin.
            return HSSCardProcessorPluginUtilities.LoadProcessorPlugin(assemblyDLLPath ?? typeof(RecordingPlugin).Assembly.Location,
                                                                      "TestPluginDomain", className, arguments, out this._plugin);
        }

        [Fact]
        public void LoadRunsSetupAndKeepsItsFlags()
        {
            var arguments = new Dictionary<string, string> { { "reader", "1" } };

            Assert.Equal(CommonReturnCode.CommonReturnCode_SUCCESS, Load(Namespace + nameof(RecordingPlugin), arguments));
            Assert.Equal(arguments, RecordingPlugin.Arguments);
            Assert.Equal(SCardProcessorPluginFlags.Singleton | SCardProcessorPluginFlags.ProcessorDeallocates, this._plugin.PluginFlags);
            Assert.Equal("TestPluginDomain", this._plugin.DomainInstance.FriendlyName);
        }

        /// <summary>
        /// Rows in order: blank path, blank class name, missing entry point, a failure code from
        /// setup passed back as is, setup throwing, and an unknown class.
        /// </summary>
        [Theory]
        [InlineData(" ", Namespace + nameof(RecordingPlugin), CommonReturnCode.CommonReturnCode_SUCCESS, false, CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT)]
        [InlineData(null, " ", CommonReturnCode.CommonReturnCode_SUCCESS, false, CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT)]
        [InlineData(null, Namespace + nameof(IncompletePlugin), CommonReturnCode.CommonReturnCode_SUCCESS, false, CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED)]
        [InlineData(null, Namespace + nameof(RecordingPlugin), CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT, false, CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT)]
        [InlineData(null, Namespace + nameof(RecordingPlugin), CommonReturnCode.CommonReturnCode_SUCCESS, true, CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE)]
        [InlineData(null, Namespace + "NoSuchPlugin", CommonReturnCode.CommonReturnCode_SUCCESS, false, CommonReturnCode.CommonReturnCode_EC_GENERAL_FAILURE)]
        public void LoadFailureGivesItsCodeAndNoPlugin(string assemblyDLLPath, string className, CommonReturnCode setupResult, bool setupThrows, CommonReturnCode expected)
        {
            // Set before Load because loading runs the plugin's SetupProcessor, as the load test
            // shows by reading Arguments.
            RecordingPlugin.Result = setupResult;

            // Setup throws on null arguments, as it copies them
            Assert.Equal(expected, Load(className, setupThrows ? null : new Dictionary<string, string>(), assemblyDLLPath));
            // On any failure the out plugin must stay null, which also keeps Dispose from
            // unloading anything.
            Assert.Null(this._plugin);
        }

        [Fact]
        public void LoadsPluginFromAFolderOfItsOwn()
        {
            // A GUID-named temp folder places the DLL outside the test folder, so loading by path
            // is what is tested.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters(new[] { typeof(CommonReturnCode).Assembly.Location }, Path.Combine(folder, "FolderPlugin.dll"));
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, @"
                using HSSmartCardProcessor; using HSUtils; using System.Collections.Generic;
                public static class FolderPlugin
                {
                    public static CommonReturnCode SetupProcessor(Dictionary<string, string> a, ref SCardProcessorPluginFlags f) { return CommonReturnCode.CommonReturnCode_SUCCESS; }
                    public static object GetProcessorInstance(Dictionary<string, string> a, object o) { return ""folder "" + o; }
                    public static CommonReturnCode ReleaseProcessorInstance(object i) { return CommonReturnCode.CommonReturnCode_SUCCESS; }
                    public static CommonReturnCode TearDownProcessor() { return CommonReturnCode.CommonReturnCode_SUCCESS; }
                }");
            Assert.Empty(compiled.Errors);

            // Null arguments are fine here because FolderPlugin's setup ignores them.
            Assert.Equal(CommonReturnCode.CommonReturnCode_SUCCESS, Load("FolderPlugin", null, compiled.PathToAssembly));
            // FolderPlugin joins "folder " with initObj, so passing 7 gives "folder 7" and shows
            // the call reached the folder-loaded code.
            Assert.Equal("folder 7", this._plugin.GetProcessorInstance(null, 7));
        }

        [Fact]
        public void SetupProcessorRunsThePluginsSetupAgain()
        {
            Load(Namespace + nameof(RecordingPlugin), new Dictionary<string, string>());
            var arguments = new Dictionary<string, string> { { "reader", "2" } };

            Assert.Equal(CommonReturnCode.CommonReturnCode_SUCCESS, this._plugin.SetupProcessor(arguments));
            Assert.Equal(arguments, RecordingPlugin.Arguments);

            // A second setup call returns whatever the plugin's setup returns, failures included.
            RecordingPlugin.Result = CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT;
            Assert.Equal(CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT, this._plugin.SetupProcessor(arguments));
        }

        [Fact]
        public void GetProcessorInstancePassesArgumentsAndReturnsThePluginsObject()
        {
            Load(Namespace + nameof(RecordingPlugin), new Dictionary<string, string>());
            var arguments = new Dictionary<string, string> { { "slot", "2" } };
            var initObj = new object();

            object instance = this._plugin.GetProcessorInstance(arguments, initObj);

            Assert.Same(arguments, RecordingPlugin.Arguments);
            Assert.Same(initObj, RecordingPlugin.InitObj);
            Assert.Same(RecordingPlugin.Created, instance);
        }

        [Fact]
        public void ReleaseProcessorInstanceHandsOverTheInstanceAndClearsTheReference()
        {
            Load(Namespace + nameof(RecordingPlugin), new Dictionary<string, string>());
            // Null arguments and initObj are accepted, since RecordingPlugin only stores them.
            object instance = this._plugin.GetProcessorInstance(null, null);
            object released = instance;
            // A failure code shows the caller's reference is cleared even when the plugin reports
            // failure.
            RecordingPlugin.Result = CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT;

            Assert.Equal(CommonReturnCode.CommonReturnCode_EC_INVALID_INPUT, this._plugin.ReleaseProcessorInstance(ref instance));
            Assert.Same(released, RecordingPlugin.Released);
            Assert.Null(instance);
        }

        [Fact]
        public void TearDownProcessorReturnsThePluginsCode()
        {
            Load(Namespace + nameof(RecordingPlugin), new Dictionary<string, string>());
            RecordingPlugin.Result = CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED;

            Assert.Equal(CommonReturnCode.CommonReturnCode_EC_NOT_IMPLEMENTED, this._plugin.TearDownProcessor());
        }

        [Fact]
        public void UnLoadProcessorPluginUnloadsTheDomainAndClearsTheReference()
        {
            Load(Namespace + nameof(RecordingPlugin), new Dictionary<string, string>());
            // Kept before unloading, because _plugin is null afterwards.
            AppDomain domain = this._plugin.DomainInstance;

            Assert.Equal(CommonReturnCode.CommonReturnCode_SUCCESS, HSSCardProcessorPluginUtilities.UnLoadProcessorPlugin(ref this._plugin));
            Assert.Null(this._plugin);
            // Reading a property of an unloaded AppDomain throws AppDomainUnloadedException, which
            // proves the domain was unloaded.
            Assert.Throws<AppDomainUnloadedException>(() => domain.FriendlyName);
            // A second unload with the now null reference gives
            // CommonReturnCode_EC_INVALID_OUTPUT.
            Assert.Equal(CommonReturnCode.CommonReturnCode_EC_INVALID_OUTPUT, HSSCardProcessorPluginUtilities.UnLoadProcessorPlugin(ref this._plugin));
        }
    }
}
