/*
 * Wraps the native cid.dll caller-ID listener: Start registers two callbacks through SetEvents on
 * a worker thread, and Stop unregisters them by passing nulls. The native callbacks update a
 * health record (status, error, device model and serial) and then raise the public events on the
 * WPF dispatcher thread. _stateSync guards the started flag, the generation counter and the health
 * fields, while _nativeSync serializes every SetEvents call. The generation counter, raised by
 * each Start that proceeds and each Stop, lets a background task tell whether the Start it belongs
 * to is still current.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Elvalio.CidClient
{
    public sealed class CidCallerIdEventArgs
    {
        public string DeviceSerial { get; set; } = string.Empty;
        public string Line { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string DateTime { get; set; } = string.Empty;
        public string Other { get; set; } = string.Empty;
    }

    public sealed class CidSignalEventArgs
    {
        public string DeviceModel { get; set; } = string.Empty;
        public string DeviceSerial { get; set; } = string.Empty;
        public int Signal1 { get; set; }
        public int Signal2 { get; set; }
        public int Signal3 { get; set; }
        public int Signal4 { get; set; }
    }

    public sealed class CidShowClient : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Protects _started, _generation and the four health fields; it is never held while
        /// calling cid.dll or raising events.
        /// </summary>
        private readonly object _stateSync = new object();
        /// <summary>
        /// Held around every SetEvents call, so a late unregistration cannot undo a newer
        /// registration.
        /// </summary>
        private readonly object _nativeSync = new object();

        /// <summary>
        /// The delegates live in fields so they stay reachable while cid.dll holds pointers to
        /// them; Stop leaves them in place.
        /// </summary>
        private CallerIdCallback? _callerCallback;
        private SignalCallback? _signalCallback;
        private bool _started;
        private int _generation;

        private string _listenerStatus = "stopped";
        private string? _listenerError;
        private string? _deviceModel;
        private string? _deviceSerial;

        public event Action<CidCallerIdEventArgs>? CallerIdReceived;
        public event Action<CidSignalEventArgs>? SignalReceived;
        public event Action<CidListenerHealthSnapshot>? ListenerHealthChanged;

        public CidShowClient(Dispatcher? dispatcher = null)
        {
            _dispatcher = dispatcher
                          ?? Application.Current?.Dispatcher
                          ?? Dispatcher.CurrentDispatcher;
        }

        public CidListenerHealthSnapshot GetHealthSnapshot()
        {
            lock (_stateSync)
            {
                return new CidListenerHealthSnapshot(
                    _listenerStatus,
                    _listenerError,
                    _deviceModel,
                    _deviceSerial);
            }
        }

        /// <summary>
        /// Returns at once when already started. The flag and generation are set under the lock
        /// before registering, so a Stop arriving while registration is still running is seen by
        /// the error handler below.
        /// </summary>
        public void Start()
        {
            int generation;

            lock (_stateSync)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                _generation++;

                generation = _generation;
                _callerCallback = OnCallerReceived;
                _signalCallback = OnSignalReceived;
            }

            SetListenerHealth("starting");

            // Registration runs off the calling thread, so Start returns with status "starting";
            // the status becomes "ready" only when cid.dll calls back with device data.
            _ = Task.Run(() =>
            {
                try
                {
                    lock (_nativeSync)
                    {
                        SetEvents(_callerCallback, _signalCallback);
                    }
                }
                catch (Exception ex)
                {
                    lock (_stateSync)
                    {
                        // A failure belonging to an older Start, or arriving after Stop, is
                        // dropped so it cannot mark a newer session as failed. Example: Start
                        // (generation 1), Stop (2), Start (3); if the first registration then
                        // throws, 1 != 3 and nothing changes.
                        if (generation != _generation || !_started)
                        {
                            return;
                        }

                        // Clearing the flag lets a later Start try again, and the exception
                        // message becomes the health error.
                        _started = false;
                    }

                    SetListenerHealth("error", ex.Message);
                }
            });
        }

        /// <summary>
        /// Always reports "stopped", which also clears the error and device fields, even when the
        /// listener was not running.
        /// </summary>
        public void Stop()
        {
            bool wasStarted;

            lock (_stateSync)
            {
                wasStarted = _started;
                _started = false;
                _generation++;
            }

            if (wasStarted)
            {
                // Unregistering passes nulls to cid.dll, unless a Start since then has registered
                // again. Any failure is ignored, and the status still becomes "stopped".
                _ = Task.Run(() =>
                {
                    try
                    {
                        lock (_nativeSync)
                        {
                            if (!IsStarted())
                            {
                                SetEvents(null, null);
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                });
            }

            SetListenerHealth("stopped");
        }

        private bool IsStarted()
        {
            lock (_stateSync)
            {
                return _started;
            }
        }

        /// <summary>
        /// Called by cid.dll on its own thread, and ignored after Stop. The device model is kept
        /// from the current health, and the serial is replaced only when the call supplies a
        /// non-blank one; setting "ready" also clears any earlier error.
        /// </summary>
        private void OnCallerReceived(string deviceSerial, string line, string phone, string dateTime, string other)
        {
            if (!IsStarted())
            {
                return;
            }

            var snapshot = GetHealthSnapshot();
            SetListenerHealth("ready", null, snapshot.DeviceModel, string.IsNullOrWhiteSpace(deviceSerial) ? snapshot.DeviceSerial : deviceSerial);

            // Null strings from native code become empty strings before handlers see them.
            var args = new CidCallerIdEventArgs
            {
                DeviceSerial = deviceSerial ?? string.Empty,
                Line = line ?? string.Empty,
                PhoneNumber = phone ?? string.Empty,
                DateTime = dateTime ?? string.Empty,
                Other = other ?? string.Empty
            };

            Dispatch(() => CallerIdReceived?.Invoke(args));
        }

        /// <summary>
        /// Blank model and serial together are reported as "not_available", which clears both
        /// device fields; otherwise the trimmed values become the health device fields. The signal
        /// event is raised in either case, e.g. model " X " with serial "" gives "ready" with model
        /// "X" and serial "".
        /// </summary>
        private void OnSignalReceived(string deviceModel, string deviceSerial, int s1, int s2, int s3, int s4)
        {
            if (!IsStarted())
            {
                return;
            }

            var safeModel = deviceModel?.Trim() ?? string.Empty;
            var safeSerial = deviceSerial?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(safeModel) && string.IsNullOrWhiteSpace(safeSerial))
            {
                SetListenerHealth("not_available");
            }
            else
            {
                SetListenerHealth("ready", null, safeModel, safeSerial);
            }

            var args = new CidSignalEventArgs
            {
                DeviceModel = safeModel,
                DeviceSerial = safeSerial,
                Signal1 = s1,
                Signal2 = s2,
                Signal3 = s3,
                Signal4 = s4
            };

            Dispatch(() => SignalReceived?.Invoke(args));
        }

        /// <summary>
        /// Overwrites all four health fields, so an omitted argument clears that field to null. The
        /// event fires only when some value differs by ordinal comparison, so two identical "ready"
        /// calls raise it once.
        /// </summary>
        private void SetListenerHealth(
            string status,
            string? error = null,
            string? deviceModel = null,
            string? deviceSerial = null)
        {
            CidListenerHealthSnapshot? snapshot = null;

            lock (_stateSync)
            {
                var changed = !string.Equals(_listenerStatus, status, StringComparison.Ordinal)
                              || !string.Equals(_listenerError, error, StringComparison.Ordinal)
                              || !string.Equals(_deviceModel, deviceModel, StringComparison.Ordinal)
                              || !string.Equals(_deviceSerial, deviceSerial, StringComparison.Ordinal);

                _listenerStatus = status;
                _listenerError = error;
                _deviceModel = deviceModel;
                _deviceSerial = deviceSerial;

                if (changed)
                {
                    snapshot = new CidListenerHealthSnapshot(_listenerStatus, _listenerError, _deviceModel, _deviceSerial);
                }
            }

            if (snapshot != null)
            {
                Dispatch(() => ListenerHealthChanged?.Invoke(snapshot));
            }
        }

        /// <summary>
        /// Drops the action once the dispatcher is shutting down; from another thread it queues the
        /// action asynchronously and returns, and on the dispatcher thread it runs it inline.
        /// </summary>
        private void Dispatch(Action action)
        {
            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(action);
                return;
            }

            action();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// These signatures must match what cid.dll calls: stdcall with UTF-16 string pointers,
        /// marshalled into managed strings for each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate void CallerIdCallback(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceSerial,
            [MarshalAs(UnmanagedType.LPWStr)] string line,
            [MarshalAs(UnmanagedType.LPWStr)] string phone,
            [MarshalAs(UnmanagedType.LPWStr)] string dateTime,
            [MarshalAs(UnmanagedType.LPWStr)] string other);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate void SignalCallback(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceModel,
            [MarshalAs(UnmanagedType.LPWStr)] string deviceSerial,
            int signal1,
            int signal2,
            int signal3,
            int signal4);

        [DllImport("cid.dll", EntryPoint = "SetEvents", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern void SetEvents(CallerIdCallback? callerCallback, SignalCallback? signalCallback);
    }
}
