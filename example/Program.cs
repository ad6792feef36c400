// The library's one short example: a console program that does the host app's part, on the
// stand-ins in stubs/ and the service replacement (stubs/ConnectServer). It publishes a PDF and
// shares it, printing what the library reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELVATO;
using Windows.Storage;

public static class Program
{
    /// <summary>
    /// Returns 2 when fewer than three arguments are given, 0 only when the share completed within
    /// its time limit and no Error event fired, and 1 otherwise.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: example <file.pdf> <username> <email> [recipient emails...]");
            return 2;
        }

        TELVATOClient client = TELVATOClient.Instance;
        bool errorSeen = false;
        // Both completion sources run their continuations asynchronously, so the code awaiting
        // them in Main does not run inline inside the client's event handlers that call
        // TrySetResult.
        var serviceStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shareDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ServiceStarted += (sender, e) => { Console.WriteLine("event: ServiceStarted"); serviceStarted.TrySetResult(true); };
        client.DocumentsLoaded += (sender, e) => Console.WriteLine("event: DocumentsLoaded");
        // Any error also completes serviceStarted with false, so a failed start ends the 30-second
        // wait early; TrySetResult ignores every completion after the first.
        client.Error += (action, error) =>
        {
            errorSeen = true;
            Console.WriteLine("event: Error during " + action + ": " + error.Type + " " + (error.mException == null ? "" : error.mException.Message));
            serviceStarted.TrySetResult(false);
        };
        client.ShareQueued += share => Console.WriteLine("event: ShareQueued " + share.Document.Filename);
        client.ShareStarted += share => Console.WriteLine("event: ShareStarted " + share.Document.Filename);
        client.ShareCompleted += share => { Console.WriteLine("event: ShareCompleted " + share.Document.Filename); shareDone.TrySetResult(true); };
        client.ShareFailed += share => { Console.WriteLine("event: ShareFailed " + share.Document.Filename); shareDone.TrySetResult(false); };

        // HasAccount is read before ConfigureAsync because the wait for ServiceStarted below is
        // made only when an account already existed at launch.
        bool hadAccount = client.HasAccount;
        if (!hadAccount)
        {
            Console.WriteLine("no stored account: configuring " + args[1] + " <" + args[2] + ">");
            await client.ConfigureAsync(args[1], args[2]);
        }

        // Start returns before the client reports Started, so Main polls every 50 ms, with no time
        // limit, until it does.
        client.Start();
        while (!client.Started) await Task.Delay(50);
        // With a stored account, Start links and syncs before ServiceStarted.
        if (hadAccount) await Task.WhenAny(serviceStarted.Task, Task.Delay(TimeSpan.FromSeconds(30)));

        // A null answer from CheckServerAsync is printed as an unknown server version.
        TELVATOClient.TELVATOUpdate update = await client.CheckServerAsync();
        Console.WriteLine(update == null ? "server version: unknown"
            : "server version: update available " + update.UpdateAvailable + ", update required " + update.UpdateRequired + " (" + update.URL + ")");

        StorageFile file = await StorageFile.GetFileFromPathAsync(args[0]);
        TELVATODocument document = await client.CreateDocumentAsync(null, file, false);
        // Starting at ulong.MaxValue makes the first report print unless Overall is itself that
        // value; after that a line prints only when Overall changes, so reports of 40, 40 and 55
        // print 40 and 55.
        ulong lastProgress = ulong.MaxValue;
        document.ShareProgress += d =>
        {
            ulong overall = d.Progress.Overall;
            if (overall != lastProgress) Console.WriteLine("progress: " + overall + "% (" + d.State + ")");
            lastProgress = overall;
        };
        // With exactly three arguments the recipient list is empty, and Mail is still called with
        // it.
        List<string> recipients = args.Skip(3).ToList();
        document.Share().Mail(recipients, TELVATOUser.TELVATOUserPermission.Collaborator)
            .SetMessage("Shared with you from the TELVATO example.").Submit();
        // True only when shareDone finishes within two minutes with true, that is, after
        // ShareCompleted; a timeout or ShareFailed gives false. Reading Result cannot block here,
        // because the task has already completed.
        bool shared = await Task.WhenAny(shareDone.Task, Task.Delay(TimeSpan.FromMinutes(2))) == shareDone.Task && shareDone.Task.Result;

        Console.WriteLine("document: " + document.Filename + ", state " + document.State + ", id " + document.Id);
        Console.WriteLine("  public URL:  " + document.PublicURL);
        Console.WriteLine("  private URL: " + document.PrivateURL);
        Console.WriteLine("  thumbnail:   " + document.ThumbUri);
        // A document that failed to publish has no collaborators on the server to ask for.
        foreach (TELVATOUser user in shared ? await document.GetUsersAsync() : new List<TELVATOUser>())
        {
            Console.WriteLine("  collaborator: " + user.Email + " (" + user.Permission + ")");
        }

        Console.WriteLine("documents of " + client.UserName + " <" + client.Email + ">:");
        // A null list from GetDocumentsAsync is printed as no documents.
        foreach (TELVATODocument listed in await client.GetDocumentsAsync() ?? new List<TELVATODocument>())
        {
            Console.WriteLine("  " + listed.Filename + ", state " + listed.State + ", id " + listed.Id);
        }

        return shared && !errorSeen ? 0 : 1;
    }
}
