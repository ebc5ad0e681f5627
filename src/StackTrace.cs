/*
 * Constructing an instance records a diagnostic event only when enabled is true: a legacy failure
 * carrying the exception, or a legacy trace with no exception.
 */
using System;

namespace FoxTerm {
    /// <summary>
    /// 将 <c>new StackTrace(...)</c> 调用转发到 <see cref="Diagnostics"/>。
    /// </summary>
    internal class StackTrace {
        public StackTrace(bool enabled, Exception error) {
            if (enabled) {
                Diagnostics.Record(DiagnosticEvent.LegacyFailure, Guid.Empty, 0, 0L, null, error);
            }
        }

        /// <summary>
        /// Same behaviour as the other order; the arguments are swapped and forwarded.
        /// </summary>
        public StackTrace(Exception error, bool enabled) : this(enabled, error) {
        }

        public StackTrace(bool enabled, string ignored) {
            if (enabled) {
                Diagnostics.Record(DiagnosticEvent.LegacyTrace, Guid.Empty, 0, 0L, null, null);
            }
        }
    }
}
