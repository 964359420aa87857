// Shared by the tests: a free port, and the service started as the launcher starts it.
import { spawn } from 'node:child_process';
import { once } from 'node:events';
import net from 'node:net';
import path from 'node:path';

export const root = path.resolve(import.meta.dirname, '..');
export const url = (port, route) => `http://127.0.0.1:${port}${route}`;
export const status = async port => (await fetch(url(port, '/api/status'))).json();
// The service's own way out, as one build replacing another uses it.
export const shutdown = port => fetch(url(port, '/api/shutdown'), { method: 'POST' });

export async function freePort() {
  const probe = net.createServer().listen(0, '127.0.0.1');
  await once(probe, 'listening');
  const { port } = probe.address();
  probe.close();
  return port;
}

// Resolves once the service answers, with its runtimeId and a promise of its exit.
export async function startService(dir, port, home) {
  const env = { ...process.env, PORT: String(port), HOST: '127.0.0.1', ABCD_INVENTORY_HOME: home, ABCD_OPERATION_LOG: path.join(home, 'operation-log.jsonl') };
  const service = spawn(process.execPath, ['server.mjs'], { cwd: dir, env, stdio: 'ignore' });
  const exited = once(service, 'exit');
  for (let i = 0; i < 100; i++) {
    const answer = await status(port).catch(() => null);
    if (answer) return { exited, runtimeId: answer.runtimeId };
    await new Promise(resolve => setTimeout(resolve, 100));
  }
  service.kill();
  throw new Error('the service did not start');
}
