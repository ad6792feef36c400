/*
 * Keeps a user's sharing data for a document in one JSON object, mData, which the email,
 * permission and notification properties read and write directly. FirstName and LastName are plain
 * auto properties kept outside that object. The public constructor builds the object from a
 * checked email address, while the internal members wrap, replace, merge or export server JSON.
 * Enums are stored as numbers, and unknown values fall back to ReadOnly or Off in both directions.
 * GetUpdateJson picks the fields sent back, and includes the notification setting only for owners.
 */
using System;
using System.Text.RegularExpressions;
using Windows.Data.Json;

namespace TELVATO
{
    public class TELVATOUser
    {
        /// <summary>
        /// The address is checked before anything is stored, so a bad address throws
        /// ArgumentException. "author" is set to the text before "@".
        /// </summary>
        public TELVATOUser(string email, TELVATOUserPermission permission)
        {
            if (!VerifyEmail(email)) { throw new ArgumentException("invalid email address: " + email); }
            mData = new JsonObject();
            mData.Add("email", JsonValue.CreateStringValue(email));
            mData.Add("permission", JsonValue.CreateNumberValue(Permission2Number(permission)));
            mData.Add("author", JsonValue.CreateStringValue(Email2Username(email)));
        }

        public string Email
        {
            // GetNamedString throws when "email" is missing, which can happen for objects wrapped
            // from server JSON, so callers can check HasEmail first.
            get { return mData.GetNamedString("email"); }
        }

        public bool HasEmail
        {
            get { return mData.ContainsKey("email"); }
        }

        public TELVATOUserPermission Permission
        {
            set
            {
                // An existing key is replaced, and a missing one is added.
                if (mData.ContainsKey("permission"))
                {
                    mData.SetNamedValue("permission", JsonValue.CreateNumberValue(Permission2Number(value)));
                }
                else
                {
                    mData.Add("permission", JsonValue.CreateNumberValue(Permission2Number(value)));
                }
            }

            get
            {
                // A missing "permission" reads as 1, i.e. ReadOnly. The cast truncates, so a
                // stored 2.9 reads as Collaborator.
                return Number2Permission((int)mData.GetNamedNumber("permission", 1));
            }
        }

        public TELVATOUserEmailNotification EmailNotification
        {
            set
            {
                if (mData.ContainsKey("activity_notification"))
                {
                    mData.SetNamedValue("activity_notification", JsonValue.CreateNumberValue(EmailNotification2Number(value)));
                }
                else
                {
                    mData.Add("activity_notification", JsonValue.CreateNumberValue(EmailNotification2Number(value)));
                }
            }

            get
            {
                // A missing "activity_notification" reads as 0, i.e. Off.
                return Number2EmailNotification((int)mData.GetNamedNumber("activity_notification", 0));
            }
        }

        /// <summary>
        /// The values match the stored numbers, except that None has no mapping: setting None
        /// stores 1 and reads back as ReadOnly.
        /// </summary>
        public enum TELVATOUserPermission
        {
            None = 0,
            ReadOnly = 1,
            Collaborator = 2,
            Owner = 3
        }

        public enum TELVATOUserEmailNotification
        {
            Off = 0,
            Hourly = 1,
            Daily = 2
        }

        public string FirstName
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        /// <summary>
        /// Wraps the caller's object by reference without any checks, so later changes on either
        /// side are seen by both.
        /// </summary>
        internal TELVATOUser(JsonObject json)
        {
            mData = json;
        }

        internal string Id
        {
            get
            {
                // Uses the same lock as SetJson, so the read sees one whole object rather than one
                // being replaced. It throws if "id" is missing.
                lock (this)
                {
                    return mData.GetNamedString("id");
                }
            }
        }

        internal string DocId
        {
            get
            {
                lock (this)
                {
                    return mData.GetNamedString("document_id");
                }
            }
        }

        internal bool Owner
        {
            get
            {
                return TELVATOUserPermission.Owner == Permission;
            }
        }

        /// <summary>
        /// Returns a deep copy made by stringify and parse, so callers cannot change mData through
        /// it. It returns null if the round trip fails.
        /// </summary>
        internal JsonObject GetJson()
        {
            lock (this)
            {
                JsonObject result = null;
                try
                {
                    result = JsonObject.Parse(mData.Stringify());
                }
                catch (Exception)
                {
                    // nop
                }
                return result;
            }
        }

        /// <summary>
        /// SafeCopyValue skips absent keys, so missing fields are simply left out of the result.
        /// </summary>
        internal JsonObject GetUpdateJson()
        {
            lock (this)
            { 
                // extract only the fields of interest
                JsonObject result = new JsonObject();
                TELVATOUtil.SafeCopyValue(result, mData, "email");
                TELVATOUtil.SafeCopyValue(result, mData, "permission");
                TELVATOUtil.SafeCopyValue(result, mData, "author");

                if (this.Owner)
                {
                    TELVATOUtil.SafeCopyValue(result, mData, "activity_notification");
                }

                return result;
            }
        }

        /// <summary>
        /// Replaces the data by reference, dropping every key of the old object.
        /// </summary>
        internal void SetJson(JsonObject json)
        {
            lock (this)
            {
                mData = json;
            }
        }

        /// <summary>
        /// Merges the given keys into the data: keys in json overwrite the old ones, and all other
        /// keys are kept.
        /// </summary>
        internal void UpdateJson(JsonObject json)
        {
            lock (this)
            {
                TELVATOUtil.SafeUpdateJson(mData, json);
            }
        }

        /// <summary>
        /// Any value not listed, including None, is stored as 1.
        /// </summary>
        private static int Permission2Number(TELVATOUserPermission permission)
        {
            switch (permission)
            {
                case TELVATOUserPermission.ReadOnly:
                    return 1;
                case TELVATOUserPermission.Collaborator:
                    return 2;
                case TELVATOUserPermission.Owner:
                    return 3;
            }

            return 1;
        }

        /// <summary>
        /// Unknown numbers such as 0 or 7 read as ReadOnly.
        /// </summary>
        private static TELVATOUserPermission Number2Permission(int permission)
        {
            switch (permission)
            {
                case 1:
                    return TELVATOUserPermission.ReadOnly;
                case 2:
                    return TELVATOUserPermission.Collaborator;
                case 3:
                    return TELVATOUserPermission.Owner;
            }

            return TELVATOUserPermission.ReadOnly;
        }

        /// <summary>
        /// Off and any undefined value map to 0.
        /// </summary>
        private static int EmailNotification2Number(TELVATOUserEmailNotification notification)
        {
            switch (notification)
            {
                case TELVATOUserEmailNotification.Hourly:
                    return 1;
                case TELVATOUserEmailNotification.Daily:
                    return 2;
            }

            return 0;
        }

        private static TELVATOUserEmailNotification Number2EmailNotification(int notification)
        {
            switch (notification)
            {
                case 1:
                    return TELVATOUserEmailNotification.Hourly;
                case 2:
                    return TELVATOUserEmailNotification.Daily;
            }

            return TELVATOUserEmailNotification.Off;
        }

        /// <summary>
        /// An address is a local part and a domain with a dot, around one "@", with no white space.
        /// </summary>
        public static bool VerifyEmail(string email)
        {
            return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// With no "@" the result is "anonymous". The constructor calls this only after
        /// VerifyEmail, so there an "@" is always present.
        /// </summary>
        private static string Email2Username(string email)
        {
            int atIndex = email.IndexOf('@');
            return atIndex < 0 ? "anonymous" : email.Substring(0, atIndex);
        }

        private JsonObject mData;
    }
}
