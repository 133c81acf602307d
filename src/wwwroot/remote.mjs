// The phone remote: pairs with the invite from the link's fragment and the six-digit code, then
// shows the studio's scenes and sends its commands. Served by RemoteControlServer.
const es = (navigator.language || "").toLowerCase().startsWith("es");
const texts = {
  code: ["Código de 6 cifras que muestra TelreRen", "6-digit code shown in TelreRen"],
  connect: ["Conectar", "Connect"],
  scenePrevious: ["◀ Escena anterior", "◀ Previous scene"],
  sceneNext: ["Escena siguiente ▶", "Next scene ▶"],
  mediaPrevious: ["◀ Medio anterior", "◀ Previous media"],
  mediaNext: ["Medio siguiente ▶", "Next media ▶"],
  trash: ["Borrar", "Clear"],
  hide: ["Ocultar", "Hide"],
  stop: ["Terminar el control", "End the remote"],
  noInvite: ["Abre el enlace del código QR de TelreRen.", "Open the link from TelreRen's QR code."],
  enterCode: ["Escribe el código que muestra TelreRen.", "Type the code shown in TelreRen."],
  badCode: ["El código o el enlace no son correctos.", "The code or the link isn't right."],
  locked: ["Demasiados intentos. Espera 30 segundos.", "Too many tries. Wait 30 seconds."],
  full: ["Ya hay cinco teléfonos conectados.", "Five phones are already connected."],
  ended: ["La sesión terminó. Genera un nuevo QR en TelreRen.", "The session ended. Generate a new QR code in TelreRen."],
  unpaired: ["Este teléfono se desconectó. Escribe el código de nuevo.", "This phone was disconnected. Type the code again."],
  notDone: ["El estudio no lo hizo. Inténtalo de nuevo.", "The studio didn't do it. Try again."],
  tooFast: ["Demasiado rápido. Espera un momento.", "Too fast. Wait a moment."],
  noScene: ["Esa escena ya no existe.", "That scene no longer exists."],
  offline: ["No se pudo contactar con el estudio.", "Couldn't reach the studio."],
  failed: ["No se pudo. Inténtalo de nuevo.", "It didn't work. Try again."],
  connected: ["Conectado.", "Connected."],
  until: ["Disponible hasta las ", "Available until "],
  noScenes: ["No hay escenas.", "No scenes."]
};
const t = key => texts[key][es ? 0 : 1];
const $ = id => document.getElementById(id);
document.documentElement.lang = es ? "es" : "en";
for (const element of document.querySelectorAll("[data-t]")) element.textContent = t(element.dataset.t);

const invite = decodeURIComponent(location.hash.slice(1));
let token = null;
let sequence = 0;
let timer = 0;
let busy = false;

function say(key, error = false) {
  $("message").textContent = key ? t(key) : "";
  $("message").className = error ? "error" : "";
}

function showPair(key, error) {
  clearInterval(timer);
  token = null;
  $("controls").hidden = true;
  $("pair").hidden = false;
  say(key, error);
}

function end() {
  clearInterval(timer);
  token = null;
  $("controls").hidden = true;
  $("pair").hidden = true;
  say("ended", true);
}

// Answers every state and command call share: false when the page left the controls.
function lost(status) {
  if (status === 410) end();
  else if (status === 401) showPair("unpaired", true);
  else return false;
  return true;
}

function post(path, body, auth) {
  const headers = { "Content-Type": "application/json" };
  if (auth) headers.Authorization = "Bearer " + token;
  return fetch(path, { method: "POST", headers, body: JSON.stringify(body), cache: "no-store" });
}

async function pair(event) {
  event.preventDefault();
  let response;
  try {
    response = await post("/api/pair", { invite, code: $("code").value.trim() });
  } catch {
    say("offline", true);
    return;
  }
  if (response.status === 200) {
    token = (await response.json()).token;
    sequence = 0;
    $("code").value = "";
    $("pair").hidden = true;
    $("controls").hidden = false;
    say("connected");
    await refresh();
    timer = setInterval(() => { if (!document.hidden) refresh(); }, 2000);
  } else if (response.status === 410) end();
  else say({ 401: "badCode", 429: "locked", 409: "full" }[response.status] || "failed", true);
}

async function refresh() {
  if (!token) return;
  let response;
  try {
    response = await fetch("/api/state", { headers: { Authorization: "Bearer " + token }, cache: "no-store" });
  } catch {
    say("offline", true);
    return;
  }
  if (lost(response.status)) return;
  if (!response.ok) return;
  const { expiresAt, state } = await response.json();
  $("expires").textContent = t("until") +
    new Date(expiresAt).toLocaleTimeString(es ? "es" : "en", { hour: "2-digit", minute: "2-digit" });
  const list = $("scenes");
  list.replaceChildren();
  for (const scene of state.scenes) {
    const button = document.createElement("button");
    button.textContent = scene.name || scene.id;
    button.dataset.action = "scene";
    button.dataset.scene = scene.id;
    button.setAttribute("aria-current", String(scene.id === state.selectedScene));
    const item = document.createElement("li");
    item.append(button);
    list.append(item);
  }
  if (!state.scenes.length) {
    const item = document.createElement("li");
    item.textContent = t("noScenes");
    list.append(item);
  }
  for (const button of document.querySelectorAll(".media")) button.disabled = !(state.playlistCount > 0);
}

async function command(action, sceneId) {
  if (!token || busy) return;
  busy = true;
  let response;
  try {
    // The server refuses a number it has already seen, so each command takes the next one.
    response = await post("/api/command", { action, sceneId, sequence: ++sequence }, true);
  } catch {
    say("offline", true);
    return;
  } finally {
    busy = false;
  }
  if (lost(response.status)) return;
  if (response.ok) {
    if (action === "stop") end();
    else { say(null); refresh(); }
  } else say({ 503: "notDone", 429: "tooFast", 400: action === "scene" ? "noScene" : "failed" }[response.status] || "failed", true);
}

$("pair").addEventListener("submit", pair);
$("controls").addEventListener("click", event => {
  const button = event.target.closest("button[data-action]");
  if (button) command(button.dataset.action, button.dataset.scene);
});
document.addEventListener("visibilitychange", () => { if (!document.hidden) refresh(); });
if (invite) showPair("enterCode");
else say("noInvite", true);
