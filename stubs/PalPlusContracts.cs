// Stand-in for the PAL Plus driver: the public types and members that the instrument manager
// calls. The classes behind them simulate one instrument in-process (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Ctc.Palplus.Integration.Driver.Controls;
using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Modules;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Ctc.Palplus.PalPlusObjects.Specialized.PalSystem;

namespace Ctc.Palplus.PalPlusObjects.Specialized.PalSystem
{
    public enum PALRobotType
    {
        ACTS,
        CTSxt
    }
}

namespace Ctc.Palplus.Integration.Driver
{
    public enum PalPlusDriverState
    {
        Stopped,
        Disconnected,
        Idle,
        Running,
        Paused
    }

    public enum PalPlusNotificationEvent
    {
        SignalInjected
    }

    public enum ClientRole
    {
        GC1,
        GC2
    }

    public enum ErrorReactionMode
    {
        ExternallyDecided,
        TerminateJob,
        RetryOperation
    }

    public enum PalPlusLockType
    {
        AccessCollection,
        AccessSequence
    }

    public enum PalPlusAccessMode
    {
        Exclusive,
        Shared
    }

    public interface IDriverServices
    {
        T GetService<T>() where T : class;
    }

    public interface IPalPlusDriver
    {
        event EventHandler<NotificationEventArgs> NotificationReceived;

        IDriverServices Services { get; }
        PalPlusDriverState DriverStatus { get; }
        string StatusMessageText { get; }

        void Startup(IPEndPoint endPoint);
        void Shutdown();
    }

    public interface IRemoteService
    {
        bool AutoReconnect { get; set; }
        bool IsConnected { get; }

        bool CheckAvailability(string address, ClientRole role);
        void Connect(string address, ClientRole role, string clientName);
        void Disconnect();
    }

    public interface ISystemInformation
    {
        string AutosamplerTypeInformation { get; }
        string AutosamplerProductVersion { get; }
        string AutosamplerSoftwareVersion { get; }
        string DriverVersion { get; }
        PALRobotType RobotType { get; }
    }

    public interface IPalPlusConfigurationService
    {
        ISystemInformation SystemInformation { get; }
        UserControls UserControls { get; }

        IEnumerable<IModule> QueryModules(string typeName);
        IEnumerable<IModule> QueryModules(IParameterDefinition parameterDefinition);
        List<ISamplePosition> GetVialRange();
        ISamplePosition GetVial(string location);
        IEnumerable<string> GetTrayContainerNames();
        IEnumerable<ITray> GetTraysForContainerName(string containerName);
    }

    public interface IPalPlusSchedulerService
    {
        event EventHandler<JobEventArgs> JobUpdated;

        bool IsLocked { get; }

        void SetConfiguration(SchedulerConfiguration configuration);
        void LoadMethodOrScript(Stream script, string name);
        void RemoveMethod(string name);
        IEnumerable<string> GetMethodNames();
        IMethodDefinition GetMethodDefinition(string name);
        IMethodDefinition GetMethodDefinition(string name, string fileName);
        void SetMethodParameters(string name, ParameterCollection parameters);
        IEnumerable<IValidationMessage> ValidateMethodParameters(string name, ParameterCollection parameters);
        void QueueForRun(string methodName, string displayName, ParameterCollection sampleParameters);
        RunInfo StartRun(bool startPaused, object runTag);
        void AbortRun();
        bool Lock(PalPlusLockType lockType);
        bool Unlock();
        bool SetAccessMode(PalPlusAccessMode accessMode);
    }
}

namespace Ctc.Palplus.Integration.Driver.Entities
{
    public enum ParameterAttribute
    {
        Default,
        Minimum,
        Maximum
    }

    public interface ISamplePosition
    {
        int Index { get; }
        Uri TrayAddress { get; }
        string Location { get; }
    }

    public interface ITray : IModule
    {
    }

    public interface IParameterOption
    {
        string Name { get; }
        object Value { get; }
    }

    public interface IParameterDefinition
    {
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        string UnitSymbol { get; }
        Type ValueType { get; }
        object DefaultValue { get; }
        object MinValue { get; }
        object MaxValue { get; }
        IEnumerable<IParameterOption> ParameterOptions { get; }

        object GetValue(ParameterAttribute attribute, string unit);
    }

    public interface IMethodDefinition
    {
        string CycleName { get; }
        string ScriptVersion { get; }
        string Description { get; }
        IEnumerable<IParameterDefinition> MethodParameters { get; }
        IEnumerable<IParameterDefinition> SampleParameters { get; }
        ParameterCollection Metadata { get; }

        IParameterDefinition GetSampleParameter(string name);
    }

    public interface IValidationMessage
    {
        string Topic { get; }

        string GetMessage(string format);
    }
}

namespace Ctc.Palplus.Integration.Driver.Modules
{
    public interface IModule
    {
        string Name { get; }
        Uri Address { get; }
        string ModuleTypeName { get; }

        ParameterCollection GetParameters();
        bool IsType<T>();
        IModuleReference GetChildByName(string name);
    }

    public interface IModuleReference
    {
        string Name { get; }
        Uri Address { get; }
    }

    // Marker types: IModule.IsType<T>() is true when the module's Types hold typeof(T).Name.
    public interface IToolGas { }
    public interface IToolLiquid { }
    public interface IToolItex { }
    public class ToolSPME { }
    public class ToolSPME2 { }
    public class ToolSPMEArrow { }
    public class Injector { }
    public class OcInjector { }
    public class ArrowInjector { }
    public class StandardWashStation { }
    public class LargeVolumeWashStation { }
    public class FastWashStation { }
}

namespace Ctc.Palplus.Integration.Driver.Scheduled
{
    public enum JobState
    {
        Queued,
        Running,
        Finished
    }

    public enum PalPlusSampleResult
    {
        None,
        Success,
        Error,
        Aborted
    }

    public interface IJobInfo
    {
        string JobId { get; }
        JobState JobState { get; }
        PalPlusSampleResult JobResult { get; }
        bool HasCompleted { get; }
        bool HasError { get; }
        string ErrorMessage { get; }

        object RetrieveResult();
        string GetExecutionLog();
    }
}
