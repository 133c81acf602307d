// The phone remote: start and stop, the link and six-digit code, clients and expiry, state snapshots,
// and each remote command carried out and answered before its deadline.
import { $, el, on, post, t, onLang, onChange, notice, state, scene } from './core.mjs';
import { selectScene, sceneStep, mediaStep } from './scenes.mjs';
import { setHidden } from './output.mjs';

let info = { active: false, addresses: [] };
let lastSnapshot = '';

export function snapshot() {
  const s = scene();
  return { scenes: state.project.scenes.map((x) => ({ id: x.id, name: x.name })), selectedScene: s.id, playlistCount: s.media.length };
}

function pushState() {
  if (!info.active) return;
  const text = JSON.stringify(snapshot());
  if (text === lastSnapshot) return;
  lastSnapshot = text;
  post({ type: 'remote-state', snapshot: JSON.parse(text) });
}

function render() {
  const box = $('#remote-address');
  const old = box.value;
  box.replaceChildren(...(info.addresses ?? []).map((a) => el('option', { value: a.address, selected: a.address === old }, `${a.address} (${a.name})`)));
  $('#remote-off').hidden = !!info.active;
  $('#remote-on').hidden = !info.active;
  $('#remote-start').disabled = !!info.starting;
  $('#remote-start').textContent = info.starting ? t('Iniciando…', 'Starting…') : t('Iniciar control remoto', 'Start the remote');
  if (!info.active) return;
  const link = $('#remote-url');
  link.textContent = info.url ?? '';
  link.href = info.url ?? '#';
  $('#remote-qr').src = info.qr ?? '';
  $('#remote-code').textContent = info.code ?? '';
  $('#remote-clients').textContent = t(`Teléfonos conectados: ${info.clients ?? 0}`, `Phones connected: ${info.clients ?? 0}`);
  $('#remote-expiry').textContent = info.expiresAt ? t('Caduca: ', 'Expires: ') + new Date(info.expiresAt).toLocaleString(t('es-CL', 'en-US')) : '';
}

on('remote-info', (m) => {
  const wasActive = info.active;
  info = { ...info, ...m, addresses: m.addresses ?? info.addresses };
  if (m.message) notice(m.message, true);
  if (info.active && !wasActive) { lastSnapshot = ''; pushState(); }
  render();
});
on('remote-status', (m) => { info.clients = m.clients; info.expiresAt = m.expiresAt; render(); });

function run(action, sceneId) {
  switch (action) {
    case 'scene-next': return sceneStep(1);
    case 'scene-previous': return sceneStep(-1);
    case 'scene': return selectScene(sceneId);
    case 'media-next': return mediaStep(1);
    case 'media-previous': return mediaStep(-1);
    case 'trash': post({ type: 'annotate-clear' }); return true;
    case 'hide': setHidden(!state.hidden); return true;
    // The server ends the session itself once `stop` is accepted.
    case 'stop': return true;
    default: return false;
  }
}

// Carries out one of the remote's actions, for the phone and for hand gestures alike.
export function perform(action, sceneId) {
  let ok = false;
  try { ok = run(action, sceneId) !== false; } catch { ok = false; }
  pushState();
  return ok;
}

on('remote-command', (m) => {
  const ok = (!m.deadline || Date.now() < m.deadline) && perform(m.action, m.sceneId);
  post({ type: 'remote-result', id: m.id, ok });
});

$('#remote-start').onclick = () => {
  const internet = $('#remote-internet').checked;
  post({ type: 'remote-start', address: $('#remote-address').value, hours: Number($('#remote-hours').value), internet });
};
$('#remote-stop').onclick = () => post({ type: 'remote-stop' });
$('#remote-copy').onclick = () => navigator.clipboard?.writeText(info.url ?? '').then(() => notice(t('Enlace copiado.', 'Link copied.')), () => {});
$('#remote-url').onclick = (e) => e.preventDefault();
$('#remote-internet').onchange = (e) => ($('#remote-address').disabled = e.target.checked);

onChange(pushState);
onLang(render);
