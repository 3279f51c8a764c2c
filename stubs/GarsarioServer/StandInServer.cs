// A stand-in for the Garsario recognition service, for running and testing the app on this
// machine. It answers the four calls GarsarioNet makes (config, user details, recognition,
// result) over HttpListener on loopback, and "recognises" a sample by its tone (catalog.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using IxbeTor.API;

namespace GarsarioServer
{
    public class StandInServer
    {
        public const string ServiceId = "WP7-IxbeTor-1";
        public const string UpgradeAppId = "7d3f9a52-1c4e-4b8a-9e61-2f5d8c0b4a17";
        public const int SampleSeconds = 8;
        public const int RecognitionCreditTypeId = 500;

        public const int ErrorNotMatchedYet = 16000;
        public const int ErrorBadToken = 16010;
        public const int ErrorUnknownRequest = 16012;
        public const int ErrorBadAudio = 16022;
        public const int ErrorClipped = 16030;
        public const int ErrorNoCredit = 16052;

        // The largest A-law magnitude; a sample with over a tenth of its values there is clipped.
        private const int FullScale = 32256;

        private static readonly XNamespace ns = "http://orbit.garsario.com/v1/response";
        private static readonly byte[] boundary = Encoding.ASCII.GetBytes("--AJ8xP50454bf20Gp");

        private class Recognition
        {
            public short[] samples;
            public int polls;
        }

        private readonly int port;
        private readonly GarsarioConfig config = new GarsarioConfig();
        private readonly IceKey iceKey = new IceKey(1);
        private readonly List<XElement> catalog;
        private readonly object sync = new object();
        private readonly List<int> credits = new List<int>();
        private readonly Dictionary<ulong, Recognition> recognitions = new Dictionary<ulong, Recognition>();
        private ulong lastRequestId;
        private int recognitionCount;
        private string messageOk;
        private string messageKo;
        private HttpListener listener;

        public StandInServer(int port)
        {
            this.port = port;
            iceKey.set(config.key);
            string directory = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location);
            catalog = XDocument.Load(Path.Combine(directory, "catalog.xml")).Root.Elements("track").ToList();
        }

        public int Port
        {
            get { return port; }
        }

        /// <summary>
        /// How many recognition posts arrived, whatever their answer.
        /// </summary>
        public int RecognitionCount
        {
            get { lock (sync) { return recognitionCount; } }
        }

