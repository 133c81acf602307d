// AI notes: providers and keys, models, settings with spending limits, recording (audio choice and
// consent), pause, resume, stop, the live transcript and status, and the notes of the open project.
import { $, el, on, post, t, lang, onLang, notice, state } from './core.mjs';

let config = null;
const listed = {};
let status = null;
let notes = [];
let note = null;

const providers = () => config?.providers?.providers ?? [];
const find = (id) => providers().find((p) => p.id === id);
const text = (x) => (x && typeof x === 'object' ? x[lang] ?? x.es : x ?? '');
const usd = (n) => 'US$' + Number(n ?? 0).toLocaleString(t('es-CL', 'en-US'), { maximumFractionDigits: 4 });
const f = (o, k) => o?.[k] ?? o?.[k[0].toUpperCase() + k.slice(1)];
const message = (msg, bad) => { const n = $('#ai-msg'); n.textContent = msg ?? ''; n.className = bad ? 'bad' : 'ok'; };
const link = (url, label) => url && el('button', { className: 'link', onclick: () => post({ type: 'open-url', url }) }, label);

function renderProviders() {
  const box = $('#ai-providers');
  box.replaceChildren();
  for (const p of providers()) {
    const key = config.keys?.find((k) => k.id === p.id);
    const input = el('input', { type: 'password', autocomplete: 'off', placeholder: t('Pega tu clave de API', 'Paste your API key') });
    box.append(el('div', { className: 'card' },
      el('b', {}, p.name), ' ',
      el('small', {}, key?.configured ? t('Clave guardada ', 'Key saved ') + (key.hint ?? '') : t('Sin clave', 'No key')),
      el('div', { className: 'row' }, input,
        el('button', { onclick: () => { if (input.value.trim()) { message(t('Comprobando la clave…', 'Checking the key…')); post({ type: 'ai-key-set', provider: p.id, key: input.value.trim() }); input.value = ''; } } }, t('Guardar clave', 'Save key')),
        key?.configured && el('button', { onclick: () => confirm(t('¿Borrar la clave de ', 'Delete the key of ') + p.name + '?') && post({ type: 'ai-key-delete', provider: p.id }) }, t('Borrar', 'Delete')),
        key?.configured && el('button', { onclick: () => post({ type: 'ai-models', provider: p.id }) }, t('Ver modelos', 'List models'))),
      el('div', { className: 'row' }, link(p.keyUrl, t('Obtener clave', 'Get a key')), link(p.billingUrl, t('Facturación', 'Billing')),
        link(p.limitsUrl, t('Límites', 'Limits')), link(p.docsUrl, t('Documentación', 'Docs'))),
      listed[p.id] && el('small', {}, t('Modelos de tu cuenta: ', 'Models on your account: ') + listed[p.id].join(', '))));
  }
}

function options(select, items, value) {
  select.replaceChildren(...items.map(([v, label]) => el('option', { value: v, selected: v === value }, label)));
  if (value && !items.some(([v]) => v === value)) select.append(el('option', { value, selected: true }, value));
}

function fillModels(role) {
  const provider = $(`#ai-${role}-provider`).value;
  const p = find(provider);
  const chosen = config.settings?.[role];
  const items = (p?.models ?? []).filter((m) => m.role === role).map((m) => [m.id, m.label + (m.recommended ? t(' (recomendado)', ' (recommended)') : '')]);
  for (const id of listed[provider] ?? []) if (!items.some(([v]) => v === id)) items.push([id, id]);
  options($(`#ai-${role}-model`), items, chosen?.provider === provider ? chosen.model : items[0]?.[0]);
  describe(role);
}
function describe(role) {
  const m = find($(`#ai-${role}-provider`).value)?.models?.find((x) => x.role === role && x.id === $(`#ai-${role}-model`).value);
  $(`#ai-${role}-about`).textContent = m ? `${text(m.description)} ${text(m.priceNote)}` : '';
}

function renderSettings() {
  const s = config.settings ?? {};
  for (const role of ['transcribe', 'summary']) {
    options($(`#ai-${role}-provider`), providers().filter((p) => p[role]).map((p) => [p.id, p.name]), s[role]?.provider);
    fillModels(role);
  }
  $('#ai-set-audio').value = s.audio ?? 'mic';
  $('#ai-audio').value = s.audio ?? 'mic';
  $('#ai-lang').value = s.noteLanguage ?? 'auto';
  $('#ai-month').value = s.monthlyLimitUsd ?? 10;
  $('#ai-session').value = s.sessionLimitUsd ?? 2;
  const u = config.usage ?? {};
  $('#ai-usage').textContent = t(`Gasto estimado de ${u.month ?? 'este mes'}: ${usd(u.usd)} de ${usd(s.monthlyLimitUsd)}.`, `Estimated spending for ${u.month ?? 'this month'}: ${usd(u.usd)} of ${usd(s.monthlyLimitUsd)}.`);
}

