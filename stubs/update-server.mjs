// Stand-in for the CyneVio update server: node update-server.mjs <folder> [port, default 8731]. Serves manifest.json,
// computed from the folder's files (path, size, sha256), and each file at its path, else 404; prints its address, then
// each path asked for. Node built-ins only.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const folder = path.resolve(process.argv[2] || '.'), port = Number(process.argv[3] ?? 8731);
const walk = dir => fs.readdirSync(dir, {withFileTypes: true}).flatMap(entry => entry.isDirectory() ? walk(path.join(dir, entry.name)) : [path.join(dir, entry.name)]);
const sha256 = file => new Promise((resolve, reject) => {
  const sum = crypto.createHash('sha256');
  fs.createReadStream(file).on('error', reject).on('data', data => sum.update(data)).on('end', () => resolve(sum.digest('hex')));
});
const server = http.createServer(async (request, response) => {
  const name = decodeURIComponent(new URL(request.url, 'http://localhost').pathname.slice(1)), file = path.join(folder, name);
  console.log(name);
  if (name === 'manifest.json') {
    const files = await Promise.all(walk(folder).map(async file => ({path: path.relative(folder, file).split(path.sep).join('/'), size: fs.statSync(file).size, sha256: await sha256(file)})));
    return response.end(JSON.stringify({files}));
  }
  if (!name || !fs.existsSync(file) || !fs.statSync(file).isFile()) { response.statusCode = 404; return response.end(); }
  response.setHeader('Content-Length', fs.statSync(file).size);
  fs.createReadStream(file).pipe(response);
}).listen(port, '127.0.0.1', () => console.log(`http://127.0.0.1:${server.address().port}/`));
