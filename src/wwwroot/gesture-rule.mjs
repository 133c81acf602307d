// The rule that turns MediaPipe's 21 hand landmarks into a gesture, and the hold that fires it once.
// Pure (no DOM, no MediaPipe), so node's test runner imports it as it is.
// Landmarks: 0 wrist; thumb 1–4; index 5–8; middle 9–12; ring 13–16; pinky 17–20 (base, two joints, tip).
// Coordinates are MediaPipe's: x and y in 0–1 of the frame, y growing downwards.

export const Gestures = ['open-palm', 'fist', 'point-up', 'thumbs-up', 'victory'];

const dist = (a, b) => Math.hypot(a.x - b.x, a.y - b.y, (a.z ?? 0) - (b.z ?? 0));

// A finger is out when its tip lies clearly farther from the wrist than its middle joint; a curled
// finger folds its tip back towards the palm.
const fingerOut = (lm, pip, tip) => dist(lm[0], lm[tip]) > dist(lm[0], lm[pip]) * 1.1;
// The thumb is out when its tip lies farther from the pinky's base than its last joint does: folded
// over the palm it points back towards the pinky.
const thumbOut = (lm) => dist(lm[4], lm[17]) > dist(lm[3], lm[17]);
const highest = (lm, i) => lm.every((p) => p.y >= lm[i].y);

export function classify(lm) {
  if (!Array.isArray(lm) || lm.length < 21 || lm.some((p) => !p || !Number.isFinite(p.x) || !Number.isFinite(p.y))) return null;
  const [index, middle, ring, pinky] = [[6, 8], [10, 12], [14, 16], [18, 20]].map(([pip, tip]) => fingerOut(lm, pip, tip));
  const thumb = thumbOut(lm);
  if (index && middle && ring && pinky) return 'open-palm';
  if (index && middle && !ring && !pinky) return 'victory';
  if (index && !middle && !ring && !pinky) return highest(lm, 8) ? 'point-up' : null;
  if (index || middle || ring || pinky) return null;
  if (!thumb) return 'fist';
  return highest(lm, 4) ? 'thumbs-up' : null;
}

// hold(gesture, now) answers the gesture once it has been seen on every frame for `ms`, then nothing
// until the hand shows something else (no hand counts as a change).
export function holdFor(ms) {
  let current = null, since = 0, fired = false;
  return (gesture, now) => {
    if (gesture !== current) { current = gesture; since = now; fired = false; }
    if (!current || fired || now - since < ms) return null;
    fired = true;
    return current;
  };
}