function renderRecorder() {
  const st = status?.state;
  $('#ai-start').disabled = live(st);
  $('#ai-pause').disabled = st !== 'recording';
  $('#ai-resume').disabled = st !== 'paused';
  $('#ai-stop').disabled = !live(st);
  $('#ai-consent-row').hidden = $('#ai-audio').value !== 'mic+system';
  const label = { starting: t('Iniciando', 'Starting'), recording: t('Grabando', 'Recording'), paused: t('En pausa', 'Paused'), processing: t('Procesando', 'Processing'), saved: t('Guardada', 'Saved'), error: t('Error', 'Error'), discarded: t('Descartada', 'Discarded') }[st];
  $('#ai-status').textContent = status ? `${label ?? st} · ${Math.floor((status.seconds ?? 0) / 60)}:${String(Math.floor((status.seconds ?? 0) % 60)).padStart(2, '0')} · ${usd(status.usd)}${status.text ? ' · ' + status.text : ''}` : t('Sin grabación.', 'Not recording.');
}

function renderNotes() {
  const box = $('#ai-notes');
  box.replaceChildren();
  if (!notes.length) box.append(el('li', { className: 'muted' }, t('Este proyecto aún no tiene notas.', 'This project has no notes yet.')));
  for (const n of notes) {
    const id = f(n, 'id');
    box.append(el('li', {},
      el('button', { className: 'link', onclick: () => post({ type: 'ai-note-get', id }) }, f(n, 'title') || id),
      el('small', {}, ` ${new Date(f(n, 'createdAt')).toLocaleString(t('es-CL', 'en-US'))} · ${Math.round((f(n, 'seconds') ?? 0) / 60)} min · ${usd(f(n, 'usd'))}${f(n, 'partial') ? t(' · parcial', ' · partial') : ''}`),
      el('span', { className: 'row' },
        el('button', { onclick: () => post({ type: 'ai-note-export', id, format: 'md' }) }, 'Markdown'),
        el('button', { onclick: () => post({ type: 'ai-note-export', id, format: 'txt' }) }, t('Texto', 'Text')),
        el('button', { onclick: () => confirm(t('¿Eliminar esta nota?', 'Delete this note?')) && post({ type: 'ai-note-delete', id }) }, t('Eliminar', 'Delete')))));
  }
  const view = $('#ai-note');
  view.hidden = !note;
  if (!note) return;
  $('#ai-note-title').textContent = note.title ?? '';
  $('#ai-note-body').textContent = note.markdown || note.summary?.resumen || '';
  $('#ai-note-transcript').textContent = note.transcript ?? '';
}

const render = () => { if (config) { renderProviders(); renderSettings(); } renderRecorder(); renderNotes(); };

const live = (st) => ['starting', 'recording', 'paused', 'processing'].includes(st);
on('ai-config', (m) => {
  config = m;
  if (m.session) status = { ...status, ...m.session };
  else if (live(status?.state)) status = { ...status, state: 'saved' };
  render();
});
on('ai-key-result', (m) => { message(m.message, !m.ok); if (m.ok && m.models?.length) listed[m.provider] = m.models; if (config) renderProviders(); });
on('ai-models', (m) => { listed[m.provider] = m.models ?? []; if (config) { renderProviders(); fillModels('transcribe'); fillModels('summary'); } });
on('ai-error', (m) => message(m.message, true));
on('ai-status', (m) => {
  if (status?.id !== m.id) $('#ai-transcript').textContent = '';
  status = m;
  if (m.text && m.code) message(m.text, /lost/.test(m.code));
  renderRecorder();
});
on('ai-transcript', (m) => { const n = $('#ai-transcript'); n.textContent += (n.textContent ? ' ' : '') + m.value; n.scrollTop = n.scrollHeight; });
on('ai-notes', (m) => {
  if (m.projectId !== state.projectId) return;
  notes = m.notes ?? [];
  if (note && !notes.some((n) => f(n, 'id') === note.id)) note = null;
  renderNotes();
  // The list follows a finished recording: the config then tells whether a session is still live.
  post({ type: 'ai-config-get' });
});
on('ai-note', (m) => { note = m.note; renderNotes(); });
on('ai-note-exported', (m) => notice(m.message));

// The ai-notes answer asks for the config too.
document.addEventListener('project-opened', () => { notes = []; note = null; post({ type: 'ai-notes-list', projectId: state.projectId ?? '' }); });

for (const role of ['transcribe', 'summary']) {
  $(`#ai-${role}-provider`).onchange = () => fillModels(role);
  $(`#ai-${role}-model`).onchange = () => describe(role);
}
$('#ai-save').onclick = () => post({ type: 'ai-settings-set', settings: {
  transcribe: { provider: $('#ai-transcribe-provider').value, model: $('#ai-transcribe-model').value },
  summary: { provider: $('#ai-summary-provider').value, model: $('#ai-summary-model').value },
  audio: $('#ai-set-audio').value, noteLanguage: $('#ai-lang').value,
  monthlyLimitUsd: Number($('#ai-month').value), sessionLimitUsd: Number($('#ai-session').value),
} });
$('#ai-audio').onchange = renderRecorder;
$('#ai-start').onclick = () => {
  message('');
  post({ type: 'ai-notes-start', projectId: state.projectId ?? '', audio: $('#ai-audio').value, consent: $('#ai-consent').checked });
};
$('#ai-pause').onclick = () => post({ type: 'ai-notes-pause' });
$('#ai-resume').onclick = () => post({ type: 'ai-notes-resume' });
$('#ai-stop').onclick = () => post({ type: 'ai-notes-stop' });
$('#ai-note-close').onclick = () => { note = null; renderNotes(); };
onLang(render);
