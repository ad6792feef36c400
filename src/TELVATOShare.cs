using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;

namespace TELVATO
{
    /// <summary>
    /// A <see cref="TELVATOShare"/> object enables the sharing of a document with
    /// other cloud users.
    /// </summary>
    public class TELVATOShare
    {
        /// <summary>
        /// Gets a copy of the list of users to share the document with.
        /// </summary>
        public IList<TELVATOUser> Recipients
        {
            get
            {
                // A copy, so callers cannot change the pending invitations; it is read without the
                // lock that Document takes.
                List<TELVATOUser> users = new List<TELVATOUser>();
                foreach (TELVATOUser user in mUsersToAdd) { users.Add(user); }
                return users;
            }
        }

        /// <summary>
        /// Return the document to which the share belongs.
        /// </summary>
        public TELVATODocument Document
        {
            get
            {
                lock (this)
                {
                    return mDocument;
                }
            }
        }

        internal string Message
        {
            get
            {
                return mMessage;
            }
        }

        /// <summary>
        /// Gets the email notification setting for the share.
        /// </summary>
        public TELVATOUser.TELVATOUserEmailNotification EmailNotification
        {
            get
            {
                return mEmailNotification;
            }
        }

        /// <summary>
        /// Mails a document to the specified email recipients. If the list contains any
        /// invalid email addresses, those will ignored.
        /// </summary>
        /// <param name="emails">List of the email addresses of the recipients.</param>
        /// <param name="permission">The sharing permissions to give to the recipients.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
        /// <seealso cref="TELVATOUser.VerifyEmail(string)"/>
        public TELVATOShare Mail(IList<string> emails, TELVATOUser.TELVATOUserPermission permission)
        {
            IList<TELVATOUser> users = new List<TELVATOUser>();
            foreach (string email in emails)
            {
                try
                {
                    // A constructor exception, such as for an invalid address, drops that address
                    // silently, so the result may hold fewer users than given, or none.
                    users.Add(new TELVATOUser(email, permission));
                }
                catch (Exception) { }
            }
            return Mail(users);
        }

        /// <summary>
        /// Mails a document to the specified email recipients.
        /// </summary>
        /// <param name="recipients">List of TELVATO users to mail the document to.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
        public TELVATOShare Mail(IList<TELVATOUser> recipients)
        {
            // A null list is ignored and the call still returns this share for chaining.
            if (recipients != null)
            {
                foreach (TELVATOUser user in recipients)
                {
                    mUsersToAdd.Add(user);
                }
            }
            return this;
        }

        /// <summary>
        /// Sets a message to send with the email notification. If no valid email
        /// recipients provided, the message will be ignored.
        /// </summary>
        /// <param name="message">Message to be included with the email.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
        public TELVATOShare SetMessage(string message)
        {
            mMessage = message;
            return this;
        }

        /// <summary>
		/// Sets the email notification setting for the share.
		/// </summary>
		/// <param name="notification">Email notification setting for the share.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
		public TELVATOShare SetEmailNotification(TELVATOUser.TELVATOUserEmailNotification notification)
        {
            mEmailNotification = notification;
            return this;
        }

        /// <summary>
        /// Updates sharing permissions for users. If an email or user is invalid, it/they
        /// will be ignored.
        /// </summary>
        /// <param name="users">The users whose permissions to update.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
        public TELVATOShare Update(IList<TELVATOUser> users)
        {
            if (users != null)
            {
                foreach (TELVATOUser user in users)
                {
                    mUsersToUpdate.Add(user);
                }
            }
            return this;
        }

