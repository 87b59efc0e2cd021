/*
 * Disposable contract that takes native process handles through AddProcess.
 */
using System;

namespace WebSupergoo.TaskGarden.EnvironmentSpecific {
    interface IJobObject : IDisposable {
        void AddProcess(IntPtr procHandle);
    }
}
