/*
 * Counts whitespace-separated words. Validate needs Text or FileKey. Execute reads the text or the
 * uploaded temporary file, writes each lower-cased word with its count, most frequent first, to a
 * new temp file, and returns the total and a download URL. Post answers the count of Text at once
 * and ignores FileKey.
 */
using Newtonsoft.Json.Linq;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Download;

namespace QuaraNo.Cms.ApiService.Examples;

/// <summary>
/// An example service: counts the words of a posted text, or of an uploaded file given by its key,
/// and offers the count per word as a file.
/// </summary>
[ApiServiceBackgroundService("WordCount")]
public class WordCountService : IApiServiceBackgroundService, IApiServicePostService
{
    public class Model
    {
        public string Text { get; set; }

        public string FileKey { get; set; }
    }

    /// <summary>
    /// With null separators Split breaks on any whitespace, and RemoveEmptyEntries drops the gaps,
    /// so "a  b" gives 2 words and "   " gives 0.
    /// </summary>
    static string[] Words(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    public VerboseResultBase Validate(CmsRequestContext requestContext, object model, CancellationToken cancellationToken)
    {
        var result = requestContext.GetService<ApiServiceExecuteService>().GetRequiredModel<Model>((JObject)model);
        // Only a model that bound successfully is checked further, and it is rejected when both
        // fields are null or empty.
        if (result.Succes && string.IsNullOrEmpty(result.Data.Text) && string.IsNullOrEmpty(result.Data.FileKey))
        {
            result.Succes = false;
            result.Error = "Text or fileKey is required";
        }

        return result;
    }

    public VerboseResultBase Execute(CmsRequestContext requestContext, object model, CancellationToken cancellationToken)
    {
        var executeService = requestContext.GetService<ApiServiceExecuteService>();
        var input = ApiServiceExecuteService.ToObject<Model>((JObject)model);
        // When both fields are given, FileKey wins and Text is ignored.
        var text = string.IsNullOrEmpty(input.FileKey)
            ? input.Text
            : File.ReadAllText(executeService.GetTemporaryFile(requestContext, input.FileKey).FullName);
        var words = Words(text);
        // This result has Succes false; the tests poll such a job to "error" with this message.
        if (words.Length == 0)
            return new VerboseResult<object> { Error = "No words found" };

        var file = new FileInfo(Path.GetTempFileName());
        // For "one two two" the lines are "two 2" and "one 1"; "The" and "the" count as one word,
        // and OrderByDescending is stable, so words with equal counts keep their first-appearance
        // order.
        File.WriteAllLines(file.FullName, words.GroupBy(w => w.ToLowerInvariant()).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}"));
        // Filename is the name the download is offered under, not the temp file's own name.
        var url = executeService.GetTemporaryFileDownloadUrl(requestContext, this, new TemporaryUploadedFileModel { File = file, Filename = "wordcount.txt" });
        return new VerboseResult<object> { Succes = true, Result = new { Words = words.Length, Download = url } };
    }

    public VerboseResponseResult Post(CmsRequestContext requestContext, CancellationToken cancellationToken, object model)
    {
        var input = ApiServiceExecuteService.ToObject<Model>((JObject)model);
        // A null Text counts as zero words.
        return new VerboseResponseResult { Succes = true, Data = Words(input.Text ?? "").Length };
    }
}
