// Stand-in for the Edge WebView2 runtime, a browser that Linux lacks: WebView2.cs runs `node host.mjs` and talks to it
// in JSON lines (commands on stdin, events and answers on stdout); the page runs here in headless Chromium through
// playwright-core. Popups are closed and permissions denied, as the launcher's handlers would answer them.
import {chromium} from 'playwright-core';
import path from 'node:path';
import readline from 'node:readline';

const send = message => process.stdout.write(JSON.stringify(message) + '\n');
const maps = {}, answers = {};
let size = {width: 800, height: 600}, zoom = 1, next = 0;
const browser = await chromium.launch({executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu',
  '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run']});
const page = await browser.newPage({viewport: null});
const cdp = await page.context().newCDPSession(page);
const metrics = () => cdp.send('Emulation.setDeviceMetricsOverride', {width: Math.round(size.width / zoom),
  height: Math.round(size.height / zoom), deviceScaleFactor: zoom, mobile: false});
page.on('popup', popup => popup.close());
await page.exposeBinding('webviewPost', (source, json) => send({ev: 'message', source: source.frame.url(), json}));
await page.addInitScript(() => {
  const target = new EventTarget();
  window.chrome = window.chrome || {};
  window.chrome.webview = {postMessage: message => window.webviewPost(JSON.stringify(message)),
    addEventListener: (type, listener) => target.addEventListener(type, listener),
    removeEventListener: (type, listener) => target.removeEventListener(type, listener),
    receive: data => target.dispatchEvent(new MessageEvent('message', {data}))};
});
await page.route('**/*', async route => {
  const request = route.request(), url = new URL(request.url());
  if (request.isNavigationRequest() && request.frame() === page.mainFrame()) {
    const id = ++next;
    send({ev: 'starting', id, url: request.url()});
    if (await new Promise(resolve => answers[id] = resolve)) return route.abort('aborted');
  }
  const folder = maps[url.hostname];
  if (!folder) return route.continue();
  await route.fulfill({path: path.join(folder, decodeURIComponent(url.pathname))}).catch(() => route.fulfill({status: 404}));
});
cdp.on('Page.screencastFrame', frame => {
  send({ev: 'frame', png: frame.data});
  cdp.send('Page.screencastFrameAck', {sessionId: frame.sessionId}).catch(() => {});
});
await cdp.send('Page.startScreencast', {format: 'png'});
readline.createInterface({input: process.stdin}).on('line', async line => {
  const m = JSON.parse(line);
  try {
    if (m.op === 'map') maps[m.host.toLowerCase()] = m.folder;
    else if (m.op === 'size') { size = m; await metrics(); }
    else if (m.op === 'zoom') { zoom = m.zoom; await metrics(); }
    else if (m.op === 'answer') answers[m.id](m.cancel);
    else if (m.op === 'navigate') page.goto(m.url).then(() => send({ev: 'completed', ok: true}), () => send({ev: 'completed', ok: false}));
    else if (m.op === 'post') await page.evaluate(data => window.chrome.webview.receive(data), JSON.parse(m.json));
    else if (m.op === 'eval') send({id: m.id, result: await page.evaluate(script => {
      try { return JSON.stringify((0, eval)(script)) ?? 'null'; } catch { return 'null'; } }, m.arg)});
    else if (m.op === 'capture') send({id: m.id, result: (await cdp.send('Page.captureScreenshot', {format: m.arg})).data});
    else if (m.op === 'click') await page.mouse.click(m.x / zoom, m.y / zoom);
  } catch (error) { if (m.id) send({id: m.id, error: error.message}); }
}).on('close', () => browser.close().finally(() => process.exit(0)));
send({ev: 'ready'});
