/*
 * Checks for, downloads and installs application updates in two stages. In the running app, Check
 * fetches a signed JSON manifest and Verify checks its RSA signature and strict field rules.
 * StartInstaller then downloads the zip into a fresh GUID folder under local app data, checks its
 * size and SHA-256, writes job.json, copies the updater executable beside it and starts that copy.
 * Updater.Main, running from the copy, verifies the raw manifest and archive again and stages only
 * allowed entries. It then waits for the old process, backs up and overwrites application files
 * under a per-user mutex and relaunches the app, rolling files back if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SquadLink {
  /// <summary>
  /// Filled only by Verify after all checks pass; Raw keeps the whole signed wrapper so the updater
  /// process can verify the same text again.
  /// </summary>
  public sealed class UpdateManifest {
    public string Raw, Url, Hash, Notes, VersionText;
    public Version Version;
    public long Bytes;
  }
  /// <summary>
  /// Public half of the signing key, in the XML form that RSACryptoServiceProvider.FromXmlString
  /// reads.
  /// </summary>
  public static class ReleaseKey {
    public const string PublicXml = "<RSAKeyValue><Modulus>7hiUnufRVXQhOwWvCqWlcYKyFR/i4mMMfUeKAPOXaRFsAxV0Ac2LP9QALMODtgRukhEMbedCfZqfQXnjDNTyT3OKardC/i0JoOMV10H6zwEgzZehCimXwbrX3Y5s/b7LqGYZqbcCT1T6srscf1zBUhEbdE8qm5O0EBZ7uJIfGP8Cv1t/HMu0GbSRKl9yBKjTh+jpUK9YGIq+RJqD661TGrCJI8UlZe7GFJo98cxkRrq29ALNYLDgeJ1H8VugivxCoWXFF9tmuELnSXOcEMPhrWybrqumARlLIPfYvTupqezJb+DSdWyFugPt0+7sgFUePfgPIjMfnTySQrkGVR6mgWg6EuqDODWbDT/JE34mgjSd+FBnUwswts6mabd7S9HTQaPmToGHvIujf+0Ncba4UlIDi9loWXEEaoqSDrFEz8WSpAE65wG9+yxEPoxZCWsshyRD+nfo1pkaBMn62BK9btAPMaLY1hSeunPav16hDq4RG02mBd/f4kzY33LwtQmL</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  }
  public static class Updates {
    public const string ManifestUrl = "https://updates.example/downloads/update.json";
    /// <summary>
    /// MaxJsonLength limits the JSON string length this serializer accepts to 65536 characters, the
    /// same size limit that Check applies to the downloaded bytes.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    /// <summary>
    /// Expects an outer object with base64 "payload" and "signature" members. The signature covers
    /// the exact payload bytes, so the inner JSON is parsed only after verification. A missing key
    /// throws KeyNotFoundException and bad base64 throws FormatException.
    /// </summary>
    public static UpdateManifest Verify(string raw) {
      var wrapper = Json.Deserialize<Dictionary<string, object>>(raw);
      byte[] payload = Convert.FromBase64String(Convert.ToString(wrapper["payload"])), sig = Convert.FromBase64String(Convert.ToString(wrapper["signature"]));
      // An RSA signature is exactly as long as the key modulus, so only 384-byte (3072-bit)
      // signatures reach VerifyData. The payload is capped before it is hashed.
      if (payload.Length > 32000 || sig.Length != 384) throw new InvalidDataException("Неверная подпись обновления.");
      using (var rsa = new RSACryptoServiceProvider()) {
        rsa.FromXmlString(ReleaseKey.PublicXml);
        // VerifyData hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature against
        // the public key.
        if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
          throw new InvalidDataException("Подпись обновления не совпала. Установка отменена.");
      }
      var data = Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(payload));
      string ver = Convert.ToString(data["version"]);
      Uri url;
      // The URL must be exactly the https path built from the version. For version 1.2.3 the only
      // accepted path is /downloads/IxdaTor-1.2.3-win-x64-portable.zip. The regex allows three
      // parts of one to three digits each, so new Version(ver) below always parses.
      if (Convert.ToInt32(data["schema"]) != 1 || Convert.ToString(data["platform"]) != "win-x64" || !Regex.IsMatch(ver, @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$")
        || !Uri.TryCreate(Convert.ToString(data["url"]), UriKind.Absolute, out url) || url.Scheme != "https" || url.Host != "updates.example" || url.Port != 443 || url.UserInfo != "" || url.Query != "" || url.Fragment != ""
        || url.AbsolutePath != "/downloads/IxdaTor-" + ver + "-win-x64-portable.zip")
        throw new InvalidDataException("Неверный адрес или версия обновления.");
      string hash = Convert.ToString(data["sha256"]); long bytes = Convert.ToInt64(data["bytes"]);
      // The hash must be lowercase hex to equal the lowercase string that VerifyArchive computes.
      // The size must be between 1000 bytes and 30 MiB.
      if (!Regex.IsMatch(hash, @"^[a-f0-9]{64}$") || bytes < 1000 || bytes > 31457280) throw new InvalidDataException("Неверные параметры обновления.");
      string notes = data.ContainsKey("notes") ? Convert.ToString(data["notes"]) : "";
      if (notes.Length > 4000) throw new InvalidDataException("Описание обновления слишком большое.");
      // Url is rebuilt from the parsed Uri, not copied from the raw string.
      return new UpdateManifest { Raw = raw, VersionText = ver, Version = new Version(ver), Url = url.AbsoluteUri, Hash = hash, Bytes = bytes, Notes = notes };
    }
    /// <summary>
    /// With redirects off, any 3xx response is not followed. It fails the OK test, is disposed and
    /// throws. GetResponse itself throws WebException on 4xx and 5xx responses.
    /// </summary>
    static HttpWebResponse Response(string url) {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
      request.UserAgent = "IxdaTor/0.3.0";
      var response = (HttpWebResponse)request.GetResponse();
      if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Сервер обновлений вернул неподходящий ответ."); }
      return response;
    }
    public static UpdateManifest Check() {
      // The |= adds TLS 1.2 without removing other enabled protocols. The stopwatch limits the
      // whole download to about 20 s, checked after each chunk arrives.
      var timer = Stopwatch.StartNew(); ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      using (var response = Response(ManifestUrl))
      using (var stream = response.GetResponseStream())
      using (var buffer = new MemoryStream()) {
        var data = new byte[8192]; int read;
        while ((read = stream.Read(data, 0, data.Length)) > 0) {
          if (timer.ElapsedMilliseconds > 20000) throw new IOException("Проверка обновления заняла слишком много времени. Повторите позже.");
          buffer.Write(data, 0, read);
          // The check runs after each write, so the buffer can exceed 64 KiB by at most one 8 KiB
          // chunk before it fails.
          if (buffer.Length > 65536) throw new InvalidDataException("Описание обновления слишком большое.");
        }
        return Verify(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
      }
    }
    public static Version Current { get { Version v = Assembly.GetExecutingAssembly().GetName().Version; return new Version(v.Major, v.Minor, v.Build); } }
    /// <summary>
    /// The length is checked before the file is hashed. The digest is turned into lowercase hex
    /// without dashes so it can be compared with manifest.Hash.
    /// </summary>
    public static void VerifyArchive(string path, UpdateManifest manifest) {
      if (new FileInfo(path).Length != manifest.Bytes) throw new InvalidDataException("Обновление загружено не полностью.");
      using (var h = SHA256.Create()) using (var f = File.OpenRead(path)) {
        string hash = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        if (hash != manifest.Hash) throw new InvalidDataException("Файл обновления повреждён. Установка отменена.");
      }
    }
    /// <summary>
    /// Fetches the manifest again and throws unless its version text equals requestedVersion and is
    /// newer than Current. The write test runs before any download starts.
    /// </summary>
    public static void StartInstaller(string requestedVersion) {
      var timer = Stopwatch.StartNew();
      UpdateManifest manifest = Check();
      if (manifest.VersionText != requestedVersion || manifest.Version <= Current) throw new InvalidOperationException("Версия обновления изменилась. Проверьте обновления снова.");
      string app = AppDomain.CurrentDomain.BaseDirectory;
      // Creates and deletes a randomly named empty file to prove the app folder is writable,
      // because the updater will overwrite files there.
      string probe = Path.Combine(app, ".update-check-" + Guid.NewGuid().ToString("N"));
      try { File.WriteAllText(probe, ""); File.Delete(probe); }
      catch { throw new IOException("Папка приложения недоступна для записи. Перенесите её в свою папку и попробуйте снова."); }
      // Each run gets its own GUID folder. Main later requires job.json to sit directly in the
      // folder it runs from, inside this Updates tree.
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaTor", "Updates", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      string archive = Path.Combine(dir, "package.zip");
      using (var response = Response(manifest.Url))
      using (var stream = response.GetResponseStream())
      using (var output = File.Create(archive)) {
        // total is checked before each write, so the file never exceeds manifest.Bytes. A short
        // download is caught by the length check in VerifyArchive.
        var data = new byte[65536]; int read; long total = 0;
        while ((read = stream.Read(data, 0, data.Length)) > 0) {
          if (timer.ElapsedMilliseconds > 60000) throw new IOException("Загрузка заняла слишком много времени. Повторите позже.");
          total += read; if (total > manifest.Bytes) throw new InvalidDataException("Обновление превышает ожидаемый размер.");
          output.Write(data, 0, read);
        }
      }
      VerifyArchive(archive, manifest);
      string profile = "";
      // Only a strictly matching --profile argument is forwarded, and if several match, the last
      // one wins.
      foreach (string arg in Environment.GetCommandLineArgs()) if (Regex.IsMatch(arg, @"^--profile=[a-zA-Z0-9_-]{1,32}$")) profile = arg;
      // job.json carries the raw signed manifest, the app folder, the PID to wait for, the
      // executable to relaunch and the profile argument.
      File.WriteAllText(Path.Combine(dir, "job.json"), Json.Serialize(new {
        manifest = manifest.Raw, directory = Path.GetFullPath(app), processId = Process.GetCurrentProcess().Id,
        executable = Process.GetCurrentProcess().MainModule.FileName, arguments = profile
      }));
      // The updater runs from this copy so the one in the app folder can be replaced. Its base
      // directory is then the job folder that Main expects.
      string copy = Path.Combine(dir, "IxdaTor.Updater.exe"); File.Copy(Path.Combine(app, "IxdaTor.Updater.exe"), copy);
      Process.Start(new ProcessStartInfo(copy, "\"" + Path.Combine(dir, "job.json") + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }
  }
  internal static class Updater {
    /// <summary>
    /// Case-insensitive prefix test with a trailing separator, so C:\app2 is not inside C:\app. The
    /// root itself is never inside itself.
    /// </summary>
    static bool Inside(string path, string root) {
      string p = Path.GetFullPath(path), r = Path.GetFullPath(root);
      return p.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    static string Destination(string root, string relative) {
      string p = relative.Replace('\\', '/');
      string[] parts = p.Split('/');
      if (parts.Length == 0 || parts.Length > 20) throw new InvalidDataException("Неверный путь в обновлении.");
      foreach (string part in parts)
        if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
          throw new InvalidDataException("Неверный путь в обновлении.");
      string result = Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
      if (!Inside(result, root)) throw new InvalidDataException("Файл вне папки приложения.");
      // Walks up the parent folders and stops at the root, because the root is not Inside itself.
      for (string dir = Path.GetDirectoryName(result); Inside(dir, root); dir = Path.GetDirectoryName(dir))
        if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
          throw new InvalidDataException("Папка содержит ссылку на другой каталог.");
      if (File.Exists(result) && (File.GetAttributes(result) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Файл является ссылкой.");
      return result;
    }
    /// <summary>
    /// Returns false if either file is missing or the lengths differ; otherwise compares SHA-256
    /// digests, using one hasher for both files in turn.
    /// </summary>
    static bool SameFile(string first, string second) {
      if (!File.Exists(first) || !File.Exists(second) || new FileInfo(first).Length != new FileInfo(second).Length) return false;
      using (var h = SHA256.Create()) using (var a = File.OpenRead(first)) using (var b = File.OpenRead(second))
        return BitConverter.ToString(h.ComputeHash(a)) == BitConverter.ToString(h.ComputeHash(b));
    }
    [STAThread]
    static void Main(string[] args) {
      // These are declared outside try so the catch can roll back. changed lists the files already
      // overwritten, and original lists those that have a backup copy.
      string app = null, exe = null, backup = null, arguments = "";
      bool verified = false, locked = false;
      Mutex mutex = null;
      var changed = new List<string>();
      var original = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try {
        if (args.Length != 1) throw new InvalidDataException("Не указан пакет обновления.");
        string jobFile = Path.GetFullPath(args[0]), parent = Path.GetDirectoryName(jobFile);
        string trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaTor", "Updates");
        // job.json must sit in a folder under the local Updates tree, and that folder must be this
        // process's own base directory.
        if (!Inside(parent, trusted) || parent != AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) || Path.GetFileName(jobFile) != "job.json")
          throw new InvalidDataException("Неверная папка обновления.");
        var job = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(jobFile));
        // The manifest is verified again from its signed raw text, so edits to version, URL or
        // hash in job.json fail the signature check.
        var manifest = Updates.Verify(Convert.ToString(job["manifest"]));
        app = Path.GetFullPath(Convert.ToString(job["directory"]));
        exe = Path.GetFullPath(Convert.ToString(job["executable"]));
        // The executable must sit directly in the app folder and have one of the two accepted
        // names, and IxdaTor.exe must exist there.
        if (Path.GetDirectoryName(exe) != app.TrimEnd(Path.DirectorySeparatorChar) || !File.Exists(Destination(app, "IxdaTor.exe"))
          || !(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "IxdaTor.exe", "SquadLink.exe" }).Contains(Path.GetFileName(exe))) throw new InvalidDataException("Неверная папка приложения.");
        // From here on, exe and arguments come from a checked job, so the catch may relaunch the
        // app.
        verified = true;
        arguments = job.ContainsKey("arguments") ? Convert.ToString(job["arguments"]) : "";
        if (arguments != "" && !Regex.IsMatch(arguments, @"^--profile=[a-zA-Z0-9_-]{1,32}$")) throw new InvalidDataException("Неверные параметры запуска.");
        string archive = Path.Combine(parent, "package.zip");
        Updates.VerifyArchive(archive, manifest);
        var stage = Path.Combine(parent, "ready"); Directory.CreateDirectory(stage);
        var entries = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0; using (var zip = ZipFile.OpenRead(archive))
        foreach (var entry in zip.Entries) {
          // Directory entries are skipped; the folders are created from the file paths.
          if (entry.FullName.EndsWith("/")) continue;
          // The upper 16 bits of ExternalAttributes hold a Unix mode, where file type 0xA000 means
          // symlink. 0x400 is the Windows reparse-point attribute.
          if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Ссылки в архиве обновления запрещены.");
          string n = entry.FullName.Replace('\\', '/');
          // Only the ui/ tree and a fixed set of top-level names are accepted, compared ordinally
          // and case-sensitively.
          if (!n.StartsWith("ui/", StringComparison.Ordinal) && !new HashSet<string> { "IxdaTor.exe", "IxdaTor.exe.config", "IxdaTor.Updater.exe", "IxdaTor.ico", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "README.md", "SECURITY.md", "THIRD-PARTY.md", "LICENSE", "WebView2-LICENSE.txt" }.Contains(n))
            throw new InvalidDataException("Неподходящее содержимое обновления.");
          // Rejects duplicate names (ignoring case), more than 200 MiB of uncompressed data, or
          // more than 2000 files. The count is checked before the entry is added.
          if (!seen.Add(n) || (total += entry.Length) > 200L * 1024 * 1024 || entries.Count >= 2000) throw new InvalidDataException("Неподходящее содержимое обновления.");
          // The second Destination result is discarded; the call only validates the live target
          // path before anything is extracted.
          string target = Destination(stage, n); Destination(app, n);
          Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); entries.Add(n);
        }
        // Every update must contain the main executable, the updater and ui/app.js.
        if (!seen.Contains("IxdaTor.exe") || !seen.Contains("ui/app.js") || !seen.Contains("IxdaTor.Updater.exe")) throw new InvalidDataException("Обновление неполное.");
        // If the app folder has the alternate executable name, a staged copy under that name is
        // added so that it is updated too.
        if (File.Exists(Path.Combine(app, "SquadLink.exe"))) { File.Copy(Path.Combine(stage, "IxdaTor.exe"), Path.Combine(stage, "SquadLink.exe")); entries.Add("SquadLink.exe"); }
        if (File.Exists(Path.Combine(app, "SquadLink.exe.config"))) { File.Copy(Path.Combine(stage, "IxdaTor.exe.config"), Path.Combine(stage, "SquadLink.exe.config")); entries.Add("SquadLink.exe.config"); }
        // Waits up to 60 s, only if the PID still belongs to exe. ArgumentException from
        // GetProcessById means no such process exists, which counts as already exited.
        try {
          using (var old = Process.GetProcessById(Convert.ToInt32(job["processId"])))
          if (!old.MainModule.FileName.Equals(exe, StringComparison.OrdinalIgnoreCase) || !old.WaitForExit(60000)) throw new IOException("Приложение не завершилось. Обновление отменено.");
        } catch (ArgumentException) { }
        // The mutex name includes the user's SID, so the lock is per user. A zero timeout fails at
        // once if the mutex is held, and an abandoned mutex counts as acquired.
        mutex = new Mutex(false, @"Local\SquadLink-" + WindowsIdentity.GetCurrent().User.Value);
        try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
        if (!locked) throw new IOException("Запущена другая копия Говорун!Мессенджер. Закройте её и повторите обновление.");
        backup = Path.Combine(parent, "backup"); Directory.CreateDirectory(backup);
        // Every existing live file is backed up before any overwrite starts. Files that are new in
        // this update are absent from original, so a rollback deletes them.
        foreach (string n in entries) { string live = Destination(app, n); if (!File.Exists(live)) continue; string saved = Destination(backup, n); Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.Copy(live, saved); original.Add(n); }
        // Each name is added to changed before its copy, so a file left partly written by a failed
        // copy is still rolled back.
        foreach (string n in entries) { changed.Add(n); string target = Destination(app, n); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(Destination(stage, n), target, true); }
        mutex.ReleaseMutex(); locked = false; mutex.Dispose(); mutex = null;
        Process.Start(new ProcessStartInfo(exe, arguments) { WorkingDirectory = app, UseShellExecute = false });
      } catch (Exception ex) {
        // restored turns false only if a restore step throws. Files already equal to their backup
        // are not copied again.
        bool restored = true;
        if (app != null && backup != null) foreach (string n in changed) try {
          string live = Destination(app, n);
          if (original.Contains(n)) { string saved = Destination(backup, n); if (!SameFile(saved, live)) File.Copy(saved, live, true); }
          else if (File.Exists(live)) File.Delete(live);
        } catch { restored = false; }
        if (locked) { mutex.ReleaseMutex(); locked = false; }
        if (mutex != null) { mutex.Dispose(); mutex = null; }
        // On a failed restore, the message shows the backup folder path so the files can be
        // recovered by hand.
        MessageBox.Show("Не удалось установить обновление. " + (restored ? "Прежняя версия сохранена. " : "Резервные файлы: " + backup + ". ") + ex.Message, "Говорун!Мессенджер", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The old app is relaunched only after a full restore and a verified job; any error from
        // starting it is ignored.
        if (restored && verified && exe != null && File.Exists(exe)) try { Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false }); } catch { }
      }
    }
  }
}
