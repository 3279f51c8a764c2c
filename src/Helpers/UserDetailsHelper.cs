/*
 * RunUserDetails builds a request from GarsarioConfig and AppState values, attaches
 * userDetailsFinished to a new GarsarioNet and sends the request. userDetailsFinished detaches
 * itself and clears GettingUserDetails. On success it stores the upgrade id and credits through
 * the commands. On either outcome it raises UserDetailsCompleteEvent with the result and the flag
 * the run was started with.
 */
using System;

using IxbeTor.API;
using IxbeTor.Command;
using IxbeTor.Model;

namespace IxbeTor.Helpers {

    /// <summary>
    /// Singleton that fetches the user's details from the service: the upgrade app's id and the
    /// credits, both kept in AppState.
    /// </summary>
    public class UserDetailsHelper {

        private static UserDetailsHelper _Instance;
        public static UserDetailsHelper Instance {
            get {
                if (_Instance == null) {
                    _Instance = new UserDetailsHelper();
                }
                return _Instance;
            }
        }

        private GarsarioNet garsarioNet;
        private Boolean isAsPartOfCreditCheck;

        private UserDetailsHelper() {
            this.GettingUserDetails = false;
        }

        #region Properties

        /// <summary>
        /// True from RunUserDetails until its answer arrives, whether that answer succeeds or
        /// fails.
        /// </summary>
        public Boolean GettingUserDetails { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// A plain delegate field, as ConfigHelper's; it must be assigned before RunUserDetails.
        /// </summary>
        public UserDetailsCompleteEventHandler UserDetailsCompleteEvent;

        /// <summary>
        /// On success ErrorCode is 0. On failure it is the response's errorCode, which can itself
        /// be 0 when only args.success was false, so test UserDetailsSuccessful rather than the
        /// code.
        /// </summary>
        public class UserDetailsCompleteEventArgs : EventArgs {

            public readonly Boolean UserDetailsSuccessful;
            public readonly Boolean IsAsPartOfCreditCheck;
            public readonly int ErrorCode;

            public UserDetailsCompleteEventArgs(Boolean success, Boolean isAsPartOfCreditCheck, int errorCode) {
                this.UserDetailsSuccessful = success;
                this.IsAsPartOfCreditCheck = isAsPartOfCreditCheck;
                this.ErrorCode = errorCode;
            }
        }

        public delegate void UserDetailsCompleteEventHandler(object sender, UserDetailsCompleteEventArgs e);

        #endregion

        #region Methods

        /// <summary>
        /// Uses the service and device ids that the config stored, so run the config first.
        /// </summary>
        public void RunUserDetails(Boolean isAsPartOfCreditCheck) {
            this.GettingUserDetails = true;
            this.isAsPartOfCreditCheck = isAsPartOfCreditCheck;

            this.garsarioNet = new GarsarioNet();

            GarsarioConfig config = AppState.Instance.GarsarioConfig;
            GarsarioRequest garsarioRequest = new GarsarioRequest();
            garsarioRequest.hostname = config.hostname;
            garsarioRequest.port = config.port;
            garsarioRequest.path = config.getuserdetails;
            garsarioRequest.service = AppState.Instance.ServiceId;
            garsarioRequest.model = config.model;
            garsarioRequest.appid = config.appid;
            garsarioRequest.language = AppState.Instance.Language;

            // Attached before the request is sent, so an answer raised during the call is not
            // missed.
            this.garsarioNet.FinishedUserDetailsHandler += new GarsarioNet.UserDetailsEventHandler(this.userDetailsFinished);
            this.garsarioNet.EncDoUserDetails(garsarioRequest, AppState.Instance.DeviceId, 1, config.key, config.token);
        }

        /// <summary>
        /// A failure or an error code stores nothing.
        /// </summary>
        private void userDetailsFinished(object sender, GarsarioNet.FinishedUserDetailsEventArgs args) {
            // A newly built delegate compares equal by target and method, so this detaches the
            // handler added in RunUserDetails.
            this.garsarioNet.FinishedUserDetailsHandler -= new GarsarioNet.UserDetailsEventHandler(this.userDetailsFinished);
            this.GettingUserDetails = false;

            if (!args.success || this.garsarioNet.Response.errorCode != 0) {
                this.UserDetailsCompleteEvent(this, new UserDetailsCompleteEventArgs(false, this.isAsPartOfCreditCheck, this.garsarioNet.Response.errorCode));
                return;
            }

            // Upgrade id first, then credits; each command saves AppState itself, so the state is
            // saved twice.
            SetUpgradeAppIdCommand.Execute(args.upgradeAppId);
            SetCreditsCommand.Execute(args.credits);

            // Raised only after both values are stored, so a listener reading AppState sees the
            // new credits.
            this.UserDetailsCompleteEvent(this, new UserDetailsCompleteEventArgs(true, this.isAsPartOfCreditCheck, 0));
        }

        #endregion
    }
}
