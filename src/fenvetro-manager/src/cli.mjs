// CyneVio backend: node cli.mjs <update|play> <clientRoot> <configPath>. Recovers an interrupted apply, checks the client
// against the update source's manifest, downloads into staging, verifies, applies through a journal, then reports the
// result (update) or starts the game through start-game.exe (play). One JSON object a line on stdout; Node built-ins only.
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import {spawnSync} from 'node:child_process';
import {Readable} from 'node:stream';
import {pipeline} from 'node:stream/promises';
import {fileURLToPath} from 'node:url';

const [action, root, configPath] = process.argv.slice(2);
const say = line => process.stdout.write(JSON.stringify(line) + '\n');
const exists = file => fs.existsSync(file);
const sha256 = file => new Promise((resolve, reject) => {
  const sum = crypto.createHash('sha256');
  fs.createReadStream(file).on('error', reject).on('data', data => sum.update(data)).on('end', () => resolve(sum.digest('hex')));
});
const intact = async (file, entry) => exists(file) && fs.statSync(file).size === entry.size && await sha256(file) === entry.sha256;

async function main() {
  if (!['update', 'play'].includes(action) || !root || !configPath) throw new Error('Использование: cli.mjs <update|play> <папка клиента> <launcher.config.json>');
  const config = JSON.parse(fs.readFileSync(configPath, 'utf8')), sources = config.sources, retries = Math.max(1, config.retries || 1);
  const own = path.join(root, '.cynevio'), staging = path.join(own, 'staging'), journal = path.join(own, 'journal.json'), state = path.join(own, 'state.json');
  const target = file => path.join(root, ...file.split('/')), staged = file => path.join(staging, ...file.split('/'));
  const moveIn = (phase, files) => {
    files.forEach((file, index) => {
      if (exists(staged(file))) { fs.mkdirSync(path.dirname(target(file)), {recursive: true}); fs.renameSync(staged(file), target(file)); }
      say({phase, done: index + 1, total: files.length, file});
    });
    fs.rmSync(journal, {force: true});
    fs.rmSync(staging, {recursive: true, force: true});
  };
  fs.mkdirSync(own, {recursive: true});
  if (exists(journal)) moveIn('recover', JSON.parse(fs.readFileSync(journal, 'utf8')).files);
  const mode = !exists(state) ? 'first' : action === 'play' ? 'quick' : 'full';
  say(mode === 'first' ? {phase: 'scope', mode, fullClientBootstrap: !!config.fullClient} : {phase: 'scope', mode});
  let current = 0;
  say({phase: 'source', host: new URL(sources[0]).host});
  const request = async (file, use) => {
    for (;;) {
      for (let attempt = 1; ; attempt++) {
        try {
          const response = await fetch(new URL(file.split('/').map(encodeURIComponent).join('/'), sources[current]));
          if (!response.ok) throw new Error('HTTP ' + response.status);
          return await use(response);
        } catch (error) {
          if (attempt >= retries) break;
          say({phase: 'retry', attempt: attempt + 1, max: retries, file, reason: error.cause?.code || error.message});
          await new Promise(resolve => setTimeout(resolve, 500 * attempt));
        }
      }
      if (++current >= sources.length) throw new Error('Источники обновлений недоступны: ' + file);
      say({phase: 'fallback', host: new URL(sources[current]).host});
    }
  };
  const manifest = await request('manifest.json', response => response.json());
  const all = mode === 'full' || (mode === 'first' && config.fullClient);
  const how = file => all ? 'hash' : mode === 'first' ? (file.startsWith('system/') ? 'hash' : 'presence')
    : file.startsWith('system/') && file.endsWith('.ini') ? 'hash' : file === 'system/l2.exe' ? 'presence' : null;
  const checked = manifest.files.filter(entry => how(entry.path)), needed = [];
  for (const [index, entry] of checked.entries()) {
    if (how(entry.path) === 'hash' ? !await intact(target(entry.path), entry) : !exists(target(entry.path))) needed.push(entry);
    say({phase: 'check', done: index + 1, total: checked.length, file: entry.path});
  }
  for (const [index, entry] of needed.entries()) {
    if (!await intact(staged(entry.path), entry)) {
      fs.mkdirSync(path.dirname(staged(entry.path)), {recursive: true});
      await request(entry.path, response => pipeline(Readable.fromWeb(response.body), fs.createWriteStream(staged(entry.path))));
    }
    say({phase: 'download', done: index + 1, total: needed.length, file: entry.path});
  }
  for (const [index, entry] of needed.entries()) {
    if (!await intact(staged(entry.path), entry)) { fs.rmSync(staged(entry.path), {force: true}); throw new Error('Файл повреждён при загрузке: ' + entry.path); }
    say({phase: 'stage', done: index + 1, total: needed.length, file: entry.path});
  }
  fs.writeFileSync(journal, JSON.stringify({files: needed.map(entry => entry.path)}));
  moveIn('apply', needed.map(entry => entry.path));
  fs.writeFileSync(state, JSON.stringify({checked: new Date().toISOString()}));
  if (action === 'update') return say({phase: 'result', ready: true, changes: needed.length});
  const game = target('system/l2.exe');
  if (!exists(game)) throw new Error('Не найден system/l2.exe: выберите корень клиента High Five.');
  const starter = path.join(path.dirname(path.dirname(fileURLToPath(import.meta.url))), 'start-game.exe');
  const run = process.platform === 'win32' ? spawnSync(starter, [game], {encoding: 'utf8'}) : spawnSync('mono', [starter, game], {encoding: 'utf8'});
  if (run.status === 0) return say({phase: 'launched'});
  throw new Error(run.status === 2 ? 'Запуск игры отменён: разрешение Windows не получено.' : 'Игра не запустилась: ' + (run.stderr || run.error?.message || '').trim());
}

main().catch(error => { say({phase: 'error', message: error.message}); process.exitCode = 1; });
