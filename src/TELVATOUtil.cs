/*
 * Static helpers for Windows.Data.Json objects: copying or merging keys, turning an array into a
 * set of objects, removing an object by a field value, and reading strings without throwing. It
 * also checks JSON text, compares version strings, and reports errors through the analytics
 * handler of the TELVATOClient singleton. SafeCopyValue and both LogError overloads swallow their
 * own exceptions. The remaining helpers let exceptions from the JSON and Version calls reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using Windows.Data.Json;

namespace TELVATO
{
    internal class TELVATOUtil
    {
        /// <summary>
        /// A key is copied only when the source has it and the sink does not, so existing sink
        /// values are never overwritten. Any exception is dropped.
        /// </summary>
        internal static void SafeCopyValue(JsonObject sink, JsonObject source, string key)
        {
            try
            {
                if (source.ContainsKey(key) && !sink.ContainsKey(key))
                {
                    sink.SetNamedValue(key, source.GetNamedValue(key));
                }
            }
            catch (Exception)
            {
                // nop
            }
        }

        /// <summary>
        /// Every source key overwrites or adds to the sink, and sink keys not in the source stay.
        /// Unlike SafeCopyValue, exceptions reach the caller.
        /// </summary>
        internal static void SafeUpdateJson(JsonObject sink, JsonObject source)
        {
            foreach (string key in source.Keys)
            {
                sink[key] = source[key];
            }
        }

        internal static HashSet<JsonObject> FromJsonArray(JsonArray json)
        {
            HashSet<JsonObject> collection = new HashSet<JsonObject>();
            foreach (JsonValue value in json)
            {
                // GetObject throws for an element that is not a JSON object.
                collection.Add(value.GetObject());
            }
            return collection;
        }

        /// <summary>
        /// A blank id does nothing. At most one object is removed, and the method returns right
        /// after removing it, so it stops before the collection it is enumerating has changed
        /// underneath it. GetNamedString throws if an object checked before the match lacks the
        /// key.
        /// </summary>
        internal static void RemoveObject(ICollection<JsonObject> objects, string id, string key)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            foreach (JsonObject u in objects)
            {
                String s = u.GetNamedString(key);
                if (s != null && s.Equals(id))
                {
                    objects.Remove(u);
                    return;
                }
            }
        }

        internal static string TryGetString(JsonObject json, string key)
        {
            IJsonValue value;

            // A missing key or a non-string value, such as the number 5, gives null instead of
            // throwing.
            if (json.TryGetValue(key, out value) && JsonValueType.String == value.ValueType)
            {
                return value.GetString();
            }

            return null;
        }

        /// <summary>
        /// Null or whitespace-only text is rejected first. Otherwise the text is valid only if it
        /// parses as a JSON value.
        /// </summary>
        internal static Boolean IsValid(string input)
        {
            if (input == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            JsonValue obj;
            return JsonValue.TryParse(input, out obj);
        }

        /// <summary>
        /// Parts are compared numerically, so "1.2" against "1.10" gives true because 2 &lt; 10.
        /// Strings that Version cannot parse throw.
        /// </summary>
        internal static bool ClientVersionLess(string clientStr, string serverStr)
        {
            Version client = new Version(clientStr);
            Version server = new Version(serverStr);
            int comp = client.CompareTo(server);
            return comp < 0;
        }

        /// <summary>
        /// Failures are swallowed, including a missing client instance or analytics handler.
        /// </summary>
        internal static void LogError(Exception exception, string message)
        {
            try
            {
                TELVATOClient.Instance.AnalyticsHandler.SendException(exception, "TELVATO", message);
            }
            catch (Exception)
            {
                // nop
            }
        }

        /// <summary>
        /// Null errors and errors of type None are not reported. The event map carries the action
        /// name and the error type name.
        /// </summary>
        internal static void LogError(TELVATOClient.TELVATOErrorAction action, TELVATOError error)
        {
            if (error == null)
            {
                return;
            }

            if (TELVATOError.TELVATOErrorType.None == error.Type)
            {
                return;
            }

            if (null == error.mException)
            {
                // Writes a placeholder exception into the caller's error object so that
                // SendException always gets a non-null exception.
                error.mException = new Exception("unspecified");
            }
            
            try
            {
                IDictionary<string, string> eventMap = new Dictionary<string, string>();
                eventMap.Add("TELVATOAction", action.ToString());
                eventMap.Add("TELVATOErrorType", error.Type.ToString());

                TELVATOClient.Instance.AnalyticsHandler.SendException(error.mException, eventMap);
            }
            catch (Exception)
            {
                // nop
            }
        }
    }
}
