/*
 * Hosts a web page served from a local ui folder inside a WinForms window and connects it to
 * desktop features. On Shown, the window creates a WebView2 environment in a per-profile data
 * folder, limits navigation, network requests and permissions, and loads index.html. The page
 * sends JSON objects with a type field, which WebMessageReceived handles, and the host answers
 * through Send as {type, value}. A 25 ms timer polls the push-to-talk key, a global hotkey toggles
 * mute, and minimizing hides the window to the tray. The closing flag is checked after each await
 * so that work finishing late stops instead of using a torn-down view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SquadLink
{
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// The only origin the page may run under. It matches the virtual host mapping set up in
        /// Shown and is the origin whose stored microphone and camera permissions are changed.
        /// </summary>
        private const string Origin = "https://squadlink.invalid";
        private const int VK_SPACE = 0x20, VK_XBUTTON1 = 0x05, VK_XBUTTON2 = 0x06, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_RMENU = 0xA5, WM_HOTKEY = 0x0312;
        private readonly Panel view = new Panel();
        private CoreWebView2Controller controller;
        private CoreWebView2 core;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Timer keyTimer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly string profile;
        /// <summary>
        /// These two flags mirror the stored Allow state for the local origin. They are loaded at
        /// startup, changed by the permission messages, and read by PermissionRequested.
        /// </summary>
        private bool micAllowed;
        private bool cameraAllowed;
        private bool pttMode;
        /// <summary>
        /// Holds the last key state sent to the page, so the timer reports only changes between
        /// pressed and released, not every poll.
        /// </summary>
        private bool held;
        /// <summary>
        /// Set in OnFormClosing before any teardown. Async continuations check it so they do not
        /// create or use WebView2 objects after close has begun.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Stops a second update request from starting while the first is still awaiting, which can
        /// happen because the message handler is async.
        /// </summary>
        private bool updateBusy;
        private int pttKey = VK_RCONTROL;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        /// <summary>
        /// Accepts only absolute https or wss URIs on port 443 whose host is one of the two fixed
        /// media hosts. WebResourceRequested uses it to let through traffic that is not local.
        /// </summary>
        private static bool IsMediaService(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "wss") && uri.Port == 443 && (uri.Host == "chat.media.example" || uri.Host == "rtc.media.example");
        }
        /// <summary>
        /// Maps a key code string sent by the page to a Windows virtual-key code, and returns 0 for
        /// anything it does not recognise. The ptt-key handler ignores 0.
        /// </summary>
        private static int PttKey(string code)
        {
            switch (code)
            {
                case "ControlRight": return VK_RCONTROL;
                case "ControlLeft": return VK_LCONTROL;
                case "AltRight": return VK_RMENU;
                case "ShiftRight": return VK_RSHIFT;
                case "Space": return VK_SPACE;
                case "Mouse4": return VK_XBUTTON1;
                case "Mouse5": return VK_XBUTTON2;
            }
            // Function keys map onto the VK_F1 range that starts at 0x70. For example, "F5" gives
            // 0x70 + 5 − 1 = 0x74. The pattern accepts F1 through F12 only.
            if (Regex.IsMatch(code ?? "", "^F([1-9]|1[0-2])$")) return 0x70 + int.Parse(code.Substring(1)) - 1;
            // For letters, the Windows virtual-key code equals the uppercase ASCII character, so
            // "KeyQ" gives 'Q', which is 0x51.
            if (Regex.IsMatch(code ?? "", "^Key[A-Z]$")) return code[3];
            return 0;
        }
        public MainWindow(string[] args)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Хочу!Чат"; ClientSize = new Size(1200, 800); MinimumSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 20, 26);
            Icon = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxdaTor.ico")) ? new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxdaTor.ico")) : SystemIcons.Application;
            profile = "default";
            // "--profile=" is 10 characters long. A value that fails the 1–32 character pattern is
            // ignored, and if several valid arguments are given, the last one wins.
            foreach (string argument in args) if (argument.StartsWith("--profile=")) { string value = argument.Substring(10); if (Regex.IsMatch(value, "^[a-zA-Z0-9_-]{1,32}$")) profile = value; }
            view.Dock = DockStyle.Fill; view.BackColor = BackColor; Controls.Add(view);
            // These handlers keep the WebView2 controller in step with the panel's size, keyboard
            // focus and the window's position. Each one does nothing until the controller has been
            // created in Shown.
            view.SizeChanged += delegate { if (controller != null) controller.Bounds = view.ClientRectangle; };
            view.Enter += delegate { if (controller != null) controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); };
            Move += delegate { if (controller != null) controller.NotifyParentWindowPositionChanged(); };
            tray.Icon = Icon; tray.Text = "Хочу!Чат"; tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Открыть Хочу!Чат", null, delegate { Restore(); });
            tray.ContextMenuStrip.Items.Add("Переключить микрофон", null, delegate { Send("mute", null); });
            tray.ContextMenuStrip.Items.Add("Закрыть", null, delegate { Close(); });
            tray.DoubleClick += delegate { Restore(); };
            // Minimizing hides the window and shows the tray icon. Restore does the reverse.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) { tray.Visible = true; Hide(); } };
            keyTimer.Interval = 25;
            // GetAsyncKeyState sets its high bit (0x8000) while the key is down. Polling runs only
            // in push-to-talk mode, and a message goes to the page only when the state changes.
            keyTimer.Tick += delegate { bool pressed = (GetAsyncKeyState(pttKey) & 0x8000) != 0; if (pttMode && pressed != held) { held = pressed; Send("ptt", pressed); } };
            Shown += async delegate
            {
                try
                {
                    // Rescales the default 1200×800 client size for the monitor's DPI. For
                    // example, at 144 DPI the scale is 1.5, so the size becomes 1800×1200, and
                    // FitToScreen then shrinks it if needed.
                    double scale = DeviceDpi / 96.0;
                    ClientSize = new Size((int)(1200 * scale), (int)(800 * scale));
                    FitToScreen();
                    CenterToScreen();
                    int darkMode = 1;
                    DwmSetWindowAttribute(Handle, 20, ref darkMode, 4);
                    // Registers hotkey id 1. WndProc matches this id and sends mute to the page.
                    RegisterHotKey(Handle, 1, 0x4006, 'M');
                    // The profile folder is resolved on a pool thread so the UI thread stays free.
                    // The result becomes the WebView2 user data folder and is also where
                    // diagnostics are written.
                    string folder = await Task.Run(delegate { return ProfileStore.Resolve(AppDomain.CurrentDomain.BaseDirectory, profile); });
                    var options = new CoreWebView2EnvironmentOptions("--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync --no-first-run --autoplay-policy=no-user-gesture-required --disable-features=WebRtcHideLocalIpsWithMdns");
                    var environment = await CoreWebView2Environment.CreateAsync(null, folder, options);
                    // The form may have closed during the await. A controller created after
                    // closing began is closed at once instead of being stored.
                    if (closing) return;
                    CoreWebView2Controller controller = await environment.CreateCoreWebView2ControllerAsync(view.Handle);
                    if (closing) { controller.Close(); return; }
                    this.controller = controller;
                    this.controller.BoundsMode = CoreWebView2BoundsMode.UseRawPixels;
                    this.controller.ShouldDetectMonitorScaleChanges = true;
                    this.controller.RasterizationScale = DeviceDpi / 96.0;
                    this.controller.DefaultBackgroundColor = BackColor;
                    this.controller.Bounds = view.ClientRectangle;
                    this.controller.IsVisible = true;
                    core = this.controller.CoreWebView2;
                    // Restores the mic and camera flags from permissions already saved in the
                    // profile, counting only Allow entries for the local origin.
                    foreach (CoreWebView2PermissionSetting setting in await core.Profile.GetNonDefaultPermissionSettingsAsync()) if (IsLocal(setting.PermissionOrigin) && setting.PermissionState == CoreWebView2PermissionState.Allow) { if (setting.PermissionKind == CoreWebView2PermissionKind.Microphone) micAllowed = true; if (setting.PermissionKind == CoreWebView2PermissionKind.Camera) cameraAllowed = true; }
                    if (closing) return;
                    core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsStatusBarEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsZoomControlEnabled = false;
                    core.SetVirtualHostNameToFolderMapping("squadlink.invalid", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.DenyCors);
                    core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs eventArgs) { if (!IsLocal(eventArgs.Uri)) eventArgs.Cancel = true; };
                    // Marking the request handled without giving a target window stops any popup
                    // from opening.
                    core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs eventArgs) { eventArgs.Handled = true; };
                    core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs eventArgs) { eventArgs.Cancel = true; };
                    // The filter covers every URL and resource type, so each request reaches the
                    // handler below. There, anything neither local nor a media host gets an empty
                    // 403 response instead of going to the network.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs eventArgs) { if (!IsLocal(eventArgs.Request.Uri) && !IsMediaService(eventArgs.Request.Uri)) eventArgs.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain"); };
                    core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs eventArgs)
                    {
                        bool allowed = IsLocal(eventArgs.Uri) && ((eventArgs.PermissionKind == CoreWebView2PermissionKind.Microphone && micAllowed) || (eventArgs.PermissionKind == CoreWebView2PermissionKind.Camera && cameraAllowed));
                        eventArgs.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        // The decision here is not saved to the profile. Saved state changes only
                        // through SetPermissionStateAsync in the permission and reset-permissions
                        // messages.
                        eventArgs.SavesInProfile = false;
                    };
                    core.WebMessageReceived += async delegate(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
                    {
                        try
                        {
                            // Messages are handled only from the local origin. Any exception
                            // below, such as a missing key in the message dictionary, is swallowed
                            // by the outer catch, so a bad message gets no reply.
                            if (!IsLocal(eventArgs.Source)) return;
                            var message = json.Deserialize<Dictionary<string, object>>(eventArgs.WebMessageAsJson);
                            string type = message.ContainsKey("type") ? Convert.ToString(message["type"]) : "";
                            // Changing the key clears held and tells the page the key is released,
                            // so transmission does not stay on from the old key.
                            if (type == "ptt-key") { int key = PttKey(Convert.ToString(message["code"])); if (key != 0) { pttKey = key; held = false; Send("ptt", false); } }
                            if (type == "ptt-mode") { pttMode = Convert.ToBoolean(message["value"]); held = false; if (pttMode) keyTimer.Start(); else keyTimer.Stop(); }
                            // Text longer than 65536 characters is dropped without a reply.
                            if (type == "clipboard") { string text = Convert.ToString(message["value"]); if (text.Length <= 65536) Clipboard.SetText(text); }
                            if (type == "room-owner-key") {
                                string creator = "", manager = "";
                                // Reads creatorKey and managerKey from a JSON file under the
                                // user's .ssh folder. If the file is missing or cannot be read,
                                // empty strings are sent instead.
                                try { string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "squadlink-firstvds", "owner-bootstrap.json"); if (File.Exists(path)) { var keys = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); if (keys.ContainsKey("creatorKey")) creator = Convert.ToString(keys["creatorKey"]); if (keys.ContainsKey("managerKey")) manager = Convert.ToString(keys["managerKey"]); } } catch { }
                                Send("room-owner-key", new { id = Convert.ToString(message["id"]), creator, manager });
                            }
                            if (type == "update-check" || type == "update-install")
                            {
                                string requestId = Convert.ToString(message["id"]);
                                // A second request while one is running gets an error reply and
                                // ends the handler early. The finally block clears the flag after
                                // success or failure.
                                if (updateBusy) { Send(type, new { id = requestId, error = "Дождитесь завершения обновления." }); return; }
                                updateBusy = true;
                                try
                                {
                                    if (type == "update-check")
                                    {
                                        UpdateManifest manifest = await Task.Run(delegate { return Updates.Check(); });
                                        // hasUpdate compares the manifest version against the
                                        // running version. The page also receives both versions as
                                        // text and the release notes.
                                        Send(type, new { id = requestId, hasUpdate = manifest.Version > Updates.Current, version = manifest.VersionText, currentVersion = Updates.Current.ToString(), notes = manifest.Notes });
                                    }
                                    else
                                    {
                                        string version = Convert.ToString(message["version"]);
                                        await Task.Run(delegate { Updates.StartInstaller(version); });
                                        Send(type, new { id = requestId, started = true });
                                        // Close is queued with BeginInvoke so it runs after this
                                        // handler has posted its reply and unwound, not in the
                                        // middle of it.
                                        BeginInvoke(new Action(delegate { Close(); }));
                                    }
                                }
                                catch (Exception exception) { Send(type, new { id = requestId, error = "Не удалось выполнить обновление. " + exception.Message }); }
                                finally { updateBusy = false; }
                            }
                            if (type == "permissions") Send("permissions", new { id = Convert.ToString(message["id"]), mic = micAllowed, camera = cameraAllowed });
                            if (type == "reset-permissions") {
                                micAllowed = false;
                                cameraAllowed = false;
                                // Resetting to Default removes the saved Allow or Deny for the
                                // local origin, so the next permission message asks the user
                                // again.
                                await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, Origin, CoreWebView2PermissionState.Default);
                                await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, Origin, CoreWebView2PermissionState.Default);
                                Send("reset-permissions", new { id = Convert.ToString(message["id"]), mic = micAllowed, camera = cameraAllowed });
                            }
                            if (type == "permission")
                            {
                                string device = Convert.ToString(message["device"]);
                                if (device == "mic" || device == "camera") {
                                    bool allowed = device == "mic" ? micAllowed : cameraAllowed;
                                    // The user is asked only when the device is not already
                                    // allowed. The answer updates the matching flag, which
                                    // PermissionRequested then uses for the page's actual capture
                                    // requests.
                                    if (!allowed) { string text = device == "mic" ? "Разрешить доступ к устройствам звука? Программа запомнит разрешение в вашем профиле Windows. Отозвать его можно в настройках. Это позволит показать названия микрофонов и наушников. Захват начинается только при включении или проверке микрофона; передача — только при включении в комнате." : "Разрешить доступ к камерам? Программа запомнит разрешение в вашем профиле Windows. Отозвать его можно в настройках. Это позволит показать их названия. Захват и передача видео начинаются только при включении камеры в комнате."; allowed = MessageBox.Show(this, text, "Доступ к устройствам", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; if (device == "mic") micAllowed = allowed; else cameraAllowed = allowed; }
                                    // Saves the result in the WebView2 profile under Origin, so
                                    // the next startup restores it through
                                    // GetNonDefaultPermissionSettingsAsync.
                                    await core.Profile.SetPermissionStateAsync(device == "mic" ? CoreWebView2PermissionKind.Microphone : CoreWebView2PermissionKind.Camera, Origin, allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny);
                                    Send("permission", new { id = Convert.ToString(message["id"]), mic = allowed });
                                }
                            }
                        }
                        catch { }
                    };
                    // Only when started with --diagnostics: after each successful navigation,
                    // writes the window DPI and the page's devicePixelRatio and viewport size to
                    // display-diagnostics.json in the profile folder.
                    if (Array.IndexOf(args, "--diagnostics") >= 0) core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
                    {
                        if (!eventArgs.IsSuccess || closing) return;
                        try
                        {
                            string viewport = await core.ExecuteScriptAsync("({scale:devicePixelRatio,width:innerWidth,height:innerHeight})");
                            if (!closing) File.WriteAllText(Path.Combine(folder, "display-diagnostics.json"), "{\"dpi\":" + DeviceDpi + ",\"viewport\":" + viewport + "}");
                        }
                        catch { }
                    };
                    core.Navigate("https://squadlink.invalid/index.html");
                }
                catch (Exception failure)
                {
                    // A failure during startup shows the error and closes the window, unless the
                    // failure came from the window already closing.
                    if (closing) return;
                    MessageBox.Show(this, "Не удалось запустить Хочу!Чат.\n\n" + failure.Message, "Хочу!Чат", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    Close();
                }
            };
            DpiChanged += delegate(object sender, DpiChangedEventArgs e)
            {
                // The work is queued with BeginInvoke so it runs after the DPI change has been
                // applied. The closing flag is checked again at run time because the form may have
                // closed in between.
                if (!closing) BeginInvoke(new Action(delegate { if (closing) return; FitToScreen(); if (controller != null) { controller.RasterizationScale = DeviceDpi / 96.0; controller.Bounds = view.ClientRectangle; } }));
            };
        }
        private static bool IsLocal(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "squadlink.invalid" && uri.IsDefaultPort;
        }
        public void Restore() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; }
        private void FitToScreen()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            double factor = DeviceDpi / 96.0;
            // The minimum size scales 900×600 by DPI but is capped at the work area minus 32
            // pixels. For example, at factor 1.5 on a 1366×728 work area this gives min(1350,
            // 1334) by min(900, 696), which is 1334×696.
            MinimumSize = new Size(Math.Min((int)(900 * factor), work.Width - 32), Math.Min((int)(600 * factor), work.Height - 32));
            // Only a normal (not maximized) window that is too large is shrunk, and it is then
            // centred in the work area.
            if (WindowState == FormWindowState.Normal && (Width > work.Width - 32 || Height > work.Height - 32))
            {
                Size = new Size(Math.Min(Width, work.Width - 32), Math.Min(Height, work.Height - 32));
                Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
            }
        }
        /// <summary>
        /// Does nothing until the WebView2 is ready and again after OnFormClosed clears core.
        /// </summary>
        private void Send(string type, object value) { if (core != null) core.PostWebMessageAsJson(json.Serialize(new { type = type, value = value })); }
        protected override void WndProc(ref Message message) { if (message.Msg == WM_HOTKEY && message.WParam.ToInt32() == 1) Send("mute", null); base.WndProc(ref message); }
        /// <summary>
        /// The flag is set before the base call so that async handlers resuming during close see
        /// it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { closing = true; base.OnFormClosing(e); }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Clearing core first makes any later Send do nothing. The controller is taken into a
            // local and the field cleared before Close, so the view event handlers skip it.
            UnregisterHotKey(Handle, 1); keyTimer.Stop(); keyTimer.Dispose(); tray.Dispose(); core = null;
            CoreWebView2Controller activeController = controller; controller = null; if (activeController != null) activeController.Close();
            view.Dispose(); base.OnFormClosed(e);
        }
    }
}
