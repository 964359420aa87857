// The tool's local service, started by the launcher as `runtime/node.exe server.mjs [--replace-existing]`
// with PORT, HOST, ABCD_INVENTORY_HOME and ABCD_OPERATION_LOG set.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { randomUUID } from 'node:crypto';
import { fileURLToPath } from 'node:url';
import { readInventory } from './src/excel.mjs';
import { gradeItems } from './src/rules.mjs';
import { openStore } from './src/store.mjs';
import { exportWorkbook } from './src/export.mjs';

const appDir = path.dirname(fileURLToPath(import.meta.url));
const { PORT, HOST, ABCD_INVENTORY_HOME, ABCD_OPERATION_LOG } = process.env;
const buildId = JSON.parse(fs.readFileSync(path.join(appDir, 'build-info.json'), 'utf8')).buildId;
// New for every process, so the launcher can tell a replacement from the server it replaces.
const runtimeId = 'abcd-inventory-' + randomUUID();
const store = openStore(ABCD_INVENTORY_HOME);

function log(action, figures) {
  fs.appendFileSync(ABCD_OPERATION_LOG, JSON.stringify({ time: new Date().toISOString(), action, ...figures }) + '\n');
}

function send(res, status, type, body, headers) {
  res.writeHead(status, { 'Content-Type': type, ...headers });
  res.end(body);
}

const json = (res, status, value) => send(res, status, 'application/json; charset=utf-8', JSON.stringify(value));

async function handle(req, res) {
  const route = req.method + ' ' + new URL(req.url, 'http://localhost').pathname;
  if (route === 'GET /api/status') return json(res, 200, { runtimeId, buildId });
  if (route === 'GET /') return send(res, 200, 'text/html; charset=utf-8', fs.readFileSync(path.join(appDir, 'public', 'index.html')));
  if (route === 'POST /api/import') {
    const chunks = [];
    for await (const chunk of req) chunks.push(chunk);
    let items;
    try {
      items = gradeItems(await readInventory(Buffer.concat(chunks)));
    } catch (error) {
      return json(res, 400, { error: error.message });
    }
    store.save(items);
    log('import', { items: items.length });
    return json(res, 200, items);
  }
  if (route === 'GET /api/export') {
    const items = store.load();
    log('export', { items: items.length });
    return send(res, 200, 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet', await exportWorkbook(items),
      { 'Content-Disposition': 'attachment; filename="abcd-grading.xlsx"' });
  }
  if (route === 'POST /api/shutdown') {
    log('shutdown', { buildId, runtimeId });
    // Exits once the answer is out, which frees the port for the build that replaces this one.
    res.on('finish', () => process.exit(0));
    return json(res, 200, { ok: true });
  }
  json(res, 404, { error: 'Not found' });
}

const server = http.createServer((req, res) => handle(req, res).catch(error => json(res, 500, { error: error.message })));
const replaceExisting = process.argv.includes('--replace-existing');
if (replaceExisting) {
  await fetch(`http://${HOST}:${PORT}/api/shutdown`, { method: 'POST' }).catch(() => {});
}
// The old server may take a moment to free the port, so a replacement retries for about five
// seconds; otherwise a busy port ends this process with its error.
for (let attempt = 0; ; attempt++) {
  try {
    await new Promise((resolve, reject) => server.once('error', reject).listen(Number(PORT), HOST, resolve));
    break;
  } catch (error) {
    if (!replaceExisting || error.code !== 'EADDRINUSE' || attempt >= 50) throw error;
    await new Promise(resolve => setTimeout(resolve, 100));
  }
}
log('start', { port: Number(PORT), buildId, runtimeId });
