import test from 'node:test';
import assert from 'node:assert';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import {spawnSync} from 'node:child_process';

const startGame = args => spawnSync('mono', ['out/start-game.exe', ...args], {encoding: 'utf8'});

test('start-game refuses a relative path or a wrong argument count', () => {
  assert.strictEqual(startGame(['game/run.sh']).status, 1);
  assert.strictEqual(startGame([]).status, 1);
});

test('start-game starts an absolute program in its own folder', async () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'start-game-'));
  fs.writeFileSync(path.join(dir, 'run.sh'), '#!/bin/sh\npwd > ran.txt\n', {mode: 0o755});
  assert.strictEqual(startGame([path.join(dir, 'run.sh')]).status, 0);
  const ran = path.join(dir, 'ran.txt');
  for (let i = 0; i < 50 && !fs.existsSync(ran); i++) await new Promise(r => setTimeout(r, 100));
  assert.strictEqual(fs.readFileSync(ran, 'utf8').trim(), fs.realpathSync(dir));
});
