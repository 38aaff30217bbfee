/*
 * Keeps a per-thread stack of correlation ids. Constructing a scope pushes its id, Dispose pops
 * it, and Current returns the innermost id, or null when no scope is open.
 */
using System;

namespace DiagnosticDamageProbe.Diagnostics
{
    internal sealed class AnalyticsCorrelation : IDisposable
    {
        [ThreadStatic]
        private static AnalyticsCorrelation _current;

        private readonly AnalyticsCorrelation _parent;
        private readonly string _id;
        private bool _disposed;

        internal static string Current => _current?._id;

        internal AnalyticsCorrelation(string id)
        {
            _id = id;
            _parent = _current;
            _current = this;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Scopes must nest. Disposing an outer scope first throws instead of restoring the
            // wrong parent.
            if (!ReferenceEquals(_current, this)) throw new InvalidOperationException("Analytics scopes must close in reverse order");
            _current = _parent;
            _disposed = true;
        }
    }
}
