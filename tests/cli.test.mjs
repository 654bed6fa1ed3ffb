import test, {after} from 'node:test';
import assert from 'node:assert';
import fs from 'node:fs';
import net from 'node:net';
import os from 'node:os';
import path from 'node:path';
import {spawn, spawnSync} from 'node:child_process';

const server = spawn(process.execPath, ['stubs/update-server.mjs', 'stubs/release', '0']), asked = [];
const base = await new Promise(resolve => server.stdout.once('data', data => resolve(String(data).trim())));
server.stdout.on('data', data => asked.push(...String(data).trim().split('\n')));
after(() => server.kill());
const dead = await new Promise(resolve => { const probe = net.createServer().listen(0, '127.0.0.1', () => { const {port} = probe.address(); probe.close(() => resolve(`http://127.0.0.1:${port}/`)); }); });
const release = file => fs.readFileSync(path.join('stubs/release', file), 'utf8');
const client = () => { const root = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'cli-')), 'client'); fs.cpSync('stubs/client', root, {recursive: true}); return root; };
const cli = async (action, root, sources = [base]) => {
  const config = path.join(path.dirname(root), 'config.json');
  fs.writeFileSync(config, JSON.stringify({sources, fullClient: false, retries: 2}));
  asked.length = 0;
  const run = spawnSync(process.execPath, ['out/src/cli.mjs', action, root, config], {encoding: 'utf8'});
  await new Promise(resolve => setTimeout(resolve, 100));
  return {status: run.status, lines: run.stdout.trim().split('\n').map(line => JSON.parse(line))};
};
const phases = lines => [...new Set(lines.map(line => line.phase))];

test('update installs the release, then finds nothing to change and repairs a file changed by hand', async () => {
  const root = client();
  let run = await cli('update', root);
  assert.deepStrictEqual(phases(run.lines), ['scope', 'source', 'check', 'download', 'stage', 'apply', 'result']);
  assert.deepStrictEqual([run.status, run.lines[0].mode, run.lines.at(-1)], [0, 'first', {phase: 'result', ready: true, changes: 2}]);
  assert.strictEqual(fs.readFileSync(path.join(root, 'system/l2.ini'), 'utf8'), release('system/l2.ini'));
  run = await cli('update', root);
  assert.deepStrictEqual([run.lines[0].mode, run.lines.at(-1).changes], ['full', 0]);
  fs.writeFileSync(path.join(root, 'SysTextures/CyneVio.utx'), 'changed');
  run = await cli('update', root);
  assert.strictEqual(run.lines.at(-1).changes, 1);
  assert.strictEqual(fs.readFileSync(path.join(root, 'SysTextures/CyneVio.utx'), 'utf8'), release('SysTextures/CyneVio.utx'));
});

test('a dead source is retried, then the next one is used; with none left the update ends in an error', async () => {
  let run = await cli('update', client(), [dead, base]);
  assert.deepStrictEqual(phases(run.lines).slice(0, 5), ['scope', 'source', 'retry', 'fallback', 'check']);
  assert.deepStrictEqual([run.lines[2].attempt, run.lines[2].max, run.lines[3].host], [2, 2, new URL(base).host]);
  assert.strictEqual(run.lines.at(-1).phase, 'result');
  run = await cli('update', client(), [dead]);
  assert.deepStrictEqual([run.status, run.lines.at(-1).phase], [1, 'error']);
});

test('after a pause only what is not staged intact is fetched; a journal left by an apply is recovered', async () => {
  let root = client();
  fs.mkdirSync(path.join(root, '.cynevio/staging/system'), {recursive: true});
  fs.cpSync('stubs/release/SysTextures', path.join(root, '.cynevio/staging/SysTextures'), {recursive: true});
  fs.writeFileSync(path.join(root, '.cynevio/staging/system/l2.ini'), release('system/l2.ini').slice(0, 5));
  let run = await cli('update', root);
  assert.deepStrictEqual([run.lines.at(-1).changes, asked], [2, ['manifest.json', 'system/l2.ini']]);
  root = client();
  fs.mkdirSync(path.join(root, '.cynevio/staging/system'), {recursive: true});
  fs.writeFileSync(path.join(root, '.cynevio/staging/system/l2.ini'), release('system/l2.ini'));
  fs.writeFileSync(path.join(root, '.cynevio/journal.json'), JSON.stringify({files: ['system/l2.ini']}));
  run = await cli('update', root);
  assert.deepStrictEqual(run.lines[0], {phase: 'recover', done: 1, total: 1, file: 'system/l2.ini'});
  assert.deepStrictEqual([fs.existsSync(path.join(root, '.cynevio/journal.json')), run.lines.at(-1).changes], [false, 1]);
});

test('play starts the game through start-game, and ends in an error without system/l2.exe', async () => {
  const root = client(), log = path.join(root, 'system/l2.log');
  await cli('update', root);
  let run = await cli('play', root);
  assert.deepStrictEqual([run.status, run.lines[0].mode, run.lines.at(-1).phase], [0, 'quick', 'launched']);
  for (let i = 0; i < 50 && !fs.existsSync(log); i++) await new Promise(resolve => setTimeout(resolve, 100));
  assert.strictEqual(fs.readFileSync(log, 'utf8').split('\n').filter(Boolean).length, 1);
  fs.rmSync(path.join(root, 'system/l2.exe'));
  run = await cli('play', root);
  assert.deepStrictEqual([run.status, run.lines.at(-1).phase], [1, 'error']);
});
