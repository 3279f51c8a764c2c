/*
 * Sends four kinds of multipart HTTP POST request (configuration, user details, audio recognition
 * and result polling) and turns each XML reply into a callback raised on the UI dispatcher. Each
 * Enc method encrypts most text fields, and for recognition the audio, with the shared static
 * encryptKey. It builds the whole body into the encryptedData field and starts the request through
 * doTimeoutRequest, which waits up to five seconds for the write callback. The write callback
 * streams encryptedData and begins reading the response. The read callback parses the XML, keeps
 * any error code in Response and dispatches the matching handler. CreateNewEncryptKey must run
 * before any Enc method, and the body and wait handle a callback uses are those held in the
 * instance fields at the time it runs.
 */
using System;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

using IxbeTor.VO;

namespace IxbeTor.API
{
    /// <summary>
    /// One instance can drive all four request kinds. Callers subscribe by assigning the public
    /// handler delegate fields. These are plain fields rather than events, so assigning with =
    /// replaces any earlier subscriber.
    /// </summary>
    public class GarsarioNet
    {
        private string testBoundary = Guid.NewGuid().ToString("N").PadLeft(40, '-');

        public GarsarioNet()
        {
        }

        public delegate void ConfigEventHandler(Object sender, FinishedConfigEventArgs e);
        /// <summary>
        /// Carries the configuration values parsed from the reply. On a failed call each field
        /// keeps the default set in ConfigReadCallback, unless it was already parsed before the
        /// failure.
        /// </summary>
        public class FinishedConfigEventArgs : EventArgs
        {
            /// <summary>
            /// serviceId and deviceId come from the config entries whose keys are service and guid;
            /// each stays empty when its key is missing.
            /// </summary>
            public string serviceId;
            public string deviceId;

            public string messageOk;
            public string messageKo;

            /// <summary>
            /// Either -1 or a value from 8 to 20 inclusive: -1 when the entry is absent, out of
            /// range, or the call failed before it was read.
            /// </summary>
            public int sampleSeconds;
            public string zunePass;

            /// <summary>
            /// False only when the request or the parsing threw; a reply carrying an error element
            /// still yields true.
            /// </summary>
            public bool success;

            public FinishedConfigEventArgs(string serviceId, string deviceId, string messageOk, string messageKo, int sampleSeconds, string zunePass, bool success)
            {
                this.serviceId = serviceId;
                this.deviceId = deviceId;
                this.messageOk = messageOk;
                this.messageKo = messageKo;
                this.sampleSeconds = sampleSeconds;
                this.zunePass = zunePass;
                this.success = success;
            }
        }
        /// <summary>
        /// FinishWithServiceId invokes this without a null check, so it must be assigned before
        /// EncDoConfig is called or the dispatcher call throws NullReferenceException.
        /// </summary>
        public ConfigEventHandler FinishedConfigHandler;

        public delegate void RecognitionEventHandler(Object sender, FinishedRecognitionEventArgs e);
        public class FinishedRecognitionEventArgs : EventArgs
        {
            /// <summary>
            /// Stays 0 when the reply had no requestId element, reported an error, or the call
            /// failed.
            /// </summary>
            public UInt64 requestId;
            public bool success;

            public FinishedRecognitionEventArgs(UInt64 requestId, bool success)
            {
                this.requestId = requestId;
                this.success = success;
            }
        }
        /// <summary>
        /// Checked for null before dispatch, so leaving it unassigned just drops the outcome.
        /// </summary>
        public RecognitionEventHandler FinishedRecognitionHandler;

        public delegate void ResultEventHandler(Object sender, FinishedResultEventArgs e);
        public class FinishedResultEventArgs : EventArgs
        {
            /// <summary>
            /// newTag is null when the reply held no track or the call failed before one was read;
            /// matchError is the inverse of the read callback's success flag; inGracePeriod is true
            /// only for a request of type GRACE.
            /// </summary>
            public TagVO newTag;
            public bool matchError;
            public bool inGracePeriod;

            public FinishedResultEventArgs(TagVO newTag, bool matchError, bool inGracePeriod)
            {
                this.newTag = newTag;
                this.matchError = matchError;
                this.inGracePeriod = inGracePeriod;
            }
        }
        /// <summary>
        /// Checked inside FinishWithTag on the UI thread; unassigned means no notification.
        /// </summary>
        public ResultEventHandler FinishedResultHandler;

        public delegate void UserDetailsEventHandler(Object sender, FinishedUserDetailsEventArgs e);
        public class FinishedUserDetailsEventArgs : EventArgs
        {
            public string upgradeAppId;
            /// <summary>
            /// Type ids of the serviceProduct entries that parsed as integers, in document order;
            /// the collection is never null, only empty.
            /// </summary>
            public ObservableCollection<int> credits;
            public bool success;

            public FinishedUserDetailsEventArgs(string upgradeAppId, ObservableCollection<int> credits, bool success)
            {
                this.upgradeAppId = upgradeAppId;
                this.credits = credits;
                this.success = success;
            }
        }
        /// <summary>
        /// Checked before dispatch in both callbacks; when unassigned the outcome is dropped.
        /// </summary>
        public UserDetailsEventHandler FinishedUserDetailsHandler;

