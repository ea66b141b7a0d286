/*
 * Integration tests that run the whole app in memory through WebApplicationFactory and call the
 * service API over HTTP. They cover token and scope checks, validation, direct posts, background
 * execution followed by polling, uploads, downloads and local request contexts. The helpers assert
 * a 200 answer before parsing JSON, post models with the editor token, upload strings as input.txt
 * files, and follow an execute answer's redirect to its poll URL. The asserts rely on
 * configuration that provides the editor and inactive tokens and the default domain.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using QuaraNo.Cms.ApiService.Examples;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Cms.Requests;
using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Cms.ApiService.Tests;

public class ApiServiceTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    const string Token = "editor-token";
    /// <summary>
    /// The key of ChecksumService: its full name "QuaraNo.Cms.ApiService.Examples.ChecksumService"
    /// with the dots dropped, since the example has no label.
    /// </summary>
    const string Checksum = "QuaraNoCmsApiServiceExamplesChecksumService";
    readonly HttpClient client = factory.CreateClient();

    static async Task<JObject> Read(HttpResponseMessage response)
    {
        // The status is checked first, so a failed request fails here and not in the JSON parsing.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    Task<HttpResponseMessage> PostJson(string service, string action, object model, string token = Token)
    {
        var content = new StringContent(JObject.FromObject(model).ToString(), Encoding.UTF8, "application/json");
        // The token is put into the query unescaped, which works for the plain tokens used here.
        return client.PostAsync($"/api/service/{service}/{action}?access_token={token}", content);
    }

    Task<HttpResponseMessage> Upload(string service, string field, params string[] files)
    {
        var form = new MultipartFormDataContent();
        // Each string becomes one file part under the given field; a field other than fileUpload
        // is used to test rejection.
        foreach (var file in files)
            form.Add(new StringContent(file), field, "input.txt");
        return client.PostAsync($"/api/service/{service}/upload?access_token={Token}", form);
    }

    async Task<string> Execute(object model)
    {
        var execute = await Read(await PostJson("WordCount", "execute", model));
        Assert.True(execute.Value<bool>("succes"));
        var redirect = execute.Value<string>("redirect");
        Assert.StartsWith("http://127.0.0.1:5080/api/service/WordCount/poll?access_token=editor-token&key=", redirect);
        // Keeps only the path and query, so the test client, with its own base address, can call
        // the poll URL.
        return new Uri(redirect).PathAndQuery;
    }

    async Task<JObject> Poll(string pollUrl)
    {
        for (var i = 0; i < 100; i++)
        {
            var poll = await Read(await client.GetAsync(pollUrl));
            // Polls again while data is the string "pending" or "running"; any other data, a
            // result object or "error", ends the loop after at most 100 tries 50 ms apart.
            if (poll["data"] is not JValue { Value: "pending" or "running" })
                return poll;
            await Task.Delay(50);
        }

        throw new TimeoutException(pollUrl);
    }

    [Fact]
    public async Task ValidateAccess_TokenWithTheServiceScope_Succeeds()
    {
        // A label is found in any case, and a service without a label is found by its full-name
        // key.
        foreach (var service in new[] { "WordCount", "wordcount", Checksum })
            Assert.True((await Read(await client.GetAsync($"/api/service/{service}/validateaccess?access_token={Token}"))).Value<bool>("succes"));
    }

    [Fact]
    public void ServiceIndex_FindsServicesByKeyAndRegistersTheirScopes()
    {
        var executeService = factory.Services.GetRequiredService<ApiServiceExecuteService>();
        Assert.Equal(typeof(WordCountService), executeService.GetRequestedServiceType("WORDCOUNT"));
        Assert.Equal(typeof(ChecksumService), executeService.GetRequestedServiceType(Checksum.ToLowerInvariant()));
        // Assert.Throws needs exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => executeService.GetRequestedServiceType("Unknown"));
        // The scope of a labelled service is its label.
        Assert.Equal("WordCount", executeService.GetScope(typeof(WordCountService)));

        using var entityHelper = EntityHelper.Create();
        // These scopes were stored by the RegisterServiceScopes call in Program.
        Assert.NotNull(entityHelper.Fetch<OauthScope>("WordCount"));
        Assert.NotNull(entityHelper.Fetch<OauthScope>(Checksum));
    }

    /// <summary>
    /// Each case is checked on both validateaccess and post; the inactive token gets 401 on the
    /// checksum service but 400 on WordCount.
    /// </summary>
    [Theory]
    [InlineData("WordCount", "", HttpStatusCode.Unauthorized)]
    [InlineData("WordCount", "unknown-token", HttpStatusCode.Unauthorized)]
    [InlineData(Checksum, "inactive-token", HttpStatusCode.Unauthorized)]
    [InlineData("Unknown", Token, HttpStatusCode.Unauthorized)]
    [InlineData("WordCount", "inactive-token", HttpStatusCode.BadRequest)]
    public async Task TokenChecks_RejectTheRequest(string service, string token, HttpStatusCode expected)
    {
        Assert.Equal(expected, (await client.GetAsync($"/api/service/{service}/validateaccess?access_token={token}")).StatusCode);
        Assert.Equal(expected, (await PostJson(service, "post", new { text = "a b" }, token)).StatusCode);
    }

    [Fact]
    public async Task Validate_AcceptsAGoodModelAndRejectsAnEmptyOne()
    {
        Assert.True((await Read(await PostJson("WordCount", "validate", new { text = "a b" }))).Value<bool>("succes"));
        var rejected = await Read(await PostJson("WordCount", "validate", new { text = "" }));
        Assert.False(rejected.Value<bool>("succes"));
        // The message set by WordCountService.Validate reaches the client as error.
        Assert.Equal("Text or fileKey is required", rejected.Value<string>("error"));
    }

    [Fact]
    public async Task Post_AnswersTheServiceResultAtOnce()
    {
        // The post answers the count itself in data, with no job and no polling.
        Assert.Equal(3, (await Read(await PostJson("WordCount", "post", new { text = "one two three" }))).Value<int>("data"));
    }

    [Fact]
    public async Task Execute_ThenPoll_GivesTheOutput()
    {
        // Five words, although only four are distinct: the total counts every occurrence.
        var poll = await Poll(await Execute(new { text = "the cat and the hat" }));
        Assert.True(poll.Value<bool>("succes"));
        Assert.Equal(5, poll["data"].Value<int>("words"));
    }

    [Fact]
    public async Task FailingJobs_ArePolledToTheirErrorAndTheListenerGoesOn()
    {
        // An unknown fileKey makes the job throw, yet it is polled to "error" with a message, and
        // the next job below still runs, so the listener goes on after a thrown job.
        var thrown = await Poll(await Execute(new { fileKey = "unknown" }));
        Assert.Equal("error", thrown.Value<string>("data"));
        Assert.NotNull(thrown.Value<string>("error"));

        // Whitespace is not empty, so Validate accepts it, but Words finds nothing and Execute
        // fails with its own message.
        var failed = await Poll(await Execute(new { text = "   " }));
        Assert.Equal("error", failed.Value<string>("data"));
        Assert.Equal("No words found", failed.Value<string>("error"));
    }

    [Fact]
    public async Task ExecuteAndPoll_RejectBadInput()
    {
        // Validation fails before any job starts, so there is no redirect.
        var rejected = await Read(await PostJson("WordCount", "execute", new { text = "" }));
        Assert.False(rejected.Value<bool>("succes"));
        Assert.Equal("Text or fileKey is required", rejected.Value<string>("error"));
        Assert.Null(rejected.Value<string>("redirect"));

        var pollUrl = await Execute(new { text = "a" });
        // The key is the last query value, so replacing its last four characters breaks the
        // protected key and the poll answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(pollUrl[..^4] + "AAAA")).StatusCode);
    }

    [Fact]
    public async Task Upload_ThenExecute_OffersTheResultFileForDownload()
    {
        // WordCount has no Upload of its own, so the answer's data is the uploaded file's key.
        var fileKey = (await Read(await Upload("WordCount", "fileUpload", "one two two"))).Value<string>("data");
        var poll = await Poll(await Execute(new { fileKey }));
        var download = await client.GetAsync(new Uri(poll["data"].Value<string>("download")).PathAndQuery);

        // "two" appears twice, so it comes before "one".
        Assert.Equal("two 2\none 1\n", await download.Content.ReadAsStringAsync());
        // MimeTypeHelper maps the .txt download name to text/plain.
        Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
        Assert.Equal("wordcount.txt", download.Content.Headers.ContentDisposition.FileName);

        using var scope = factory.Services.CreateScope();
        using var context = scope.CreateLocalRequestSystemAccountContext();
        // A null service and a name with a space, # and ? show the name is escaped into the URL
        // path and decodes back unchanged.
        var url = context.GetService<ApiServiceExecuteService>().GetTemporaryFileDownloadUrl(context, null, new TemporaryUploadedFileModel { File = new FileInfo("a"), Filename = "my file#1?.txt" });
        Assert.Equal("my file#1?.txt", Uri.UnescapeDataString(new Uri(url).Segments[^1]));
    }

    [Fact]
    public async Task Upload_ToAServiceWithItsOwnUpload_AnswersItsResult()
    {
        var checksum = (await Read(await Upload(Checksum, "fileUpload", "content"))).Value<string>("data");
        // The checksum service's own Upload answers the SHA-256 hex of the content directly
        // instead of a file key.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("content"))), checksum);
    }

    [Fact]
    public async Task UploadAndDownload_RejectBadRequests()
    {
        // A file under another field than fileUpload gets 400, while two files get 500 with the
        // message below.
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("WordCount", "other", "a")).StatusCode);
        var twoFiles = await Upload("WordCount", "fileUpload", "a", "b");
        Assert.Equal(HttpStatusCode.InternalServerError, twoFiles.StatusCode);
        Assert.Contains("Upload maximum of 1 file at the time", await twoFiles.Content.ReadAsStringAsync());
        // An unknown download key gives 404, and an escaped key with braces does as well.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/service/download/unknown/file.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/service/download/%7Bunknown%7D/file.txt")).StatusCode);
    }

    [Fact]
    public async Task GetTemporaryFile_ThrowsWhenTheFileIsGone()
    {
        var fileKey = (await Read(await Upload("WordCount", "fileUpload", "a"))).Value<string>("data");
        using var scope = factory.Services.CreateScope();
        using var context = scope.CreateLocalRequestSystemAccountContext();
        var executeService = context.GetService<ApiServiceExecuteService>();

        // The first call still finds the file and deletes it, so the second call throws.
        executeService.GetTemporaryFile(context, fileKey).Delete();
        Assert.Throws<Exception>(() => executeService.GetTemporaryFile(context, fileKey));
    }

    [Fact]
    public void LocalContexts_AreMadeForAnAccountOnTheDefaultDomain()
    {
        using var scope = factory.Services.CreateScope();
        var account = new AccountModel { Name = "editor", IsActive = true };
        using var context = scope.CreateLocalRequestContext(account);
        // The context holds the given account object itself.
        Assert.Same(account, context.Account);
        Assert.Equal("http://127.0.0.1:5080", context.DomainDns);

        // A null account is refused with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => scope.ServiceProvider.GetRequiredService<CmsRequestContextStack>().CreateLocalRequestContext((iAccountModel)null));
    }
}
