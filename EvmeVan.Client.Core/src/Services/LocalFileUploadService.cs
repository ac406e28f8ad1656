/*
 * Uploads a local file as multipart form data with one "file" part, opening it through the file
 * access bridge and streaming it via ProgressStreamContent, which reports percentages while the
 * request body is written. UploadAsync reports 0 before opening the file and 100 only after a
 * successful response. It returns the file name in every outcome and turns HTTP errors and
 * exceptions, cancellation included, into an error string rather than throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using EvmeVan.Client.Core.Abstractions;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Uploads a file the presenter picked locally to the hub's upload endpoint,
/// pushing the file bytes over HTTP. The file is opened through the
/// IFileAccessBridge rather than directly.
/// </summary>
public class LocalFileUploadService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    private readonly IFileAccessBridge _fileAccess;

    public LocalFileUploadService(HttpClient httpClient, string hubUrl, IFileAccessBridge fileAccess)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
        _fileAccess = fileAccess ?? throw new ArgumentNullException(nameof(fileAccess));
    }

    /// <summary>
    /// POSTs the file at localPath to /api/preview/upload/{presentationId}.
    /// Returns an error message on failure, null on success.
    /// </summary>
    public async Task<(bool Success, string FileName, string? Error)> UploadAsync(
        string presentationId,
        string localPath,
        string eventCode,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Taken before the try so the file name is also available in the result built by the
        // catch.
        var fileName = Path.GetFileName(localPath);

        try
        {
            progress?.Report(0);

            // The stream must stay open until PostAsync completes, since ProgressStreamContent
            // reads it only when the body is sent.
            using var source = await _fileAccess.OpenReadAsync(localPath);

            using var form = new MultipartFormDataContent();
            using var content = new ProgressStreamContent(source, progress);
            // Chosen from the extension, case-insensitively, e.g. "Talk.PPTX" gets the
            // presentation type.
            content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(fileName));
            form.Add(content, "file", fileName);

            // The event code is escaped for the query string; the presentation id is inserted as
            // given.
            var url = $"{_hubUrl}/api/preview/upload/{presentationId}?eventCode={Uri.EscapeDataString(eventCode)}";
            var response = await _httpClient.PostAsync(url, form, ct);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // For example, a 413 reply gives "Upload failed (413): " followed by at most 200
                // characters of the body.
                return (false, fileName, $"Upload failed ({(int)response.StatusCode}): {Truncate(body)}");
            }

            progress?.Report(100);
            return (true, fileName, null);
        }
        catch (Exception ex)
        {
            return (false, fileName, ex.Message);
        }
    }

    private static string Truncate(string value)
        => value.Length > 200 ? value[..200] : value;

    /// <summary>
    /// HTTP content over a stream that reports upload progress as a
    /// percentage while the bytes are written out.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        /// <summary>
        /// Each read copies up to this many bytes, so progress advances in steps of this size.
        /// </summary>
        private const int BufferSize = 81920;

        private readonly Stream _source;
        private readonly IProgress<int>? _progress;

        public ProgressStreamContent(Stream source, IProgress<int>? progress)
        {
            _source = source;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // An unseekable source has no known length, so no percentages are reported while
            // sending; an empty file gives 0 and likewise reports none.
            long total = _source.CanSeek ? _source.Length : -1;
            var buffer = new byte[BufferSize];
            long sent = 0;
            int lastReported = -1;

            int read;
            while ((read = await _source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                sent += read;

                if (total > 0 && _progress is not null)
                {
                    // Multiplying before dividing keeps precision, e.g. 81,920 of 1,000,000 bytes
                    // gives 8,192,000 / 1,000,000 = 8 percent, where dividing first would give 0.
                    int percent = (int)(sent * 100 / total);
                    // Reports only when the whole percentage changes, not once per buffer.
                    if (percent != lastReported)
                    {
                        lastReported = percent;
                        _progress.Report(percent);
                    }
                }
            }
        }

        /// <summary>
        /// A known length lets the enclosing multipart content compute its total size; returning
        /// false leaves the length unknown.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            if (_source.CanSeek)
            {
                length = _source.Length;
                return true;
            }

            length = 0;
            return false;
        }
    }

    /// <summary>
    /// Any extension not listed, or none at all, falls back to the generic binary type.
    /// </summary>
    private static string ContentTypeFor(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptm" => "application/vnd.ms-powerpoint.presentation.macroEnabled.12",
            ".odp" => "application/vnd.oasis.opendocument.presentation",
            ".pdf" => "application/pdf",
            ".key" => "application/x-iwork-keynote-sffkey",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            _ => "application/octet-stream"
        };
}
