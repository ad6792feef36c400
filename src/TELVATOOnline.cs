/*
 * Wraps a JSON web service holding an account, its documents and their collaborators, sending
 * every request over one shared HttpClient that carries Basic credentials taken from XWSDB.
 * Callers use the static Instance. Before sending, the account and document operations run
 * EnsureLinkedAsync, which calls LinkAsync once to build the client and then either query the
 * stored account or create a new one. Each request task passes through GetResponseAsync or
 * GetResponseImplAsync, which turn transport failures and non-success statuses into
 * TELVATOException, and GetJsonAsync then parses the body. mSemaphore lets only one link run at a
 * time, and mLinked records that linking has finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Security.Cryptography;
using Windows.Storage;

namespace TELVATO
{
    public class TELVATOOnline
    {
        /// <summary>
        /// Shared object used by EnsureLinkedAsync, so linking always targets this instance
        /// whichever object asks.
        /// </summary>
        internal static TELVATOOnline Instance = new TELVATOOnline();
        public delegate void TELVATODocumentEvent (TELVATODocument document);

        /// <summary>
        /// Null until LinkAsync runs; each LinkAsync that gets past the Linked check replaces it,
        /// along with its default headers.
        /// </summary>
        private HttpClient mClient = null;
        /// <summary>
        /// Read once, when the object is built. Path segments are appended with no separator, so
        /// the value must end in a slash: a base ending in v1/ plus docs gives v1/docs.
        /// </summary>
        private string mBaseUrl = Environment.GetEnvironmentVariable("TELVATO_BASE_URL") ?? "https://server.example/v1/";
        private bool mLinked = false;
        /// <summary>
        /// Initial count of one, so a second LinkAsync waits until the first releases and then
        /// finds Linked already true.
        /// </summary>
        private SemaphoreSlim mSemaphore = new SemaphoreSlim(1);

        internal TELVATOOnline () : base ()
        {

        }

        /// <summary>
        /// Reads mLinked under lock(this). Writes in LinkAsync and AccountQueryAsync happen under
        /// mSemaphore instead, not under this lock.
        /// </summary>
        internal bool Linked
        {
            get 
            {
                lock (this)
                {
                    return mLinked;
                }
            }
        }
            
        internal async Task StartAsync ()
        {
            try
            {
                // With no stored account StartAsync does nothing, so a new account is only created
                // later, by the first operation that calls EnsureLinkedAsync.
                if (!XWSDB.Instance.Loaded)
                    return;
                // Each step is awaited in turn, so a throw at any step skips the later ones,
                // including NotifyServiceStarted.
                await TELVATOClient.Instance.CheckServerAsync().ConfigureAwait(false);
                await LinkAsync().ConfigureAwait(false);
                await TELVATOClient.Instance.LoadOnlineDocumentsAsync().ConfigureAwait(false);
                TELVATOClient.Instance.NotifyServiceStarted();
            }
            catch (TELVATOException)
            {
                // TELVATOExceptions pass through unchanged. Any other exception is wrapped as
                // Internal.
                throw;
            }
            catch (Exception e)
            {
                throw new TELVATOException(TELVATOError.TELVATOErrorType.Internal, e);
            }
        }

        internal async Task LinkAsync ()
        {
            try
            {
                // Awaited inside the try so that the finally block below always releases the
                // semaphore, even when linking throws, and later callers are not left blocked.
                await mSemaphore.WaitAsync().ConfigureAwait(false);

                // Checked again after the wait, so a caller that queued behind a link that has
                // just finished returns instead of building a second client.
                if (this.Linked)
                    return;

                mClient = new HttpClient();

                // Loaded means XWSDB holds credentials, which are sent with the account GET.
                // Otherwise the POST that creates the account goes out with no Authorization
                // header.
                if (XWSDB.Instance.Loaded)
                {
                    LoadAuthHeader();

                    await AccountQueryAsync().ConfigureAwait(false);
                }
                else
                {
                    await AccountCreateAsync().ConfigureAwait(false);
                }

                // Loaded again after linking because AccountCreateAsync stores new credentials via
                // SetNewAccount, which the first call could not have seen. A new account counts as
                // linked only now, so no caller that skips the semaphore sends without them.
                LoadAuthHeader();
                mLinked = true;
            }
            finally
            {
                mSemaphore.Release();
            }
        }

        internal async Task AccountUpdateAsync(JsonObject json)
        {
            // Skipped when no account is stored, because the URL needs the account id.
            if (!XWSDB.Instance.Loaded)
                return;

            await EnsureLinkedAsync().ConfigureAwait(false);
            string content = json.Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PutAsync(GetAccountUri(), httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            // The server's reply, not the JSON that was sent, becomes the stored account.
            XWSDB.Instance.UpdateAccount(responseJson.GetObject());
        }

        internal async Task<JsonArray> AccountGetDocumentsAsync()
        {
            await EnsureLinkedAsync().ConfigureAwait(false);
            // A null document gives the collection URL (docs). GetArray throws if the reply is any
            // other JSON type.
            Uri uri = new Uri(GetDocUri(null));
            HttpResponseMessage response = await GetResponseAsync(mClient.GetAsync(uri)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            return responseJson.GetArray();
        }

        internal async Task<JsonObject> ServerQueryAsync()
        {
            bool reset = false;
            // Reuses the linked client, with its Authorization header, when there is one.
            // Otherwise it builds a temporary client that the finally block disposes.
            HttpClient client = mClient;

            if (client == null)
            {
                reset = true;
                client = new HttpClient();
            }

            try
            {
                Uri uri = new Uri(mBaseUrl + "version?platform=winrt");
                // False, so a failed version query does not call CheckServerAsync from the error
                // path.
                HttpResponseMessage response = await GetResponseImplAsync(client.GetAsync(uri), false).ConfigureAwait(false);
                HttpContent responseContent = response.Content;
                JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
                return responseJson.GetObject();
            }
            finally
            {
                // Disposes only the temporary client; the shared mClient stays open.
                if (reset && client != null)
                    client.Dispose();
            }
        }

        internal async Task DocumentCreateAsync(TELVATODocument document)
        {
            // A document that already has an Id counts as created and is skipped, as is null.
            if (document == null || document.Id != null)
                return;

            await EnsureLinkedAsync().ConfigureAwait(false);
            Uri uri = new Uri(GetDocUri(null));
            string content = document.GetDocumentCreateJson().Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PostAsync(uri, httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            // SetJson receives the server's reply to the POST.
            document.SetJson(responseJson.GetObject());
        }

        internal async Task DocumentUpdateAsync(TELVATODocument document)
        {
            await EnsureLinkedAsync().ConfigureAwait(false);
            JsonObject request = new JsonObject();
            // The body is always just state set to active, whatever the document holds.
            request.SetNamedValue("state", JsonValue.CreateStringValue("active"));
            // GetDocUri throws if the document has no Id.
            Uri uri = new Uri(GetDocUri(document));
            string content = request.Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PutAsync(uri, httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue json = await GetJsonAsync(responseContent).ConfigureAwait(false);
            document.updateJson(json.GetObject());
        }

        internal async Task DocumentDeleteAsync(TELVATODocument document)
        {
            // A document without an Id is skipped with no request, and no link is attempted.
            if (document.Id != null)
            {
                await EnsureLinkedAsync().ConfigureAwait(false);
                Uri uri = new Uri(GetDocUri(document));
                // The body is not read; a failing status still throws inside GetResponseAsync.
                HttpResponseMessage response = await GetResponseAsync(mClient.DeleteAsync(uri)).ConfigureAwait(false);
            }
        }

        internal async Task DocumentsDeleteAsync(IList<TELVATODocument> documents)
        {
            // Deletes one at a time. A throw stops the loop, so documents already deleted stay
            // deleted and the rest are not attempted.
            foreach (TELVATODocument document in documents)
                await DocumentDeleteAsync(document).ConfigureAwait(false);
        }

        internal async Task<JsonArray> DocumentGetUsersAsync(TELVATODocument document)
        {
            // A null document gives null, not an empty array.
            if (document == null)
                return null;

            await EnsureLinkedAsync().ConfigureAwait(false);
            // Builds docs/{id}/collaborator, which throws if the document has no Id.
            Uri uri = new Uri(GetCollabUri(document));
            HttpResponseMessage response = await GetResponseAsync(mClient.GetAsync(uri)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            return responseJson.GetArray();
        }

        internal async Task DocumentUserAddAsync(TELVATODocument document, TELVATOUser user)
        {
            await EnsureLinkedAsync().ConfigureAwait(false);
            Uri uri = new Uri(GetCollabUri(document));
            string content = user.GetJson().Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PostAsync(uri, httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent);
            // The reply is applied only when it is a JSON object; any other type leaves the user
            // unchanged.
            if (JsonValueType.Object == responseJson.ValueType)
                user.SetJson(responseJson.GetObject());
        }

        internal async Task DocumentUserDeleteAsync(TELVATODocument document, TELVATOUser user)
        {
            // A user without an Id is skipped with no request.
            if (user.Id != null)
            {
                await EnsureLinkedAsync().ConfigureAwait(false);
                // The user overload builds the URL from user.DocId, so the document argument plays
                // no part here.
                Uri uri = new Uri(GetCollabUri(user));
                HttpResponseMessage response = await GetResponseAsync(mClient.DeleteAsync(uri)).ConfigureAwait(false);
            }
        }

        internal async Task DocumentUserUpdateAsync(TELVATODocument document, TELVATOUser user)
        {
            await EnsureLinkedAsync().ConfigureAwait(false);
            Uri uri = new Uri(GetCollabUri(user));
            // Sends the update body from GetUpdateJson, not the full GetJson used when adding.
            string content = user.GetUpdateJson().Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PutAsync(uri, httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent);
            if (JsonValueType.Object == responseJson.ValueType)
                user.UpdateJson(responseJson.GetObject());
        }

        internal async Task DocumentEmailAsync(TELVATODocument document, JsonObject json)
        {
            await EnsureLinkedAsync().ConfigureAwait(false);
            // Posts to docs/{id}/email; only the status is checked.
            Uri uri = new Uri(GetEmailUri(document));
            string content = json.Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PostAsync(uri, httpContent)).ConfigureAwait(false);
        }

        void LoadAuthHeader()
        {
            // Basic credentials are id:password encoded as UTF-8 and then Base64: an id a with
            // password b gives a:b, which is sent as Basic YTpi.
            string token = XWSDB.Instance.AccountId + ":" + XWSDB.Instance.AccountPassword;
            var buffer = CryptographicBuffer.ConvertStringToBinary(token, BinaryStringEncoding.Utf8);
            var encoded = CryptographicBuffer.EncodeToBase64String(buffer);
            // Cleared first because Authorization holds a single value, so the second call in
            // LinkAsync replaces the first header instead of adding to it.
            mClient.DefaultRequestHeaders.Authorization = null;
            mClient.DefaultRequestHeaders.Add("Authorization", "Basic " + encoded);
        }

        private async Task AccountCreateAsync()
        {
            // Runs only when no account is loaded, so the URL is the bare users collection.
            Uri uri = new Uri(GetAccountUri());

            var account = TELVATOClient.Instance.GetAccount();
            string content = account.Stringify();
            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await GetResponseAsync(mClient.PostAsync(uri, httpContent)).ConfigureAwait(false);
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            account = responseJson.GetObject();
            // The reply to the POST, not the JSON that was sent, becomes the stored account.
            XWSDB.Instance.SetNewAccount(account);
        }

        private async Task AccountQueryAsync()
        {
            Uri uri = new Uri(GetAccountUri());
            HttpResponseMessage response = null;

            response = await GetResponseAsync(mClient.GetAsync(uri)).ConfigureAwait(false);
            // GetResponseAsync throws on a non-success status, so this line only ever sees
            // success. The method's last line sets mLinked to true regardless.
            mLinked = response.IsSuccessStatusCode;
            HttpContent responseContent = response.Content;
            JsonValue responseJson = await GetJsonAsync(responseContent).ConfigureAwait(false);
            // The account returned by the server is handed to the client.
            TELVATOClient.Instance.LoadAccount(responseJson.GetObject());
            mLinked = true;
        }

        private async Task<JsonValue> GetJsonAsync(HttpContent content)
        {
            string jsonString = await content.ReadAsStringAsync().ConfigureAwait(false);
            // Parse throws on an empty or invalid body. That exception is not converted here, so
            // it reaches the caller as it is, and StartAsync wraps it as Internal.
            return JsonValue.Parse(jsonString);
        }

        private string GetAccountUri()
        {
            // Gives users/42 for an account id of 42 once an account is loaded, or just users
            // before one is.
            string uri = mBaseUrl + "users";

            if (XWSDB.Instance.Loaded)
                uri += "/" + XWSDB.Instance.AccountId;

            return uri;
        }

        private string GetDocUri(TELVATODocument document)
        {
            string uri = mBaseUrl + "docs";

            if (document != null)
            {
                // A plain Exception, not a TELVATOException, so callers that catch only
                // TELVATOException will not catch it.
                if (String.IsNullOrEmpty(document.Id))
                    throw new Exception ("No document ID!!!!");
                
                uri += "/" + document.Id;
            }

            return uri;
        }

        private string GetCollabUri(TELVATODocument document)
        {
            string uri = GetDocUri(document);
            return uri + "/collaborator";
        }

        private string GetCollabUri(TELVATOUser user)
        {
            string uri = GetDocUri(null);
            // A user with DocId 7 and Id 3 gives docs/7/collaborator/3.
            uri += "/" + user.DocId + "/collaborator/" + user.Id;

            return uri;
        }

        private string GetEmailUri(TELVATODocument document)
        {
            string uri = GetDocUri(document);
            uri += "/email";

            return uri;
        }

        private async Task EnsureLinkedAsync()
        {
            // Checks and links the static Instance. The semaphore inside LinkAsync makes
            // concurrent callers link only once.
            if (!TELVATOOnline.Instance.Linked)
                await TELVATOOnline.Instance.LinkAsync().ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> GetResponseAsync(Task<HttpResponseMessage> request)
        {
            return await GetResponseImplAsync(request, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns any failure into a TELVATOException. No response at all (the request task
        /// faulted) gives Network. A response with a non-success status gives Server, after logging
        /// the body and status code to analytics and, if requested, re-checking the server.
        /// </summary>
        private async Task<HttpResponseMessage> GetResponseImplAsync(Task<HttpResponseMessage> request, bool checkServerOnError)
        {
            HttpResponseMessage response = null;
            Exception error = null;
            string message = "";
            string description = "";

            try
            {
                // If the request task itself faults, response stays null and the catch below
                // throws Network.
                response = await request.ConfigureAwait(false);
                // The body is read before the status check. If that read throws after a response
                // arrived, response is non-null, so the failure is reported as Server rather than
                // Network.
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                error = e;

                if (response == null)
                    throw new TELVATOException (TELVATOError.TELVATOErrorType.Network, e);
            }

            // A null error means both the read and the status check passed.
            if (error == null)
                return response;

            try
            {
                if (response != null)
                {
                    string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    message = result;
                    // The status name: a 404 reply gives NotFound.
                    description = response.StatusCode.ToString();

                    // Logged only when both the body and the status are non-blank, so a failure
                    // with an empty body sends no analytics event.
                    if (!String.IsNullOrWhiteSpace(message) && !String.IsNullOrWhiteSpace(description))
                        TELVATOClient.Instance.AnalyticsHandler.SendEvent("Calderia Connect", String.Format("Failed server request: Status code: {0}, message: {1}", description, message));
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            if (checkServerOnError)
            {
                // Runs before the throw, so a failed request also refreshes the server check.
                await TELVATOClient.Instance.CheckServerAsync().ConfigureAwait(false);
            }

            // Any failure that got a response ends here, including a body that could not be read.
            throw new TELVATOException(TELVATOError.TELVATOErrorType.Server, error);
        }
    }
}
