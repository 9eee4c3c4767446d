"use strict";
// The page's side of the host bridge: requests go out as {type, id, ...}; replies come back as {type, value} with value.id.
var host = window.chrome.webview, next = 0, devices = {}, muted = false, offered = "";

function $(id) { return document.getElementById(id); }

function send(type, fields) {
  var message = { type: type, id: ++next };
  for (var key in fields) message[key] = fields[key];
  host.postMessage(message);
  return message.id;
}

function access(allowed) { return allowed ? "доступ разрешён" : "доступ не разрешён"; }

function choose(code) {
  $("ptt-key").value = code;
  send("ptt-key", { code: code });
}

host.addEventListener("message", function (event) {
  var type = event.data.type, value = event.data.value || {};
  if (type === "permissions" || type === "reset-permissions") {
    $("mic").textContent = access(value.mic);
    $("camera").textContent = access(value.camera);
  }
  if (type === "permission" && devices[value.id]) $(devices[value.id]).textContent = access(value.mic);
  if (type === "ptt") $("ptt").textContent = event.data.value ? "нажата" : "отпущена";
  if (type === "mute") {
    muted = !muted;
    $("mute").textContent = muted ? "Микрофон выключен" : "Микрофон включён";
  }
  if (type === "update-check") {
    offered = value.hasUpdate ? value.version : "";
    $("update").textContent = value.error || "Текущая версия " + value.currentVersion + (offered ? ", доступна " + offered + "." : ", обновлений нет.");
    $("notes").textContent = value.notes || "";
    $("update-install").hidden = !offered;
  }
  if (type === "update-install") $("update").textContent = value.error || "Установка началась, приложение перезапустится.";
  if (type === "room-owner-key") {
    $("creator").textContent = value.creator;
    $("manager").textContent = value.manager;
  }
});

$("allow-mic").onclick = function () { devices[send("permission", { device: "mic" })] = "mic"; };
$("allow-camera").onclick = function () { devices[send("permission", { device: "camera" })] = "camera"; };
$("reset").onclick = function () { send("reset-permissions", {}); };
$("ptt-mode").onchange = function () { send("ptt-mode", { value: this.checked }); };
$("ptt-key").onkeydown = function (event) { event.preventDefault(); choose(event.code); };
$("ptt-key").onmousedown = function (event) {
  if (event.button === 3 || event.button === 4) { event.preventDefault(); choose(event.button === 3 ? "Mouse4" : "Mouse5"); }
};
$("ptt-key").onmouseup = function (event) { if (event.button === 3 || event.button === 4) event.preventDefault(); };
$("update-check").onclick = function () { send("update-check", {}); };
$("update-install").onclick = function () { send("update-install", { version: offered }); };
$("owner-key").onclick = function () { send("room-owner-key", {}); };
$("copy-key").onclick = function () { send("clipboard", { value: $("creator").textContent }); };

send("permissions", {});