        /// <summary>
        /// Static, so every instance shares one key object. Each Enc method calls set with its own
        /// key argument before encrypting, so the key passed to the latest call is the one in
        /// force. It is null until CreateNewEncryptKey runs, and an Enc method called before then
        /// throws NullReferenceException at encryptKey.set.
        /// </summary>
        static IceKey encryptKey;

        /// <summary>
        /// Replaces the shared key object for all instances; encryptLevel is passed straight to the
        /// IceKey constructor.
        /// </summary>
        public static void CreateNewEncryptKey(int encryptLevel)
        {
            encryptKey = new IceKey(encryptLevel);
        }

        /// <summary>
        /// Recreated by every doTimeoutRequest call and signalled by the write callback of the
        /// request started there.
        /// </summary>
        private ManualResetEvent requestEvent;
        /// <summary>
        /// Starts the asynchronous opening of the request stream and blocks the calling thread
        /// until the write callback signals requestEvent or millisecondsTimeout passes. On timeout
        /// it aborts the request and returns false. Returns true once the callback has started,
        /// which says nothing about whether the upload or the response will succeed.
        /// </summary>
        private bool doTimeoutRequest(WebRequest request, AsyncCallback callback, int millisecondsTimeout)
        {
            // Assigned before BeginGetRequestStream so the callback, which reads the field, sets
            // the event this call is waiting on.
            requestEvent = new ManualResetEvent(false);

            try
            {
                request.BeginGetRequestStream(callback, request);
                // Every write callback calls Set as its first statement, before
                // EndGetRequestStream. The wait therefore covers only the opening of the stream,
                // not the upload or the reply. Every caller passes 5000, so the caller blocks at
                // most five seconds.
                if (!requestEvent.WaitOne(millisecondsTimeout))
                {
                    request.Abort();
                    return false;
                }

            }
            catch (Exception exception)
            {
                // Only a synchronous failure of BeginGetRequestStream or of the wait lands here.
                // It is rethrown as an IOException with an empty message and the original as
                // InnerException, and it escapes to the Enc caller.
                throw new System.IO.IOException(String.Empty, exception);
            }


            return true;
        }

        /// <summary>
        /// Replaced with a new object each time a reply parses as XML, before its content is
        /// examined, so it reflects the latest parsed reply of any request kind. A reply that fails
        /// to parse leaves the previous object in place.
        /// </summary>
        private GarsarioResponse response = new GarsarioResponse();
        public GarsarioResponse Response
        {
            get
            {
                return response;
            }
        }

        /// <summary>
        /// The complete request body, from the first part through the closing boundary, built by
        /// the latest Enc call and written out unchanged by the write callback.
        /// </summary>
        private byte[] encryptedData;

