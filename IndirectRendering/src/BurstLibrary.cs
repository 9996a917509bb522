/*
 * Finds the platform's native Burst library beside the managed assembly and asks the Burst runtime
 * to load it. It then runs a one-element probe job to set JobsAreBursted. EnsureLoaded does this
 * only once, and failures are only logged, so callers read JobsAreBursted after it returns.
 */
using System.IO;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using IndirectRendering.Burst;

namespace IndirectRendering
{
    // IndirectRendering.Burst ships pre-built: load its native library by path
    // and check with a probe job whether jobs run Burst compiled.
    static class BurstLibrary
    {
        static bool _initialized;

        internal static bool JobsAreBursted { get; private set; }

        internal static void EnsureLoaded()
        {
            if (_initialized) return;
            // Set before any work so that a failed load or probe is not retried on later calls.
            _initialized = true;

            var file = Application.platform is RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxServer
                ? "IndirectRendering.Burst_linux_x86_64.so"
                : "IndirectRendering.Burst_win_x86_64.dll";
            var directory = Path.GetDirectoryName(typeof(BurstLibrary).Assembly.Location);
            // With no directory, File.Exists checks the bare file name relative to the current
            // working directory.
            var path = string.IsNullOrEmpty(directory) ? file : Path.Combine(directory, file);

            if (!File.Exists(path))
                Debug.LogWarning("IndirectRendering: missing " + file + " next to IndirectRendering.dll.");
            else if (!BurstRuntime.LoadAdditionalLibrary(path))
                Debug.LogWarning("IndirectRendering: BurstRuntime.LoadAdditionalLibrary failed for " + path + ".");

            JobsAreBursted = ProbeIsBursted();
            if (JobsAreBursted)
                Debug.Log("IndirectRendering: batch cull jobs are Burst compiled.");
            else
                Debug.LogWarning("IndirectRendering: batch cull jobs run as managed code.");
        }

        static bool ProbeIsBursted()
        {
            var flag = new NativeArray<int>(1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            try
            {
                // Run executes the job synchronously on this thread, so the flag can be read right
                // after; a value of 1 counts as Burst compiled.
                new CheckBurstedJob { Flag = flag }.Run();
                return flag[0] == 1;
            }
            finally
            {
                flag.Dispose();
            }
        }
    }
}
