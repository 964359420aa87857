// The service started as the launcher starts it, on a temp data folder: import, grading, export,
// the kept grading across a restart, and the operation log.
import { test, after } from 'node:test';
import assert from 'node:assert/strict';
import { root, url, shutdown, freePort, startService } from './service.mjs';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import ExcelJS from 'exceljs';

const home = fs.mkdtempSync(path.join(os.tmpdir(), 'abcd-service-'));
const port = await freePort();
// Only a failed test leaves the service running.
after(() => shutdown(port).catch(() => {}));

async function stopService({ exited }) {
  await shutdown(port);
  await exited;
}

async function workbook(headers, rows) {
  const book = new ExcelJS.Workbook();
  book.addWorksheet('库存').addRows([headers, ...rows]);
  return Buffer.from(await book.xlsx.writeBuffer());
}

const importWorkbook = body => fetch(url(port, '/api/import'), { method: 'POST', body });

test('an imported workbook is graded, kept across a restart and exported', async () => {
  let service = await startService(root, port, home);
  const body = await workbook(['日均出库量', '物料编码', '物料名称', '库存数量'], [
    [10, 'M-A', '三十天', 300], [10, 'M-B', '六十天', 600], [10, 'M-C', '九十天', 900],
    [10, 'M-D', '九十一天', 910], [0, 'M-N', '无出库', 50], [5, '', '备注行', 1],
  ]);
  const answer = await importWorkbook(body);
  assert.equal(answer.status, 200);
  const graded = await answer.json();
  assert.deepEqual(graded.map(item => [item.code, item.days, item.grade]),
    [['M-A', 30, 'A'], ['M-B', 60, 'B'], ['M-C', 90, 'C'], ['M-D', 91, 'D'], ['M-N', null, 'D']]);

  await stopService(service);
  service = await startService(root, port, home);
  const download = await fetch(url(port, '/api/export'));
  assert.match(download.headers.get('content-disposition'), /filename="abcd-grading.xlsx"/);
  const exported = new ExcelJS.Workbook();
  await exported.xlsx.load(Buffer.from(await download.arrayBuffer()));
  const rows = exported.worksheets[0].getSheetValues().slice(1).map(row => [...row].slice(1));
  assert.deepEqual(rows, [
    ['物料编码', '物料名称', '库存数量', '日均出库量', '周转天数', '等级'],
    ['M-A', '三十天', 300, 10, 30, 'A'], ['M-B', '六十天', 600, 10, 60, 'B'], ['M-C', '九十天', 900, 10, 90, 'C'],
    ['M-D', '九十一天', 910, 10, 91, 'D'], ['M-N', '无出库', 50, 0, undefined, 'D'],
  ]);
  await stopService(service);

  const actions = fs.readFileSync(path.join(home, 'operation-log.jsonl'), 'utf8').trim().split('\n').map(line => JSON.parse(line).action);
  assert.deepEqual(actions, ['start', 'import', 'shutdown', 'start', 'export', 'shutdown']);
});

test('a workbook without a column is refused with its name', async () => {
  const service = await startService(root, port, home);
  const answer = await importWorkbook(await workbook(['物料编码', '物料名称', '库存数量'], [['M-1', '螺丝', 10]]));
  assert.equal(answer.status, 400);
  assert.deepEqual(await answer.json(), { error: '缺少列：日均出库量' });
  await stopService(service);
});