        /// <summary>
        /// Builds and starts the configuration request and returns 0 without waiting; the parsed
        /// values arrive later through FinishedConfigHandler. Token, deviceId, model, appid and
        /// duid are encrypted with the shared key, while service and language are sent as plain
        /// text. The level argument does not take part in building the body.
        /// </summary>
        public int EncDoConfig(GarsarioRequest request, int level, char[] key, string token, string deviceId)
        {
            // Loads the caller's key into the shared key object; every encString call below uses
            // it.
            encryptKey.set(key);
            char[] encrypt_token = encryptKey.encString(token);
            char[] encrypt_deviceId = encryptKey.encString(deviceId);
            char[] encrypt_model = encryptKey.encString(request.model);
            char[] encrypt_appid = encryptKey.encString(request.appid);
            char[] encrypt_duid = encryptKey.encString(request.duid);
            char[] encrypt_imsi = encryptKey.encString(String.Empty);

            // Each part is a boundary line, a Content-Disposition header naming the field, a blank
            // line, then the value and a line break. For field service with value x, the part
            // reads --boundary, the header with name="service", an empty line, then x.
            string configRequestStringTemplate = "--{0}" + Environment.NewLine + "Content-Disposition: form-data; name=\"{1}\"" + Environment.NewLine + Environment.NewLine + "{2}" + Environment.NewLine;

            // The same fixed boundary is used in every Enc method and must match the one placed in
            // the Content-Type header below.
            string boundary = "AJ8xP50454bf20Gp";
            // The encrypted char arrays are turned back into strings so they can be formatted into
            // the text. Fields appear in this order: cryptToken, deviceId, service, language,
            // deviceModel, applicationIdentifier, duid, imsi.
            string postString = String.Format(configRequestStringTemplate, boundary, "cryptToken", new string(encrypt_token)) +
                                String.Format(configRequestStringTemplate, boundary, "deviceId", new string(encrypt_deviceId)) +
                                String.Format(configRequestStringTemplate, boundary, "service", request.service) +
                                String.Format(configRequestStringTemplate, boundary, "language", request.language) +
                                String.Format(configRequestStringTemplate, boundary, "deviceModel", new string(encrypt_model)) +
                                String.Format(configRequestStringTemplate, boundary, "applicationIdentifier", new string(encrypt_appid)) +
                                String.Format(configRequestStringTemplate, boundary, "duid", new string(encrypt_duid)) +
                                String.Format(configRequestStringTemplate, boundary, "imsi", new string(encrypt_imsi));


            // The closing delimiter follows the last part's line break directly, with nothing
            // after it.
            string trailerTemplate = "--" + boundary + "--";

            // UTF-8 turns any char above 0x7F in an encrypted value into two or three bytes, so
            // post.Length can exceed postString.Length; the buffer is sized from the byte arrays
            // for that reason.
            byte[] post = Encoding.UTF8.GetBytes(postString);
            byte[] trailer = Encoding.UTF8.GetBytes(trailerTemplate);

            // Sizes the body exactly: the trailer is 20 bytes (two dashes, the 16-character
            // boundary, two dashes), so a 600-byte post gives a 620-byte buffer with the trailer
            // at offset 600.
            encryptedData = new byte[post.Length + trailer.Length];
            Buffer.BlockCopy(post, 0, encryptedData, 0, post.Length);
            Buffer.BlockCopy(trailer, 0, encryptedData, post.Length, trailer.Length);

            // Path is appended to hostname with no separator added, and the scheme is always plain
            // http.
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("http://" + request.hostname + request.path);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            // A timeout is reported through the write callback's catch after the abort, not
            // through this return value.
            doTimeoutRequest(httpRequest, ConfigWriteCallback, 5000);
            

            return 0;
        }
        /// <summary>
        /// Runs on a background thread once the request stream is ready or the request was aborted.
        /// It first releases the waiting Enc caller. It then writes the whole body in one call,
        /// closes the stream to finish the upload, and chains to ConfigReadCallback for the reply.
        /// </summary>
        private void ConfigWriteCallback(IAsyncResult asynchronousResult)
        {
            requestEvent.Set();
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream postStream = httpWebRequest.EndGetRequestStream(asynchronousResult);
                postStream.Write(encryptedData, 0, encryptedData.Length);
                postStream.Close();

                httpWebRequest.BeginGetResponse(new AsyncCallback(ConfigReadCallback), httpWebRequest);
            }
            catch (Exception)
            {
                // A network failure, or the abort after doTimeoutRequest's five seconds, ends
                // the request here: it is reported as a failed call, as the read callback does.
                Deployment.Current.Dispatcher.BeginInvoke(new Action<FinishedConfigEventArgs>(this.FinishWithServiceId), new FinishedConfigEventArgs("", "", "", "", -1, "", false));
            }
        }
        /// <summary>
        /// Reads the whole reply as text and parses it as XML. A requestConfig1 child yields config
        /// values looked up by key, while an error child records its numeric code in Response
        /// instead. Any exception sets success false, whether from the network, the parse, a
        /// missing key or value attribute, or a bad number. Values already extracted before the
        /// exception stay in the event arguments, and the outcome is then queued to
        /// FinishWithServiceId on the UI thread.
        /// </summary>
        private void ConfigReadCallback(IAsyncResult asynchronousResult)
        {
            // Defaults reported when the reply has no requestConfig1 element, carries an error, or
            // fails before a value is read.
            string serviceId = "";
            string deviceId = "";

            string messageOk = "";
            string messageKo = "";

            int sampleSeconds = -1;
            string zunePass = "";

            // Starts true; only the catch block clears it.
            bool success = true;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream());
                string results = reader.ReadToEnd();
                reader.Close();

                // A malformed reply throws here, before response is replaced, so Response keeps
                // the previous object.
                XDocument document = XDocument.Parse(results);
                response = new GarsarioResponse();

