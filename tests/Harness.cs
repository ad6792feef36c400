using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ConnectServer;
using Microsoft.AspNetCore.Builder;
using TELVATO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Windows.Storage;
using Xunit;

// The client is a singleton, so the tests share it and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELVATO.Tests
{
    /// <summary>
    /// One service stand-in and one client for the whole run. Before the client is first touched,
    /// the app-data and temporary folders are fresh, TELVATO_BASE_URL names the service, and an
    /// account is stored as a previous run would have left it; then the client is started.
    /// </summary>
    internal static class Harness
    {
        internal const string Email = "alice@example.com";
        internal static readonly Store Store = new Store();
        internal static readonly JsonObject Account;
        internal static readonly JsonObject SeededDocument;
        internal static readonly TELVATOClient Client;
        private static readonly HttpClient sHttp = new HttpClient();
        private static readonly string sFolder = Path.Combine(Path.GetTempPath(), "telvato-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>What ServiceStarted found: update available, username, the synced documents.</summary>
        internal static bool StartUpdateAvailable;
        internal static string StartUserName;
        internal static List<string> StartDocumentIds;
        /// <summary>A first start whose network went away after the link: its error, and what a
        /// document request found after that failed first sync.</summary>
        internal static TELVATOClient.TELVATOErrorAction? LostStartError;
        internal static List<string> DocumentIdsAfterLostStart;

        static Harness()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(sFolder, "config"));
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(sFolder, "tmp"));
            Directory.CreateDirectory(Path.Combine(sFolder, "tmp"));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { try { Directory.Delete(sFolder, true); } catch (IOException) { } };
            string[] serviceArgs = { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" };
            WebApplication app = Service.Create(serviceArgs, Store);
            app.StartAsync().GetAwaiter().GetResult();
            BaseUrl = app.Urls.First() + "/v1/";
            Environment.SetEnvironmentVariable("TELVATO_BASE_URL", BaseUrl);

            Account = Api(HttpMethod.Post, "users", new JsonObject { ["username"] = "alice-server", ["email"] = Email }, null).Result.AsObject();
            SeededDocument = NewServerDocumentAsync(Account, "seeded.pdf").Result;
            ApplicationDataContainer stored = ApplicationData.Current.LocalSettings.CreateContainer("telvato", ApplicationDataCreateDisposition.Always);
            stored.Values["id"] = (string)Account["id"];
            stored.Values["password"] = (string)Account["password"];
            stored.Values["username"] = "alice";
            stored.Values["email"] = Email;

            // The first start links through a second address of the service, which then stops, so
            // its first sync fails as on a network that went away; then the client's own address
            // is back and the app asks for its documents.
            TELVATOClient client = TELVATOClient.Instance;
            TELVATOOnline online = TELVATOOnline.Instance;
            WebApplication gone = Service.Create(serviceArgs, Store);
            gone.StartAsync().GetAwaiter().GetResult();
            UseServiceAt(gone.Urls.First() + "/v1/");
            TELVATOOnline.Instance.LinkAsync().GetAwaiter().GetResult();
            gone.StopAsync().GetAwaiter().GetResult();
            var lost = new TaskCompletionSource<TELVATOClient.TELVATOErrorAction>(TaskCreationOptions.RunContinuationsAsynchronously);
            TELVATOClient.TELVATOErrorEvent onLost = (action, error) => lost.TrySetResult(action);
            client.Error += onLost;
            client.Start();
            if (lost.Task.Wait(TimeSpan.FromSeconds(60))) LostStartError = lost.Task.Result;
            client.Error -= onLost;
            Environment.SetEnvironmentVariable("TELVATO_BASE_URL", BaseUrl);
            TELVATOOnline.Instance = online;
            DocumentIdsAfterLostStart = client.GetDocumentsAsync().GetAwaiter().GetResult()?.Select(d => d.Id).ToList();

            // The server's version is ahead while the client starts again, so the start's check
            // shows. The handler runs on another thread while this constructor still runs, so it
            // keeps what it finds in locals: the class's statics are not readable there yet.
            Store.Options.Current = "1.6";
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool updateAvailable = false;
            string userName = null;
            List<string> documentIds = null;
            client.ServiceStarted += (sender, e) =>
            {
                updateAvailable = client.UpdateAvailable;
                userName = client.UserName;
                documentIds = client.GetDocuments().Select(d => d.Id).ToList();
                started.TrySetResult(true);
            };
            client.Error += (action, error) => started.TrySetResult(false);
            client.Start();
            Assert.True(started.Task.Wait(TimeSpan.FromSeconds(60)) && started.Task.Result, "the client did not start");
            Client = client;
            StartUpdateAvailable = updateAvailable;
            StartUserName = userName;
            StartDocumentIds = documentIds;
            Store.Options.Current = "1.5";
        }

        internal static string BaseUrl { get; private set; }

        /// <summary>
        /// A new online service instance for the client, at the given address, which it reads when
        /// created.
        /// </summary>
        internal static void UseServiceAt(string baseUrl)
        {
            Environment.SetEnvironmentVariable("TELVATO_BASE_URL", baseUrl);
            TELVATOOnline.Instance = new TELVATOOnline();
        }

        /// <summary>
        /// A call to the service as any app would make it, with the account's Basic auth.
        /// </summary>
        internal static async Task<JsonNode> Api(HttpMethod method, string path, JsonObject body, JsonObject account)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (account != null) request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account["id"] + ":" + account["password"])));
            HttpResponseMessage response = await sHttp.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }

        internal static async Task<JsonObject> NewServerDocumentAsync(JsonObject owner, string filename)
        {
            var body = new JsonObject { ["source_fingerprint"] = Guid.NewGuid().ToString(), ["filename"] = filename, ["title"] = filename };
            return (await Api(HttpMethod.Post, "docs", body, owner)).AsObject();
        }

        /// <summary>
        /// A PDF of the given pages, written with PdfPig, in a file of its own.
        /// </summary>
        internal static async Task<StorageFile> NewPdfAsync(string name, int pages = 2)
        {
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            for (int i = 1; i <= pages; i++) builder.AddPage(PageSize.A4).AddText("Page " + i, 12, new PdfPoint(72, 720), font);
            string path = Path.Combine(sFolder, Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, builder.Build());
            return await StorageFile.GetFileFromPathAsync(path);
        }

        internal static async Task UntilAsync(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting until " + what);
                await Task.Delay(20);
            }
        }

        internal static async Task<TELVATODocument> PublishAsync(string name)
        {
            TELVATODocument document = await Client.CreateDocumentAsync(null, await NewPdfAsync(name), false);
            await UntilAsync(() => document.Published || document.Error != null, "published");
            Assert.Null(document.Error);
            return document;
        }

        /// <summary>
        /// Submits the share and gives the share event that ended it: true for ShareCompleted.
        /// </summary>
        internal static async Task<bool> SubmitAsync(TELVATOShare share)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TELVATOClient.TELVATOShareEvent completed = s => { if (s.Document == share.Document) done.TrySetResult(true); };
            TELVATOClient.TELVATOShareEvent failed = s => { if (s.Document == share.Document) done.TrySetResult(false); };
            TELVATOClient.TELVATOErrorEvent error = (a, e) => { if (e.Document == share.Document) done.TrySetResult(false); };
            Client.ShareCompleted += completed;
            Client.ShareFailed += failed;
            Client.Error += error;
            try
            {
                share.Submit();
                Assert.True(await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(30))) == done.Task, "no share event came");
                // The share is cleared after its last event; later reads of the document see that.
                await UntilAsync(() => share.Document.GetShare() == null, "share cleared");
                return done.Task.Result;
            }
            finally
            {
                Client.ShareCompleted -= completed;
                Client.ShareFailed -= failed;
                Client.Error -= error;
            }
        }

        internal static async Task<TELVATODocument> SharedDocumentAsync(string name, params string[] recipients)
        {
            TELVATODocument document = await PublishAsync(name);
            Assert.True(await SubmitAsync(document.Share().Mail(recipients, TELVATOUser.TELVATOUserPermission.Collaborator).SetMessage("Have a look")));
            return document;
        }

        internal static List<JsonObject> ServerCollaborators(TELVATODocument document)
        {
            lock (Store) { return Store.Collaborators[document.Id].Select(c => (JsonObject)c.DeepClone()).ToList(); }
        }

        internal static bool OnServer(string documentId)
        {
            lock (Store) { return Store.Documents.ContainsKey(documentId); }
        }
    }
}
