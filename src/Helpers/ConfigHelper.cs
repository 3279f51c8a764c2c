/*
 * Decides whether the app needs a fresh configuration from the Garsario service and, if so,
 * requests it and reports the outcome through ConfigCompleteEvent. CheckNeedConfig runs first: it
 * copies language, device id, service id and anid from AppState into fields and normalizes the
 * device id, and RunConfig then sends a request with that device id. The reply reaches
 * firstConfigFinished. When that reply has no service id and the device id is still "unknown", the
 * server's device id is adopted and a second request is answered by secondConfigFinished. Every
 * outcome clears GettingConfig before the event is raised.
 */
using System;

using IxbeTor.API;
using IxbeTor.Command;
using IxbeTor.Model;
using IxbeTor.Resources.Languages;

namespace IxbeTor.Helpers {

    public class ConfigHelper {

        /// <summary>
        /// Created on first read of Instance; the constructor is private, so all callers share this
        /// one object.
        /// </summary>
        private static ConfigHelper _Instance;
        public static ConfigHelper Instance {
            get {
                if (_Instance == null) {
                    _Instance = new ConfigHelper();
                }
                return _Instance;
            }
        }

        // store config values so that we don't have to keep getting them from AppState
        private GarsarioNet garsarioNet;
        private string language;
        private string serviceId;
        private string anId;
        /// <summary>
        /// The first reply's messageOk, kept in a field so that the success event raised after a
        /// second request can still carry it; CheckNeedConfig resets it to null.
        /// </summary>
        private string message;

        private ConfigHelper() {
            this.GettingConfig = false;
        }

        #region Properties

        /// <summary>
        /// True from the moment a request is sent until just before ConfigCompleteEvent is raised.
        /// </summary>
        public Boolean GettingConfig { get; set; }

        /// <summary>
        /// Copied from AppState by CheckNeedConfig; it may be "unknown", the "ANID-" form or the id
        /// the server assigned.
        /// </summary>
        public string DeviceId { get; set; }

        #endregion

        #region Events

        public ConfigCompleteEventHandler ConfigCompleteEvent;

        public class ConfigCompleteEventArgs : EventArgs {

            public readonly Boolean ConfigSuccessful;
            public readonly string AlertMessage;
            public readonly int ErrorCode;

            public ConfigCompleteEventArgs(Boolean success, string alertMessage, int errorCode) {
                this.ConfigSuccessful = success;
                this.AlertMessage = alertMessage;
                this.ErrorCode = errorCode;
            }
        }

        public delegate void ConfigCompleteEventHandler(object sender, ConfigCompleteEventArgs e);

        #endregion

        #region Methods

        /// <summary>
        /// Requires AppState.Instance.GarsarioConfig to be set. The handler is picked by firstCall,
        /// and each handler unsubscribes itself.
        /// </summary>
        private void callRequestConfig(Boolean firstCall, string deviceId) {
            this.GettingConfig = true;

            // A new GarsarioNet for each request; the handlers read this field's Response, so it
            // must point at the instance that raised the event.
            this.garsarioNet = new GarsarioNet();

            GarsarioRequest garsarioRequest = new GarsarioRequest();
            garsarioRequest.hostname = AppState.Instance.GarsarioConfig.hostname;
            garsarioRequest.port = AppState.Instance.GarsarioConfig.port;
            garsarioRequest.path = AppState.Instance.GarsarioConfig.getconfig;
            garsarioRequest.service = AppState.Instance.GarsarioConfig.configservice;
            garsarioRequest.model = AppState.Instance.GarsarioConfig.model;
            garsarioRequest.appid = AppState.Instance.GarsarioConfig.appid;
            garsarioRequest.duid = AppState.Instance.GarsarioConfig.duid;
            garsarioRequest.language = AppState.Instance.Language;

            if (firstCall) {
                this.garsarioNet.FinishedConfigHandler += new GarsarioNet.ConfigEventHandler(this.firstConfigFinished);
            } else {
                this.garsarioNet.FinishedConfigHandler += new GarsarioNet.ConfigEventHandler(this.secondConfigFinished);
            }

            this.garsarioNet.EncDoConfig(garsarioRequest, 1, AppState.Instance.GarsarioConfig.key, AppState.Instance.GarsarioConfig.token, deviceId);
        }

        private void firstConfigFinished(object sender, GarsarioNet.FinishedConfigEventArgs args) {
            this.garsarioNet.FinishedConfigHandler -= new GarsarioNet.ConfigEventHandler(this.firstConfigFinished);

            // A transport failure and a nonzero service error code both end in a failed event that
            // carries that code.
            if (!args.success || this.garsarioNet.Response.errorCode != 0) {
                this.GettingConfig = false;
                this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(false, null, this.garsarioNet.Response.errorCode));
                return;
            }

            // means we've been disabled!
            if (!string.IsNullOrEmpty(args.messageKo)) {
                // Resetting the config time to MinValue makes the next CheckNeedConfig ask for
                // config again.
                SetLastConfigDateTimeCommand.Execute(DateTime.MinValue);
                this.GettingConfig = false;
                this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(false, args.messageKo, 0));
                return;
            }

