using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static TELVATO.Tests.Harness;

namespace TELVATO.Tests
{
    /// <summary>
    /// One short test a job, through the library's public calls, against the service stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Reads only what Harness's static constructor captured during its two client starts, so
        /// nothing here starts the client again.
        /// </summary>
        [Fact]
        public void StartWithStoredAccountChecksVersionLinksSyncsAndNotifies()
        {
            Assert.True(Client.Started);
            // This is true because Harness raised the server's current version to 1.6 while the
            // second start ran, then lowered it back to 1.5.
            Assert.True(StartUpdateAvailable);
            // The link loaded the server's account over the stored username.
            Assert.Equal("alice-server", StartUserName);
            Assert.Contains((string)SeededDocument["id"], StartDocumentIds);
            // Before that, a start whose first sync failed on a lost network: a document request
            // then synced, and the next Start ran the online start again.
            Assert.Equal(TELVATOClient.TELVATOErrorAction.Link, LostStartError);
            // After the failed sync, GetDocumentsAsync against the restored address still listed
            // the seeded document.
            Assert.Contains((string)SeededDocument["id"], DocumentIdsAfterLostStart);
        }

        [Fact]
        public async Task ServerVersionCheckReportsAvailableAndRequiredUpdates()
        {
            try
            {
                // "1.10" is ahead of "1.5" only when version parts compare as numbers (10 > 5).
                // Compared as text it would sort before "1.5".
                Store.Options.Current = "1.10";
                TELVATOClient.TELVATOUpdate update = await Client.CheckServerAsync();
                Assert.True(update.UpdateAvailable);
                Assert.False(update.UpdateRequired);
                // Raising the minimum to 1.6 turns the same check into a required update.
                Store.Options.Minimum = "1.6";
                update = await Client.CheckServerAsync();
                Assert.True(update.UpdateRequired);
            }
            finally
            {
                Store.Options.Current = "1.5";
                Store.Options.Minimum = "1.0";
                // The check runs again so that what the client last saw matches the restored
                // options for later tests.
                await Client.CheckServerAsync();
            }
        }

