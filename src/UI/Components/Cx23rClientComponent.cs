/*
 * Runs a CX23R client connection on a background task and reflects its progress on the thread that
 * created the component. Connect starts the task only from the Disconnected status. The task logs
 * in, fetches session info, then reads events indefinitely, posting each one to State through the
 * synchronization context captured at construction. Disconnect cancels the shared token source. A
 * continuation on the task then clears Host, resets State and returns Status to Disconnected once
 * the task ends. The permission entry of the posted Session drives the three Can properties.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Quatezo.Common.IO.CX23R;
using Quatezo.Common.Model;
using Quatezo.Common.Utilities.DataBinding;
using Quatezo.Common.Utilities.Threading;

namespace Quatezo.Common.UI.Components
{
    public class Cx23rClientComponent : Component
    {
        #region Fields

        private CancellationTokenSource _cancellationTokenSource;
        private readonly Cx23rState _state = new Cx23rState();
        /// <summary>
        /// Captured on the constructing thread; Session, Status and State changes made from the
        /// background task are posted here.
        /// </summary>
        private readonly SynchronizationContext _syncContext = SynchronizationContext.Current;
        private Cx23rClientComponentStatus _status;
        private Task _task;

        public event EventHandler StatusChanged;

        #endregion

        #region Properties

        public bool CanDeleteFiles
        {
            get
            {
                var value = default(string);
                // value stays null when Session, Role or Permissions is null or the key is
                // missing, so the trailing comparisons are then false; && binds before ||.
                return Session?.Role?.Permissions?.TryGetValue("sie_data_files", out value) == true &&
                       value == "all" || value == "delete";
            }
        }

        public bool CanDownloadFiles
        {
            get
            {
                var value = default(string);
                return Session?.Role?.Permissions?.TryGetValue("sie_data_files", out value) == true &&
                       value == "all" || value == "download";
            }
        }

        public bool CanViewFiles
        {
            get
            {
                var value = default(string);
                // Any of the four levels grants viewing: a "download" value yields true here but
                // false in CanDeleteFiles.
                return Session?.Role?.Permissions?.TryGetValue("sie_data_files", out value) == true &&
                       value == "all" || value == "view" || value == "delete" || value == "download";
            }
        }

        public Cx23rClient Client
        {
            get;
            private set;
        }

        public string Host
        {
            get;
            private set;
        }

        public ArmadaSession Session
        {
            get;
            private set;
        }

        public Cx23rState State
        {
            get
            {
                return _state;
            }
        }

        public Cx23rClientComponentStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                this.SetAndNotifyIfChanged(ref _status, value, StatusChanged);
            }
        }

        public bool UseSsl
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        public Cx23rClientComponent(IContainer container)
        {
            container.Add(this);
        }

        #endregion

        #region Methods

        public Task Connect(string host, int port, bool ssl, string username, string password)
        {
            // A call made while Connecting or Connected starts nothing and returns the task
            // already running.
            if (Status == Cx23rClientComponentStatus.Disconnected)
            {
                // A new source is made for each connection because a cancelled one cannot be
                // reset; Disconnect cancels this instance.
                _cancellationTokenSource = new CancellationTokenSource();

                var cancellationToken = _cancellationTokenSource.Token;

                Host = host;
                UseSsl = ssl;
                Status = Cx23rClientComponentStatus.Connecting;

                _task = Task.Factory.StartNew(
                    () =>
                    {
                        Run(host, port, ssl, username, password, cancellationToken);
                    },
                    cancellationToken);

                // Runs however the task ends, including when it is faulted or cancelled, and posts
                // the reset so it happens on the captured context.
                _task.ContinueWith(
                    t =>
                    {
                        _syncContext.Post(
                            () =>
                            {
                                Host = null;
                                State.Reset();
                                Status = Cx23rClientComponentStatus.Disconnected;
                            });
                    });
            }

            return _task;
        }

        public void Disconnect()
        {
            if (Status != Cx23rClientComponentStatus.Disconnected)
            {
                // This only requests cancellation; Status becomes Disconnected later, when the
                // continuation set up in Connect runs.
                _cancellationTokenSource.Cancel();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Disconnect();

            base.Dispose(disposing);
        }

        private void Run(string host, int port, bool ssl, string username, string password, CancellationToken cancellationToken)
        {
            Client = new Cx23rClient(host, port, ssl);
            Client.Login(username, password, cancellationToken);
            
            var session = Client.GetSessionInfo(cancellationToken);
            
            // Session is assigned before Status in the same posted action, so StatusChanged
            // handlers already see the new Session.
            _syncContext.Post(
                () =>
                {
                    Session = session;
                    Status = Cx23rClientComponentStatus.Connected;
                });

            using (var stream = Client.OpenEventStream(cancellationToken))
            {
                // The loop has no exit, so Run ends only when a call throws, which then triggers
                // the continuation in Connect.
                while (true)
                {
                    var e = stream.ReadEvent(cancellationToken);
                
                    // State.Update runs on the captured context rather than on this background
                    // thread.
                    _syncContext.Post(() => State.Update(e));
                }
            }
        }

        #endregion
    }
}
