/*
 * Handles the loopback HTTP exchange with the local controller: a pairing code protected for the
 * current Windows user is read and sent as a header, commands go out as JSON POST bodies, and
 * replies come back as string-keyed dictionaries. ReadStatus wraps a request callback with
 * recovery, retrying once after a key refresh and starting the controller at most once.
 * CanCloseUnavailable and ControllerUnavailable tell "nothing is listening" apart from other
 * faults. The other helpers pull typed values out of loosely typed JSON and validate plugin folder
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SodiumComputerLink
{
    internal static class Protocol
    {
        internal static JavaScriptSerializer Json
        {
            // A new serializer is built on every access, so callers never share one instance.
            get { return new JavaScriptSerializer { MaxJsonLength = 2000000 }; }
        }

        internal static string DataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sodium Native Generators"); }
        }

        internal static string ReadKey()
        {
            byte[] protectedBytes = File.ReadAllBytes(Path.Combine(DataPath, "pairing.dpapi"));
            // CurrentUser scope means only the same Windows account can decrypt the file; a
            // missing file surfaces as an IOException and a failed decrypt as a
            // CryptographicException, which CanCloseUnavailable looks for.
            byte[] clear = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            string key = Encoding.ASCII.GetString(clear);
            // Accepts 24 to 128 characters of letters, digits, '-' and '_'; a 20-character code is
            // rejected on length alone.
            if (key.Length < 24 || key.Length > 128 || key.Any(c => !Char.IsLetterOrDigit(c) && c != '-' && c != '_'))
                throw new InvalidDataException("Saved pairing code is invalid. Quit Computer Link and contact Sodium support.");
            return key;
        }

        internal static Dictionary<string, object> Request(string path, string key, object command = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:19173" + path);
            // No proxy and no redirects, so the key header is only ever sent to this loopback
            // address.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            // Status reads with no command get 2.5 s and commands get 12 s; ReadWriteTimeout is
            // matched so a stalled body read is also bounded.
            request.Timeout = command == null ? 2500 : 12000;
            request.ReadWriteTimeout = request.Timeout;
            request.Headers["X-Sodium-Key"] = key;
            request.KeepAlive = false;
            if (command != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(command));
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch (WebException e)
            {
                // With no response the connection itself failed, so the original WebException is
                // rethrown and callers can inspect its Status.
                if (e.Response == null) throw;
                using (WebResponse response = e.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Dictionary<string, object> denial = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // An HTTP error reply is turned into an InvalidOperationException carrying the
                    // controller's "error" text.
                    throw new InvalidOperationException(Text(denial, "error", "Computer Link could not complete this action."));
                }
            }
        }

        internal static Dictionary<string, object> ReadStatus(Func<Dictionary<string, object>> request, Action refreshKey,
            Action startController, ref bool startupAttempted, bool controllerSeen, bool quitRequested)
        {
            try { return request(); }
            catch (Exception e)
            {
                if (quitRequested) throw;
                // WebException derives from InvalidOperationException, so it is excluded here; a
                // remaining denial is treated as a stale key and retried once, and a second
                // failure propagates.
                if (e is InvalidOperationException && !(e is WebException))
                {
                    refreshKey();
                    return request();
                }
                // The ref flag persists across calls so the controller is started at most once,
                // and only if it has never been seen; the error is still rethrown.
                if (!controllerSeen && !startupAttempted)
                {
                    startupAttempted = true;
                    startController();
                }
                throw;
            }
        }

        internal static bool CanCloseUnavailable(Exception error, Func<bool> probe)
        {
            var web = error as WebException;
            // A refused connection counts as unavailable without probing; WebException is not an
            // IOException, so it never reaches the next line.
            if (web != null) return web.Response == null && web.Status == WebExceptionStatus.ConnectFailure;
            // Key-reading failures allow closing only when the probe confirms that nothing is
            // listening.
            return (error is IOException || error is InvalidDataException || error is CryptographicException) && probe();
        }

        internal static bool ControllerUnavailable()
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:19173/hello");
            request.Proxy = null; request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 2500; request.KeepAlive = false;
            try { using (request.GetResponse()) return false; }
            catch (WebException e)
            {
                if (e.Response != null) e.Response.Dispose();
                // Only a refused connection counts as unavailable; timeouts and any HTTP reply,
                // including error replies, mean something is listening.
                return e.Response == null && e.Status == WebExceptionStatus.ConnectFailure;
            }
            catch { return false; }
        }

        internal static string Text(Dictionary<string, object> data, string key, string fallback = "")
        {
            object value;
            // A missing or null value gives the fallback; a number such as 3 becomes "3".
            return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
        }

        internal static bool Flag(Dictionary<string, object> data, string key)
        {
            object value;
            // Only a real boolean true passes; the string "true" gives false.
            return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        internal static void ShowExisting(Func<object, Dictionary<string, object>> request)
        {
            // Status is read first so connect is sent only when not already connected, and show
            // always comes after it.
            if (!Flag(request(null), "connected")) request(new { type = "connect" });
            request(new { type = "show" });
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        internal static object[] Array(Dictionary<string, object> data, string key)
        {
            object value = null;
            var values = data != null && data.TryGetValue(key, out value) ? value as System.Collections.IEnumerable : null;
            // Strings are enumerable as characters, so they are excluded and give an empty array.
            return values != null && !(value is string) ? values.Cast<object>().ToArray() : new object[0];
        }

        internal static string Display(string value, int limit = 100)
        {
            value = new string((value ?? "").Where(c => !Char.IsControl(c)).ToArray()).Trim();
            // Control characters, including newlines, are stripped; a 150-character value becomes
            // its first 100 characters plus "…".
            return value.Length <= limit ? value : value.Substring(0, limit) + "…";
        }

        internal static string Folder(string value)
        {
            // The rooted check runs before GetFullPath, so a relative path is never resolved
            // against the working directory.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
                throw new InvalidOperationException("Enter a full plugin folder path.");
            string full = Path.GetFullPath(value.Trim());
            if (!Directory.Exists(full))
                throw new InvalidOperationException("That folder is unavailable. Check its path and permissions.");
            return full;
        }

        internal static List<string> MergeFolders(List<string> existing, IEnumerable<string> selected)
        {
            if (selected == null) return existing;
            // Only new selections are validated, and the first bad one throws; duplicates are
            // dropped ignoring case, with existing entries kept first.
            var merged = existing.Concat(selected.Select(Folder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The limit is counted after duplicates are removed, so 30 existing plus 3 selected
            // with one duplicate gives 32 and passes.
            if (merged.Count > 32) throw new InvalidOperationException("Choose up to 32 plugin folders.");
            return merged;
        }
    }
}
