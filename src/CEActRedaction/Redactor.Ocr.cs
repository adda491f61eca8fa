using FREngine;

namespace CEActRedaction
{
    public sealed partial class Redactor
    {
        private void ProcessOcr(FRDocument frDocument, IEngine engine, Settings.RedactionSettings settings, string documentName)
        {
            var ppp = engine.CreatePageProcessingParams();
            try
            {
                ApplyLanguages(engine, ppp, settings);
                ExecuteWithProgressHeartbeat(documentName, "recognizing text", () => frDocument.Recognize(ppp));
            }
            finally
            {
                ReleaseComObject(ppp);
            }
        }
    }
}
