using System.Text.Json;

namespace CECommon.Helpers
{
    public static class ObjectCopier
    {
        /// <summary>
        /// Deep copy through JSON: every public settable property is copied, nested lists included.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
                return default!;

            return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(source))!;
        }
    }
}