            if (!string.IsNullOrEmpty(args.messageOk)) {
                this.message = args.messageOk;
            }

            // With no service id, a device still marked "unknown" uses this reply to obtain a
            // device id; any other device fails with the offline alert.
            if (string.IsNullOrEmpty(args.serviceId)) {
                if (this.DeviceId == "unknown") {
                    this.DeviceId = args.deviceId;
                    // The second request is sent before the new id is stored; its reply goes to
                    // secondConfigFinished, which raises the final event.
                    this.callRequestConfig(false, this.DeviceId);
                    SetDeviceIdCommand.Execute(this.DeviceId);
                    return;
                } else {
                    this.GettingConfig = false;
                    this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(false, Resource1.OfflineErrorAlert, 0));

                    return;
                }
            }

            // -1 leaves the stored sample seconds unchanged.
            if (args.sampleSeconds != -1) {
                SetSampleSecondsCommand.Execute(args.sampleSeconds);
            }

            if (!string.IsNullOrEmpty(args.zunePass)) {
                SetZunePassCommand.Execute(args.zunePass);
            }

            SetServiceIdCommand.Execute(args.serviceId);
            SetLastConfigDateTimeCommand.Execute(DateTime.Now);

            this.GettingConfig = false;
            this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(true, this.message, 0));
        }

        /// <summary>
        /// Same as the first handler but without the disabled-message and device-id steps, so it
        /// never starts a third request.
        /// </summary>
        private void secondConfigFinished(object sender, GarsarioNet.FinishedConfigEventArgs args) {
            this.garsarioNet.FinishedConfigHandler -= new GarsarioNet.ConfigEventHandler(this.secondConfigFinished);

            if (!args.success || this.garsarioNet.Response.errorCode != 0) {
                this.GettingConfig = false;
                this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(false, null, this.garsarioNet.Response.errorCode));
                return;
            }

            if (string.IsNullOrEmpty(args.serviceId)) {
                this.GettingConfig = false;
                this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(false, Resource1.OfflineErrorAlert, 0));

                return;
            }

            if (args.sampleSeconds != -1) {
                SetSampleSecondsCommand.Execute(args.sampleSeconds);
            }

            if (!string.IsNullOrEmpty(args.zunePass)) {
                SetZunePassCommand.Execute(args.zunePass);
            }

            SetServiceIdCommand.Execute(args.serviceId);
            SetLastConfigDateTimeCommand.Execute(DateTime.Now);

            this.GettingConfig = false;
            this.ConfigCompleteEvent(this, new ConfigCompleteEventArgs(true, this.message, 0));
        }

        /// <summary>
        /// Returns false only when a service id and a device id are known and the last config is
        /// less than two whole days old; every other path resets the config time to MinValue and
        /// returns true.
        /// </summary>
        public Boolean CheckNeedConfig() {
            this.language = AppState.Instance.Language;
            this.DeviceId = AppState.Instance.DeviceId;
            this.serviceId = AppState.Instance.ServiceId;
            this.anId = AppState.Instance.GarsarioConfig.anid;
            this.message = null;

            // An empty stored device id becomes "unknown", which firstConfigFinished treats as a
            // request for a server-assigned id.
            if (string.IsNullOrEmpty(this.DeviceId)) {
                this.DeviceId = "unknown";
                this.serviceId = null;
                SetServiceIdCommand.Execute(null);
                SetDeviceIdCommand.Execute(this.DeviceId);
            }

            // A non-empty anid takes precedence over any other device id; switching to it clears
            // the service id so that config runs again.
            if (!string.IsNullOrEmpty(this.anId) && this.DeviceId != "ANID-" + this.anId) {
                this.DeviceId = "ANID-" + this.anId;
                this.serviceId = null;
                SetServiceIdCommand.Execute(null);
                SetDeviceIdCommand.Execute(this.DeviceId);
            }

            // A culture change, for example from "en-US" to "fr-FR", clears only the local service
            // id, and that alone makes the check below fail and return true.
            if (language != System.Threading.Thread.CurrentThread.CurrentCulture.Name) {
                language = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                this.serviceId = null;
                SetLanguageCommand.Execute(language);
            }

            if (!string.IsNullOrEmpty(this.serviceId) && !string.IsNullOrEmpty(this.DeviceId)) {
                if (AppState.Instance.LastConfigDateTime != DateTime.MinValue) {
                    // Days truncates: 47 hours gives 1 and returns false, while 48 hours gives 2
                    // and falls through.
                    if ((DateTime.Now - AppState.Instance.LastConfigDateTime).Days <= 1) {
                        return false;
                    }
                }
            }

            SetLastConfigDateTimeCommand.Execute(DateTime.MinValue);
            return true;
        }

        public void RunConfig() {
            // Uses the DeviceId that CheckNeedConfig set, so that call must come first.
            this.callRequestConfig(true, this.DeviceId);
        }

        #endregion
    }
}
