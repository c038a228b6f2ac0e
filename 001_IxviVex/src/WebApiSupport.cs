using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Converters;

namespace IxviVex
{
    /// <summary>
    /// The one HttpClient that ActWebApi's shared calls use; AuthoriseAsync sets its bearer token.
    /// </summary>
    public sealed class HttpClientManager
    {
        public static HttpClientManager Instance { get; } = new HttpClientManager();
        public HttpClient HttpClient { get; } = new HttpClient();
    }

    public static class TextStrings
    {
        public const string jsonMediaType = "application/json";
        public const string genericError = "Act! Web API returned {0}: {1}";
        public const string actAPI_record = "Act! Web API: no record given for ";
    }

    public static class FileSystem
    {
        public static string getFileName(string path) => Path.GetFileName(path);
        public static void setBinaryContents(string path, byte[] contents) => File.WriteAllBytes(path, contents);
    }

    public static class Setting
    {
        public static string DownloadAttachmentsSavePath { get; set; }
        public static string APIUsername { get; set; }
    }

    public static class WebApiEntity
    {
        /// <summary>
        /// The link to a record that another record names as its parent, e.g. {"historyId": id}.
        /// </summary>
        public static object getLinkedEntity<T>(T entity) where T : WebApi.ActRecord =>
            new Dictionary<string, string> { { typeof(T).Name.ToLower() + "Id", entity.id } };
    }

    public static class IxviVexEngine
    {
        public const string AUTHORIZATION_HEADER = "Bearer";
    }

    public static class IxviVexPortal
    {
        public const string ParentChildSplitter = "/";
    }

    /// <summary>
    /// Writes dates as ISO 8601 with milliseconds and the zone (Z for UTC values).
    /// </summary>
    public class ActWebApiDateConverter : IsoDateTimeConverter
    {
        public ActWebApiDateConverter() { DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffK"; }
    }
}
