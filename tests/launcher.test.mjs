import test from 'node:test';
import assert from 'node:assert';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import {spawnSync} from 'node:child_process';

const desktop = args => spawnSync('stubs/desktop', ['mono', 'out/CyneVioLauncher.exe', ...args], {encoding: 'utf8', timeout: 120000});

test('launcher --self-test passes', () => {
  assert.strictEqual(desktop(['--self-test']).status, 0);
});

test('launcher --render checks the window, the page-state bridge and the layout', () => {
  const png = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'render-')), 'r.png');
  const run = desktop(['--render', png]);
  assert.strictEqual(run.status, 0, fs.existsSync(png + '.error') ? fs.readFileSync(png + '.error', 'utf8') : run.stderr);
  const report = JSON.parse(fs.readFileSync(png + '.json', 'utf8'));
  assert.ok(report.settingsReachable && report.stateBridge && fs.statSync(png).size > 0);
  assert.strictEqual(JSON.parse(report.uiState).overflow, false);
});
