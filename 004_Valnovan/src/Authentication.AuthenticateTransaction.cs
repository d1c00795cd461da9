/*
 * Runs one second-factor authentication for a single user as a state machine on a background
 * worker, and exposes its progress through notifying properties for a GUI or for the blocking
 * Wait. The worker asks the Client for the user's capabilities, then loops: it blocks until
 * StartAuthentication or Cancel signals one of two wait handles, starts an asynchronous
 * authentication, and polls the service until a final answer arrives. Other threads read and write
 * the properties under internalLock, and the worker publishes each service answer by copying it
 * into one shared AuthenticateResult instance. The call order is StartGetCapabilities, then
 * StartAuthentication once state reaches WaitingForAuthenticationRequest, and Dispose last.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;

namespace Valnovan
{
    internal static partial class Authentication
    {
        /// <summary>
        /// A single authentication attempt for a user, run on a worker thread:  capabilities are fetched, then the transaction waits for a request
        /// to authenticate and polls the service for the outcome.
        /// </summary>
        public class AuthenticateTransaction : Util.Gui.GuiBase, IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// The states a transaction moves through.
            /// </summary>
            [DataContract]
            public enum State
            {
                /// <summary>
                /// Initial state. The backing field is not assigned before the worker starts, so a
                /// new transaction reads Ready as the enum's zero value.
                /// </summary>
                [EnumMember]
                Ready = 0,

                /// <summary>
                /// Set by the worker as its first action, and held while the capabilities call is
                /// in flight.
                /// </summary>
                [EnumMember]
                GettingCapabilities = 1,

                /// <summary>
                /// Entered before each wait for StartAuthentication. The setters for factor,
                /// targetDeviceId and passcode accept changes only here and in Ready.
                /// </summary>
                [EnumMember]
                WaitingForAuthenticationRequest = 2,

                /// <summary>
                /// Set once a start signal arrives, and held during the start call and the status
                /// polling that follows it.
                /// </summary>
                [EnumMember]
                Authenticating = 3,

                /// <summary>
                /// Final state. The worker sets it when it exits by any path, and Dispose sets it
                /// too; StartAuthentication refuses to run here.
                /// </summary>
                [EnumMember]
                Done = 4
            }

            /// <summary>
            /// Handler for failures that did not produce an authentication result.
            /// </summary>
            public delegate void FailureOccurredHandler(Exception failureException);

            /// <summary>
            /// Raised when a failure occurs that did not produce an authentication result.
            /// </summary>
            public event FailureOccurredHandler NonResultFailure;

            /// <summary>
            /// Used for communication only. Dispose drops this reference without disposing the
            /// client.
            /// </summary>
            private Client property_parentClient;
            /// <summary>
            /// Runs AuthenticationWorker. Its inner workerThread thread is joined by Cancel and
            /// Dispose.
            /// </summary>
            private Util.AbortableBackgroundWorker workerThread;
            private State property_state;
            private UserIdentity authUserIdentity;
            private ClientIpSource authSourceIP;
            private PushParameters authPushInfo;
            /// <summary>
            /// Sent with the capabilities request so the service can recognise a remembered device;
            /// RawClient omits the parameter when this is null.
            /// </summary>
            private string submittedServiceTrustToken;
            /// <summary>
            /// The volatile fields below are still read and written under internalLock through
            /// their properties; only Dispose writes them directly.
            /// </summary>
            private volatile string property_transactionId;
            private volatile Exception property_failureException;
            private volatile bool property_gotCapabilities;
            private volatile bool property_knownUser;
            private volatile bool property_canAuthenticate;
            private volatile bool property_canBypass;
            private volatile AuthenticationMethod property_factor;
            private volatile string property_targetDeviceId;
            private volatile string property_passcode;
            private volatile Uri property_mobileEnrollmentUrl;
            private volatile string property_enrollmentStatusMessage;
            /// <summary>
            /// Set by the worker when a cancel interrupts the start call or the status polling, as
            /// opposed to a cancel that arrives while waiting for a request. It decides whether the
            /// outer loop resumes waiting or ends.
            /// </summary>
            private volatile bool cancelDuringAuthentication;

            /// <summary>
            /// Guards every property accessor and the public methods. Dispose sets it to null, and
            /// that null is the marker that disposal already ran.
            /// </summary>
            private object internalLock = new object();
            /// <summary>
            /// Manual reset: once set it stays signalled, which is what the cancelled getter
            /// reports, until the worker resets it to resume after a cancel during an attempt.
            /// </summary>
            private ManualResetEvent cancellationEvent = new ManualResetEvent(false);
            /// <summary>
            /// Auto reset: each Set by StartAuthentication releases one WaitAny in the worker and
            /// then clears itself, so one call gives one attempt.
            /// </summary>
            private AutoResetEvent startAuthenticationEvent = new AutoResetEvent(false);
            /// <summary>
            /// One instance for the life of the transaction. The worker changes its fields instead
            /// of replacing it, so handlers attached to it keep receiving notifications.
            /// </summary>
            private volatile AuthenticateResult property_authenticationResult = new AuthenticateResult();
            /// <summary>
            /// Filled by UpdateAuthenticationResult with every result received, and cleared at the
            /// start of each attempt.
            /// </summary>
            private Util.Gui.WorkerThreadObservableCollection<AuthenticateResult> property_statusResults = new Util.Gui.WorkerThreadObservableCollection<AuthenticateResult>();
            /// <summary>
            /// Filled once from the capabilities answer. Entries are only ever added.
            /// </summary>
            private Util.Gui.WorkerThreadObservableCollection<Device> property_availableDevices = new Util.Gui.WorkerThreadObservableCollection<Device>();
            /// <summary>
            /// Defaults to true, so a cancel during an attempt returns the transaction to waiting
            /// for another request instead of ending it.
            /// </summary>
            private volatile bool property_cancelStopsCurrentAuthenticationBeforeDone = true;

            /// <summary>
            /// Creates a transaction for the specified user.
            /// </summary>
            /// <param name="newParentClient">The client to use for communications.</param>
            /// <param name="newUserIdentity">The user to authenticate.</param>
            /// <param name="newSourceIP">The source IP to report, or null.</param>
            /// <param name="newPushInfo">Optional information to display on the device.</param>
            /// <param name="storedTrustToken">A remembered trust token, or null.</param>
            public AuthenticateTransaction(Client newParentClient, UserIdentity newUserIdentity, ClientIpSource newSourceIP, PushParameters newPushInfo, string storedTrustToken)
            {
                // The client and identity are required. A null source IP or push info is passed on
                // to the client unchanged.
                if (newParentClient == null)
                {
                    throw new ArgumentNullException("newParentClient");
                }
                if (newUserIdentity == null)
                {
                    throw new ArgumentNullException("newUserIdentity");
                }

                this.authUserIdentity = newUserIdentity;
                this.authSourceIP = newSourceIP;
                this.authPushInfo = newPushInfo;
                this.submittedServiceTrustToken = storedTrustToken;
                this.property_parentClient = newParentClient;

                // The worker is created here but not started; StartGetCapabilities calls
                // RunWorkerAsync.
                this.workerThread = new Util.AbortableBackgroundWorker();
                this.workerThread.DoWork += new DoWorkEventHandler(AuthenticationWorker);
                this.workerThread.WorkerReportsProgress = true;
                this.workerThread.WorkerSupportsCancellation = true;
                this.workerThread.name = "Valnovan Authentication Worker";
            }

            /// <summary>
            /// Finalizer path: stops the worker and releases the wait handles when Dispose was
            /// never called.
            /// </summary>
            ~AuthenticateTransaction()
            {
                Dispose(false);
            }

            /// <summary>
            /// The authentication factor to use.  Can only be changed while ready or waiting for an authentication request.
            /// </summary>
            public AuthenticationMethod factor
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_factor;
                    }
                }
                // NoInlining keeps each setter a separate stack frame when
                // NotifyPropertyChangedFromSetter is called from it. The same attribute appears on
                // every notifying setter below.
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    lock (internalLock)
                    {
                        // Only Ready and WaitingForAuthenticationRequest accept a change, because
                        // the worker reads factor only when it starts an attempt.
                        if (this.state == State.Ready || this.state == State.WaitingForAuthenticationRequest)
                        {
                            // Assigning an equal value raises no notification.
                            if (this.property_factor != value)
                            {
                                this.property_factor = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            // A rejected change is not thrown to the caller. Util.DoNothrow yields
                            // the exception, and storing it in failureException raises
                            // NonResultFailure and a change notification, while the old value
                            // stays.
                            this.failureException = Util.DoNothrow(() =>
                            {
                                throw new InvalidOperationException("Property factor can only be changed while in ready or waiting for authentication.");
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// The device to authenticate with.  Can only be changed while ready or waiting for an authentication request.
            /// </summary>
            public string targetDeviceId
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_targetDeviceId;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    lock (internalLock)
                    {
                        if (this.state == State.Ready || this.state == State.WaitingForAuthenticationRequest)
                        {
                            // string.Equals treats two nulls as equal, so assigning null twice
                            // notifies only once.
                            if (!string.Equals(this.property_targetDeviceId, value))
                            {
                                this.property_targetDeviceId = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            this.failureException = Util.DoNothrow(() =>
                            {
                                throw new InvalidOperationException("Property targetDeviceId can only be changed while in ready or waiting for authentication.");
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// The passcode to authenticate with.  Can only be changed while ready or waiting for an authentication request.
            /// </summary>
            public string passcode
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_passcode;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    lock (internalLock)
                    {
                        // Same state rule as factor. The passcode is only sent to the service when
                        // factor is Passcode.
                        if (this.state == State.Ready || this.state == State.WaitingForAuthenticationRequest)
                        {
                            if (!string.Equals(this.property_passcode, value))
                            {
                                this.property_passcode = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            this.failureException = Util.DoNothrow(() =>
                            {
                                throw new InvalidOperationException("Property passcode can only be changed while in ready or waiting for authentication.");
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// True if a cancel during authentication returns the transaction to waiting for another authentication request.
            /// </summary>
            public bool cancelStopsCurrentAuthenticationBeforeDone
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_cancelStopsCurrentAuthenticationBeforeDone;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    lock (internalLock)
                    {
                        // Can change in any state. The worker reads it after each poll and after
                        // each attempt, so a change takes effect at the next cancel.
                        if (this.property_cancelStopsCurrentAuthenticationBeforeDone != value)
                        {
                            this.property_cancelStopsCurrentAuthenticationBeforeDone = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True once capabilities have been fetched.
            /// </summary>
            public bool gotCapabilities
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_gotCapabilities;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // Set once, when the capabilities call succeeds. It stays false after a
                        // failed or cancelled call, even when the failure policy still produces a
                        // result.
                        if (this.property_gotCapabilities != value)
                        {
                            this.property_gotCapabilities = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True if the service knows the user.
            /// </summary>
            public bool knownUser
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_knownUser;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // Copied from ResultAuthenticationCapabilities.knownUser, which is true
                        // for an auth preauth answer, and for deny or allow unless the status
                        // message contains unknown.
                        if (this.property_knownUser != value)
                        {
                            this.property_knownUser = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True if the user can authenticate.
            /// </summary>
            public bool canAuthenticate
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_canAuthenticate;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        if (this.property_canAuthenticate != value)
                        {
                            this.property_canAuthenticate = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True if the user is bypassed.
            /// </summary>
            public bool canBypass
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_canBypass;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // True only for a Bypass preauth answer. The worker then finishes with an
                        // Allow result and contacts no device.
                        if (this.property_canBypass != value)
                        {
                            this.property_canBypass = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// The devices available to the user.
            /// </summary>
            public ObservableCollection<Device> availableDevices
            {
                get
                {
                    // Returns the live collection rather than a copy, so callers see devices as
                    // the worker adds them.
                    lock (internalLock)
                    {
                        return this.property_availableDevices;
                    }
                }
            }

            /// <summary>
            /// The enrollment URL provided by the service, or null.
            /// </summary>
            public Uri mobileEnrollmentUrl
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_mobileEnrollmentUrl;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // Uri's equality operator compares the addresses, so an equal Uri taken
                        // from a new answer raises no notification.
                        if (this.property_mobileEnrollmentUrl != value)
                        {
                            this.property_mobileEnrollmentUrl = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// The status message returned with the capabilities.
            /// </summary>
            public string enrollmentStatusMessage
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_enrollmentStatusMessage;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        if (!string.Equals(this.property_enrollmentStatusMessage, value))
                        {
                            this.property_enrollmentStatusMessage = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// The ID of the authentication transaction at the service.
            /// </summary>
            public string transactionId
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_transactionId;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // Set from the start call's answer for each attempt; it is the ID that
                        // every poll of that attempt sends.
                        if (this.property_transactionId != value)
                        {
                            this.property_transactionId = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// The current authentication result.
            /// </summary>
            public AuthenticateResult authenticationResult
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_authenticationResult;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        if (this.property_authenticationResult != value)
                        {
                            // The setter stores a clone rather than the caller's object. The
                            // worker does not assign this property; it copies into the existing
                            // instance through UpdateAuthenticationResult.
                            this.property_authenticationResult = (AuthenticateResult) value.Clone();
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Every result received during the current authentication.
            /// </summary>
            public ObservableCollection<AuthenticateResult> authenticationStatusUpdates
            {
                get
                {
                    lock (internalLock)
                    {
                        // Returns the same collection the worker clears and adds to.
                        return this.property_statusResults;
                    }
                }
            }

            /// <summary>
            /// The state of the transaction.
            /// </summary>
            public State state
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_state;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // Wait's handlers compare the changed property name with state, so each
                        // transition here is what ends its stages.
                        if (this.property_state != value)
                        {
                            this.property_state = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True if the transaction has been cancelled.
            /// </summary>
            public bool cancelled
            {
                get
                {
                    lock (internalLock)
                    {
                        // WaitOne(0) tests the manual reset event without blocking, so the flag is
                        // exactly whether the event is signalled.
                        return this.cancellationEvent.WaitOne(0);
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // When the event is not yet signalled, assigning true signals it and calls
                        // Client.Cancel, which passes through to RawClient.Cancel for the
                        // outstanding calls.
                        if (this.cancellationEvent.WaitOne(0) != value)
                        {
                            this.cancellationEvent.Set();
                            this.property_parentClient.Cancel();
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// A failure that did not produce an authentication result.
            /// </summary>
            public Exception failureException
            {
                get
                {
                    lock (internalLock)
                    {
                        return this.property_failureException;
                    }
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                private set
                {
                    lock (internalLock)
                    {
                        // The same exception assigned twice raises nothing the second time.
                        if (this.property_failureException != value)
                        {
                            this.property_failureException = value;
                            // NonResultFailure handlers run synchronously on the setting thread
                            // while internalLock is held. They can read the properties because the
                            // lock is reentrant, but other threads using them wait until the
                            // handlers return.
                            if (NonResultFailure != null)
                            {
                                NonResultFailure(this.property_failureException);
                            }
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// The client used for communications.
            /// </summary>
            public Client parentClient
            {
                get
                {
                    // Read without the lock; Dispose sets it to null.
                    return this.property_parentClient;
                }
            }

            /// <summary>
            /// Starts the worker, which fetches capabilities and then waits for StartAuthentication.
            /// </summary>
            public void StartGetCapabilities()
            {
                lock (internalLock)
                {
                    // Valid only once. After the worker starts, state leaves Ready; in the short
                    // window before the worker sets GettingCapabilities, a second call is caught
                    // by IsBusy instead.
                    if (this.state == State.Ready)
                    {
                        if (!this.cancelled)
                        {
                            if (!this.workerThread.IsBusy)
                            {
                                // Returns immediately; progress is reported only through state and
                                // the other properties.
                                this.workerThread.RunWorkerAsync();
                            }
                            else
                            {
                                this.failureException = Util.DoNothrow(() =>
                                {
                                    throw new InvalidOperationException("StartGetCapabilities has already been called");
                                });
                            }
                        }
                        else
                        {
                            this.failureException = Util.DoNothrow(() =>
                            {
                                throw new InvalidOperationException("Transaction already cancelled");
                            });
                        }
                    }
                    else
                    {
                        this.failureException = Util.DoNothrow(() =>
                        {
                            throw new InvalidOperationException("Transaction not in Ready state.");
                        });
                    }
                }
            }

            /// <summary>
            /// Signals the worker to authenticate with the current factor, device and passcode.
            /// </summary>
            public void StartAuthentication()
            {
                lock (internalLock)
                {
                    // Setting the auto reset event wakes the worker's WaitAny with index 0. In any
                    // other state the call only records a failure, so calling before capabilities
                    // arrive does nothing.
                    if (this.state != State.Done)
                    {
                        if (!this.cancelled)
                        {
                            if (this.state == State.WaitingForAuthenticationRequest)
                            {
                                this.startAuthenticationEvent.Set();
                            }
                            else
                            {
                                this.failureException = Util.DoNothrow(() =>
                                {
                                    throw new InvalidOperationException("State invalid for this can.  StartAuthentication can only be called if transaction state is WaitingForAuthenticationRequest");
                                });
                            }
                        }
                        else
                        {
                            this.failureException = Util.DoNothrow(() =>
                            {
                                throw new InvalidOperationException("Transaction already cancelled");
                            });
                        }
                    }
                    else
                    {
                        this.failureException = Util.DoNothrow(() =>
                        {
                            throw new InvalidOperationException("Transaction not in a state where authentication can be requested");
                        });
                    }
                }
            }

            /// <summary>
            /// Requests SMS passcodes for the target device.
            /// </summary>
            /// <returns>True if the request succeeded.</returns>
            public bool RequestSmsPasscodes()
            {
                bool result = false;

                // The network call runs while internalLock is held, so other threads touching the
                // properties wait until it returns.
                lock (internalLock)
                {
                    // Outside WaitingForAuthenticationRequest this returns false without recording
                    // a failure.
                    if (this.state == State.WaitingForAuthenticationRequest)
                    {
                        // targetDeviceId is read through its locked getter, which re-enters the
                        // lock this thread already holds. RawClient throws for a null or empty
                        // device ID before any request is sent.
                        Result<bool> smsResult = this.parentClient.RequestSmsPasscodesNoThrow(this.authUserIdentity, this.authSourceIP, this.targetDeviceId);
                        result = smsResult.succeeded;
                        if (!smsResult.succeeded)
                        {
                            this.failureException = smsResult.error;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Cancels the transaction.
            /// </summary>
            public void Cancel()
            {
                lock (internalLock)
                {
                    // The cancelled setter signals the event and cancels the client's calls; the
                    // extra Set below covers a transaction that was already cancelled.
                    if (!this.cancelled)
                    {
                        this.cancelled = true;
                    }
                    this.cancellationEvent.Set();

                    // Gives the worker up to 200 ms to exit. A worker blocked in WaitAny wakes
                    // with index 1 and ends. If it is still running, CancelAsync also sets the
                    // BackgroundWorker cancellation flag, while the worker itself reacts to the
                    // event and to the cancelled client calls.
                    if (!this.workerThread.workerThread.Join(200))
                    {
                        this.workerThread.CancelAsync();
                    }
                }
            }

            /// <summary>
            /// Runs the whole transaction synchronously.
            /// </summary>
            /// <param name="timeout">How long to wait for each stage, or TimeSpan.MaxValue to wait indefinitely.</param>
            /// <returns>True if authentication completed within the timeout.</returns>
            internal bool Wait(TimeSpan timeout)
            {
                ManualResetEvent waitCompleteEvent = new ManualResetEvent(false);
                bool result = false;

                // Wait drives the whole transaction itself, so it must start from Ready; otherwise
                // it records a failure and returns false.
                if (this.state != State.Ready)
                {
                    this.failureException = Util.DoNothrow(() =>
                    {
                        throw new InvalidOperationException("Transaction state invalid");
                    });
                    return result;
                }

                // WaitOne treats -1 ms as infinite, so MaxValue waits without limit. Each of the
                // two stages gets the full timeout, so the total can reach twice the value.
                if (timeout == TimeSpan.MaxValue)
                {
                    timeout = TimeSpan.FromMilliseconds(-1);
                }

                // Stage one ends on WaitingForAuthenticationRequest, when the capabilities allow
                // an attempt, or on Done, after a bypass, refusal, policy result or failure.
                PropertyChangedEventHandler capabilitiesHandler = (sender, args) =>
                {
                    if (string.Equals(args.PropertyName, "state"))
                    {
                        if (this.state == State.WaitingForAuthenticationRequest || this.state == State.Done)
                        {
                            waitCompleteEvent.Set();
                        }
                    }
                };

                // The handler is attached before StartGetCapabilities so that a fast worker cannot
                // change state before anyone is listening.
                this.PropertyChanged += capabilitiesHandler;
                StartGetCapabilities();
                bool capabilitiesCompleted = waitCompleteEvent.WaitOne(timeout);
                this.PropertyChanged -= capabilitiesHandler;
                // A bypass, a refusal or a failure policy ends the transaction at this stage.
                result = capabilitiesCompleted && this.state == State.Done;

                // Example: an auth preauth answer moves state to WaitingForAuthenticationRequest,
                // so Wait goes on to start an attempt with whatever factor, device and passcode
                // were set beforehand.
                if (capabilitiesCompleted && this.state == State.WaitingForAuthenticationRequest)
                {
                    // Reset so the signal left by stage one does not satisfy the stage-two wait at
                    // once.
                    waitCompleteEvent.Reset();

                    // Stage two ends when the worker finishes or when the shared result stops
                    // being in progress.
                    PropertyChangedEventHandler doneHandler = (sender, args) =>
                    {
                        if (string.Equals(args.PropertyName, "state") && this.state == State.Done)
                        {
                            waitCompleteEvent.Set();
                        }
                    };
                    this.PropertyChanged += doneHandler;

                    // Works because UpdateAuthenticationResult changes this same
                    // AuthenticateResult instance and copies inProgress last, so the handler sees
                    // the final fields. A cancel marker result carries inProgress true and does
                    // not end the wait.
                    PropertyChangedEventHandler resultHandler = (sender, args) =>
                    {
                        if (string.Equals(args.PropertyName, "inProgress", StringComparison.CurrentCultureIgnoreCase) && !this.authenticationResult.inProgress)
                        {
                            waitCompleteEvent.Set();
                        }
                    };
                    this.authenticationResult.PropertyChanged += resultHandler;

                    StartAuthentication();
                    // True means an ending condition occurred in time, not that access was
                    // granted; callers read authenticationResult.allow for that.
                    result = waitCompleteEvent.WaitOne(timeout);

                    // The handlers are removed even after a timeout, and the worker keeps running.
                    this.PropertyChanged -= doneHandler;
                    this.authenticationResult.PropertyChanged -= resultHandler;
                }

                return result;
            }

            /// <summary>
            /// Public disposal; suppressing finalization stops the finalizer from running
            /// Dispose(false) a second time.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool calledFromDispose)
            {
                // A second call finds the lock already released.
                if (this.internalLock == null)
                {
                    return;
                }

                // A busy worker is stopped in escalating steps: the cancellation flag, the
                // cancellation event so a pending WaitAny returns, up to 3 seconds for the thread
                // to exit, and then Abort.
                if (this.workerThread != null)
                {
                    if (this.workerThread.IsBusy)
                    {
                        try
                        {
                            this.workerThread.CancelAsync();
                            this.cancellationEvent.Set();
                            if (!this.workerThread.workerThread.Join(3000))
                            {
                                // Abort raises ThreadAbortException in the worker, whose catch
                                // calls Thread.ResetAbort so it can still reach the final state
                                // change.
                                this.workerThread.Abort();
                            }
                        }
                        catch (Exception failure)
                        {
                            // Failures while stopping are logged, and disposal continues.
                            Util.Logger.globalLogger.WriteException(failure, null);
                        }
                    }
                    this.workerThread = null;
                }

                // The events are disposed only after the worker has been stopped, because the
                // worker waits on them.
                if (this.cancellationEvent != null)
                {
                    this.cancellationEvent.Dispose();
                    this.cancellationEvent = null;
                }
                if (this.startAuthenticationEvent != null)
                {
                    this.startAuthenticationEvent.Dispose();
                    this.startAuthenticationEvent = null;
                }

                // Detaches all PropertyChanged and NonResultFailure handlers, so the resets below
                // notify nobody.
                this.ClearPropertyChanged();
                this.NonResultFailure = null;
                this.authUserIdentity = null;
                this.authSourceIP = null;
                this.authPushInfo = null;
                this.submittedServiceTrustToken = null;
                this.property_knownUser = false;
                this.property_canAuthenticate = false;
                this.property_canBypass = false;
                this.property_factor = AuthenticationMethod.Unrecognized;
                this.property_targetDeviceId = null;
                this.property_passcode = null;
                this.property_transactionId = null;
                this.property_authenticationResult = null;
                this.property_statusResults = null;
                this.property_availableDevices = null;
                this.property_mobileEnrollmentUrl = null;
                this.property_enrollmentStatusMessage = null;
                this.property_cancelStopsCurrentAuthenticationBeforeDone = false;
                this.cancelDuringAuthentication = false;
                this.property_failureException = null;
                this.property_parentClient = null;
                // Goes through the locked setter, so it must run before internalLock is set to
                // null.
                this.state = State.Done;
                // A null lock is the already-disposed marker checked at the top.
                this.internalLock = null;
            }

            private void AuthenticationWorker(object sender, DoWorkEventArgs args)
            {
                // finished ends the outer attempt loop; pollingFinished ends the status polling of
                // one attempt.
                bool finished = false;
                bool pollingFinished = false;
                AuthenticateResult translatedResult = null;
                // Index order matters: WaitAny returns 0 for a start request and 1 for a cancel,
                // and when both are signalled it returns the lower index, so the start request
                // wins.
                WaitHandle[] waitHandles = new WaitHandle[] { this.startAuthenticationEvent, this.cancellationEvent };

                try
                {
                    this.state = State.GettingCapabilities;
                    // Client retries this with its own getCapabilitiesRetryCount. The returned
                    // Result's error and cancelled members decide the branch below.
                    Result<ResultAuthenticationCapabilities> capabilities = this.parentClient.GetAuthenticationCapabilitiesNoThrow(this.authUserIdentity, this.authSourceIP, this.submittedServiceTrustToken);

                    // The capability fields are copied whenever an answer object exists, before
                    // succeeded is checked.
                    if (capabilities.result != null)
                    {
                        this.canBypass = capabilities.result.canBypassAuthentication;
                        this.canAuthenticate = capabilities.result.canAuthenticate;
                        this.knownUser = capabilities.result.knownUser;
                        if (capabilities.result.devices != null)
                        {
                            foreach (Device availableDevice in capabilities.result.devices)
                            {
                                this.availableDevices.Add(availableDevice);
                            }
                        }
                        this.mobileEnrollmentUrl = capabilities.result.mobileEnrollmentUrl;
                        this.enrollmentStatusMessage = capabilities.result.statusMessage;
                    }

                    // Preauth answers map as follows: allow makes canAuthenticate and canBypass
                    // true, so an Allow result ends the transaction; auth and enroll make only
                    // canAuthenticate true, so the loop below runs; deny and unrecognised values
                    // end it with no result.
                    if (capabilities.succeeded)
                    {
                        this.gotCapabilities = true;
                        if (capabilities.result.canAuthenticate)
                        {
                            if (capabilities.result.canBypassAuthentication)
                            {
                                translatedResult = new AuthenticateResult();
                                translatedResult.allow = true;
                                translatedResult.inProgress = false;
                                translatedResult.statusType = AuthenticationStatus.Allow;
                                translatedResult.statusDescription = capabilities.result.statusMessage;
                                UpdateAuthenticationResult(translatedResult);
                                finished = true;
                            }
                            else
                            {
                                finished = false;
                            }
                        }
                        else
                        {
                            // No result is published here. authenticationResult keeps its initial
                            // values, allow false and status Unrecognized.
                            finished = true;
                        }
                    }
                    else
                    {
                        // A real failure is turned into a result by the failure policy. For
                        // example, a connection failure under FailOpen gives allow true with the
                        // message that Valnovan could not be contacted and the user is being
                        // logged in.
                        if (!capabilities.cancelled)
                        {
                            translatedResult = this.parentClient.TranslateGetcapabilitiesFailureToAuthenticateResult(capabilities.error);
                            UpdateAuthenticationResult(translatedResult);
                        }
                        else
                        {
                            // A cancelled call marks the transaction cancelled and ends it without
                            // a result.
                            this.cancelled = true;
                        }
                        finished = true;
                    }

                    while (!finished)
                    {
                        // Re-entered after every attempt that did not end the transaction, such as
                        // a denied passcode, so the caller can change the factor and request
                        // again.
                        this.state = State.WaitingForAuthenticationRequest;
                        this.cancelDuringAuthentication = false;

                        // Blocks with no timeout until StartAuthentication or a cancel signals.
                        if (WaitHandle.WaitAny(waitHandles) == 0)
                        {
                            // Each attempt starts with an empty history.
                            this.authenticationStatusUpdates.Clear();
                            this.state = State.Authenticating;

                            // The factor, device and passcode getters are read here, once per
                            // attempt, each under the lock.
                            Result<string> startResult = this.parentClient.Authenticate_StartNoThrow(this.authUserIdentity, this.factor, this.authSourceIP, this.targetDeviceId, this.passcode, this.authPushInfo);
                            if (startResult.succeeded)
                            {
                                this.transactionId = startResult.result;
                                pollingFinished = false;

                                while (!pollingFinished)
                                {
                                    // Each call waits for the next status change at the service.
                                    // Client retries it as configured and turns a timeout into a
                                    // Timeout result.
                                    Result<AuthenticateResult> statusResult = this.parentClient.Authenticate_WaitForStatusChangeNoThrow(this.transactionId);
                                    if (statusResult.succeeded)
                                    {
                                        UpdateAuthenticationResult(statusResult.result);
                                    }
                                    else
                                    {
                                        if (!statusResult.cancelled)
                                        {
                                            // A null translation means the policy chose
                                            // KeepTrying. The failure goes to NonResultFailure,
                                            // and the transaction returns to waiting.
                                            translatedResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(statusResult.error);
                                            if (translatedResult != null)
                                            {
                                                UpdateAuthenticationResult(translatedResult);
                                                // A translated timeout leaves finished false, so a
                                                // Timeout result ends only this attempt and not the
                                                // transaction.
                                                if (!(statusResult.error is TimeoutException))
                                                {
                                                    finished = true;
                                                }
                                            }
                                            else if (NonResultFailure != null)
                                            {
                                                NonResultFailure(statusResult.error);
                                            }
                                        }
                                        else
                                        {
                                            this.cancelDuringAuthentication = true;
                                        }
                                        pollingFinished = true;
                                    }

                                    // Polling continues only while the latest answer is in
                                    // progress and not allowed. For example, a Pushed answer with
                                    // inProgress true polls again, while an Allow answer stops it.
                                    if (statusResult.result != null && (statusResult.result.allow || !statusResult.result.inProgress))
                                    {
                                        pollingFinished = true;
                                    }

                                    // The event and client flag are cleared so the next attempt's
                                    // calls are not cancelled at once, and a marker with
                                    // guiAuthenticationCancelled is published. Because the event
                                    // was reset, the checks after polling find cancelled false,
                                    // and the loop waits for a new request.
                                    if (statusResult.cancelled && this.cancelStopsCurrentAuthenticationBeforeDone)
                                    {
                                        this.cancellationEvent.Reset();
                                        this.parentClient.lastCallCancelled = false;
                                        translatedResult = new AuthenticateResult();
                                        translatedResult.guiAuthenticationCancelled = true;
                                        translatedResult.inProgress = true;
                                        UpdateAuthenticationResult(translatedResult);
                                    }
                                }
                            }
                            else if (!startResult.cancelled)
                            {
                                // A failed start is translated by the same policy as a failed
                                // poll. Permit or Deny ends the transaction, and unlike polling so
                                // does a timeout; KeepTrying reports the failure and returns to
                                // waiting.
                                translatedResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(startResult.error);
                                if (translatedResult != null)
                                {
                                    UpdateAuthenticationResult(translatedResult);
                                    finished = true;
                                }
                                else if (NonResultFailure != null)
                                {
                                    NonResultFailure(startResult.error);
                                }
                            }
                            else
                            {
                                // Setting both flags makes the check below resume waiting when
                                // cancelStopsCurrentAuthenticationBeforeDone is true.
                                this.cancelDuringAuthentication = true;
                                this.cancelled = true;
                            }
                        }
                        else
                        {
                            // A cancel while waiting for a request ends the transaction, because
                            // cancelDuringAuthentication was cleared at the top of the loop.
                            this.cancelled = true;
                        }

                        // An allowed result ends the transaction, whichever path produced it.
                        if (this.authenticationResult.allow)
                        {
                            finished = true;
                        }
                        else if (this.cancelled)
                        {
                            // Same recovery as inside the polling loop, here for a cancel that
                            // interrupted the start call.
                            if (this.cancelDuringAuthentication && this.cancelStopsCurrentAuthenticationBeforeDone)
                            {
                                this.cancellationEvent.Reset();
                                this.parentClient.lastCallCancelled = false;
                                translatedResult = new AuthenticateResult();
                                translatedResult.guiAuthenticationCancelled = true;
                                translatedResult.inProgress = true;
                                UpdateAuthenticationResult(translatedResult);
                                finished = false;
                            }
                            else
                            {
                                finished = true;
                            }
                        }
                    }
                }
                catch (Exception failure)
                {
                    Util.Logger.globalLogger.WriteException(failure, null);
                    // The abort comes from Dispose; resetting it lets the method continue to the
                    // final state change.
                    if (failure is ThreadAbortException)
                    {
                        Thread.ResetAbort();
                    }

                    // Unexpected exceptions go through the same failure policy. When it decides
                    // KeepTrying there is no result, so the exception is exposed through
                    // failureException and NonResultFailure.
                    translatedResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(failure);
                    if (translatedResult != null)
                    {
                        UpdateAuthenticationResult(translatedResult);
                    }
                    else
                    {
                        this.failureException = failure;
                    }
                }

                // Reached on every path, including after the catch; Wait and other listeners use
                // this change to detect the end.
                this.state = State.Done;
            }

            private void UpdateAuthenticationResult(AuthenticateResult newAuthenticationResult)
            {
                // A null input, such as a KeepTrying translation or an empty service answer, is
                // ignored.
                if (newAuthenticationResult != null)
                {
                    // Fields are copied into the existing instance instead of replacing it, so
                    // handlers attached to authenticationResult stay attached. inProgress is
                    // copied last, so a handler waiting for it to turn false sees the other fields
                    // already updated.
                    this.authenticationResult.allow = newAuthenticationResult.allow;
                    this.authenticationResult.failureException = newAuthenticationResult.failureException;
                    this.authenticationResult.serviceTrustToken = newAuthenticationResult.serviceTrustToken;
                    this.authenticationResult.setByRemotingFailurePolicy = newAuthenticationResult.setByRemotingFailurePolicy;
                    this.authenticationResult.statusDescription = newAuthenticationResult.statusDescription;
                    this.authenticationResult.statusType = newAuthenticationResult.statusType;
                    this.authenticationResult.timestamp = newAuthenticationResult.timestamp;
                    this.authenticationResult.inProgress = newAuthenticationResult.inProgress;
                    // The caller's own object is added to the history. guiAuthenticationCancelled
                    // is not copied above, so it is visible only in this list.
                    this.authenticationStatusUpdates.Add(newAuthenticationResult);
                }
            }
        }
    }
}
