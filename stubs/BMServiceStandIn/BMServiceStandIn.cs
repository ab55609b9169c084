// A stand-in for a device: the qPCR instrument's web service "BMService" (SOAP 1.1 over plain HTTP,
// BasicHttpBinding) that the server's InstrumentUtils calls through BMServiceReference. It is not the
// instrument. It serves on http://127.0.0.1:8085/BMService (the port the server's client is fixed to)
// the five operations the server uses, dispatched on the SOAPAction header, with the message shapes
// that BMServiceReference declares (wrapped document/literal in http://tempuri.org/, data contracts):
//   GetInstrumentStatus    - its own state (State, Username; CurrentRunStatus while "Running")
//   GetInstrumentLogCount  - the number of runs it keeps: the run files (.q100/.zip) in its run folder
//   GetAllInstrumentLogs   - one RunInfo per run file (from the file's runinfo.json and its time)
//   GetRunDatafile(barcode)- the bytes of the run file whose runinfo.json IFCBarcode (or file name) is
//                            the barcode; an unknown barcode answers a BMServiceFaultData fault
//   GetScreenshotJPG       - a JPEG it renders of its state and runs
// Start: dotnet run --project stubs/BMServiceStandIn -- <run folder> [--state Idle] [--user operator]
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BMServiceStandIn
{
    public class InstrumentStandIn
    {
        public const string DefaultUrl = "http://127.0.0.1:8085";

        static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace T = "http://tempuri.org/";
        static readonly XNamespace I = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly XNamespace DataNs = "http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi.Data";
        static readonly XNamespace ModelNs = "http://schemas.datacontract.org/2004/07/Pelmemex.Core.InstrumentCore.Model";
        static readonly XNamespace FaultNs = "http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi";
        static readonly XNamespace ArraysNs = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        const string ActionPrefix = "http://tempuri.org/IBMService/";

        /// <summary>The folder that holds the instrument's run files.</summary>
        public string RunFolder { get; }

        public string State { get; set; }

        public string Username { get; set; }

        public InstrumentStandIn(string runFolder, string state = "Idle", string username = "operator")
        {
            RunFolder = Path.GetFullPath(runFolder);
            State = state;
            Username = username;
        }

        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: BMServiceStandIn <run folder> [--state STATE] [--user NAME]");
                return 2;
            }
            var standIn = new InstrumentStandIn(args[0]);
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--state") standIn.State = args[i + 1];
                else if (args[i] == "--user") standIn.Username = args[i + 1];
            }
            var app = await standIn.StartAsync();
            Console.WriteLine($"BMService stand-in on {DefaultUrl}/BMService, runs from {standIn.RunFolder}");
            await app.WaitForShutdownAsync();
            return 0;
        }

        /// <summary>Starts serving on the url (127.0.0.1:8085 by default); StopAsync the app to end it.</summary>
        public async Task<WebApplication> StartAsync(string url = DefaultUrl)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = RunFolder });
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.MapPost("/BMService", Handle);
            await app.StartAsync();
            return app;
        }

        async Task Handle(HttpContext context)
        {
            string action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
            string operation = action.StartsWith(ActionPrefix) ? action.Substring(ActionPrefix.Length) : action;
            XElement call;
            try
            {
                var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
                call = request.Root?.Element(S + "Body")?.Elements().FirstOrDefault();
            }
            catch (XmlException)
            {
                call = null;
            }
            if (call == null || call.Name != T + operation)
            {
                await Write(context, Fault("s:Client", $"The message with action '{action}' is not one this service serves", null), 500);
                return;
            }

            XElement answer = operation switch
            {
                "GetInstrumentStatus" => Result(operation, new XAttribute(XNamespace.Xmlns + "a", DataNs), new XAttribute(XNamespace.Xmlns + "i", I),
                    State == "Running" ? new XElement(DataNs + "CurrentRunStatus") : Nil(DataNs + "CurrentRunStatus"),
                    Text(DataNs + "State", State), Text(DataNs + "Username", Username)),
                "GetInstrumentLogCount" => Result(operation, new XAttribute(XNamespace.Xmlns + "a", DataNs),
                    new XElement(DataNs + "Count", Runs().Count)),
                "GetAllInstrumentLogs" => Result(operation, new XAttribute(XNamespace.Xmlns + "a", ModelNs), new XAttribute(XNamespace.Xmlns + "i", I),
                    Runs().Select(RunInfoElement)),
                "GetRunDatafile" => GetRunDatafile((string)call.Element(T + "barcode")),
                "GetScreenshotJPG" => Result(operation, Convert.ToBase64String(RenderScreenshot())),
                _ => Fault("s:Client", $"The operation '{operation}' is not implemented by this instrument", "NotImplemented")
            };
            await Write(context, answer, answer.Name == S + "Fault" ? 500 : 200);
        }

        XElement GetRunDatafile(string barcode)
        {
            var runs = Runs();
            var run = string.IsNullOrEmpty(barcode) ? null : runs.FirstOrDefault(r => string.Equals(r.Info.IFCBarcode, barcode, StringComparison.OrdinalIgnoreCase))
                ?? runs.FirstOrDefault(r => string.Equals(Path.GetFileNameWithoutExtension(r.Path), barcode, StringComparison.OrdinalIgnoreCase));
            if (run == null)
            {
                return Fault("s:Client", "No run data file", "RunInfoError",
                    $"No run data file for barcode '{barcode}'", $"The instrument keeps {runs.Count} run(s); none has this barcode.");
            }
            return Result("GetRunDatafile", Convert.ToBase64String(File.ReadAllBytes(run.Path)));
        }

        /// <summary>The run description that a run file carries in runinfo.json (the .q100 is a zip).</summary>
        public class RunInfoFile
        {
            public string RunName { get; set; }
            public string RunNote { get; set; }
            public string IFCBarcode { get; set; }
            public string AssayType { get; set; }
            public string User { get; set; }
            public bool? DataQuality { get; set; }
            public bool? QualityControls { get; set; }
            public string[] Tags { get; set; }
        }

        record Run(string Path, DateTime Created, RunInfoFile Info);

        /// <summary>The runs the instrument keeps: the run files in its folder, oldest first.</summary>
        List<Run> Runs()
        {
            var runs = new List<Run>();
            foreach (var path in Directory.EnumerateFiles(RunFolder).Where(p => p.EndsWith(".q100", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
            {
                RunInfoFile info = null;
                try
                {
                    using var zip = System.IO.Compression.ZipFile.OpenRead(path);
                    var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("runinfo.json", StringComparison.OrdinalIgnoreCase));
                    if (entry != null)
                    {
                        using var stream = entry.Open();
                        info = JsonSerializer.Deserialize<RunInfoFile>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is JsonException)
                {
                }
                runs.Add(new Run(path, File.GetLastWriteTimeUtc(path), info ?? new RunInfoFile { RunName = Path.GetFileNameWithoutExtension(path) }));
            }
            return runs.OrderBy(r => r.Created).ThenBy(r => r.Path, StringComparer.Ordinal).ToList();
        }

        XElement RunInfoElement(Run run)
        {
            var a = ModelNs;
            return new XElement(a + "RunInfo",
                Text(a + "AssayType", run.Info.AssayType),
                new XElement(a + "CreationDate", XmlConvert.ToString(run.Created, XmlDateTimeSerializationMode.Utc)),
                run.Info.DataQuality == null ? Nil(a + "DataQuality") : new XElement(a + "DataQuality", run.Info.DataQuality.Value),
                Text(a + "IFCBarcode", run.Info.IFCBarcode),
                run.Info.QualityControls == null ? Nil(a + "QualityControls") : new XElement(a + "QualityControls", run.Info.QualityControls.Value),
                Text(a + "RunName", run.Info.RunName),
                Text(a + "RunNote", run.Info.RunNote),
                Text(a + "RunOutputFolder", RunFolder),
                run.Info.Tags == null ? Nil(a + "Tags") : new XElement(a + "Tags", new XAttribute(XNamespace.Xmlns + "b", ArraysNs),
                    run.Info.Tags.Select(tag => new XElement(ArraysNs + "string", tag))),
                Text(a + "User", run.Info.User));
        }

        /// <summary>A picture of the instrument's screen: the colour tells the state, one band per run it keeps.</summary>
        byte[] RenderScreenshot()
        {
            var runs = Runs();
            var background = State switch { "Idle" => new Rgb24(40, 120, 60), "Running" => new Rgb24(40, 70, 150), _ => new Rgb24(160, 50, 40) };
            using var image = new Image<Rgb24>(320, 240, background);
            for (int i = 0; i < runs.Count && 20 + i * 16 < 230; i++)
            {
                for (int y = 20 + i * 16; y < 30 + i * 16; y++)
                {
                    for (int x = 20; x < 300; x++)
                    {
                        image[x, y] = new Rgb24(230, 230, 230);
                    }
                }
            }
            using var stream = new MemoryStream();
            image.SaveAsJpeg(stream);
            return stream.ToArray();
        }

        static XElement Result(string operation, params object[] content) =>
            new XElement(T + (operation + "Response"), new XElement(T + (operation + "Result"), content));

        static XElement Text(XName name, string value) => value == null ? Nil(name) : new XElement(name, value);

        static XElement Nil(XName name) => new XElement(name, new XAttribute(I + "nil", "true"));

        /// <summary>A SOAP 1.1 fault; with an error code it carries the BMServiceFaultData detail the client's fault contract reads.</summary>
        static XElement Fault(string code, string reason, string errorCode, string errorMessage = null, string errorDetails = null) =>
            new XElement(S + "Fault",
                new XElement("faultcode", code),
                new XElement("faultstring", new XAttribute(XNamespace.Xml + "lang", "en-US"), errorMessage ?? reason),
                errorCode == null ? null : new XElement("detail",
                    new XElement(FaultNs + "BMServiceFaultData", new XAttribute("xmlns", FaultNs.NamespaceName), new XAttribute(XNamespace.Xmlns + "i", I),
                        new XElement(FaultNs + "ErrorCode", errorCode),
                        Text(FaultNs + "ErrorDetails", errorDetails),
                        Text(FaultNs + "ErrorMessage", errorMessage ?? reason))));

        static async Task Write(HttpContext context, XElement bodyContent, int status)
        {
            var envelope = new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName), new XElement(S + "Body", bodyContent));
            using var buffer = new MemoryStream();
            using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }))
            {
                envelope.WriteTo(writer);
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.Body.WriteAsync(buffer.ToArray());
        }
    }
}