                XNamespace reponseNamespace = "http://orbit.garsario.com/v1/response";
                XElement requestConfigElement;
                XElement errorElement;
                // Checks requestConfig1 before error; a root holding neither leaves every default
                // in place with success still true.
                if ((requestConfigElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "requestConfig1")) != null)
                {
                    var elementsElement = requestConfigElement.GetElementIgnoreNamespace(reponseNamespace, "elements");

                    // Each lookup searches config elements at any depth under elements. Every
                    // config element the query meets must carry a key attribute, since reading
                    // Value of a missing attribute throws and fails the whole reply.
                    var serviceIdElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                           where element.Attribute("key").Value == "service"
                                           select element;

                    // Only the first service entry is used, because the loop breaks after one;
                    // with none, serviceId keeps its empty default.
                    foreach (XElement serviceIdInstance in serviceIdElement)
                    {
                        serviceId = serviceIdInstance.Attribute("value").Value;
                        break;
                    }


                    var deviceIdElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                          where element.Attribute("key").Value == "guid"
                                          select element;

                    foreach (XElement deviceIdInstance in deviceIdElement)
                    {
                        deviceId = deviceIdInstance.Attribute("value").Value;
                        break;
                    }


                    var sampleSecondsElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                               where element.Attribute("key").Value == "sampleseconds"
                                               select element;

                    foreach (XElement sampleSecondsInstance in sampleSecondsElement)
                    {
                        // A value of 12 is kept, while 5 or 25 becomes -1. A non-integer value
                        // makes Convert.ToInt32 throw, which ends parsing with success false.
                        sampleSeconds = Convert.ToInt32(sampleSecondsInstance.Attribute("value").Value);
                        if (sampleSeconds < 8 || sampleSeconds > 20)
                            sampleSeconds = -1;

                        break;
                    }


                    var zunepassElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                               where element.Attribute("key").Value == "zunepass"
                                               select element;

                    // Takes the value attribute of the first matching entry; the else branch
                    // restates the empty default.
                    if (zunepassElement.FirstOrDefault() != null)
                    {
                        zunePass = zunepassElement.FirstOrDefault().Attribute("value").Value;
                    }
                    else
                    {
                        zunePass = "";
                    }


                    var messageOkElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                           where element.Attribute("key").Value == "messageok"
                                           select element;

                    // messageok and messageko stay empty when their key is absent and are passed
                    // through unchanged.
                    if (messageOkElement.FirstOrDefault() != null)
                    {
                        messageOk = messageOkElement.FirstOrDefault().Attribute("value").Value;
                    }


                    var messageKoElement = from element in elementsElement.Descendants(reponseNamespace + "config")
                                           where element.Attribute("key").Value == "messageko"
                                           select element;

                    if (messageKoElement.FirstOrDefault() != null)
                    {
                        messageKo = messageKoElement.FirstOrDefault().Attribute("value").Value;
                    }

                }
                else if ((errorElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "error")) != null)
                {
                    // int.Parse throws on a missing or non-numeric code, which fails the reply.
                    // Otherwise the code is kept only in Response, and the event still reports
                    // success with default values.
                    response.errorCode = int.Parse(errorElement.Attribute("code").Value);
                }

            }
            catch (Exception)
            {
                success = false;
            }

            var args = new FinishedConfigEventArgs(serviceId, deviceId, messageOk, messageKo, sampleSeconds, zunePass, success);
            var threadsafeAction = new Action<FinishedConfigEventArgs>(this.FinishWithServiceId);
            // BeginInvoke queues the handler on the UI dispatcher, so it runs after this
            // background callback returns and can touch UI objects.
            Deployment.Current.Dispatcher.BeginInvoke(threadsafeAction, args);
        }
        /// <summary>
        /// Runs on the UI thread and forwards the arguments unchanged to FinishedConfigHandler.
        /// </summary>
        private void FinishWithServiceId(FinishedConfigEventArgs args)
        {
            FinishedConfigHandler.Invoke(this, args);
        }

        /// <summary>
        /// Same request shape as EncDoConfig without duid and imsi: six fields, with service and
        /// language sent as plain text. It returns 0 at once, and the outcome arrives through
        /// FinishedUserDetailsHandler.
        /// </summary>
        public int EncDoUserDetails(GarsarioRequest request, string deviceId, int level, char[] key, string token)
        {
            encryptKey.set(key);
            char[] encrypt_token = encryptKey.encString(token);
            char[] encrypt_deviceId = encryptKey.encString(deviceId);
            char[] encrypt_model = encryptKey.encString(request.model);
            char[] encrypt_appid = encryptKey.encString(request.appid);

            string parameterTemplate = "--{0}" + Environment.NewLine + "Content-Disposition: form-data; name=\"{1}\"" + Environment.NewLine + Environment.NewLine + "{2}" + Environment.NewLine;

            string boundary = "AJ8xP50454bf20Gp";
            string postString = String.Format(parameterTemplate, boundary, "cryptToken", new string(encrypt_token)) +
                                String.Format(parameterTemplate, boundary, "deviceId", new string(encrypt_deviceId)) +
                                String.Format(parameterTemplate, boundary, "service", request.service) +
                                String.Format(parameterTemplate, boundary, "language", request.language) +
                                String.Format(parameterTemplate, boundary, "deviceModel", new string(encrypt_model)) +
                                String.Format(parameterTemplate, boundary, "applicationIdentifier", new string(encrypt_appid));

            string trailerTemplate = "--" + boundary + "--";

            byte[] post = Encoding.UTF8.GetBytes(postString);
            byte[] trailer = Encoding.UTF8.GetBytes(trailerTemplate);

            // The body is the text parts followed directly by the closing boundary, sized in UTF-8
            // bytes as in EncDoConfig.
            encryptedData = new byte[post.Length + trailer.Length];
            Buffer.BlockCopy(post, 0, encryptedData, 0, post.Length);
            Buffer.BlockCopy(trailer, 0, encryptedData, post.Length, trailer.Length);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("http://" + request.hostname + request.path);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            doTimeoutRequest(httpRequest, UserDetailsWriteCallback, 5000);

            return 0;
        }
        /// <summary>
        /// Handles an aborted or failed upload by reporting an empty app id, an empty credits list
        /// and success false. That report is made only when a handler is assigned at that moment.
        /// </summary>
        private void UserDetailsWriteCallback(IAsyncResult asynchronousResult)
        {
            requestEvent.Set();
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream postStream = httpWebRequest.EndGetRequestStream(asynchronousResult);
                postStream.Write(encryptedData, 0, encryptedData.Length);
                postStream.Close();

                httpWebRequest.BeginGetResponse(new AsyncCallback(UserDetailsReadCallback), httpWebRequest);
            }
            catch (Exception)
            {
                if (FinishedUserDetailsHandler != null)
                {
                    // The lambda reads the handler field again when it runs on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        FinishedUserDetailsHandler.Invoke(this, new FinishedUserDetailsEventArgs("", new ObservableCollection<int>(), false));
                    });
                }
            }
        }
        /// <summary>
        /// Parses requestUserDetails1 into an upgrade app id and a list of credit type ids. Either
        /// part is optional and stays empty when its chain of elements is missing, because each
        /// step is null-checked. An element that is present but lacks an attribute the code reads
        /// (type, ContentIdentifier or typeId) throws and ends parsing with success false.
        /// </summary>
        private void UserDetailsReadCallback(IAsyncResult asynchronousResult)
        {
            string upgradeAppId = "";
            // Created up front so the event never carries a null collection, even after a failure.
            ObservableCollection<int> credits = new ObservableCollection<int>();

            bool success = true;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream());
                string results = reader.ReadToEnd();
                reader.Close();

                XDocument document = XDocument.Parse(results);
                // Replaced only after the reply parsed, as in the other read callbacks.
                response = new GarsarioResponse();

                XNamespace reponseNamespace = "http://orbit.garsario.com/v1/response";
                XElement requestUserDetailsElement;
                XElement errorElement;
                if ((requestUserDetailsElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "requestUserDetails1")) != null)
                {
                    var availableSubElement = requestUserDetailsElement.GetElementIgnoreNamespace(reponseNamespace, "availableSubscriptions");
                    if (availableSubElement != null)
                    {
                        // Picks the first subscription whose type is UPG. Where with
                        // FirstOrDefault stops at the first match, so only the subscriptions up to
                        // it need a type attribute.
                        var upgradeElement = availableSubElement.Elements(reponseNamespace + "subscription").Where(subElem => subElem.Attribute("type").Value == "UPG").FirstOrDefault();
                        if (upgradeElement != null)
                        {
                            var xamlElement = upgradeElement.GetElementIgnoreNamespace(reponseNamespace, "xaml");
                            if (xamlElement != null)
                            {
                                var marketplaceElement = xamlElement.GetElementIgnoreNamespace(reponseNamespace, "MarketplaceDetailTask");
                                if (marketplaceElement != null)
                                {
                                    // A present task element without ContentIdentifier throws here
                                    // and fails the reply, leaving upgradeAppId empty.
                                    upgradeAppId = marketplaceElement.Attribute("ContentIdentifier").Value;
                                }
                            }
                        }
                    }

                    var creditsElement = requestUserDetailsElement.GetElementIgnoreNamespace(reponseNamespace, "credits");
                    if (creditsElement != null)
                    {
                        var creditElement = creditsElement.GetElementIgnoreNamespace(reponseNamespace, "credit");
                        if (creditElement != null)
                        {
                            var redeemElement = creditElement.GetElementIgnoreNamespace(reponseNamespace, "redeemAgainst");
                            if (redeemElement != null)
                            {
                                // Only the first credit element's redeemAgainst list is read. Each
                                // typeId that parses as an int is added, and others are skipped,
                                // so 7, abc, 9 gives [7, 9]; a missing typeId attribute throws
                                // instead.
                                foreach (XElement servElement in redeemElement.Elements(reponseNamespace + "serviceProduct"))
                                {
                                    int creditTypeId = -1;
                                    if (Int32.TryParse(servElement.Attribute("typeId").Value, out creditTypeId))
                                    {
                                        credits.Add(creditTypeId);
                                    }
                                }
                            }
                        }
                    }

                }
                else if ((errorElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "error")) != null)
                {
                    // Records the error code in Response; the event still reports success, with no
                    // app id and no credits.
                    response.errorCode = int.Parse(errorElement.Attribute("code").Value);
                }

            }
            catch (Exception)
            {
                success = false;
            }

            // Dispatched to the UI thread only when a handler is assigned at this point.
            if (FinishedUserDetailsHandler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    FinishedUserDetailsHandler.Invoke(this, new FinishedUserDetailsEventArgs(upgradeAppId, credits, success));
                });
            }
        }

        /// <summary>
        /// Uploads an audio sample for recognition and returns 0 at once; the request id for later
        /// polling arrives through FinishedRecognitionHandler. Besides the usual encrypted fields
        /// it sends the current local time and the sample size, both encrypted. It also sends a
        /// file part whose content is the encrypted audio bytes.
        /// </summary>
        public int EncDoRecognition(GarsarioRequest request, string deviceId, int level, char[] key, string token, string filename, byte[] audio, int audio_size)
        {
            encryptKey.set(key);


            // Decimal text of the caller's audio_size, so 32000 becomes "32000"; this is the
            // declared size, not the length of the encrypted array.
            string audioSize = String.Format("{0}", audio_size);
            // Local time to the second, without fraction or offset. The quoted separators are
            // emitted as written rather than replaced by the culture's date and time separators.
            string timeStamp = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");

            char[] encrypt_token = encryptKey.encString(token);
            char[] encrypt_deviceId = encryptKey.encString(deviceId);
            char[] encrypt_model = encryptKey.encString(request.model);
            char[] encrypt_appid = encryptKey.encString(request.appid);
            char[] encrypt_timestamp = encryptKey.encString(timeStamp);
            char[] encrypt_audio_size = encryptKey.encString(audioSize);
            // encBinary receives audio_size as well as the array. The body below is sized from the
            // length of the array it returns, not from audio_size.
            byte[] encrypt_audio = encryptKey.encBinary(audio, audio_size);

            // The file part header ends with a blank line and has no value slot, because the raw
            // encrypted bytes are copied in directly after it.
            string fileParameterTemplate = "--{0}" + Environment.NewLine + "Content-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"" + Environment.NewLine + "Content-Type: {3}" + Environment.NewLine + Environment.NewLine;
            string parameterTemplate = "--{0}" + Environment.NewLine + "Content-Disposition: form-data; name=\"{1}\"" + Environment.NewLine + Environment.NewLine + "{2}" + Environment.NewLine;

            string boundary = "AJ8xP50454bf20Gp";
            string postString = String.Format(parameterTemplate, boundary, "cryptToken", new string(encrypt_token)) +
                                String.Format(parameterTemplate, boundary, "deviceId", new string(encrypt_deviceId)) +
                                String.Format(parameterTemplate, boundary, "service", request.service) +
                                String.Format(parameterTemplate, boundary, "language", request.language) +
                                String.Format(parameterTemplate, boundary, "deviceModel", new string(encrypt_model)) +
                                String.Format(parameterTemplate, boundary, "applicationIdentifier", new string(encrypt_appid)) +
                                String.Format(parameterTemplate, boundary, "tagDate", new string(encrypt_timestamp)) +
                                String.Format(parameterTemplate, boundary, "sampleBytes", new string(encrypt_audio_size)) +
                                String.Format(fileParameterTemplate, boundary, "sample", filename, "application/octet-stream");

            // Starts with a line break because the closing delimiter must begin on its own line,
            // and the binary content has no line break of its own.
            string trailerTemplate = Environment.NewLine + "--" + boundary + "--";

            byte[] post = Encoding.UTF8.GetBytes(postString);
            byte[] trailer = Encoding.UTF8.GetBytes(trailerTemplate);

            // Lays out text, audio and trailer back to back. With a 400-byte text section and
            // 8,000 encrypted audio bytes, the audio occupies offsets 400 to 8,399 and the trailer
            // starts at 8,400.
            encryptedData = new byte[post.Length + encrypt_audio.Length + trailer.Length];
            Buffer.BlockCopy(post, 0, encryptedData, 0, post.Length);
            Buffer.BlockCopy(encrypt_audio, 0, encryptedData, post.Length, encrypt_audio.Length);
            Buffer.BlockCopy(trailer, 0, encryptedData, encrypt_audio.Length + post.Length, trailer.Length);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("http://" + request.hostname + request.path);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            doTimeoutRequest(httpRequest, RecognitionWriteCallback, 5000);

            return 0;
        }
        /// <summary>
        /// A failed or aborted upload reports request id 0 with success false, when a handler is
        /// assigned.
        /// </summary>
        private void RecognitionWriteCallback(IAsyncResult asynchronousResult)
        {
            requestEvent.Set();
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream postStream = httpWebRequest.EndGetRequestStream(asynchronousResult);
                postStream.Write(encryptedData, 0, encryptedData.Length);
                postStream.Close();

                httpWebRequest.BeginGetResponse(new AsyncCallback(RecognitionReadCallback), httpWebRequest);
            }
            catch (Exception)
            {
                if (FinishedRecognitionHandler != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        FinishedRecognitionHandler.Invoke(this, new FinishedRecognitionEventArgs(0, false));
                    });
                }
            }
        }
        /// <summary>
        /// requestId stays 0 unless doRecognition1 has a requestId child. Its id attribute must
        /// parse as an unsigned 64-bit integer: a negative value, one above UInt64.MaxValue, or
        /// non-digits throw and report success false.
        /// </summary>
        private void RecognitionReadCallback(IAsyncResult asynchronousResult)
        {
            UInt64 requestId = 0;
            bool success = true;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream());
                string results = reader.ReadToEnd();
                reader.Close();

                XDocument document = XDocument.Parse(results);
                response = new GarsarioResponse();

                XNamespace reponseNamespace = "http://orbit.garsario.com/v1/response";
                XElement doRecognitionElement;
                XElement errorElement;
                if ((doRecognitionElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "doRecognition1")) != null)
                {
                    XElement requestIdElement;
                    if ((requestIdElement = doRecognitionElement.GetElementIgnoreNamespace(reponseNamespace, "requestId")) != null)
                    {
                        requestId = UInt64.Parse(requestIdElement.Attribute("id").Value);
                    }
                }
                else if ((errorElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "error")) != null)
                {
                    // The error code goes only to Response; the event carries request id 0 with
                    // success true.
                    response.errorCode = int.Parse(errorElement.Attribute("code").Value);
                }
            }
            catch (Exception)
            {
                success = false;
            }

            if (FinishedRecognitionHandler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        FinishedRecognitionHandler.Invoke(this, new FinishedRecognitionEventArgs(requestId, success));
                    });
            }
        }

        /// <summary>
        /// Polls for the result of an earlier recognition. It sends request.requestId as decimal
        /// text, with the timeout string and art_width as coverartSize, all encrypted. It returns 0
        /// at once, and the parsed track arrives through FinishedResultHandler via FinishWithTag.
        /// </summary>
        public int EncGetResult(GarsarioRequest request, string deviceId, int level, char[] key, string token, string timeout, int art_width)
        {
            encryptKey.set(key);
            string requestId = request.requestId.ToString();

            char[] encrypt_token = encryptKey.encString(token);
            char[] encrypt_deviceId = encryptKey.encString(deviceId);
            char[] encrypt_model = encryptKey.encString(request.model);
            char[] encrypt_appid = encryptKey.encString(request.appid);
            char[] encrypt_timeout = encryptKey.encString(timeout);
            char[] encrypt_artwidth = encryptKey.encString(art_width.ToString());
            char[] encrypt_requestId = encryptKey.encString(requestId);

            string parameterTemplate = "--{0}" + Environment.NewLine + "Content-Disposition: form-data; name=\"{1}\"" + Environment.NewLine + Environment.NewLine + "{2}" + Environment.NewLine;

            string boundary = "AJ8xP50454bf20Gp";
            string postString = String.Format(parameterTemplate, boundary, "cryptToken", new string(encrypt_token)) +
                                String.Format(parameterTemplate, boundary, "deviceId", new string(encrypt_deviceId)) +
                                String.Format(parameterTemplate, boundary, "service", request.service) +
                                String.Format(parameterTemplate, boundary, "language", request.language) +
                                String.Format(parameterTemplate, boundary, "deviceModel", new string(encrypt_model)) +
                                String.Format(parameterTemplate, boundary, "applicationIdentifier", new string(encrypt_appid)) +
                                String.Format(parameterTemplate, boundary, "timeout", new string(encrypt_timeout)) +
                                String.Format(parameterTemplate, boundary, "coverartSize", new string(encrypt_artwidth)) +
                                String.Format(parameterTemplate, boundary, "requestId", new string(encrypt_requestId));

            // No leading line break here, since the last text part already ends with one.
            string trailerTemplate = "--" + boundary + "--";

            byte[] post = Encoding.UTF8.GetBytes(postString);
            byte[] trailer = Encoding.UTF8.GetBytes(trailerTemplate);

            encryptedData = new byte[post.Length + trailer.Length];
            Buffer.BlockCopy(post, 0, encryptedData, 0, post.Length);
            Buffer.BlockCopy(trailer, 0, encryptedData, post.Length, trailer.Length);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("http://" + request.hostname + request.path);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            doTimeoutRequest(httpRequest, ResultWriteCallback, 5000);
            return 0;
        }
        /// <summary>
        /// On failure it queues FinishWithTag with a null tag, matchError true and inGracePeriod
        /// false. That is the same shape ResultReadCallback produces when the call throws before
        /// any track is read.
        /// </summary>
        private void ResultWriteCallback(IAsyncResult asynchronousResult)
        {
            requestEvent.Set();
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream postStream = httpWebRequest.EndGetRequestStream(asynchronousResult);
                postStream.Write(encryptedData, 0, encryptedData.Length);
                postStream.Close();

                httpWebRequest.BeginGetResponse(new AsyncCallback(ResultReadCallback), httpWebRequest);
            }
            catch (Exception)
            {
                Deployment.Current.Dispatcher.BeginInvoke(new Action<TagVO, bool, bool>(this.FinishWithTag), null, true, false);
            }
        }
        /// <summary>
        /// Builds a TagVO from the first track of a requestResults1 reply. The ttitle element and
        /// the track's id attribute are required, and artist, genre, cover art, add-ons and product
        /// are optional. When an exception occurs after newTag was created, the partly filled tag
        /// is still passed on, with matchError true.
        /// </summary>
        private void ResultReadCallback(IAsyncResult asynchronousResult)
        {
            TagVO newTag = null;

            // flag used to indicate whether the match fired from grace period or not
            bool inGraceMatch = false;

            // flag indicating whether the http call executed successfully
            bool success = true;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream());
                string results = reader.ReadToEnd();
                reader.Close();

                XDocument document = XDocument.Parse(results);
                response = new GarsarioResponse();

                XNamespace reponseNamespace = "http://orbit.garsario.com/v1/response";
                XElement requestResultsElement;
                XElement errorElement;
                if ((requestResultsElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "requestResults1")) != null)
                {
                    // test for GRACE type
                    XElement requestTypeElement = requestResultsElement.GetElementIgnoreNamespace(reponseNamespace, "request");
                    // The only attribute lookup in this method that checks for presence first, so
                    // a request element without type simply means no grace match.
                    if ((requestTypeElement != null) &&
                        (requestTypeElement.Attribute("type") != null) &&
                        ((requestTypeElement.Attribute("type").Value == "GRACE")))
                    {
                        inGraceMatch = true;
                    }

                    XElement tracksElement = requestResultsElement.GetElementIgnoreNamespace(reponseNamespace, "tracks");
                    XElement trackElement = tracksElement.GetElementIgnoreNamespace(reponseNamespace, "track");
                    // With no track element newTag stays null, and the event reports no tag with
                    // matchError false.
                    if (trackElement != null)
                    {
                        newTag = new TagVO();
                        XElement artistsElement = trackElement.GetElementIgnoreNamespace(reponseNamespace, "tartists");
                        XElement artistElement = artistsElement.GetElementIgnoreNamespace(reponseNamespace, "tartist");
                        // Only the first tartist is read; without one, Artist keeps whatever TagVO
                        // gives it.
                        if (artistElement != null)
                            newTag.Artist = artistElement.Value;
                        // A missing ttitle element makes Value throw, failing the reply while
                        // newTag already exists.
                        newTag.Title = trackElement.GetElementIgnoreNamespace(reponseNamespace, "ttitle").Value;

                        XElement genreElement = trackElement.GetElementIgnoreNamespace(reponseNamespace, "tGenre");
                        if (genreElement != null)
                        {
                            // When tGenre is present, tparentGenre must exist too, or Value throws
                            // and the reply fails.
                            newTag.Genre = genreElement.GetElementIgnoreNamespace(reponseNamespace, "tparentGenre").Value;
                        }

                        XElement coverArtElement = trackElement.GetElementIgnoreNamespace(reponseNamespace, "tcoverart");
                        // Cover art is used only when its encoding attribute equals url; an
                        // element lacking that attribute throws.
                        if (coverArtElement != null && coverArtElement.Attribute("encoding").Value == "url")
                        {
                            newTag.ImageUri = coverArtElement.Value;
                        }

                        XElement addOns = trackElement.GetElementIgnoreNamespace(reponseNamespace, "addOns");
                        if (addOns != null)
                        {
                            // Every addOn must carry providerName. The provider compared below
                            // fills the tag's search fields and purchase URL. Every other add-on
                            // with a content child becomes an AddOnVO, in document order.
                            foreach (var addOnElem in addOns.Elements(reponseNamespace + "addOn"))
                            {
                                if (addOnElem.Attribute("providerName").Value == "Zune")
                                {
                                    var xamlElem = addOnElem.GetElementIgnoreNamespace(reponseNamespace, "xaml");
                                    if (xamlElem != null)
                                    {
                                        var mktSearchTask = xamlElem.GetElementIgnoreNamespace(reponseNamespace, "MarketplaceSearchTask");
                                        if (mktSearchTask != null)
                                        {
                                            // A later matching add-on overwrites these values, so
                                            // the last one wins.
                                            newTag.ContentType = mktSearchTask.Attribute("ContentType").Value;
                                            newTag.SearchTerms = mktSearchTask.Attribute("SearchTerms").Value;
                                        }
                                    }

                                    var contentElem = addOnElem.GetElementIgnoreNamespace(reponseNamespace, "content");
                                    if (contentElem != null)
                                    {
                                        newTag.PurchaseUrl = contentElem.Value;
                                    }
                                }
                                else
                                {
                                    var contentElem = addOnElem.GetElementIgnoreNamespace(reponseNamespace, "content");
                                    if (contentElem != null)
                                    {
                                        AddOnVO addOn = new AddOnVO();
                                        addOn.Caption = addOnElem.Attribute("typeName").Value;
                                        addOn.Url = contentElem.Value;

                                        // A content element must carry a type attribute, or Value
                                        // throws and the reply fails.
                                        string value = contentElem.Attribute("type").Value;

                                        // application/x-url maps to UrlType and
                                        // application/x-url+garsario to GarsarioUrlType; any other
                                        // type, for example text/plain, falls through to
                                        // LaunchType.
                                        if (value == "application/x-url")
                                        {
                                            addOn.Type = AddOnVO.AddOnType.UrlType;
                                        }
                                        else if (value == "application/x-url+garsario")
                                        {
                                            addOn.Type = AddOnVO.AddOnType.GarsarioUrlType;
                                        }
                                        else
                                        {
                                            addOn.Type = AddOnVO.AddOnType.LaunchType;
                                        }

                                        // typeId must be present, but TypeId is only set when it
                                        // parses as an int; creditTypeId is optional and checked
                                        // for presence first.
                                        int addOnTypeId = -1;
                                        if (Int32.TryParse(addOnElem.Attribute("typeId").Value, out addOnTypeId))
                                        {
                                            addOn.TypeId = addOnTypeId;
                                        }

                                        int creditTypeId = -1;
                                        if (addOnElem.Attribute("creditTypeId") != null && Int32.TryParse(addOnElem.Attribute("creditTypeId").Value, out creditTypeId))
                                        {
                                            addOn.CreditTypeId = creditTypeId;
                                        }

                                        newTag.AddOns.Add(addOn);
                                    }
                                }
                            }
                        }

                        XElement productElement = trackElement.GetElementIgnoreNamespace(reponseNamespace, "tproduct");
                        if (productElement != null)
                        {
                            newTag.Product = productElement.Value;
                        }
                        // Read last, after every optional field, so a missing or non-numeric id
                        // fails the reply with an otherwise complete tag. Convert.ToInt32 also
                        // throws for values outside the Int32 range.
                        newTag.Id = Convert.ToInt32(trackElement.Attribute("id").Value);
                    }
                }
                else if ((errorElement = document.Root.GetElementIgnoreNamespace(reponseNamespace, "error")) != null)
                {
                    // The error code is kept only in Response; the event then carries a null tag
                    // with matchError false.
                    response.errorCode = int.Parse(errorElement.Attribute("code").Value);
                }

            }
            catch (Exception)
            {
                success = false;
            }

            var threadSafeAction = new Action<TagVO, bool, bool>(this.FinishWithTag);
            // matchError is !success. A parsed reply with no track gives a null tag and false,
            // while a failed one gives whatever tag was built and true; the grace flag comes along
            // either way.
            Deployment.Current.Dispatcher.BeginInvoke(threadSafeAction, newTag, !success, inGraceMatch);

        }
        /// <summary>
        /// Runs on the UI thread, wraps the three values and invokes FinishedResultHandler only
        /// when it is assigned.
        /// </summary>
        private void FinishWithTag(TagVO tag, bool matchError, bool inGracePeriod)
        {
            var args = new FinishedResultEventArgs(tag, matchError, inGracePeriod);

            if (FinishedResultHandler != null)
            {
                FinishedResultHandler.Invoke(this, args);
            }
        }
    }
}
