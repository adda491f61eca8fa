using System.Xml;
using CECommon.Settings;

namespace CECommon.Interfaces
{
    /// <summary>
    /// An activity that the workflow host runs on the documents of a process.
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    /// <summary>
    /// The host's view of the running process: its documents and its usage counters.
    /// </summary>
    public interface IDocumentProcess
    {
        ISelectedWorkflow? ISelectedWorkflow { get; }

        IEnumerable<WorkflowDocument> CurrentExportDocuments { get; }

        IEnumerable<WorkflowDocument> AllExportDocuments { get; }

        void UpdateAnonLicense(int anonymized, int pages);
    }

    public interface ISelectedWorkflow
    {
        bool IgnoreErrorDocuments { get; }
    }

    /// <summary>
    /// Fills document fields; handed to every activity by the host.
    /// </summary>
    public interface IFieldPopulator
    {
    }

    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);

        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }
}
