// The project library: list, open, create, rename, duplicate, activate and deactivate.
import { $, el, on, post, t, onLang, notice, state, normalize, changed, saveNow } from './core.mjs';

let list = { current: null, limit: 50, projects: [] };

function ask(text, value) {
  const name = prompt(text, value ?? '');
  return name === null ? null : name.trim();
}

function render() {
  const box = $('#project-list');
  box.replaceChildren();
  $('#project-count').textContent = `${list.projects.length} / ${list.limit}`;
  $('#project-name').textContent = state.project.name ?? '';
  for (const p of list.projects) {
    const current = p.id === state.projectId;
    box.append(el('li', { className: current ? 'current' : p.active ? '' : 'off' },
      el('b', {}, p.name),
      el('small', {}, current ? t(' (abierto)', ' (open)') : p.active ? '' : t(' (inactivo)', ' (inactive)'),
        p.updated ? ' · ' + new Date(p.updated).toLocaleString(t('es-CL', 'en-US')) : ''),
      el('span', { className: 'row' },
        !current && p.active && el('button', { onclick: () => open(p.id) }, t('Abrir', 'Open')),
        el('button', { onclick: () => { const n = ask(t('Nuevo nombre', 'New name'), p.name); if (n !== null) post({ type: 'project-rename', id: p.id, name: n }); } }, t('Renombrar', 'Rename')),
        el('button', { onclick: () => { const n = ask(t('Nombre de la copia', 'Name of the copy'), p.name + t(' (copia)', ' (copy)')); if (n !== null) { saveNow(); post({ type: 'project-duplicate', id: p.id, name: n }); } } }, t('Duplicar', 'Duplicate')),
        !current && el('button', { onclick: () => post({ type: 'project-active', id: p.id, active: !p.active }) }, p.active ? t('Desactivar', 'Deactivate') : t('Activar', 'Activate')))));
  }
}

function open(id) {
  saveNow();
  post({ type: 'project-open', id });
}

function setList(l) {
  if (!l || !Array.isArray(l.projects)) return;
  list = l;
  const mine = l.projects.find((p) => p.id === state.projectId);
  // A rename from the list also renames the open project's own copy of its name.
  if (mine && mine.name !== state.project.name) { state.project.name = mine.name; changed(); }
  render();
}

on('project-opened', (m) => {
  let project = null;
  try { project = m.project ? JSON.parse(m.project) : null; } catch { project = null; }
  notice(m.notice);
  state.projectId = m.id ?? null;
  const entry = m.list?.projects?.find((p) => p.id === m.id);
  state.project = normalize(project, entry?.name ?? t('Mi presentación', 'My presentation'));
  if (entry) state.project.name = entry.name;
  setList(m.list);
  changed(!project || m.recovered);
  document.dispatchEvent(new Event('project-opened'));
});
on('project-list', (m) => setList(m.list));

$('#project-new').onclick = () => {
  const name = ask(t('Nombre del proyecto nuevo', 'Name of the new project'));
  if (name !== null) post({ type: 'project-create', name });
};
$('#project-import').onchange = async (e) => {
  const file = e.target.files[0];
  e.target.value = '';
  if (!file) return;
  try {
    const project = normalize(JSON.parse(await file.text()));
    const name = ask(t('Nombre del proyecto importado', 'Name of the imported project'), project.name || file.name.replace(/\.json$/i, ''));
    if (name !== null) post({ type: 'project-create', name, project: JSON.stringify({ ...project, name }) });
  } catch { notice(t('Ese archivo no es un proyecto válido.', "That file isn't a valid project."), true); }
};
$('#project-export').onclick = () => {
  const a = el('a', { href: URL.createObjectURL(new Blob([JSON.stringify(state.project, null, 1)], { type: 'application/json' })), download: (state.project.name || 'proyecto') + '.json' });
  a.click();
  setTimeout(() => URL.revokeObjectURL(a.href), 5000);
};
onLang(render);
