// Drawing over the screen: the tools, their colours, undo and clear, and the tool dial with its
// geometry and transparency (kept in the project's settings).
import { $, el, on, post, t, onLang, onChange, state, changed } from './core.mjs';

// The window's AnnotationTools.All with its DefaultColor; replaced by the keys of the colours the window reports.
const defaults = { arrow: '#e53935', pen: '#1e88e5', highlighter: '#ffd600', line: '#43a047', rectangle: '#f2560a', ellipse: '#8e24aa' };
let tools = Object.keys(defaults);
const names = {
  arrow: ['Flecha', 'Arrow'], pen: ['Lápiz', 'Pen'], highlighter: ['Resaltador', 'Highlighter'], line: ['Línea', 'Line'],
  rectangle: ['Rectángulo', 'Rectangle'], ellipse: ['Elipse', 'Ellipse'],
};
let active = null;
let dialOpen = false;

const settings = () => state.project.settings;

export function setTool(tool) { post({ type: 'annotate-tool', tool }); }

function render() {
  const box = $('#tool-list');
  box.replaceChildren();
  for (const tool of tools) {
    const [es, en] = names[tool] ?? [tool, tool];
    box.append(el('span', { className: 'tool' },
      el('button', { className: tool === active ? 'on' : '', onclick: () => setTool(tool === active ? null : tool) }, t(es, en)),
      el('input', { type: 'color', value: settings().colors[tool] ?? defaults[tool], title: t('Color', 'Colour'),
        onchange: (e) => { settings().colors[tool] = e.target.value; changed(); post({ type: 'annotate-colors', colors: settings().colors }); } })));
  }
  const d = settings().dial;
  $('#dial-open').textContent = dialOpen ? t('Ocultar dial', 'Hide dial') : t('Mostrar dial', 'Show dial');
  $('#dial-scale').value = d.scale ?? 1;
  $('#dial-opacity').value = String(d.transparency ?? 0);
}

export function showDial() {
  const d = settings().dial;
  post({ type: 'dial-show', transparency: d.transparency ?? 0, scale: d.scale ?? 1, x: d.x ?? undefined, y: d.y ?? undefined });
}

on('annotate-state', (m) => { active = m.tool ?? null; render(); });
on('annotate-colors', (m) => {
  if (!m.colors) return;
  tools = Object.keys(m.colors);
  Object.assign(settings().colors, m.colors);
  changed();
});
on('dial', (m) => { dialOpen = !!m.open; render(); });
on('dial-toggle', () => (dialOpen ? post({ type: 'dial-hide' }) : showDial()));
on('dial-geometry', (m) => { Object.assign(settings().dial, { scale: m.scale, x: m.x, y: m.y }); changed(); });
on('dial-opacity', (m) => { settings().dial.transparency = m.transparency; changed(); });
// Colours kept in the project go back to the window whenever a project opens.
document.addEventListener('project-opened', () => { if (Object.keys(settings().colors).length) post({ type: 'annotate-colors', colors: settings().colors }); });

$('#tool-undo').onclick = () => post({ type: 'annotate-undo' });
$('#tool-clear').onclick = () => post({ type: 'annotate-clear' });
$('#tool-off').onclick = () => setTool(null);
$('#dial-open').onclick = () => (dialOpen ? post({ type: 'dial-hide' }) : showDial());
$('#dial-scale').onchange = (e) => { settings().dial.scale = Number(e.target.value); changed(); post({ type: 'dial-scale', value: settings().dial.scale }); };
$('#dial-opacity').onchange = (e) => { settings().dial.transparency = Number(e.target.value); changed(); post({ type: 'dial-opacity', value: settings().dial.transparency }); };
$('#dial-reset').onclick = () => post({ type: 'dial-reset' });

onChange(render);
onLang(render);
