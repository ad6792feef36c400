/*
 * Keeps the account credentials and profile fields in a named container inside the app's local
 * settings, so they persist between launches. Credentials are written by SetNewAccount and read
 * back through AccountId and AccountPassword, which assume Loaded is true. Profile fields move
 * between the store and a JsonObject through UpdateAccount and GetAccount. Each read and write
 * locks the same instance, so calls on it are serialized.
 */
using Windows.Data.Json;
using Windows.Storage;

namespace TELVATO
{
    public class XWSDB
    {
        internal static XWSDB Instance;

        /// <summary>
        /// Container that holds every key this class reads or writes.
        /// </summary>
        ApplicationDataContainer mStorage;
        internal XWSDB()
        {
            var store = ApplicationData.Current.LocalSettings;
            // Always opens the container if it exists and creates it otherwise, so later reads
            // never face a missing container.
            mStorage = store.CreateContainer(KEY_TELVATO, ApplicationDataCreateDisposition.Always);
        }

        /// <summary>
        /// True only when both credential keys exist; "email" and "username" are not checked.
        /// </summary>
        internal bool Loaded
        {
            get
            {
                lock (this)
                {
                    return
                        mStorage.Values.ContainsKey("id") &&
                        mStorage.Values.ContainsKey("password");
                }
            }
        }

        internal string AccountId
        {
            get
            {
                lock (this)
                {
                    // Read this only after Loaded is true, because the key is read directly with
                    // no existence check.
                    return mStorage.Values["id"] as string;
                }
            }
        }

        internal string AccountPassword
        {
            get
            {
                lock (this)
                {
                    return mStorage.Values["password"] as string;
                }
            }
        }

        internal string Email
        {
            get
            {
                lock (this)
                {
                    // Null comes back when the key is absent or the stored value is not a string.
                    if (mStorage.Values.ContainsKey("email"))
                    {
                        return mStorage.Values["email"] as string;
                    }
                }
                return null;
            }
        }

        internal string Username
        {
            get
            {
                lock (this)
                {
                    if (mStorage.Values.ContainsKey("username"))
                    {
                        return mStorage.Values["username"] as string;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Replaces only the credentials, leaving any saved profile fields as they were.
        /// </summary>
        internal void SetNewAccount(JsonObject json)
        {
            lock (this)
            {
                mStorage.Values["id"] = json.GetNamedString("id");
                mStorage.Values["password"] = json.GetNamedString("password");
            }
        }

        /// <summary>
        /// Builds a new object holding only the profile fields stored as non-blank strings, so a
        /// caller can test for each key with ContainsKey.
        /// </summary>
        internal JsonObject GetAccount()
        {
            lock (this)
            {
                JsonObject json = new JsonObject();
                SafeLoadString(json, mStorage, "username");
                SafeLoadString(json, mStorage, "email");
                SafeLoadString(json, mStorage, "first_name");
                SafeLoadString(json, mStorage, "last_name");

                return json;
            }
        }

        internal void UpdateAccount(JsonObject json)
        {
            UpdateAccountImpl(json);
        }

        void UpdateAccountImpl(JsonObject json)
        {
            lock (this)
            {
                SafeSaveString(mStorage, json, "username");
                SafeSaveString(mStorage, json, "email");
                SafeSaveString(mStorage, json, "first_name");
                SafeSaveString(mStorage, json, "last_name");
            }
        }

        /// <summary>
        /// A key missing from json leaves the stored value in place, so a partial update changes
        /// only the fields it sends.
        /// </summary>
        static void SafeSaveString(ApplicationDataContainer storage, JsonObject json, string key)
        {
            if (json.ContainsKey(key))
            {
                storage.Values[key] = json.GetNamedString(key);
            }
        }

        static void SafeLoadString(JsonObject json, ApplicationDataContainer storage, string key)
        {
            if (storage.Values.ContainsKey(key))
            {
                string str = storage.Values[key] as string;
                // A field stored as "" or "  " is left out of the result, just like an absent one.
                if (!string.IsNullOrWhiteSpace(str))
                {
                    json.SetNamedValue(key, JsonValue.CreateStringValue(
                        storage.Values[key] as string));
                }
            }
        }

        static string KEY_TELVATO = "telvato";
    }
}
