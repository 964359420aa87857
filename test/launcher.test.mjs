// Runs the built launcher under Mono as a user would, one case per launcher job; needs a display
// (xvfb-run) for its message boxes, which xdotool answers.
import { test, after } from 'node:test';
import assert from 'node:assert/strict';
import { spawn, execFileSync } from 'node:child_process';
import { root, status, shutdown, freePort, startService } from './service.mjs';
import { once } from 'node:events';
import fs from 'node:fs';
import net from 'node:net';
import os from 'node:os';
import path from 'node:path';

const buildId = JSON.parse(fs.readFileSync(path.join(root, 'build-info.json'), 'utf8')).buildId;
const usedPorts = [];
const tempDir = () => fs.mkdtempSync(path.join(os.tmpdir(), 'abcd-launch-'));
async function newPort() {
  const port = await freePort();
  usedPorts.push(port);
  return port;
}

// Starts the launcher and, with a key, answers the message box that it shows; resolves to its
// exit code and launcher.log.
async function launch(port, home, key, exe = path.join(root, 'AbcdInventoryGradingTool.exe')) {
  const env = { ...process.env, PATH: `${root}/stubs:${process.env.PATH}`, ABCD_LAUNCHER_DATA_HOME: home, ABCD_PORT: String(port), ABCD_NO_BROWSER: '1' };
  const launcher = spawn('mono', [exe], { env, stdio: 'ignore' });
  const exited = once(launcher, 'exit');
  // The box's title is the tool's; xdotool matches only its ASCII start.
  try {
    if (key) execFileSync('timeout', ['20', 'xdotool', 'search', '--sync', '--onlyvisible', '--name', '^ABCD', 'windowfocus', '--sync', 'sleep', '0.5', 'key', key]);
  } catch (error) {
    launcher.kill();
    throw error;
  }
  const [code] = await exited;
  return { code, log: fs.readFileSync(path.join(home, 'launcher.log'), 'utf8') };
}

// Another build of the tool: a copy of the service with its own buildId, started as the launcher starts it.
async function startOtherBuild(port, home) {
  const dir = tempDir();
  for (const part of ['server.mjs', 'src', 'public']) fs.cpSync(path.join(root, part), path.join(dir, part), { recursive: true });
  fs.symlinkSync(path.join(root, 'node_modules'), path.join(dir, 'node_modules'));
  fs.writeFileSync(path.join(dir, 'build-info.json'), '{"buildId": "older-build"}');
  return startService(dir, port, home);
}

after(() => Promise.all(usedPorts.map(port => shutdown(port).catch(() => {}))));

test('a fresh launch starts the service, a second one reuses it', async () => {
  const port = await newPort();
  const home = tempDir();
  const first = await launch(port, home);
  assert.equal(first.code, 0);
  assert.match(first.log, /\tlaunch\.started\t/);
  const running = await status(port);
  assert.match(running.runtimeId, /^abcd-inventory-/);
  assert.equal(running.buildId, buildId);
  assert.match(fs.readFileSync(path.join(home, 'operation-log.jsonl'), 'utf8'), new RegExp(`"action":"start".*"${running.runtimeId}"`));

  const second = await launch(port, home);
  assert.match(second.log, /\tlaunch\.open_existing\t/);
  assert.equal((await status(port)).runtimeId, running.runtimeId);
});

test('another build on the port is kept after No and replaced after Yes', async () => {
  const port = await newPort();
  const home = tempDir();
  const old = await startOtherBuild(port, home);

  const kept = await launch(port, home, 'Return');
  assert.match(kept.log, /\tlaunch\.replace_cancelled\t/);
  assert.equal((await status(port)).runtimeId, old.runtimeId);

  const replaced = await launch(port, home, 'y');
  assert.match(replaced.log, /\tlaunch\.replace_confirmed\t[^]*\tlaunch\.started\t/);
  const running = await status(port);
  assert.notEqual(running.runtimeId, old.runtimeId);
  assert.equal(running.buildId, buildId);
  assert.deepEqual(await old.exited, [0, null]);
});

test('a port held by another program is refused and left alone', async t => {
  const port = await newPort();
  const listener = net.createServer().listen(port, '127.0.0.1');
  await once(listener, 'listening');
  t.after(() => listener.close());
  const { log } = await launch(port, tempDir(), 'Return');
  assert.match(log, /\tlaunch\.blocked_unknown_port\t[^]*\tlaunch\.failed\t.*已被其他程序占用/);
  assert.ok(listener.listening);
});

test('a bad ABCD_PORT and an incomplete folder fail with their message', async () => {
  const badPort = await launch(80, tempDir(), 'Return');
  assert.match(badPort.log, /\tlaunch\.failed\tABCD_PORT 必须是 1024 到 65535 之间的端口号/);

  const lonely = tempDir();
  fs.copyFileSync(path.join(root, 'AbcdInventoryGradingTool.exe'), path.join(lonely, 'AbcdInventoryGradingTool.exe'));
  const incomplete = await launch(await newPort(), lonely, 'Return', path.join(lonely, 'AbcdInventoryGradingTool.exe'));
  assert.ok(incomplete.log.includes('\tlaunch.failed\t工具包不完整或尚未完整解压。  缺少：' + path.join(lonely, 'runtime', 'node.exe')));
});
