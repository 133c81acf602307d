// The output: the selected scene drawn on a 1920×1080 or 1280×720 canvas on each render-tick, sent as
// frames while the virtual camera or the presentation window is on; the camera bubble and its frames.
import { $, el, on, post, t, onLang, onChange, notice, state, scene, changed } from './core.mjs';

const canvas = $('#output');
const ctx = canvas.getContext('2d');
const cam = el('video', { muted: true, playsInline: true });
const media = new Map();
let stream = null;
let playing = null;
let encoding = false;
let cameraState = null;
let pendingOutput = null;
const raw = { window: null, bubble: null };
let cameraLayer = null;

// The presenter's camera while it plays; gestures.mjs reads it and may hand back a layer with the
// background removed or blurred.
export const camera = () => (stream && cam.readyState >= 2 ? cam : null);
export function setCameraLayer(fn) { cameraLayer = fn; }

export const size = () => (Number(state.project.settings.resolution) === 720 ? [1280, 720] : [1920, 1080]);

function element(item) {
  let node = media.get(item.id);
  if (!node) {
    node = item.kind === 'video' ? el('video', { muted: true, loop: true, playsInline: true, src: item.data }) : el('img', { src: item.data });
    media.set(item.id, node);
  }
  return node;
}

function fit(src, sw, sh, x, y, w, h, cover) {
  const k = cover ? Math.max(w / sw, h / sh) : Math.min(w / sw, h / sh);
  const dw = sw * k, dh = sh * k;
  ctx.save();
  ctx.beginPath(); ctx.rect(x, y, w, h); ctx.clip();
  ctx.drawImage(src, x + (w - dw) / 2, y + (h - dh) / 2, dw, dh);
  ctx.restore();
}

export function draw() {
  const [W, H] = size();
  if (canvas.width !== W) { canvas.width = W; canvas.height = H; }
  const s = scene();
  ctx.fillStyle = state.hidden ? '#000' : s.background;
  ctx.fillRect(0, 0, W, H);
  if (state.hidden) { playing?.pause(); return; }
  const item = s.media[s.mediaIndex ?? 0];
  const node = item && element(item);
  if (node !== playing) { playing?.pause(); playing = node?.tagName === 'VIDEO' ? node : null; playing?.play().catch(() => {}); }
  if (node?.tagName === 'VIDEO' && node.readyState >= 2) fit(node, node.videoWidth, node.videoHeight, 0, 0, W, H, false);
  else if (node?.tagName === 'IMG' && node.complete && node.naturalWidth) fit(node, node.naturalWidth, node.naturalHeight, 0, 0, W, H, false);
  if (s.camera.on && stream && cam.readyState >= 2) {
    const full = s.camera.position === 'full';
    const w = full ? W : W * s.camera.size / 100, h = full ? H : w * 9 / 16, m = full ? 0 : W * 0.02;
    const x = s.camera.position.endsWith('l') || full ? m : W - w - m;
    const y = s.camera.position.startsWith('t') || full ? m : H - h - m;
    const src = cameraLayer?.(s.camera) ?? cam;
    fit(src, src.videoWidth ?? src.width, src.videoHeight ?? src.height, x, y, w, h, true);
  }
}

// Pixels go to a shared buffer as BGRA, the order the window's bitmaps use.
function writeRaw(buffer, source, w, h) {
  const c = source === canvas ? ctx : (() => { const b = el('canvas', { width: w, height: h }).getContext('2d'); const k = Math.max(w / cam.videoWidth, h / cam.videoHeight); b.drawImage(cam, (w - cam.videoWidth * k) / 2, (h - cam.videoHeight * k) / 2, cam.videoWidth * k, cam.videoHeight * k); return b; })();
  const px = c.getImageData(0, 0, w, h).data;
  if (buffer.byteLength < px.length) return false;
  const out = new Uint8Array(buffer, 0, px.length);
  for (let i = 0; i < px.length; i += 4) { out[i] = px[i + 2]; out[i + 1] = px[i + 1]; out[i + 2] = px[i]; out[i + 3] = px[i + 3]; }
  return true;
}

