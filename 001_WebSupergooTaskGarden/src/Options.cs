/*
 * Groups option enums. In Framework and Platform, Current is listed first, so it is their default
 * zero value; RunIn defaults to NewProcess.
 */
namespace WebSupergoo.TaskGarden {
    public enum Framework { Current, DotNet20, DotNet40 }

    enum InstanceStateCondition { None, Idle, AllWhenBecomeIdle, All }

    enum InterProcessCommunication { NamedPipe, StandardStreams }

    public enum LicenseType { Trial, Standard }

    enum LoadingStrategy { LoadFrom, LoadBytes }

    public enum Platform { Current, AnyCpu, x86, x64 }

    public enum RunIn { NewProcess, CurrentProcess }
}