        /// <summary>
        /// Removes users from the document collaboration.
        /// </summary>
        /// <param name="users">List of users to remove from the document collaboration.</param>
        /// <returns>The current <see cref="TELVATOShare"/> object.</returns>
        public TELVATOShare Remove(IList<TELVATOUser> users)
        {
            if (users != null)
            {
                foreach (TELVATOUser user in users)
                {
                    // Duplicates are skipped here, while Mail and Update keep them; Contains uses
                    // the user type's equality.
                    if (!mUsersToRemove.Contains(user))
                    {
                        mUsersToRemove.Add(user);
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Submits the share message. Note that mails are actually sent only when a
        /// <see cref="TELVATOUser"/> accepts the invitation.
        /// </summary>
        public void Submit()
        {
            // The task is not awaited or returned, so the caller cannot observe completion;
            // failures are reported only through the document error and the client failure
            // notification.
            Task task = Task.Run(async () =>
            {
                try
                {
                    // Runs before submission so the document sees the reconciled add and remove
                    // lists; skipping it would send both an invitation and a removal for the same
                    // user.
                    cleanup();
                    await mDocument.SubmitAsync(this);
                }
                catch (TELVATOException e)
                {
                    Document.SetError(e.Error);
                    TELVATOClient.Instance.NotifyFailed(this);
                }
                catch (Exception e)
                {
                    Document.SetError(new TELVATOError(TELVATOError.TELVATOErrorType.Internal, e));
                    TELVATOClient.Instance.NotifyFailed(this);
                }
            });
        }

        internal TELVATOShare(TELVATODocument document)
        {
            mUsersToAdd = new List<TELVATOUser>();
            mUsersToUpdate = new List<TELVATOUser>();
            mUsersToRemove = new List<TELVATOUser>();
            mDocument = document;
        }

        /// <summary>
        /// Read after cleanup, so it excludes users who were also added.
        /// </summary>
        internal IList<TELVATOUser> Removed
        {
            get
            {
                List<TELVATOUser> users = new List<TELVATOUser>();
                foreach (TELVATOUser user in mUsersToRemove)
                {
                    users.Add(user);
                }
                return users;
            }
        }

        internal IList<TELVATOUser> Updated
        {
            get
            {
                // Returns the live list rather than a copy, unlike Recipients and Removed, so
                // changes made by the caller reach this share.
                return mUsersToUpdate;
            }
        }

        internal JsonObject GetEmailJson()
        {
            JsonObject obj = new JsonObject();
            JsonArray collaborators = new JsonArray();
            foreach (TELVATOUser user in mUsersToAdd)
            {
                // Only each user's Id is sent; permissions and the notification setting are not
                // part of this object.
                collaborators.Add(JsonValue.CreateStringValue(user.Id));
            }
            obj.SetNamedValue("collaborators", collaborators);

            // A null, empty or whitespace-only message is sent as an empty string, so the
            // "message" key is always present.
            string message = "";
            if (!String.IsNullOrWhiteSpace(mMessage))
            {
                message = mMessage;
            }
            obj.SetNamedValue("message", JsonValue.CreateStringValue(message));

            return obj;
        }

        /// <summary>
        /// A user both added and removed cancels out: it is dropped from both lists, so neither an
        /// invitation nor a removal is sent for it. Both lists are filtered against the originals
        /// before either is replaced, so the order of the two loops does not matter.
        /// </summary>
        private void cleanup()
        {
            List<TELVATOUser> added = new List<TELVATOUser>();
            List<TELVATOUser> removed = new List<TELVATOUser>();

            foreach (TELVATOUser user in mUsersToAdd)
            {
                if (!mUsersToRemove.Contains(user))
                {
                    added.Add(user);
                }
            }

            foreach (TELVATOUser user in mUsersToRemove)
            {
                if (!mUsersToAdd.Contains(user))
                {
                    removed.Add(user);
                }
            }

            mUsersToAdd = added;
            mUsersToRemove = removed;
        }

        private TELVATODocument mDocument;
        private IList<TELVATOUser> mUsersToAdd;
        private IList<TELVATOUser> mUsersToUpdate;
        private IList<TELVATOUser> mUsersToRemove;
        private string mMessage;
        private TELVATOUser.TELVATOUserEmailNotification mEmailNotification;
    }
}
