// Hand gestures and the camera's background, with MediaPipe (its runtime and the three models live in
// vendor/): a gesture held for a moment carries out the remote action the project maps it to, a scene
// may blur or remove what is behind the presenter, and `--gesture-lab` records labelled samples.
import { $, el, on, post, t, onLang, onChange, notice, state, scene, changed } from './core.mjs';
import { camera, startCamera, setCameraLayer } from './output.mjs';
import { perform } from './remote-panel.mjs';
import { Gestures, classify, holdFor } from './gesture-rule.mjs';

const names = {
  'open-palm': ['Mano abierta', 'Open palm'], fist: ['Puño', 'Fist'], 'point-up': ['Índice arriba', 'Pointing up'],
  'thumbs-up': ['Pulgar arriba', 'Thumbs up'], victory: ['Victoria (dos dedos)', 'Victory (two fingers)'],
};
// The phone remote's actions that make sense for a hand (`scene` needs a scene, `stop` is the phone's own).
const actions = {
  '': ['Nada', 'Nothing'], 'scene-next': ['Escena siguiente', 'Next scene'], 'scene-previous': ['Escena anterior', 'Previous scene'],
  'media-next': ['Medio siguiente', 'Next media'], 'media-previous': ['Medio anterior', 'Previous media'],
  trash: ['Borrar los dibujos', 'Clear the drawings'], hide: ['Ocultar o mostrar el contenido', 'Hide or show the content'],
};
const name = (g) => (g ? t(...names[g]) : '—');

const hold = holdFor(600);
const tasks = {}; // hands, segmenter: a promise while loading, then the task, or false when it can't run
let vision = null;
let lab = false;
let samples = 0;
let seen = { gesture: null, landmarks: null };
let lastFrame = -1;
const small = el('canvas'); // the frame the segmenter reads, scaled down: a cheap mask, smoothed when drawn
const mask = el('canvas');
const layer = el('canvas');
let masked = false;

// The model is fetched first, so a missing file turns the feature off with a notice before any of
// MediaPipe's runtime is loaded.
async function create(kind, model) {
  const r = await fetch('./vendor/' + model);
  if (!r.ok) throw new Error(`vendor/${model}: ${r.status}`);
  const baseOptions = { modelAssetBuffer: new Uint8Array(await r.arrayBuffer()) };
  vision ??= import('./vendor/vision_bundle.mjs').then(async (m) => ({ m, files: await m.FilesetResolver.forVisionTasks('./vendor/wasm') }));
  const { m, files } = await vision;
  return kind === 'hands'
    ? m.HandLandmarker.createFromOptions(files, { baseOptions, runningMode: 'VIDEO', numHands: 1 })
    : m.ImageSegmenter.createFromOptions(files, { baseOptions, runningMode: 'VIDEO', outputConfidenceMasks: true, outputCategoryMask: false });
}

function task(kind, model) {
  if (!(kind in tasks)) {
    tasks[kind] = create(kind, model).then((x) => { tasks[kind] = x; }, (e) => {
      tasks[kind] = false;
      console.warn(kind, e);
      notice(kind === 'hands'
        ? t('Los gestos quedan apagados: falta el modelo de manos (vendor/hand_landmarker.task) o no pudo cargarse.', "Gestures stay off: the hand model (vendor/hand_landmarker.task) is missing or couldn't load.")
        : t('No podemos quitar el fondo de la cámara: falta el modelo de segmentación (vendor/) o no pudo cargarse.', "We can't remove the camera's background: the segmentation model (vendor/) is missing or couldn't load."), true);
    });
  }
  return tasks[kind] instanceof Promise ? null : tasks[kind];
}

function watchHands(video, now) {
  const hands = task('hands', 'hand_landmarker.task');
  if (!hands) return;
  const landmarks = hands.detectForVideo(video, now).landmarks?.[0] ?? null;
  seen = { gesture: classify(landmarks), landmarks };
  $('#gesture-live').textContent = name(seen.gesture);
  // The lab only records: it carries out nothing.
  const fired = hold(seen.gesture, now);
  const action = fired && !lab && state.project.mappings[fired];
  if (action) perform(action);
}

