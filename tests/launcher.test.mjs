import test from 'node:test';
import assert from 'node:assert';
import {spawnSync} from 'node:child_process';

const desktop = args => spawnSync('stubs/desktop', ['mono', 'out/CyneVioLauncher.exe', ...args], {encoding: 'utf8', timeout: 120000});

test('launcher --self-test passes', () => {
  assert.strictEqual(desktop(['--self-test']).status, 0);
});
