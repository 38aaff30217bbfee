// Stand-in for Unity.Entities.Internal.InternalCompilerInterface: the entry-point type that runs a job's body on its data.
using System.Runtime.InteropServices;

namespace Unity.Entities.Internal;

public static class InternalCompilerInterface
{
    /// <summary>A job entry taking a pointer to the job data; Pointer is the native entry point made for it.</summary>
    public sealed class JobRunWithoutJobSystemDelegate
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Entry(nint jobData);

        private readonly Entry _entry;

        public JobRunWithoutJobSystemDelegate(Action<nint> body)
        {
            _entry = new Entry(body);
            Pointer = Marshal.GetFunctionPointerForDelegate(_entry);
        }

        public nint Pointer { get; }

        public void Invoke(nint jobData) => _entry(jobData);

        public static implicit operator JobRunWithoutJobSystemDelegate(Action<nint> body) => new(body);
    }
}