function sendFrames() {
  const [W, H] = size();
  if (state.outputs.window && raw.window && writeRaw(raw.window.buffer, canvas, W, H)) post({ type: 'frame-raw', width: W, height: H });
  if ((state.outputs.camera || (state.outputs.window && !raw.window)) && !encoding) {
    encoding = true;
    canvas.toBlob((blob) => {
      const r = new FileReader();
      r.onload = () => { encoding = false; post({ type: 'frame', data: String(r.result).split(',')[1] }); };
      r.onerror = () => (encoding = false);
      if (blob) r.readAsDataURL(blob); else encoding = false;
    }, 'image/png');
  }
  const b = raw.bubble;
  if (state.bubble && b && stream && cam.readyState >= 2 && writeRaw(b.buffer, cam, b.width, b.height)) post({ type: 'bubble-frame', width: b.width, height: b.height });
}

on('render-tick', () => {
  try { draw(); } finally { post({ type: 'render-done' }); }
  if (state.outputs.camera || state.outputs.window || state.bubble) sendFrames();
});

window.chrome?.webview?.addEventListener('sharedbufferreceived', (e) => {
  const buffer = e.getBuffer();
  const d = e.additionalData ?? {};
  const target = d.target === 'bubble' ? 'bubble' : 'window';
  const side = Math.floor(Math.sqrt(buffer.byteLength / 4));
  if (raw[target]) window.chrome.webview.releaseBuffer?.(raw[target].buffer);
  raw[target] = { buffer, width: d.width ?? side, height: d.height ?? side };
});

// `panic` (the Ctrl+Shift+H key) hides the content at once; the remote's `hide` toggles the same.
export function setHidden(on_) {
  state.hidden = on_;
  draw();
  if (state.outputs.camera || state.outputs.window) { encoding = false; sendFrames(); }
  render();
}
on('panic', () => setHidden(true));

// A reply to the page's own request speaks for its target; any other `output` message describes the
// whole state (the target named is the one still running).
on('output', (m) => {
  if (m.target && m.target === pendingOutput) { state.outputs[m.target] = !!m.running; pendingOutput = null; }
  else { state.outputs = { camera: false, window: false }; if (m.target) state.outputs[m.target] = !!m.running; }
  if (m.message) notice(m.message, !m.running);
  render();
});
on('camera', (m) => { cameraState = m.state ?? cameraState; render(); });
// The dial's button is no click in the page, so the camera can't be opened from it.
on('bubble-toggle', () => (state.bubble || stream ? setBubble(!state.bubble) : notice(t('Primero enciende tu cámara en Salida.', 'Turn on your camera first under Output.'))));
on('bubble', (m) => { if ('open' in m) { state.bubble = !!m.open; render(); } });
on('bubble-moved', (m) => { state.project.settings.bubble.corner = m.corner; changed(); });
on('bubble-resized', (m) => { state.project.settings.bubble.size = m.size; changed(); });

function setOutput(target, value) {
  pendingOutput = target;
  post({ type: 'output', target, on: value });
}

export function setBubble(value) {
  state.bubble = value;
  // The bubble shows the presenter's camera, so turning it on from the page also opens the camera.
  if (value && !stream) startCamera($('#cam-device').value);
  post({ type: 'bubble', on: value, corner: state.project.settings.bubble.corner, size: state.project.settings.bubble.size });
  if (value) sendExtras();
  render();
}
const sendExtras = () => { const b = state.project.settings.bubble; post({ type: 'bubble-extras', mirror: !!b.mirror, border: b.ring, label: b.label ?? '' }); };