        public static StandInServer StartOnFreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int freePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            StandInServer server = new StandInServer(freePort);
            server.Start();
            return server;
        }

        public void GrantCredit(int creditTypeId)
        {
            lock (sync)
            {
                if (!credits.Contains(creditTypeId))
                {
                    credits.Add(creditTypeId);
                }
            }
        }

        /// <summary>
        /// The config messages to send from now on; null leaves one out.
        /// </summary>
        public void SetConfigMessages(string messageOk, string messageKo)
        {
            lock (sync)
            {
                this.messageOk = messageOk;
                this.messageKo = messageKo;
            }
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            string contentType = "text/xml; charset=utf-8";
            string text;
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                string path = context.Request.Url.AbsolutePath;

                if (path == config.getconfig || path == config.getuserdetails || path == config.dorecognition || path == config.requestresult)
                {
                    Dictionary<string, byte[]> form = ParseForm(body.ToArray());
                    lock (sync)
                    {
                        text = Answer(path, form).ToString(SaveOptions.DisableFormatting);
                    }
                }
                else
                {
                    status = 404;
                    contentType = "text/plain";
                    text = "Not found";
                }
            }
            catch (Exception exception)
            {
                status = 400;
                contentType = "text/plain";
                text = exception.Message;
            }

            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private XElement Answer(string path, Dictionary<string, byte[]> form)
        {
            if (path == config.dorecognition)
            {
                recognitionCount++;
            }

            if (Field(form, "cryptToken") != config.token)
            {
                return Error(ErrorBadToken);
            }

            if (path == config.getconfig)
            {
                return AnswerConfig(Field(form, "deviceId"));
            }
            else if (path == config.getuserdetails)
            {
                XElement redeem = new XElement(ns + "redeemAgainst",
                    credits.Select(id => new XElement(ns + "serviceProduct", new XAttribute("typeId", id))));
                return Root(new XElement(ns + "requestUserDetails1",
                    new XElement(ns + "availableSubscriptions",
                        new XElement(ns + "subscription", new XAttribute("type", "UPG"),
                            new XElement(ns + "xaml",
                                new XElement(ns + "MarketplaceDetailTask", new XAttribute("ContentIdentifier", UpgradeAppId))))),
                    new XElement(ns + "credits", new XElement(ns + "credit", redeem))));
            }
            else if (path == config.dorecognition)
            {
                return AnswerRecognition(form);
            }
            else
            {
                return AnswerResult(Field(form, "requestId"));
            }
        }

        private XElement AnswerConfig(string deviceId)
        {
            XElement elements = new XElement(ns + "elements");
            if (deviceId == "unknown")
            {
                elements.Add(Config("guid", Guid.NewGuid().ToString()));
            }
            else
            {
                elements.Add(Config("service", ServiceId));
                elements.Add(Config("guid", deviceId));
                elements.Add(Config("sampleseconds", SampleSeconds.ToString()));
                elements.Add(Config("zunepass", "http://localhost:" + port + "/zunepass"));
                if (messageOk != null)
                {
                    elements.Add(Config("messageok", messageOk));
                }
                if (messageKo != null)
                {
                    elements.Add(Config("messageko", messageKo));
                }
            }
            return Root(new XElement(ns + "requestConfig1", elements));
        }

        private XElement AnswerRecognition(Dictionary<string, byte[]> form)
        {
            int size;
            byte[] sample;
            if (!int.TryParse(Field(form, "sampleBytes"), out size) || !form.TryGetValue("sample", out sample) || size < 0 || sample.Length < size)
            {
                return Error(ErrorBadAudio);
            }

            byte[] wave = new byte[size];
            Buffer.BlockCopy(Decrypt(sample), 0, wave, 0, size);
            short[] samples = ReadALawWave(wave);
            if (samples == null)
            {
                return Error(ErrorBadAudio);
            }
            if (samples.Count(s => Math.Abs((int)s) == FullScale) * 10 > samples.Length)
            {
                return Error(ErrorClipped);
            }
            if (!credits.Contains(RecognitionCreditTypeId))
            {
                return Error(ErrorNoCredit);
            }

            lastRequestId++;
            Recognition recognition = new Recognition();
            recognition.samples = samples;
            recognitions[lastRequestId] = recognition;
            return Root(new XElement(ns + "doRecognition1", new XElement(ns + "requestId", new XAttribute("id", lastRequestId))));
        }

        private XElement AnswerResult(string requestId)
        {
            ulong id;
            Recognition recognition;
            if (!ulong.TryParse(requestId, out id) || !recognitions.TryGetValue(id, out recognition))
            {
                return Error(ErrorUnknownRequest);
            }

            recognition.polls++;
            if (recognition.polls == 1)
            {
                return Error(ErrorNotMatchedYet);
            }

            // A tone crosses zero twice a cycle.
            short[] samples = recognition.samples;
            int crossings = 0;
            for (int i = 1; i < samples.Length; i++)
            {
                if ((samples[i - 1] < 0) != (samples[i] < 0))
                {
                    crossings++;
                }
            }
            double tone = crossings / 2.0 / (samples.Length / 8000.0);

            XElement tracks = new XElement(ns + "tracks");
            XElement track = catalog.FirstOrDefault(t => Math.Abs(tone - (double)t.Attribute("tone")) <= 0.03 * (double)t.Attribute("tone"));
            if (track != null)
            {
                tracks.Add(TrackElement(track));
            }
            return Root(new XElement(ns + "requestResults1", tracks));
        }

        private static XElement TrackElement(XElement t)
        {
            return new XElement(ns + "track", new XAttribute("id", (string)t.Attribute("id")),
                new XElement(ns + "ttitle", (string)t.Attribute("title")),
                new XElement(ns + "tartists", new XElement(ns + "tartist", (string)t.Attribute("artist"))),
                new XElement(ns + "tGenre", new XElement(ns + "tparentGenre", (string)t.Attribute("genre"))),
                new XElement(ns + "tcoverart", new XAttribute("encoding", "url"), (string)t.Attribute("coverart")),
                new XElement(ns + "addOns",
                    new XElement(ns + "addOn", new XAttribute("providerName", "Zune"),
                        new XElement(ns + "xaml",
                            new XElement(ns + "MarketplaceSearchTask", new XAttribute("ContentType", "Music"), new XAttribute("SearchTerms", (string)t.Attribute("search")))),
                        new XElement(ns + "content", (string)t.Attribute("purchase"))),
                    new XElement(ns + "addOn", new XAttribute("providerName", "Web"),
                        new XAttribute("typeName", (string)t.Attribute("addOnName")), new XAttribute("typeId", (string)t.Attribute("addOnTypeId")),
                        new XElement(ns + "content", new XAttribute("type", "application/x-url"), (string)t.Attribute("addOnUrl")))),
                new XElement(ns + "tproduct", (string)t.Attribute("product")));
        }

        private static XElement Root(XElement body)
        {
            return new XElement(ns + "response", body);
        }

        private static XElement Error(int code)
        {
            return Root(new XElement(ns + "error", new XAttribute("code", code)));
        }

        private static XElement Config(string key, string value)
        {
            return new XElement(ns + "config", new XAttribute("key", key), new XAttribute("value", value));
        }

        /// <summary>
        /// Walks the RIFF chunks (fmt, an optional fact, data) and decodes the data if the format is
        /// A-law (tag 6), mono, 8000 Hz; null otherwise.
        /// </summary>
        private static short[] ReadALawWave(byte[] wave)
        {
            if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
            {
                return null;
            }

            bool aLaw = false;
            int p = 12;
            while (p + 8 <= wave.Length)
            {
                string id = Encoding.ASCII.GetString(wave, p, 4);
                int length = BitConverter.ToInt32(wave, p + 4);
                p += 8;
                if (id == "data")
                {
                    int count = Math.Min(length, wave.Length - p);
                    if (!aLaw || count <= 0)
                    {
                        return null;
                    }
                    short[] samples = new short[count];
                    for (int i = 0; i < count; i++)
                    {
                        samples[i] = DecodeALaw(wave[p + i]);
                    }
                    return samples;
                }
                if (length < 0 || length > wave.Length - p)
                {
                    return null;
                }
                if (id == "fmt ")
                {
                    aLaw = length >= 16 && BitConverter.ToInt16(wave, p) == 6 && BitConverter.ToInt16(wave, p + 2) == 1 && BitConverter.ToInt32(wave, p + 4) == 8000;
                }
                p += length + (length & 1);
            }
            return null;
        }

        /// <summary>
        /// ITU-T G.711 A-law to a 16-bit linear sample.
        /// </summary>
        private static short DecodeALaw(byte value)
        {
            int a = value ^ 0x55;
            int magnitude = (a & 0x0F) << 4;
            int segment = (a & 0x70) >> 4;
            if (segment == 0)
            {
                magnitude += 8;
            }
            else
            {
                magnitude = (magnitude + 0x108) << (segment - 1);
            }
            return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
        }

        private byte[] Decrypt(byte[] data)
        {
            byte[] plain = new byte[data.Length / 8 * 8];
            byte[] block = new byte[8];
            for (int offset = 0; offset < plain.Length; offset += 8)
            {
                Buffer.BlockCopy(data, offset, block, 0, 8);
                iceKey.decrypt(block, block);
                Buffer.BlockCopy(block, 0, plain, offset, 8);
            }
            return plain;
        }

        /// <summary>
        /// A text field: hex of ICE blocks holding zero-padded UTF-8; null when missing or not hex.
        /// </summary>
        private string Field(Dictionary<string, byte[]> form, string name)
        {
            byte[] value;
            if (!form.TryGetValue(name, out value))
            {
                return null;
            }
            try
            {
                byte[] plain = Decrypt(Convert.FromHexString(Encoding.ASCII.GetString(value)));
                int length = plain.Length;
                while (length > 0 && plain[length - 1] == 0)
                {
                    length--;
                }
                return Encoding.UTF8.GetString(plain, 0, length);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a multipart/form-data body into name -> bytes. Lines may end in CR LF or LF. The
        /// binary "sample" part is taken by its length (sampleBytes, in whole ICE blocks).
        /// </summary>
        private Dictionary<string, byte[]> ParseForm(byte[] body)
        {
            Dictionary<string, byte[]> form = new Dictionary<string, byte[]>();
            int p = IndexOf(body, 0);
            while (p >= 0)
            {
                p += boundary.Length;
                if (p + 1 < body.Length && body[p] == '-' && body[p + 1] == '-')
                {
                    break;
                }
                ReadLine(body, ref p);

                string name = null;
                string line;
                while ((line = ReadLine(body, ref p)) != "")
                {
                    int at = line.IndexOf(" name=\"", StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        at += 7;
                        name = line.Substring(at, line.IndexOf('"', at) - at);
                    }
                }

                int end;
                int sampleBytes;
                if (name == "sample" && int.TryParse(Field(form, "sampleBytes"), out sampleBytes) && sampleBytes >= 0)
                {
                    end = Math.Min(body.Length, p + (sampleBytes + 7) / 8 * 8);
                }
                else
                {
                    end = IndexOf(body, p);
                    end = end < 0 ? body.Length : end;
                    while (end > p && (body[end - 1] == '\r' || body[end - 1] == '\n'))
                    {
                        end--;
                    }
                }

                if (name != null)
                {
                    byte[] value = new byte[end - p];
                    Buffer.BlockCopy(body, p, value, 0, value.Length);
                    form[name] = value;
                }
                p = IndexOf(body, end);
            }
            return form;
        }

        private static string ReadLine(byte[] body, ref int p)
        {
            int start = p;
            int end = Array.IndexOf(body, (byte)'\n', p);
            p = end < 0 ? body.Length : end + 1;
            end = end < 0 ? body.Length : end;
            if (end > start && body[end - 1] == '\r')
            {
                end--;
            }
            return Encoding.UTF8.GetString(body, start, end - start);
        }

        private static int IndexOf(byte[] body, int from)
        {
            for (int i = from; i + boundary.Length <= body.Length; i++)
            {
                int j = 0;
                while (j < boundary.Length && body[i + j] == boundary[j])
                {
                    j++;
                }
                if (j == boundary.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
