// Scenes: add, rename, reorder, delete (1 to 40), each with its media playlist and the presenter's camera.
import { $, el, t, onLang, onChange, notice, state, scene, changed, blankScene, uid } from './core.mjs';

const MaxScenes = 40;
const MaxVideoBytes = 8_000_000;
const MaxProjectBytes = 20_000_000; // ProjectStore refuses to save a larger project.

export function selectScene(id) {
  if (!state.project.scenes.some((s) => s.id === id)) return false;
  state.project.selectedScene = id;
  changed();
  return true;
}
// Stepping past either end stays put: the command is still carried out.
export function sceneStep(delta) {
  const list = state.project.scenes;
  const i = Math.max(0, Math.min(list.length - 1, list.indexOf(scene()) + delta));
  return selectScene(list[i].id);
}
export function mediaStep(delta) {
  const s = scene();
  s.mediaIndex = Math.max(0, Math.min(s.media.length - 1, (s.mediaIndex ?? 0) + delta));
  changed();
  return true;
}

function renderList() {
  const box = $('#scene-list');
  box.replaceChildren();
  state.project.scenes.forEach((s, i) => box.append(el('li', { className: s === scene() ? 'current' : '' },
    el('button', { className: 'link', onclick: () => selectScene(s.id) }, `${i + 1}. ${s.name}`),
    el('span', { className: 'row' },
      el('button', { title: t('Subir', 'Move up'), disabled: i === 0, onclick: () => move(i, -1) }, '↑'),
      el('button', { title: t('Bajar', 'Move down'), disabled: i === state.project.scenes.length - 1, onclick: () => move(i, 1) }, '↓'),
      el('button', { title: t('Eliminar', 'Delete'), disabled: state.project.scenes.length <= 1, onclick: () => remove(i) }, '✕')))));
  $('#scene-add').disabled = state.project.scenes.length >= MaxScenes;
  $('#scene-count').textContent = `${state.project.scenes.length} / ${MaxScenes}`;
}

function move(i, d) {
  const list = state.project.scenes;
  [list[i], list[i + d]] = [list[i + d], list[i]];
  changed();
}

function remove(i) {
  const list = state.project.scenes;
  if (list.length <= 1 || !confirm(t(`¿Eliminar la escena «${list[i].name}»?`, `Delete the scene “${list[i].name}”?`))) return;
  const wasCurrent = list[i] === scene();
  list.splice(i, 1);
  if (wasCurrent) state.project.selectedScene = list[Math.min(i, list.length - 1)].id;
  changed();
}

function renderEditor() {
  const s = scene();
  $('#scene-name').value = s.name;
  $('#scene-bg').value = s.background;
  $('#cam-on').checked = !!s.camera.on;
  $('#cam-pos').value = s.camera.position;
  $('#cam-size').value = s.camera.size;
  $('#cam-bg').value = s.camera.background ?? 'keep';
  const box = $('#media-list');
  box.replaceChildren();
  if (!s.media.length) box.append(el('li', { className: 'muted' }, t('Sin medios: agrega imágenes o videos.', 'No media: add images or videos.')));
  s.media.forEach((m, i) => box.append(el('li', { className: i === s.mediaIndex ? 'current' : '' },
    el('button', { className: 'link', onclick: () => { s.mediaIndex = i; changed(); } }, `${i + 1}. ${m.kind === 'video' ? '🎞' : '🖼'} ${m.name}`),
    el('span', { className: 'row' },
      el('button', { disabled: i === 0, onclick: () => { [s.media[i - 1], s.media[i]] = [s.media[i], s.media[i - 1]]; changed(); } }, '↑'),
      el('button', { disabled: i === s.media.length - 1, onclick: () => { [s.media[i + 1], s.media[i]] = [s.media[i], s.media[i + 1]]; changed(); } }, '↓'),
      el('button', { onclick: () => { s.media.splice(i, 1); s.mediaIndex = Math.max(0, Math.min(s.mediaIndex, s.media.length - 1)); changed(); } }, '✕')))));
}

const render = () => { renderList(); renderEditor(); };

// Images are scaled down to the output size and kept in the project as JPEG; short videos are kept whole.
function readImage(file) {
  return new Promise((resolve, reject) => {
    const img = new Image();
    img.onload = () => {
      const k = Math.min(1, 1920 / img.width, 1080 / img.height);
      const c = el('canvas', { width: Math.round(img.width * k), height: Math.round(img.height * k) });
      c.getContext('2d').drawImage(img, 0, 0, c.width, c.height);
      URL.revokeObjectURL(img.src);
      resolve(c.toDataURL('image/jpeg', 0.88));
    };
    img.onerror = reject;
    img.src = URL.createObjectURL(file);
  });
}
const readData = (file) => new Promise((resolve, reject) => {
  const r = new FileReader();
  r.onload = () => resolve(r.result); r.onerror = reject;
  r.readAsDataURL(file);
});

$('#media-add').onchange = async (e) => {
  const s = scene();
  for (const file of [...e.target.files]) {
    const kind = file.type.startsWith('video/') ? 'video' : file.type.startsWith('image/') ? 'image' : null;
    if (!kind) continue;
    if (kind === 'video' && file.size > MaxVideoBytes) { notice(t(`«${file.name}» supera 8 MB; usa un video más corto.`, `“${file.name}” is over 8 MB; use a shorter video.`), true); continue; }
    try {
      s.media.push({ id: uid(), name: file.name, kind, data: kind === 'image' ? await readImage(file) : await readData(file) });
      if (new Blob([JSON.stringify(state.project)]).size > MaxProjectBytes) { s.media.pop(); notice(t(`«${file.name}» haría que el proyecto supere 20 MB.`, `“${file.name}” would take the project past 20 MB.`), true); }
    }
    catch { notice(t(`No pudimos leer «${file.name}».`, `We couldn't read “${file.name}”.`), true); }
  }
  e.target.value = '';
  changed();
};
$('#scene-add').onclick = () => {
  if (state.project.scenes.length >= MaxScenes) return;
  const s = blankScene(t('Escena ', 'Scene ') + (state.project.scenes.length + 1));
  state.project.scenes.push(s);
  selectScene(s.id);
};
$('#scene-name').onchange = (e) => { scene().name = e.target.value.trim().slice(0, 80) || scene().name; changed(); };
$('#scene-bg').oninput = (e) => { scene().background = e.target.value; changed(); };
$('#cam-on').onchange = (e) => { scene().camera.on = e.target.checked; changed(); };
$('#cam-pos').onchange = (e) => { scene().camera.position = e.target.value; changed(); };
$('#cam-size').oninput = (e) => { scene().camera.size = Number(e.target.value); changed(); };
$('#cam-bg').onchange = (e) => { scene().camera.background = e.target.value; changed(); };

onChange(render);
onLang(render);
