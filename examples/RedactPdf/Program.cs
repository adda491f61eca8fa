using System.Globalization;
using System.Xml;
using CEActRedaction;
using CEActRedaction.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

// The host's part: builds the documents from the arguments, loads the settings profile and runs
// the redaction activity on them.
// Usage: RedactPdf [--settings profile.xml] [--ignore-errors] input.pdf zones.txt [input2.pdf zones2.txt ...]
// A zones file has one zone a line: page left top width height description..., the page
// zero-based and the rest fractions of the page from its top-left corner.
var arguments = args.ToList();
var settings = new RedactionSettings();
var settingsIndex = arguments.IndexOf("--settings");
if (settingsIndex >= 0 && settingsIndex + 1 < arguments.Count)
{
    var xml = new XmlDocument();
    xml.Load(arguments[settingsIndex + 1]);
    settings.LoadFromXml(xml.DocumentElement!, true);
    arguments.RemoveRange(settingsIndex, 2);
}

var ignoreErrors = arguments.Remove("--ignore-errors");
if (arguments.Count == 0 || arguments.Count % 2 != 0)
{
    Console.Error.WriteLine("Usage: RedactPdf [--settings profile.xml] [--ignore-errors] input.pdf zones.txt [input2.pdf zones2.txt ...]");
    return 2;
}

var fatal = settings.Validate().Where(p => p.Weight == CECommon.Settings.ValidateResult.Weights.Fatal).ToList();
foreach (var result in fatal)
    Console.Error.WriteLine("Settings: " + result.Message);
if (fatal.Count > 0)
    return 1;

var documents = new List<WorkflowDocument>();
for (var i = 0; i < arguments.Count; i += 2)
    documents.Add(ReadDocument(arguments[i], arguments[i + 1]));

var process = new HostProcess(documents, ignoreErrors);
using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancellation.Cancel();
};

try
{
    using var redactor = new Redactor(new ConsoleProgress(), Environment.ProcessId, cancellation.Token);
    redactor.Execute(process, settings, new NoFieldPopulator());
}
catch (Exception exception)
{
    Console.Error.WriteLine("Redaction failed: " + exception.Message);
    return 1;
}

foreach (var document in documents)
{
    Console.WriteLine(document.DocumentState.State == DocumentState.DocumentStates.Ignored
        ? $"{document.UserFileName}: ignored: {document.DocumentState.Note}"
        : $"{document.UserFileName}: {document.Media[0].FileName}");
}

return 0;

static WorkflowDocument ReadDocument(string input, string zonesFile)
{
    var alternatives = new List<ExtractionAlternative>();
    foreach (var line in File.ReadLines(zonesFile).Where(p => !string.IsNullOrWhiteSpace(p)))
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double Number(int index) => double.Parse(parts[index], CultureInfo.InvariantCulture);
        var description = string.Join(" ", parts.Skip(5));
        var zone = new OcrLine
        {
            PageIndex = int.Parse(parts[0], CultureInfo.InvariantCulture),
            Left = Number(1),
            Top = Number(2),
            Width = Number(3),
            Height = Number(4),
            Text = description
        };
        zone.Words.Add(new OcrWord { Left = zone.Left, Top = zone.Top, Width = zone.Width, Height = zone.Height, Text = description });
        alternatives.Add(new ExtractionAlternative { Line = zone, DescriptionValue = description });
    }

    return new WorkflowDocument
    {
        StoredName = Path.GetFileName(input),
        UserFileName = Path.GetFileName(input),
        Media = [new Medium { FileName = Path.GetFullPath(input) }],
        ExtractionResults = new ExtractionResults { Results = [new ExtractionResult { Alternatives = alternatives }] }
    };
}

internal sealed class HostProcess : IDocumentProcess, ISelectedWorkflow
{
    private readonly List<WorkflowDocument> _documents;

    public HostProcess(List<WorkflowDocument> documents, bool ignoreErrorDocuments)
    {
        _documents = documents;
        IgnoreErrorDocuments = ignoreErrorDocuments;
    }

    public bool IgnoreErrorDocuments { get; }

    public ISelectedWorkflow? ISelectedWorkflow => this;

    public IEnumerable<WorkflowDocument> CurrentExportDocuments => _documents;

    public IEnumerable<WorkflowDocument> AllExportDocuments => _documents;

    public void UpdateAnonLicense(int anonymized, int pages)
        => Console.WriteLine($"Usage: anonymized={anonymized} pages={pages}");
}

internal sealed class ConsoleProgress : IProgress<ProgressMessage>
{
    private readonly object _sync = new object();

    public void Report(ProgressMessage value)
    {
        lock (_sync)
            Console.WriteLine($"[{value.Type}] {value.Message}");
    }
}

internal sealed class NoFieldPopulator : IFieldPopulator
{
}
