// Stand-in for the document-sharing web service that TELVATOOnline talks to: a small working
// replacement, in memory, bound to 127.0.0.1 only. Its calls are worked out from their callers in
// src/ (TELVATOOnline, TELVATODocument, TELVATOUser, XWSDB, TELVATOClient). The viewer pages that
// share_url and collaboration_url name are not served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace ConnectServer
{
    /// <summary>
    /// What the version call answers; set at start from --current, --minimum and --details-url.
    /// </summary>
    public sealed class ServerOptions
    {
        public string Current = "1.5";
        public string Minimum = "1.0";
        public string DetailsUrl;
    }

    /// <summary>
    /// Everything the service holds. Records are JSON objects with no null fields; take the lock
    /// to read them.
    /// </summary>
    public sealed class Store
    {
        public readonly ServerOptions Options = new ServerOptions();
        public readonly Dictionary<string, JsonObject> Accounts = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, JsonObject> Documents = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, List<JsonObject>> Collaborators = new Dictionary<string, List<JsonObject>>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<JsonObject> Emails = new List<JsonObject>();
        internal readonly Dictionary<string, string> UploadTokens = new Dictionary<string, string>();
    }

    public static class Service
    {
        private static readonly string[] sFileKinds = { "xod", "xfdf", "thumb" };
        private static readonly string[] sAccountFields = { "username", "email", "first_name", "last_name" };

        public static void Main(string[] args)
        {
            Create(args, new Store()).Run();
        }

        /// <summary>
        /// The service on --urls (default http://127.0.0.1:5080), which must be on 127.0.0.1.
        /// </summary>
        public static WebApplication Create(string[] args, Store store)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
            if (urls.Split(';').Any(u => new Uri(u).Host != "127.0.0.1")) throw new ArgumentException("The service binds to 127.0.0.1 only: " + urls);
            builder.WebHost.UseUrls(urls);
            store.Options.Current = builder.Configuration["current"] ?? store.Options.Current;
            store.Options.Minimum = builder.Configuration["minimum"] ?? store.Options.Minimum;
            store.Options.DetailsUrl = builder.Configuration["details-url"];

            WebApplication app = builder.Build();
            app.MapGet("/v1/version", ctx => Answer(ctx, store, false, caller => new JsonObject
            {
                ["current"] = store.Options.Current,
                ["minimum"] = store.Options.Minimum,
                ["details_url"] = store.Options.DetailsUrl ?? BaseUrl(ctx) + "version?platform=" + ctx.Request.Query["platform"],
            }));
            app.MapPost("/v1/users", ctx => Answer(ctx, store, false, caller => CreateAccount(store, Body(ctx))));
            app.MapGet("/v1/users/{id}", ctx => Answer(ctx, store, true, caller => OwnAccount(caller, ctx)));
            app.MapPut("/v1/users/{id}", ctx => Answer(ctx, store, true, caller => UpdateAccount(caller, ctx)));
            app.MapGet("/v1/docs", ctx => Answer(ctx, store, true, caller => new JsonArray(store.Documents.Values.Where(d => CanRead(store, caller, d)).Select(Copy).ToArray())));
            app.MapPost("/v1/docs", ctx => Answer(ctx, store, true, caller => CreateDocument(store, caller, Body(ctx), BaseUrl(ctx))));
            app.MapPut("/v1/docs/{id}", ctx => Answer(ctx, store, true, caller => UpdateDocument(OwnDocument(store, caller, ctx, "id"), Body(ctx))));
            app.MapDelete("/v1/docs/{id}", ctx => Answer(ctx, store, true, caller => DeleteDocument(store, OwnDocument(store, caller, ctx, "id"))));
            app.MapGet("/v1/docs/{id}/collaborator", ctx => Answer(ctx, store, true, caller =>
                new JsonArray(store.Collaborators[(string)ReadableDocument(store, caller, ctx, "id")["id"]].Select(Copy).ToArray())));
            app.MapPost("/v1/docs/{id}/collaborator", ctx => Answer(ctx, store, true, caller => AddCollaborator(store, OwnDocument(store, caller, ctx, "id"), Body(ctx), BaseUrl(ctx))));
            app.MapPut("/v1/docs/{docId}/collaborator/{id}", ctx => Answer(ctx, store, true, caller =>
                UpdateCollaborator(Collaborator(store, OwnDocument(store, caller, ctx, "docId"), ctx), Body(ctx))));
            app.MapDelete("/v1/docs/{docId}/collaborator/{id}", ctx => Answer(ctx, store, true, caller =>
            {
                JsonObject document = OwnDocument(store, caller, ctx, "docId");
                store.Collaborators[(string)document["id"]].Remove(Collaborator(store, document, ctx));
                return new JsonObject();
            }));
            app.MapPost("/v1/docs/{id}/email", ctx => Answer(ctx, store, true, caller => RecordEmail(store, caller, OwnDocument(store, caller, ctx, "id"), Body(ctx))));
            app.MapPut("/v1/files/{id}/{kind}", ctx => StoreFile(ctx, store));
            app.MapGet("/v1/files/{id}/{kind}", ctx => Answer(ctx, store, true, caller =>
            {
                byte[] bytes;
                ReadableDocument(store, caller, ctx, "id");
                if (!store.Files.TryGetValue(ctx.Request.RouteValues["id"] + "/" + ctx.Request.RouteValues["kind"], out bytes)) throw new Failure(HttpStatusCode.NotFound);
                return bytes;
            }));
            return app;
        }

        /// <summary>
        /// A call that an answer, or a status without one, ends.
        /// </summary>
        private sealed class Failure : Exception
        {
            internal readonly HttpStatusCode Status;

            internal Failure(HttpStatusCode status) : base(status.ToString())
            {
                Status = status;
            }
        }

        /// <summary>
        /// Runs the call under the store's lock, after the Basic auth check when it needs one,
        /// and writes its JSON or bytes.
        /// </summary>
        private static async Task Answer(HttpContext ctx, Store store, bool needsAuth, Func<JsonObject, object> call)
        {
            string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            ctx.Items["body"] = body;
            object answer;
            try
            {
                lock (store)
                {
                    JsonObject caller = needsAuth ? Caller(store, ctx) : null;
                    if (needsAuth && caller == null) throw new Failure(HttpStatusCode.Unauthorized);
                    answer = call(caller);
                }
            }
            catch (Failure failure)
            {
                ctx.Response.StatusCode = (int)failure.Status;
                await ctx.Response.WriteAsync(new JsonObject { ["error"] = failure.Message }.ToJsonString());
                return;
            }

            if (answer is byte[])
            {
                await ctx.Response.Body.WriteAsync((byte[])answer);
                return;
            }
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(((JsonNode)answer).ToJsonString());
        }

        private static JsonObject Body(HttpContext ctx)
        {
            try
            {
                JsonObject body = JsonNode.Parse((string)ctx.Items["body"]) as JsonObject;
                if (body != null) return body;
            }
            catch (System.Text.Json.JsonException)
            {
            }
            throw new Failure(HttpStatusCode.BadRequest);
        }

        private static string BaseUrl(HttpContext ctx)
        {
            return ctx.Request.Scheme + "://" + ctx.Request.Host + "/v1/";
        }

        private static JsonObject Caller(Store store, HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string token;
            try
            {
                token = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            int colon = token.IndexOf(':');
            JsonObject account;
            if (colon < 0 || !store.Accounts.TryGetValue(token.Substring(0, colon), out account)) return null;
            return (string)account["password"] == token.Substring(colon + 1) ? account : null;
        }

        private static string NewId()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        private static JsonObject Copy(JsonObject record)
        {
            return (JsonObject)record.DeepClone();
        }

        /// <summary>
        /// Copies the body's fields onto the record, leaving out nulls and the fields named.
        /// </summary>
        private static JsonObject Merge(JsonObject record, JsonObject body, params string[] except)
        {
            foreach (KeyValuePair<string, JsonNode> field in body)
            {
                if (field.Value != null && !except.Contains(field.Key)) record[field.Key] = field.Value.DeepClone();
            }
            return record;
        }

        private static JsonObject CreateAccount(Store store, JsonObject body)
        {
            JsonObject account = new JsonObject();
            foreach (string field in sAccountFields)
            {
                if (body[field] != null) account[field] = body[field].DeepClone();
            }
            account["id"] = NewId();
            account["password"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            account["created_at"] = Now();
            account["updated_at"] = Now();
            store.Accounts[(string)account["id"]] = account;
            return Copy(account);
        }

        /// <summary>
        /// An account is read and changed by itself only; its password is not sent again.
        /// </summary>
        private static JsonObject OwnAccount(JsonObject caller, HttpContext ctx)
        {
            if ((string)caller["id"] != (string)ctx.Request.RouteValues["id"]) throw new Failure(HttpStatusCode.Forbidden);
            JsonObject answer = Copy(caller);
            answer.Remove("password");
            return answer;
        }

        private static JsonObject UpdateAccount(JsonObject caller, HttpContext ctx)
        {
            OwnAccount(caller, ctx);
            JsonObject body = Body(ctx);
            foreach (string field in sAccountFields)
            {
                if (body[field] != null) caller[field] = body[field].DeepClone();
            }
            caller["updated_at"] = Now();
            return OwnAccount(caller, ctx);
        }

        private static JsonObject CreateDocument(Store store, JsonObject caller, JsonObject body, string baseUrl)
        {
            JsonObject document = Merge(new JsonObject(), body, "id", "user_id", "state");
            string id = NewId();
            string token = NewId();
            document["id"] = id;
            document["user_id"] = caller["id"].DeepClone();
            document["state"] = "pending";
            document["share_url"] = baseUrl + "share/" + id;
            document["upload_resources"] = new JsonObject(sFileKinds.Select(k => new KeyValuePair<string, JsonNode>(k, baseUrl + "files/" + id + "/" + k + "?token=" + token)));
            document["download_resources"] = new JsonObject(sFileKinds.Select(k => new KeyValuePair<string, JsonNode>(k, baseUrl + "files/" + id + "/" + k)));
            document["created_at"] = Now();
            document["updated_at"] = Now();
            store.Documents[id] = document;
            store.Collaborators[id] = new List<JsonObject>();
            store.UploadTokens[id] = token;
            return Copy(document);
        }

        private static JsonObject UpdateDocument(JsonObject document, JsonObject body)
        {
            if (body["state"] != null) document["state"] = body["state"].DeepClone();
            document["updated_at"] = Now();
            return Copy(document);
        }

        private static JsonObject DeleteDocument(Store store, JsonObject document)
        {
            string id = (string)document["id"];
            store.Documents.Remove(id);
            store.Collaborators.Remove(id);
            store.UploadTokens.Remove(id);
            foreach (string kind in sFileKinds) store.Files.Remove(id + "/" + kind);
            return new JsonObject();
        }

        /// <summary>
        /// The owner reads a document, and so does everyone it is shared with by email.
        /// </summary>
        private static bool CanRead(Store store, JsonObject caller, JsonObject document)
        {
            string email = (string)caller["email"];
            return (string)document["user_id"] == (string)caller["id"] ||
                (email != null && store.Collaborators[(string)document["id"]].Any(c => string.Equals((string)c["email"], email, StringComparison.OrdinalIgnoreCase)));
        }

        private static JsonObject ReadableDocument(Store store, JsonObject caller, HttpContext ctx, string key)
        {
            JsonObject document;
            if (!store.Documents.TryGetValue((string)ctx.Request.RouteValues[key], out document)) throw new Failure(HttpStatusCode.NotFound);
            if (!CanRead(store, caller, document)) throw new Failure(HttpStatusCode.Forbidden);
            return document;
        }

        private static JsonObject OwnDocument(Store store, JsonObject caller, HttpContext ctx, string key)
        {
            JsonObject document = ReadableDocument(store, caller, ctx, key);
            if ((string)document["user_id"] != (string)caller["id"]) throw new Failure(HttpStatusCode.Forbidden);
            return document;
        }

        private static JsonObject AddCollaborator(Store store, JsonObject document, JsonObject body, string baseUrl)
        {
            JsonObject collaborator = Merge(new JsonObject(), body, "id", "document_id", "collaboration_url");
            string id = NewId();
            collaborator["id"] = id;
            collaborator["document_id"] = document["id"].DeepClone();
            collaborator["collaboration_url"] = baseUrl + "share/" + document["id"] + "/" + id;
            collaborator["created_at"] = Now();
            collaborator["updated_at"] = Now();
            store.Collaborators[(string)document["id"]].Add(collaborator);
            return Copy(collaborator);
        }

        private static JsonObject Collaborator(Store store, JsonObject document, HttpContext ctx)
        {
            JsonObject collaborator = store.Collaborators[(string)document["id"]].FirstOrDefault(c => (string)c["id"] == (string)ctx.Request.RouteValues["id"]);
            if (collaborator == null) throw new Failure(HttpStatusCode.NotFound);
            return collaborator;
        }

        private static JsonObject UpdateCollaborator(JsonObject collaborator, JsonObject body)
        {
            Merge(collaborator, body, "id", "document_id", "collaboration_url", "created_at");
            collaborator["updated_at"] = Now();
            return Copy(collaborator);
        }

        /// <summary>
        /// Records one invitation to the named collaborators of the document and prints it.
        /// </summary>
        private static JsonObject RecordEmail(Store store, JsonObject caller, JsonObject document, JsonObject body)
        {
            JsonArray ids = body["collaborators"] as JsonArray;
            if (ids == null) throw new Failure(HttpStatusCode.BadRequest);
            List<JsonObject> collaborators = store.Collaborators[(string)document["id"]];
            JsonObject email = new JsonObject
            {
                ["document_id"] = document["id"].DeepClone(),
                ["from"] = (caller["email"] ?? caller["id"]).DeepClone(),
                ["to"] = new JsonArray(ids.Select(i => collaborators.FirstOrDefault(c => (string)c["id"] == (string)i)?["email"]?.DeepClone()).Where(e => e != null).ToArray()),
                ["message"] = (body["message"] ?? "").DeepClone(),
                ["created_at"] = Now(),
            };
            store.Emails.Add(email);
            Console.WriteLine("Invitation mail: " + email.ToJsonString());
            return Copy(email);
        }

        /// <summary>
        /// An upload address carries its document's token in place of Basic auth, as the
        /// uploader sends none.
        /// </summary>
        private static async Task StoreFile(HttpContext ctx, Store store)
        {
            MemoryStream bytes = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(bytes);
            string id = (string)ctx.Request.RouteValues["id"];
            string kind = (string)ctx.Request.RouteValues["kind"];
            lock (store)
            {
                string token;
                if (!sFileKinds.Contains(kind) || !store.UploadTokens.TryGetValue(id, out token)) ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                else if (token != ctx.Request.Query["token"]) ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                else store.Files[id + "/" + kind] = bytes.ToArray();
            }
        }
    }
}
