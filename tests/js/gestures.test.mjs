import { test } from 'node:test';
import assert from 'node:assert/strict';
import { classify, holdFor } from '../../src/wwwroot/gesture-rule.mjs';

// An upright hand (fingers up, y grows downwards): each finger out or curled, the thumb out, folded or up.
const bases = [[0.42, 0.6], [0.5, 0.58], [0.57, 0.6], [0.63, 0.64]];
function hand(fingers, thumb = 'folded') {
  const p = (x, y) => ({ x, y, z: 0 });
  const tips = { out: [[0.36, 0.75], [0.32, 0.68], [0.29, 0.62]], folded: [[0.36, 0.75], [0.4, 0.7], [0.47, 0.68]], up: [[0.36, 0.7], [0.31, 0.45], [0.3, 0.3]] }[thumb];
  const lm = [p(0.5, 0.9), p(0.42, 0.82), ...tips.map(([x, y]) => p(x, y))];
  bases.forEach(([x, y], i) => {
    const dy = fingers[i] ? [0, -0.1, -0.17, -0.23] : [0, -0.08, -0.05, 0.02];
    lm.push(...dy.map((d) => p(x, y + d)));
  });
  return lm;
}

test('classify names the gestures from which fingers are out', () => {
  assert.equal(classify(hand([1, 1, 1, 1], 'out')), 'open-palm');
  assert.equal(classify(hand([0, 0, 0, 0])), 'fist');
  assert.equal(classify(hand([1, 0, 0, 0])), 'point-up');
  assert.equal(classify(hand([1, 1, 0, 0])), 'victory');
  assert.equal(classify(hand([0, 0, 0, 0], 'up')), 'thumbs-up');
});

test('classify answers null for no hand and for shapes it does not know', () => {
  assert.equal(classify(null), null);
  assert.equal(classify(hand([1, 1, 1, 1]).slice(0, 20)), null);
  assert.equal(classify(hand([0, 0, 1, 1])), null);
  assert.equal(classify(hand([0, 0, 0, 0], 'out')), null); // thumb sideways, not up
  assert.equal(classify(hand([1, 0, 0, 0]).map((q) => ({ ...q, y: 1 - q.y }))), null); // pointing down
});

test('a gesture fires once after being held, and again only after the hand changes', () => {
  const hold = holdFor(600);
  assert.equal(hold('fist', 0), null);
  assert.equal(hold('fist', 599), null);
  assert.equal(hold('fist', 600), 'fist');
  assert.equal(hold('fist', 3000), null);
  assert.equal(hold(null, 3100), null);
  assert.equal(hold('fist', 3200), null);
  assert.equal(hold('victory', 3500), null);
  assert.equal(hold('fist', 3600), null);
  assert.equal(hold('fist', 4200), 'fist');
});
