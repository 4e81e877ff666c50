/*
 * Fans out file-transfer notifications to subscribers: six delegate fields each back one public
 * event, and a matching private raise method invokes that field's current subscribers if there are
 * any. Each event's add and remove accessors swap a new combined or reduced delegate into its
 * field with a compare-and-swap retry loop, so concurrent subscribe and unsubscribe calls from
 * different threads do not lose each other's changes. Raise methods and accessors share only these
 * fields, and a subscriber added after a raise method reads a field is not called by that raise.
 */
namespace FileTransfer.Events {
    using ESBasic;
    using ESPlus.FileTransceiver;

    /// <summary>
    /// Implements IFileTransferingEvents by exposing six events whose backing fields stay private,
    /// so only this class can fire them.
    /// </summary>
    internal class TransferEventHub : IFileTransferingEvents {
        /// <summary>
        /// Each backing field is null until its first handler is added and returns to null when the
        /// last one is removed; the attribute hides it from debugger variable windows.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbGeneric<ITransferingProject> startedHandler;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbGeneric<ITransferingProject> pausedHandler;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbGeneric<ITransferingProject> resumedHandler;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbFileSendedProgress progressHandler;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbGeneric<ITransferingProject, FileTransDisrupttedType> disruptedHandler;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CbGeneric<ITransferingProject> completedHandler;

        /// <summary>
        /// Calls every handler on startedHandler with the project, in subscription order; with no
        /// subscribers the field is null and nothing happens. NoInlining keeps this method as its
        /// own stack frame.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileTransStarted(ITransferingProject project) {
            if (startedHandler != null) {
                startedHandler(project);
            }
        }

        /// <summary>
        /// Passes the project ID and the two byte counts through to progress subscribers unchanged;
        /// for a half-done 1,000-byte file that would be total 1000 and transferred 500.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileTransProgress(string projectID, ulong total, ulong transferred) {
            if (progressHandler != null) {
                progressHandler(projectID, total, transferred);
            }
        }

        /// <summary>
        /// Invokes pause subscribers with the project, or does nothing when none are registered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileTransPaused(ITransferingProject project) {
            if (pausedHandler != null) {
                pausedHandler(project);
            }
        }

        /// <summary>
        /// Forwards both the project and the disruption kind, so one handler can tell the causes
        /// apart.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileTransDisruptted(ITransferingProject project, FileTransDisrupttedType disrupttedType) {
            if (disruptedHandler != null) {
                disruptedHandler(project, disrupttedType);
            }
        }

        /// <summary>
        /// Notifies completion subscribers; a null field means no one is listening.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileTransCompleted(ITransferingProject project) {
            if (completedHandler != null) {
                completedHandler(project);
            }
        }

        /// <summary>
        /// Raises FileResumedTransStarted from the resumedHandler field, separate from
        /// FileTransStarted, so plain-start subscribers are not told about resumed transfers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFileResumedTransStarted(ITransferingProject project) {
            if (resumedHandler != null) {
                resumedHandler(project);
            }
        }

        public event CbGeneric<ITransferingProject> FileTransStarted {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = startedHandler;
                // Retry loop: if another thread changed the field between the read and the
                // exchange, CompareExchange returns that newer delegate instead of b, and the next
                // pass recombines onto it.
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref startedHandler, c, b);
                    // Reference equality with the snapshot proves the exchange happened; for
                    // example, snapshot H1 but another thread stored H1+H2 meanwhile, so a is
                    // H1+H2, the test fails, and the loop retries building H1+H2+value.
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = startedHandler;
                // Same compare-and-swap retry as add, so a concurrent add is kept rather than
                // overwritten by the reduced list.
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref startedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same lock-free add/remove pattern as FileTransStarted, applied to pausedHandler.
        /// </summary>
        public event CbGeneric<ITransferingProject> FileTransPaused {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = pausedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref pausedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = pausedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref pausedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lock-free subscription for resumed transfers, stored in resumedHandler.
        /// </summary>
        public event CbGeneric<ITransferingProject> FileResumedTransStarted {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = resumedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref resumedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = resumedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref resumedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Progress subscription uses the CbFileSendedProgress delegate type, so handlers get the
        /// project ID string and byte counts rather than the project object.
        /// </summary>
        public event CbFileSendedProgress FileTransProgress {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = progressHandler;
                while (true) {
                    var b = a;
                    var c = (CbFileSendedProgress)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref progressHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = progressHandler;
                while (true) {
                    var b = a;
                    var c = (CbFileSendedProgress)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref progressHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Disruption subscription carries two parameters, so the field type and casts use the
        /// two-argument CbGeneric.
        /// </summary>
        public event CbGeneric<ITransferingProject, FileTransDisrupttedType> FileTransDisruptted {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = disruptedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject, FileTransDisrupttedType>)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref disruptedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = disruptedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject, FileTransDisrupttedType>)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref disruptedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Completion subscription backed by completedHandler, with the same concurrency rules as
        /// the other five events.
        /// </summary>
        public event CbGeneric<ITransferingProject> FileTransCompleted {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add {
                var a = completedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Combine(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref completedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove {
                var a = completedHandler;
                while (true) {
                    var b = a;
                    var c = (CbGeneric<ITransferingProject>)System.Delegate.Remove(b, (System.Delegate)value);

                    a = System.Threading.Interlocked.CompareExchange(ref completedHandler, c, b);
                    if ((object)a == b) {
                        break;
                    }
                }
            }
        }
    }
}
