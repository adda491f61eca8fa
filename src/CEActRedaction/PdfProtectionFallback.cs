using Aspose.Pdf;
using Aspose.Pdf.Forms;

namespace CEActRedaction
{
    /// <summary>
    /// Recognizes PDF password and protection errors and makes an unprotected copy to retry on.
    /// </summary>
    internal static class PdfProtectionFallback
    {
        internal static bool IsPdfProtectionException(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is InvalidPasswordException
                    || current.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                    || current.Message.Contains("encrypted", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a copy without encryption and without signature fields next to the source and
        /// returns its path. A PDF that needs a user password throws its password error.
        /// </summary>
        internal static string CreateUnprotectedCopy(string sourceFile)
        {
            var copyFile = Path.Combine(
                Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath(),
                $"{Path.GetFileNameWithoutExtension(sourceFile)}_unprotected_{Guid.NewGuid():N}.pdf");
            using var source = new Document(sourceFile);
            using var copy = new Document();
            // Imported pages leave the encryption and the form behind; the widgets of signature
            // fields come along with their pages and are removed.
            copy.Pages.Add(source.Pages);
            foreach (var page in copy.Pages)
            {
                foreach (var signature in page.Annotations.OfType<SignatureField>().ToList())
                {
                    page.Annotations.Delete(signature);
                }
            }

            copy.Save(copyFile);
            return copyFile;
        }

        internal static void TryDelete(string fileName) => Redactor.TryDeleteFile(fileName);
    }
}
