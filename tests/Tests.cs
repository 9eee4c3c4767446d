/*
 * Tests the updater's manifest and archive checks, where it places package entries, the window's
 * URI and push-to-talk rules, and where profile folders go. Several of these members are private,
 * so each test reaches them through Private.Call, which looks up a static method by
 * assembly-qualified type name. Each test sets up its own input and asserts either a returned
 * value or the exact message of an InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SquadLink.Tests {
    // MainWindow cannot be created under Mono and its rules, like the updater's, are private: reach them by reflection.
    static class Private {
        /// <summary>
        /// GetType with true throws if the type cannot be found, and the binding flags find static
        /// methods whether public or not. Invoke wraps anything the target throws in a
        /// TargetInvocationException.
        /// </summary>
        public static object Call(string type, string method, params object[] args) {
            try {
                return Type.GetType(type, true).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
            } catch (TargetInvocationException e) {
                // Rethrows the inner exception with its original stack, so
                // Assert.Throws<InvalidDataException> sees the real type and not the reflection
                // wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never runs, but lets the catch block end without returning a value.
                throw;
            }
        }
    }

    public class UpdateTests {
        /// <summary>
        /// Builds the signed envelope, with the payload as base64 of its UTF-8 text and the
        /// signature as base64 of the raw bytes.
        /// </summary>
        static string Signed(string payload, byte[] signature) {
            return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
        }

        [Fact]
        public void CheckRefusesAManifestTheReleaseKeyDidNotSign() {
            string payload = "{\"schema\":1,\"platform\":\"win-x64\",\"version\":\"9.9.9\",\"url\":\"https://updates.example/downloads/IxdaTor-9.9.9-win-x64-portable.zip\",\"sha256\":\"" + new string('a', 64) + "\",\"bytes\":5000}";
            // A 256-byte zero signature and a 384-byte forged one are expected to fail with
            // different messages, so two separate rejection paths are checked.
            Assert.Equal("Неверная подпись обновления.", Assert.Throws<InvalidDataException>(() => Updates.Verify(Signed(payload, new byte[256]))).Message);
            byte[] forged = Enumerable.Repeat((byte)1, 384).ToArray();
            Assert.Equal("Подпись обновления не совпала. Установка отменена.", Assert.Throws<InvalidDataException>(() => Updates.Verify(Signed(payload, forged))).Message);
        }

        [Fact]
        public void InstallAcceptsOnlyThePackageTheManifestDescribes() {
            string path = Path.GetTempFileName();
            try {
                byte[] data = Encoding.ASCII.GetBytes(new string('x', 1500));
                File.WriteAllBytes(path, data);
                string hash;
                // BitConverter gives "AB-CD-…"; removing dashes and lowercasing yields the
                // 64-character hex form the manifest carries.
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                // A matching size and hash must pass without throwing. The next lines change one
                // field at a time: Bytes 1501 against 1500 bytes, then an all-zero hash.
                Updates.VerifyArchive(path, new UpdateManifest { Bytes = data.Length, Hash = hash });
                Assert.Equal("Обновление загружено не полностью.", Assert.Throws<InvalidDataException>(() => Updates.VerifyArchive(path, new UpdateManifest { Bytes = data.Length + 1, Hash = hash })).Message);
                Assert.Equal("Файл обновления повреждён. Установка отменена.", Assert.Throws<InvalidDataException>(() => Updates.VerifyArchive(path, new UpdateManifest { Bytes = data.Length, Hash = new string('0', 64) })).Message);
            } finally {
                // Runs even when an assertion fails, so the temp file never stays behind.
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdaterKeepsEveryPackageEntryInsideItsRoot() {
            string root = Path.Combine(Path.GetTempPath(), "ixdator-root");
            // A backslash-separated entry is accepted and placed under root with the platform
            // separator.
            Assert.Equal(Path.Combine(root, "ui", "app.js"), Private.Call("SquadLink.Updater, IxdaTor.Updater", "Destination", root, "ui\\app.js"));
            // Refused entries are a parent segment, an empty segment from a doubled slash, and a
            // path of 21 single-letter segments.
            foreach (string entry in new[] { "ui/../IxdaTor.exe", "ui//app.js", string.Join("/", Enumerable.Repeat("a", 21)) })
                Assert.Throws<InvalidDataException>(() => Private.Call("SquadLink.Updater, IxdaTor.Updater", "Destination", root, entry));
        }
    }

    public class WindowTests {
        static bool IsLocal(string uri) { return (bool)Private.Call("SquadLink.MainWindow, IxdaTor", "IsLocal", uri); }
        static bool IsMediaService(string uri) { return (bool)Private.Call("SquadLink.MainWindow, IxdaTor", "IsMediaService", uri); }
        static int PttKey(string code) { return (int)Private.Call("SquadLink.MainWindow, IxdaTor", "PttKey", code); }

        [Fact]
        public void PageMayReachOnlyItsOwnOriginAndTheMediaService() {
            // Only https on the default port with the exact host counts as local. A host that
            // merely begins with the same name is refused, as are an explicit port and a relative
            // URI.
            Assert.True(IsLocal("https://squadlink.invalid/index.html"));
            Assert.False(IsLocal("http://squadlink.invalid/index.html"));
            Assert.False(IsLocal("https://squadlink.invalid:8443/index.html"));
            Assert.False(IsLocal("https://squadlink.invalid.example/"));
            Assert.False(IsLocal("index.html"));
            // Subdomains over https or wss pass; plain http, an explicit port and the bare parent
            // domain do not.
            Assert.True(IsMediaService("https://chat.media.example/room"));
            Assert.True(IsMediaService("wss://rtc.media.example/signal"));
            Assert.False(IsMediaService("http://chat.media.example/room"));
            Assert.False(IsMediaService("https://rtc.media.example:8443/"));
            Assert.False(IsMediaService("https://media.example/"));
        }

        [Fact]
        public void PushToTalkKeyFollowsTheKeyboardEventCode() {
            Assert.Equal(0xA3, PttKey("ControlRight"));
            Assert.Equal(0x05, PttKey("Mouse4"));
            Assert.Equal(0x70, PttKey("F1"));
            Assert.Equal(0x7B, PttKey("F12"));
            // A letter key maps to its uppercase character code, 81 for Q. The lowercase "Keyq",
            // F13 and null all give 0.
            Assert.Equal('Q', PttKey("KeyQ"));
            Assert.Equal(0, PttKey("F13"));
            Assert.Equal(0, PttKey("Keyq"));
            Assert.Equal(0, PttKey(null));
        }
    }

    public class ProfileTests {
        [Fact]
        public void EachProfileGetsItsOwnFolderInLocalApplicationData() {
            // An eight-hex-digit random suffix keeps repeated runs from reusing an existing
            // profile folder.
            string name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string first = (string)Private.Call("SquadLink.ProfileStore, IxdaTor", "Resolve", AppDomain.CurrentDomain.BaseDirectory, name + "a");
            string second = (string)Private.Call("SquadLink.ProfileStore, IxdaTor", "Resolve", AppDomain.CurrentDomain.BaseDirectory, name + "b");
            try {
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaTor", "Profiles", name + "a"), first);
                Assert.NotEqual(first, second);
                Assert.True(Directory.Exists(first) && Directory.Exists(second));
            } finally {
                // The delete is non-recursive; it succeeds because Resolve only creates the
                // folders and nothing writes into them.
                Directory.Delete(first);
                Directory.Delete(second);
            }
        }
    }
}
