/*
 * Runs the Dropbox account-linking flow for a transport session. InitSession must create the
 * session before any sign-in, and SignInCommand then runs Authorize on a background task.
 * Authorize checks reachability with a ping and passes a credentials callback to the session's
 * Authorize call. That callback hands the authorization address to the shell, then blocks on
 * AuthorizedEvent until LinkAccountCommand signals it, and finally places the entered
 * AuthorizationCode on the session's Tag. Afterwards NextEnabled reflects the session's
 * credentials and OkayAction runs, while failures set IsAuthError, which the view sees through
 * IsAuthErrorVisible.
 */
namespace Dropbox
{
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Net.NetworkInformation;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using MVVM;
    using MVVM.HyperLinking;
    using MVVM.Services;
    using WDTransport.Clients;
    using WDTransport.Factories;
    using ObsaVio.DevicePlugin;

    public class DropboxSignInViewModel : ObservableObject, ISignInViewModel
    {
        #region Private/Protected Methods

        public DropboxSignInViewModel(string identifier)
        {
            this.Identifier = identifier;
            this.AuthorizedEvent = new AutoResetEvent(false);

            // Authorize blocks inside the credentials callback until the link button is pressed,
            // so it runs on a pool task and the calling thread stays free.
            this.SignInCommand = new RelayCommand(param => { Task.Factory.StartNew(this.Authorize); });
            // Releases the waiting callback. CanLinkAccount keeps this command disabled until a
            // sign-in is waiting and a code has been entered.
            this.LinkAccountCommand = new RelayCommand(param => { this.AuthorizedEvent.Set(); }, this.CanLinkAccount);
            this.IsAuthError = false;
            this.SignInInitiated = false;
        }

        private bool CanLinkAccount(object o)
        {
            // For example, with a sign-in pending but AuthorizationCode still "" after Authorize
            // cleared it, this returns false.
            return this.SignInInitiated && !string.IsNullOrEmpty(this.AuthorizationCode);
        }

        private void SignIn()
        {
            // IsAuthError raises no change notification itself, so both it and the derived
            // IsAuthErrorVisible are announced by hand.
            this.IsAuthError = false;
            this.NotifyPropertyChanged(() => this.IsAuthError);
            this.NotifyPropertyChanged(() => this.IsAuthErrorVisible);

            using (Process process = new Process())
            {
                // Session.Tag must hold a Uri at this point, or the cast throws.
                process.StartInfo.FileName = ((Uri)this.Session.Tag).AbsoluteUri;
                process.Start();
            }
        }

        private bool RemoteConnectionAvailable()
        {
            bool result = false;

            try
            {
                using (var ping = new Ping())
                {
                    // Only a Success status counts. A timeout or other status returns false
                    // without a dialog, while an exception shows the no-network error and also
                    // returns false.
                    result = ping.Send("www.dropbox.com").Status == IPStatus.Success;
                }
            }
            catch 
            {
                DialogService.ShowError("NO_NETWORK_CONNECTION_txt");
            }

            return result;
        }

        private void Authorize()
        {
            RequestCredentials<WDTransport.Factories.ISession, Action<string>, Action<SecureString>> requestCredentialsHandler = ((session, setDomainUser, setPassword) =>
            {
                this.SignIn();
                // Together with a non-empty code, this enables the link button before the thread
                // blocks below.
                this.SignInInitiated = true;

                //Wait for the link account button to be pressed after authorizing on the view.  
                this.AuthorizedEvent.WaitOne();

                // Turning this off disables the link button again through CanLinkAccount, once the
                // wait is over.
                this.SignInInitiated = false;
                // Each later sign-in waits on a fresh, unsignalled event; the one waited on is released.
                var authorized = this.AuthorizedEvent;
                this.AuthorizedEvent = new AutoResetEvent(false);
                authorized.Dispose();

                //set the link acccount code on the session
                session.Tag = this.AuthorizationCode;
                return true;
            });

            try
            {
                // Cleared first so that a code left from an earlier attempt cannot enable the link
                // button for this one.
                this.AuthorizationCode = string.Empty;

                // When the ping check fails nothing else happens: NextEnabled keeps its value and
                // OkayAction is not called.
                if (this.RemoteConnectionAvailable())
                {
                    
                    this.AuthSession.Authorize(requestCredentialsHandler);

                    // Next stays enabled only if the session reports valid credentials once its
                    // Authorize call has returned.
                    this.NextEnabled = this.AuthSession.HasValidCredentials;

                    if (this.OkayAction != null)
                        this.OkayAction(); 
                }
            }
            catch (Exception e)
            {
                // An exception from the session call or from OkayAction lands here.
                // SignInInitiated is reset so the link button disables, and the error is shown
                // through IsAuthErrorVisible.
                Console.WriteLine(e);
                this.IsAuthError = true;
                this.SignInInitiated = false;
                this.NotifyPropertyChanged(() => this.IsAuthError);
                this.NotifyPropertyChanged(() => this.IsAuthErrorVisible);
                Console.WriteLine("Failed to authorize for Dropbox access.");
            }
        }
        #endregion

        #region Public Properties

        public ICommand SignInCommand { get; private set; }

        public ICommand LinkAccountCommand { get; private set; }
        
        public string _authorizationCode;

        public string AuthorizationCode
        {
            get
            {
                return this._authorizationCode;
            }
            set
            {
                this._authorizationCode = value;
                this.NotifyPropertyChanged(() => this.AuthorizationCode);
            }
        }

        private bool _signInInitiated;

        public bool SignInInitiated
        {
            get
            {
                return this._signInInitiated;
            }
            set
            {
                this._signInInitiated = value;
                this.NotifyPropertyChanged(() => this.SignInInitiated);
            }
        }

        public void InitSession(string transportPluginPath, bool signedIn = false)
        {
            // Must run before SignInCommand is used, since SignIn dereferences Session and
            // Authorize dereferences AuthSession. AuthSession is null if the session does not
            // implement ISessionAuthentication.
            this.Session = SessionFactory.GetSession2(this.Identifier, this.CredentialsPath, transportPluginPath);
            this.AuthSession = this.Session as WDTransport.Factories.ISessionAuthentication;

            // With signedIn set, Authorize runs on the caller's thread rather than on a task, so
            // the caller waits for it to finish.
            if (signedIn)
                this.Authorize();
        }

        private bool IsAuthError { get; set; }

        public Visibility IsAuthErrorVisible
        {
            get
            {
                return this.IsAuthError ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region Internal Properties

        private WDTransport.Factories.ISessionAuthentication AuthSession { get; set; }
        #endregion

        #region Properties

        private readonly string Identifier;

        private AutoResetEvent AuthorizedEvent;

        private WDTransport.Factories.ISession Session { get; set; }

        #endregion

        #region ISignInViewModel Members

        /// <summary>
        /// Passed to SessionFactory.GetSession2, so it must be set before InitSession is called.
        /// </summary>
        public string CredentialsPath { get; set;}

        /// <summary>
        /// Called when the dialog completes successfully
        /// </summary>
        /// <seealso cref="CancelAction"/>
        public Action OkayAction  { get; set;}

        /// <summary>
        /// Called if the dialog box is cancelled without authentication
        /// </summary>
        /// <seealso cref="OkayAction"/>
        public Action CancelAction  { get; set;}

        public bool NextEnabled { get; set;}

        #endregion
    }
}