function segment(video, now) {
  const wide = video.videoWidth / video.videoHeight > 1.2;
  const segmenter = task('segmenter', wide ? 'selfie_segmenter_landscape.tflite' : 'selfie_segmenter.tflite');
  if (!segmenter) return;
  const h = Math.round(256 * video.videoHeight / video.videoWidth);
  if (small.width !== 256 || small.height !== h) { small.width = 256; small.height = h; }
  small.getContext('2d').drawImage(video, 0, 0, small.width, small.height);
  segmenter.segmentForVideo(small, now, (result) => {
    // The selfie models give the person's confidence as their only (or last) mask.
    const m = result.confidenceMasks?.at(-1);
    if (!m) return;
    const conf = m.getAsFloat32Array();
    const img = new ImageData(m.width, m.height);
    for (let i = 0; i < conf.length; i++) img.data[i * 4 + 3] = conf[i] * 255;
    if (mask.width !== m.width || mask.height !== m.height) { mask.width = m.width; mask.height = m.height; }
    mask.getContext('2d').putImageData(img, 0, 0);
    masked = true;
  });
}

// output.mjs draws this instead of the bare camera: the person cut out by the mask, over nothing
// (remove) or over the camera blurred (blur).
setCameraLayer((settings) => {
  const video = camera();
  const mode = settings.background ?? 'keep';
  if (mode === 'keep' || !masked || !tasks.segmenter || !video) return null;
  const w = video.videoWidth, h = video.videoHeight;
  if (layer.width !== w || layer.height !== h) { layer.width = w; layer.height = h; }
  const g = layer.getContext('2d');
  g.clearRect(0, 0, w, h);
  g.drawImage(mask, 0, 0, w, h);
  g.globalCompositeOperation = 'source-in';
  g.drawImage(video, 0, 0, w, h);
  if (mode === 'blur') { g.globalCompositeOperation = 'destination-over'; g.filter = 'blur(16px)'; g.drawImage(video, 0, 0, w, h); g.filter = 'none'; }
  g.globalCompositeOperation = 'source-over';
  return layer;
});

function status(video, mapped) {
  if (tasks.hands === false) return t('Gestos apagados: falta el modelo de manos.', 'Gestures off: the hand model is missing.');
  if (!video) return t('Enciende tu cámara (Salida → Tu cámara) para usar gestos.', 'Turn on your camera (Output → Your camera) to use gestures.');
  if (!mapped && !lab) return t('Elige una acción para algún gesto para activarlos.', 'Choose an action for a gesture to turn them on.');
  if (tasks.hands instanceof Promise) return t('Cargando el modelo de manos…', 'Loading the hand model…');
  return t('Gestos activos: sostén un gesto un momento.', 'Gestures on: hold a gesture for a moment.');
}

function tick() {
  setTimeout(tick, 40);
  const video = camera();
  const mapped = Object.values(state.project.mappings).some((a) => a in actions && a);
  const text = status(video, mapped);
  if ($('#gesture-status').textContent !== text) $('#gesture-status').textContent = text;
  if (!video || video.currentTime === lastFrame) return;
  lastFrame = video.currentTime;
  const now = performance.now();
  try {
    if (mapped || lab) watchHands(video, now);
    const s = scene();
    if (s.camera.on && (s.camera.background ?? 'keep') !== 'keep') segment(video, now);
  } catch (e) { console.warn('gestures', e); }
}

function render() {
  const map = state.project.mappings;
  $('#gesture-map').replaceChildren(...Gestures.map((g) => el('label', {}, el('span', {}, name(g) + ' '),
    el('select', { onchange: (e) => { if (e.target.value) map[g] = e.target.value; else delete map[g]; changed(); } },
      Object.entries(actions).map(([a, text]) => el('option', { value: a, selected: (map[g] ?? '') === a }, t(...text)))))));
  const label = $('#lab-label');
  const old = label.value || Gestures[0];
  label.replaceChildren(...[...Gestures, 'none'].map((g) => el('option', { value: g, selected: g === old }, g === 'none' ? t('Ninguno', 'None') : name(g))));
  $('#lab-count').textContent = t(`Muestras sin guardar: ${samples}`, `Unsaved samples: ${samples}`);
  $('#gesture-live').textContent = name(seen.gesture);
}

// `--gesture-lab`: the window allows the camera without a click, so it starts at once.
on('gesture-lab', () => {
  lab = true;
  $('#gesture-lab').hidden = false;
  document.querySelector('nav button[data-tab="tab-gestures"]').click();
  if (!camera()) startCamera($('#cam-device').value);
});
$('#lab-record').onclick = () => {
  if (!seen.landmarks) return notice(t('No vemos ninguna mano en la cámara.', "We don't see a hand in the camera."), true);
  post({ type: 'lab-sample', sample: { label: $('#lab-label').value, landmarks: seen.landmarks.map(({ x, y, z }) => ({ x, y, z })), gesture: seen.gesture } });
  samples++;
  render();
};
$('#lab-save').onclick = () => { post({ type: 'lab-save' }); samples = 0; render(); };

onChange(render);
onLang(render);
tick();