        [Fact]
        public async Task ConfigureStoresLocallyWithoutAccountAndSendsToServerWithOne()
        {
            // This is the container Harness filled. Clearing id and password leaves the client
            // with no stored account, so the first Configure stays local.
            var stored = Windows.Storage.ApplicationData.Current.LocalSettings.CreateContainer("telvato", Windows.Storage.ApplicationDataCreateDisposition.Always);
            stored.Values["id"] = null;
            stored.Values["password"] = null;
            await Client.ConfigureAsync("carol", "carol@example.com");
            Assert.Equal("carol", Client.UserName);
            // The server keeps the username the account was created with, which shows that nothing
            // was sent.
            lock (Store) Assert.Equal("alice-server", (string)Store.Accounts[(string)Account["id"]]["username"]);

            // Restores the stored account, so this Configure reaches the server and renames it
            // back to "alice".
            stored.Values["id"] = (string)Account["id"];
            stored.Values["password"] = (string)Account["password"];
            await Client.ConfigureAsync("alice", Email);
            lock (Store) Assert.Equal("alice", (string)Store.Accounts[(string)Account["id"]]["username"]);
            Assert.Equal(Email, Client.Email);

            var error = new TaskCompletionSource<TELVATOClient.TELVATOErrorAction>();
            TELVATOClient.TELVATOErrorEvent handler = (action, e) => error.TrySetResult(action);
            Client.Error += handler;
            // Configure with an empty username reports its failure only through the Error event,
            // which is awaited with a 10-second limit.
            Client.Configure("", Email);
            Assert.Same(error.Task, await Task.WhenAny(error.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Client.Error -= handler;
            Assert.Equal(TELVATOClient.TELVATOErrorAction.AccountUpdate, await error.Task);
        }

        [Fact]
        public async Task PublishUploadsThreeFilesAndMissingFileFails()
        {
            TELVATODocument document = await PublishAsync("publish.pdf");
            // Progress.Overall is a ulong, so the expected value is written 100UL.
            Assert.Equal(100UL, document.Progress.Overall);
            lock (Store)
            {
                // The Store keys uploads as "id/kind", so each of the three kinds must be present
                // and non-empty.
                Assert.All(new[] { "xod", "xfdf", "thumb" }, kind => Assert.NotEmpty(Store.Files[document.Id + "/" + kind]));
            }

            Windows.Storage.StorageFile missing = await NewPdfAsync("missing.pdf");
            // The StorageFile still names the deleted path, so the publish fails when it reads the
            // file.
            File.Delete(missing.Path);
            TELVATODocument failed = await Client.CreateDocumentAsync(null, missing, false);
            await UntilAsync(() => failed.State == TELVATODocument.TELVATODocumentState.Failed, "failed");
            Assert.Equal(TELVATOError.TELVATOErrorType.FileNotFound, failed.Error.Type);
            // The document has no Id, which shows that it was never created on the server.
            Assert.Null(failed.Id);
        }

        [Fact]
        public async Task ShareAddsCollaboratorsAndSendsOneInvitation()
        {
            TELVATODocument document = await SharedDocumentAsync("share.pdf", "bob@example.com", "carol@example.com");
            Assert.Equal(TELVATODocument.TELVATODocumentState.Shared, document.State);
            List<JsonObject> collaborators = ServerCollaborators(document);
            // The owner comes first, then the recipients in the order given.
            Assert.Equal(new[] { Email, "bob@example.com", "carol@example.com" }, collaborators.Select(c => (string)c["email"]));
            Assert.Equal(3, (int)collaborators[0]["permission"]);
            lock (Store)
            {
                Assert.Equal("active", (string)Store.Documents[document.Id]["state"]);
                // A single invitation email carries both recipients.
                JsonObject mail = Assert.Single(Store.Emails, e => (string)e["document_id"] == document.Id);
                Assert.Equal("Have a look", (string)mail["message"]);
                Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, mail["to"].AsArray().Select(e => (string)e));
            }
        }

        [Fact]
        public async Task UpdateAndRemoveReachTheServer()
        {
            TELVATODocument document = await SharedDocumentAsync("change.pdf", "bob@example.com", "carol@example.com");
            // Fetches the collaborators from the server. Bob's permission is then changed on that
            // object and passed to Update.
            IList<TELVATOUser> users = await document.GetUsersAsync();
            TELVATOUser bob = users.Single(u => u.Email == "bob@example.com");
            bob.Permission = TELVATOUser.TELVATOUserPermission.ReadOnly;
            // The update and the removal go in one submission. Submit is not awaited, so the next
            // line polls the Store.
            document.Share().Update(new[] { bob }).Remove(new[] { users.Single(u => u.Email == "carol@example.com") }).Submit();
            // Waits until only the owner and bob remain and bob is at the permission the server
            // stores for ReadOnly. Index 1 relies on the owner staying first.
            await UntilAsync(() => ServerCollaborators(document).Count == 2 && (int)ServerCollaborators(document)[1]["permission"] == 1, "changed");
            Assert.Equal("bob@example.com", (string)ServerCollaborators(document)[1]["email"]);
        }

        [Fact]
        public async Task CollaboratorsAndLinksComeFromTheServer()
        {
            TELVATODocument document = await PublishAsync("links.pdf");
            var share = document.Share().Mail(new[] { "bob@example.com" }, TELVATOUser.TELVATOUserPermission.Collaborator)
                .SetEmailNotification(TELVATOUser.TELVATOUserEmailNotification.Daily);
            Assert.True(await SubmitAsync(share));

            // The owner is not among the users returned, only the one recipient.
            Assert.Equal("bob@example.com", Assert.Single(await document.GetUsersAsync()).Email);
            // A second request while the first one's fetch runs still finds the owner's setting.
            Assert.All(await Task.WhenAll(document.GetEmailNotificationAsync(), document.GetEmailNotificationAsync()),
                setting => Assert.Equal(TELVATOUser.TELVATOUserEmailNotification.Daily, setting));
            // The owner's collaborator entry is at index 0, as the share test shows, and carries
            // the private collaboration URL.
            JsonObject owner = ServerCollaborators(document)[0];
            Assert.Equal((string)owner["collaboration_url"], document.PrivateURL);
            lock (Store)
            {
                Assert.Equal((string)Store.Documents[document.Id]["share_url"], document.PublicURL);
                Assert.Equal((string)Store.Documents[document.Id]["download_resources"]["thumb"], document.ThumbUri);
            }
        }

        [Fact]
        public async Task SyncListsServerDocumentsOnceAndRemovesDeletedOnes()
        {
            // Server-side setup: one own document, one marked deleted through a PUT of its state,
            // and bob's document with alice added as a collaborator.
            JsonObject own = await NewServerDocumentAsync(Account, "own.pdf");
            JsonObject deleted = await NewServerDocumentAsync(Account, "deleted.pdf");
            await Api(HttpMethod.Put, "docs/" + deleted["id"], new JsonObject { ["state"] = "deleted" }, Account);
            JsonObject bob = (await Api(HttpMethod.Post, "users", new JsonObject { ["username"] = "bob", ["email"] = "bob@example.com" }, null)).AsObject();
            JsonObject bobs = await NewServerDocumentAsync(bob, "bobs.pdf");
            await Api(HttpMethod.Post, "docs/" + bobs["id"] + "/collaborator", new JsonObject { ["email"] = Email, ["permission"] = 2 }, bob);

            // The sync that Start ran, again: what the client holds already is not added twice.
            await Client.LoadOnlineDocumentsAsync();
            IList<TELVATODocument> listed = await Client.GetDocumentsAsync();
            foreach (JsonObject expected in new[] { own, bobs, SeededDocument })
            {
                // Assert.Single catches duplicates. The seeded document was already loaded at
                // start, so a second sync must not add it again.
                Assert.Single(listed, d => d.Id == (string)expected["id"]);
            }
            Assert.DoesNotContain(listed, d => d.Id == (string)deleted["id"]);
            // The deleted document leaves the Store only after the sync returns, so this polls
            // until it is gone.
            await UntilAsync(() => !OnServer((string)deleted["id"]), "deleted on the server");
        }

        [Fact]
        public async Task GetDocumentFindsListedDocumentById()
        {
            // Shares with no recipients, since params gives an empty array, yet the document is
            // still listed.
            TELVATODocument document = await SharedDocumentAsync("find.pdf");
            // GetDocument returns the same instance the client already holds, not a new object.
            Assert.Same(document, Client.GetDocument(document.Id));
            Assert.Null(Client.GetDocument("no-such-id"));
        }

        [Fact]
        public async Task CancelledQueuedPublishReachesNothing()
        {
            TELVATODocument cancelled = await Client.CreateDocumentAsync(null, await NewPdfAsync("cancelled.pdf"), false);
            // Cancels at once, while the publish is still queued behind any earlier work.
            cancelled.Cancel();
            // The queues keep their order, so once a later document is published the cancelled
            // one has been passed over.
            await PublishAsync("after-cancel.pdf");
            Assert.Null(cancelled.Id);
            // The client's Uuid is what the server receives as source_fingerprint, so no stored
            // document may carry it.
            lock (Store) Assert.DoesNotContain(Store.Documents.Values, d => (string)d["source_fingerprint"] == cancelled.Uuid);
        }

        [Fact]
        public async Task UnshareRemovesFromServerAndList()
        {
            TELVATODocument document = await SharedDocumentAsync("unshare.pdf", "bob@example.com");
            // UnShareAsync is awaited, so the server and the list are checked directly without
            // polling.
            await document.UnShareAsync();
            Assert.False(OnServer(document.Id));
            Assert.DoesNotContain(await Client.GetDocumentsAsync(), d => d.Id == document.Id);
        }

        [Fact]
        public async Task RetryAfterFailedPublishUploadsAndShares()
        {
            Windows.Storage.StorageFile file = await NewPdfAsync("retry.pdf");
            // Keeps the bytes so the file can be written back before the retry.
            byte[] bytes = File.ReadAllBytes(file.Path);
            File.Delete(file.Path);
            // A larger PDF ahead keeps the converter busy, so the share is submitted before the
            // missing file fails the publish.
            await Client.CreateDocumentAsync(null, await NewPdfAsync("busy.pdf", 300), false);
            TELVATODocument document = await Client.CreateDocumentAsync(null, file, false);
            int queued = 0, queuedAtFailure = 0, failed = 0, completed = 0, documentCompleted = 0;
            TELVATOError.TELVATOErrorType? failedWith = null;
            // The retry task stays null until the first failure. The handlers also use it as a
            // flag that the failure has been seen.
            Task retry = null;
            TELVATOClient.TELVATOShareEvent onQueued = s => { if (s.Document == document) queued++; };
            TELVATOClient.TELVATOShareEvent onCompleted = s => { if (s.Document == document) completed++; };
            // Counts the client's failure reports that come after the document's own.
            TELVATOClient.TELVATOShareEvent onFailed = s => { if (s.Document == document && retry != null) failed++; };
            // Retries once from within the document's own listener, which runs before the client's,
            // as an app may once the file is back.
            document.ShareFailed += d =>
            {
                // Retries only once, so a second failure does not start another retry.
                if (retry != null) return;
                // Snapshot taken at the failure: exactly one ShareQueued should have come before
                // it.
                queuedAtFailure = queued;
                failedWith = document.Error.Type;
                // Restores the file before retrying so that the retry can upload it.
                File.WriteAllBytes(file.Path, bytes);
                retry = document.RetryAsync();
            };
            Client.ShareQueued += onQueued;
            Client.ShareCompleted += onCompleted;
            Client.ShareFailed += onFailed;
            document.ShareCompleted += d => documentCompleted++;
            try
            {
                // SubmitAsync gives false because the first event to arrive is the failure.
                Assert.False(await SubmitAsync(document.Share().Mail(new[] { "ivan@example.org" }, TELVATOUser.TELVATOUserPermission.Collaborator)));
                Assert.Equal(1, queuedAtFailure);
                Assert.Equal(TELVATOError.TELVATOErrorType.FileNotFound, failedWith);
                // The client's own ShareFailed came once, after the document's listener had set
                // retry.
                Assert.Equal(1, failed);
                await retry;
                await UntilAsync(() => completed == 1 && document.Shared, "shared after retry");
                // Waits 200 ms so that a duplicate completion from either attempt would show in
                // the counts below.
                await Task.Delay(200);
                Assert.Equal(1, completed);
                Assert.Equal(1, documentCompleted);
                Assert.Null(document.Error);
                // Ivan is listed once, so the failed attempt left no collaborator behind.
                Assert.Equal(new[] { Email, "ivan@example.org" }, ServerCollaborators(document).Select(c => (string)c["email"]));
                // Only one invitation was sent across both attempts.
                lock (Store) Assert.Single(Store.Emails, e => (string)e["document_id"] == document.Id);
            }
            finally
            {
                Client.ShareQueued -= onQueued;
                Client.ShareCompleted -= onCompleted;
                Client.ShareFailed -= onFailed;
            }
        }
    }
}
