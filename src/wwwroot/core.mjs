// The bridge to StudioWindow, the language, the open project and its saving, shared by every panel.
const view = window.chrome?.webview;
const handlers = {};
const langHooks = [];
const changeHooks = [];

export const verify = new URLSearchParams(location.search).has('verify');
export let lang = 'es';
export const t = (es, en) => (lang === 'en' ? en : es);
export const $ = (sel) => document.querySelector(sel);

export function post(msg) {
  if (view) view.postMessage(msg); else console.log('post', msg);
}

export function on(type, fn) { (handlers[type] ??= []).push(fn); }

// Resolves with the next message of that type that passes the test, or null after ms.
export function waitFor(type, test = () => true, ms = 15000) {
  return new Promise((resolve) => {
    const list = (handlers[type] ??= []);
    const done = (m) => { list.splice(list.indexOf(fn), 1); clearTimeout(timer); resolve(m); };
    const fn = (m) => test(m) && done(m);
    const timer = setTimeout(() => done(null), ms);
    list.push(fn);
  });
}

view?.addEventListener('message', (e) => {
  const m = e.data;
  if (!m || typeof m.type !== 'string') return;
  for (const fn of [...(handlers[m.type] ?? [])]) {
    try { fn(m); } catch (err) { console.error(m.type, err); }
  }
});

// el('button', {onclick}, 'text'): a small element builder; strings become text, never HTML.
export function el(tag, attrs = {}, ...children) {
  const node = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs ?? {})) {
    if (v == null || v === false) continue;
    if (k.startsWith('on')) node.addEventListener(k.slice(2), v);
    else if (k in node && k !== 'list') node[k] = v;
    else node.setAttribute(k, v === true ? '' : v);
  }
  for (const c of children.flat()) if (c != null && c !== false) node.append(c instanceof Node ? c : String(c));
  return node;
}

// Static texts carry data-es / data-en.
export function onLang(fn) { langHooks.push(fn); }
export function setLang(value) {
  lang = value === 'en' ? 'en' : 'es';
  document.documentElement.lang = lang;
  for (const n of document.querySelectorAll('[data-es]')) n.textContent = n.dataset[lang];
  for (const fn of langHooks) fn();
}
on('lang', (m) => setLang(m.lang));

let noticeTimer;
export function notice(text, bad = false) {
  const n = $('#notice');
  if (!text) return;
  n.textContent = text; n.className = bad ? 'bad' : ''; n.hidden = false;
  clearTimeout(noticeTimer); noticeTimer = setTimeout(() => (n.hidden = true), 8000);
}
on('notice', (m) => notice(m.text));

export const uid = () => Math.random().toString(36).slice(2, 10);

export function blankScene(name) {
  return { id: uid(), name, background: '#101820', media: [], mediaIndex: 0, camera: { on: true, position: 'br', size: 30 } };
}

export function blankProject(name) {
  return {
    schemaVersion: 1, name, scenes: [blankScene(t('Escena 1', 'Scene 1'))], selectedScene: null,
    settings: { resolution: 1080, colors: {}, dial: { transparency: 0, scale: 1, x: null, y: null }, bubble: { corner: 'bottom-right', size: 240, mirror: true, ring: '#ffffff' } },
    mappings: {},
  };
}

// Fills what an older or foreign project may lack, keeping everything else (mappings untouched).
export function normalize(p, name) {
  const base = blankProject(name ?? p?.name ?? '');
  if (!p || typeof p !== 'object') return base;
  p.schemaVersion = 1;
  p.name ??= base.name;
  if (!Array.isArray(p.scenes) || p.scenes.length === 0) p.scenes = base.scenes;
  p.scenes = p.scenes.slice(0, 40).map((s) => ({ ...blankScene(t('Escena', 'Scene')), ...s }));
  p.settings = { ...base.settings, ...(p.settings && typeof p.settings === 'object' ? p.settings : {}) };
  if (!p.mappings || typeof p.mappings !== 'object' || Array.isArray(p.mappings)) p.mappings = {};
  if (!p.scenes.some((s) => s.id === p.selectedScene)) p.selectedScene = p.scenes[0].id;
  return p;
}

export const state = { project: normalize(null, 'TelreRen'), projectId: null, hidden: false, outputs: { camera: false, window: false } };

export const scene = () => state.project.scenes.find((s) => s.id === state.project.selectedScene) ?? state.project.scenes[0];

export function onChange(fn) { changeHooks.push(fn); }

// Every edit calls changed(): panels refresh and the project is saved a moment later.
let saveTimer;
export function changed(save = true) {
  for (const fn of changeHooks) fn();
  if (!save) return;
  clearTimeout(saveTimer); saveTimer = setTimeout(saveNow, 800);
}
export function saveNow() {
  clearTimeout(saveTimer);
  if (state.projectId && !verify) post({ type: 'project-save', id: state.projectId, project: JSON.stringify(state.project) });
}

// The closing handler of the window reads these two.
// Until a project is opened the page holds only a placeholder, which must not be saved.
window.gliver = { getProject: () => (state.projectId ? state.project : null), projectId: () => state.projectId };