export async function startCamera(deviceId) {
  try {
    stream?.getTracks().forEach((k) => k.stop());
    stream = await navigator.mediaDevices.getUserMedia({ video: { deviceId: deviceId ? { exact: deviceId } : undefined, width: 1280, height: 720 }, audio: false });
    cam.srcObject = stream;
    await cam.play();
    const select = $('#cam-device');
    select.replaceChildren(...(await navigator.mediaDevices.enumerateDevices()).filter((d) => d.kind === 'videoinput')
      .map((d, i) => el('option', { value: d.deviceId, selected: d.deviceId === stream.getVideoTracks()[0]?.getSettings().deviceId }, d.label || `${t('Cámara', 'Camera')} ${i + 1}`)));
  } catch { stream = null; notice(t('No pudimos abrir la cámara. Revisa que esté conectada y libre.', "We couldn't open the camera. Check that it's connected and not in use."), true); }
  render();
}

function render() {
  const o = state.outputs;
  $('#out-camera').textContent = o.camera ? t('Apagar cámara virtual', 'Turn off virtual camera') : t('Encender cámara virtual', 'Turn on virtual camera');
  $('#out-window').textContent = o.window ? t('Cerrar ventana de presentación', 'Close presentation window') : t('Abrir ventana de presentación', 'Open presentation window');
  $('#cam-state').textContent = { install: t('La cámara virtual no está instalada.', 'The virtual camera is not installed.'), outdated: t('La cámara virtual está desactualizada: reinstálala.', 'The virtual camera is outdated: reinstall it.'), ready: t('Cámara virtual lista.', 'Virtual camera ready.'), unsupported: t('Este Windows no admite la cámara virtual.', "This Windows doesn't support the virtual camera.") }[cameraState] ?? '';
  $('#cam-install').hidden = !['install', 'outdated'].includes(cameraState);
  $('#cam-uninstall').hidden = !['ready', 'outdated'].includes(cameraState);
  $('#bubble-on').checked = !!state.bubble;
  $('#hide-out').textContent = state.hidden ? t('Mostrar contenido', 'Show content') : t('Ocultar contenido', 'Hide content');
  $('#live').textContent = o.camera || o.window ? t('EN VIVO', 'LIVE') : '';
  $('#cam-start').textContent = stream ? t('Cámara del presentador encendida', "Presenter's camera on") : t('Encender mi cámara', 'Turn on my camera');
  const s = state.project.settings;
  $('#resolution').value = String(s.resolution);
  $('#bubble-mirror').checked = !!s.bubble.mirror;
  $('#bubble-ring').value = s.bubble.ring;
  $('#bubble-label').value = s.bubble.label ?? '';
}

$('#out-camera').onclick = () => setOutput('camera', !state.outputs.camera);
$('#out-window').onclick = () => setOutput('window', !state.outputs.window);
$('#cam-install').onclick = () => post({ type: 'camera-install' });
$('#cam-uninstall').onclick = () => confirm(t('¿Quitar la cámara virtual de este PC?', 'Remove the virtual camera from this PC?')) && post({ type: 'camera-uninstall' });
$('#hide-out').onclick = () => setHidden(!state.hidden);
$('#bubble-on').onchange = (e) => setBubble(e.target.checked);
$('#cam-start').onclick = () => startCamera($('#cam-device').value);
$('#cam-device').onchange = (e) => startCamera(e.target.value);
$('#resolution').onchange = (e) => { state.project.settings.resolution = Number(e.target.value); changed(); };
$('#bubble-mirror').onchange = (e) => { state.project.settings.bubble.mirror = e.target.checked; changed(); sendExtras(); };
$('#bubble-ring').onchange = (e) => { state.project.settings.bubble.ring = e.target.value; changed(); sendExtras(); };
$('#bubble-label').onchange = (e) => { state.project.settings.bubble.label = e.target.value.slice(0, 40); changed(); sendExtras(); };
document.addEventListener('project-opened', () => { for (const n of media.values()) if (n.tagName === 'VIDEO') n.pause(); media.clear(); playing = null; });
onChange(render);
onLang(render);
