// Stand-in for ProjectM.Gameplay.Systems.StatChangeSystem: the server system that runs the stat-change job each update; the game's damage calculation is not rebuilt.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Entities;
using Unity.Entities.Internal;

namespace ProjectM.Gameplay.Systems;

public class StatChangeSystem : SystemBase
{
    /// <summary>Cell holding the address of the native health method; no native method exists here, so it holds zero.</summary>
    private static readonly nint NativeMethodInfoPtr_ApplyHealthChangeToEntity_Public_Static_Void_0;

    static unsafe StatChangeSystem() => NativeMethodInfoPtr_ApplyHealthChangeToEntity_Public_Static_Void_0 = (nint)NativeMemory.AllocZeroed((nuint)IntPtr.Size);

    /// <summary>The job data the system hands to the job's entry point.</summary>
    public ApplyChanges_Job Job;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override unsafe void OnUpdate()
    {
        // The entry point is made on the first update, as the game does when it first schedules the job.
        ApplyChanges_Job.FunctionPtrFieldBurst ??= (Action<nint>)ApplyChanges_Job.Entry;
        fixed (ApplyChanges_Job* job = &Job) ApplyChanges_Job.FunctionPtrFieldBurst.Invoke((nint)job);
    }

    public struct ApplyChanges_Job
    {
        public static InternalCompilerInterface.JobRunWithoutJobSystemDelegate? FunctionPtrFieldBurst;

        /// <summary>How often the job body ran on this data.</summary>
        public int Runs;

        public void OriginalLambdaBody() => Runs++;

        internal static unsafe void Entry(nint jobData) => ((ApplyChanges_Job*)jobData)->OriginalLambdaBody();
    }
}
