// The studio page's entry: tabs, language, plan, updates, privacy, and verify mode; it posts `ready`
// once every panel listens.
import { $, el, on, post, t, lang, setLang, onLang, verify, waitFor, changed } from './core.mjs';
import './projects.mjs';
import './scenes.mjs';
import { draw, size, setHidden } from './output.mjs';
import { showDial } from './tools.mjs';
import { snapshot } from './remote-panel.mjs';
import './ai.mjs';
import './gestures.mjs';

let plan = null;
let update = null;

for (const b of document.querySelectorAll('nav button')) {
  b.onclick = () => {
    for (const x of document.querySelectorAll('nav button')) x.classList.toggle('on', x === b);
    for (const p of document.querySelectorAll('main > section')) p.hidden = p.id !== b.dataset.tab;
  };
}

function render() {
  $('#lang').value = lang;
  $('#plan').textContent = plan ? t('Plan: ', 'Plan: ') + plan.plan + (plan.watermark ? t(' (con marca de agua)', ' (with watermark)') : '') : '';
  const box = $('#update');
  box.replaceChildren();
  if (!update) return;
  if (update.ready) {
    box.append(t(`La versión ${update.version ?? ''} está lista para instalarse.`, `Version ${update.version ?? ''} is ready to install.`), ' ',
      el('button', { onclick: () => post({ type: 'update-install', when: 'now' }) }, t('Instalar ahora', 'Install now')),
      el('button', { onclick: () => post({ type: 'update-install', when: 'exit' }) }, t('Al cerrar', 'On exit')));
  } else {
    box.append(t(`Hay una versión nueva: ${update.version} (tienes ${update.current}).`, `A new version is available: ${update.version} (you have ${update.current}).`),
      update.size ? ` ${(update.size / 1048576).toFixed(1)} MB.` : '', update.mandatory ? t(' Es obligatoria.', ' It is required.') : '', ' ',
      el('button', { onclick: () => { post({ type: 'update-download' }); box.append(' ', t('Descargando…', 'Downloading…')); } }, t('Descargar', 'Download')),
      update.notes ? el('p', { className: 'muted' }, update.notes) : '');
  }
}

on('plan', (m) => { plan = m; render(); });
on('update-available', (m) => { update = m; render(); });
on('update-ready', (m) => { update = { ...m, ready: true }; render(); });

$('#lang').onchange = (e) => post({ type: 'lang', lang: e.target.value });
$('#update-check').onclick = () => post({ type: 'update-check' });
$('#privacy-export').onclick = () => post({ type: 'privacy-export' });
$('#privacy-wipe').onclick = () => {
  if (confirm(t('Esto borra todos tus proyectos, notas con IA, claves y la sesión de este PC, y cierra TelreRen. ¿Continuar?', 'This erases all your projects, AI notes, keys and the session from this PC, and closes TelreRen. Continue?')))
    post({ type: 'privacy-wipe' });
};
$('#panic').onclick = () => setHidden(true);
onLang(render);

// Verify mode: the page's own checks, then the ones the window offers, then verify-done.
async function runChecks() {
  const results = [];
  const check = (name, passed, detail) => results.push({ name, passed: !!passed, ...(detail ? { detail } : {}) });
  const p = window.gliver.getProject();
  check('project-valid', p.schemaVersion === 1 && p.scenes.length >= 1 && p.scenes.length <= 40 && p.settings && p.mappings && typeof p.name === 'string');
  draw();
  const [w, h] = size();
  check('output-canvas', $('#output').width === w && $('#output').height === h && [1920, 1280].includes(w));
  const remote = waitFor('remote-verified', undefined, 30000);
  post({ type: 'remote-verify', snapshot: snapshot() });
  const r = await remote;
  if (!r) check('remote-self-test', false, 'timeout');
  else for (const x of r.results ?? []) check('remote: ' + x.name, x.passed);
  const drawn = waitFor('annotate-check');
  post({ type: 'annotate-check', draw: true, snapshot: 'tools' });
  const a = await drawn;
  check('annotate-draw', a && a.count > 0 && a.visible, a ? `count ${a.count}` : 'timeout');
  const opened = waitFor('dial', (m) => m.open);
  showDial();
  const d = await opened;
  const dialCheck = waitFor('annotate-check');
  post({ type: 'annotate-check', dialSnapshot: true });
  const dc = await dialCheck;
  check('dial', d && dc?.dialVisible && dc?.dialInside, dc ? `hidden from capture: ${dc.dialHidden}` : 'timeout');
  for (const [id, action, extra, test] of [
    ['tool-key', 'hotkey', { key: 10 }, (s) => !!s.annotate],
    ['tool-escape', 'hotkey', { key: 30 }, (s) => !s.annotate],
    ['dial-scale', 'dial-wheel', { delta: 120 }, (s) => s.dial && s.dial.inside],
  ]) {
    const sim = waitFor('screen-sim', (m) => m.id === id);
    post({ type: 'screen-sim', id, action, ...extra });
    const s = await sim;
    check('screen-sim: ' + id, s && test(s.state ?? {}));
  }
  post({ type: 'dial-hide' });
  post({ type: 'annotate-clear' });
  const ai = waitFor('ai-config');
  post({ type: 'ai-config-get' });
  const c = await ai;
  check('ai-config', c && c.providers?.providers?.length > 0);
  post({ type: 'verify-done', results });
}

let first = true;
document.addEventListener('project-opened', () => {
  if (!first) return;
  first = false;
  if (verify) runChecks().catch((e) => post({ type: 'verify-done', results: [{ name: 'page: ' + e.message, passed: false }] }));
});

setLang(navigator.language?.startsWith('en') ? 'en' : 'es');
changed(false);
post({ type: 'ready' });
