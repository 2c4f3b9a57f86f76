using Newtonsoft.Json;

namespace WebHandler
{
    /// <summary>
    /// One set of serializer settings for every reply of the site and the application API. Dates
    /// stay text and "$id"-style metadata is read as plain data; whole-number fields go through
    /// FilesListLongTolerantConverter, because PHP may send them as numbers or as strings.
    /// </summary>
    internal static class Converter
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters = { new FilesListLongTolerantConverter() }
        };
    }
}
