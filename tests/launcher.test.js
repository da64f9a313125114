// The launcher's own jobs, each run as a user runs it: mono Valafuse.exe in a copy of the build output.
const { test, afterEach } = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('child_process');
const fs = require('fs');
const path = require('path');
const h = require('./helper');

const state = JSON.parse(fs.readFileSync(path.join(h.repo, 'stubs', 'league-state.json'), 'utf8'));

afterEach(h.endAll);

function portFile(run) {
  return path.join(run.app, 'Valafuse.port');
}

/** The text a window shows, read off a screenshot of it. */
function windowText(id) {
  return execFileSync('bash', ['-c', 'import -window ' + id + ' png:- | convert png:- -resize 300% png:- | tesseract stdin stdout 2>/dev/null'], { encoding: 'utf8' });
}

/** A window manager, so that windows close as a user closes them, and a tray for the tray icon. */
async function startDesktop() {
  h.start('openbox', []);
  h.start('trayer', ['--edge', 'top', '--align', 'left', '--widthtype', 'pixel', '--width', '120', '--height', '32']);
  await h.waitFor(() => h.xdotool('search', '--onlyvisible', '--name', '^panel$'), 'the tray');
}

async function closeAppWindow() {
  execFileSync('wmctrl', ['-F', '-c', 'Valafuse']);
  await h.waitFor(() => !h.visibleWindow('Valafuse'), 'the app window to close');
}

test('start: free port, server started, port file written, app page served', async () => {
  const run = h.launch(h.prepare());
  const port = Number(await h.waitFor(() => h.read(portFile(run)), 'the port file'));
  assert.ok(port >= 8765 && port <= 8795, 'port ' + port);
  assert.strictEqual((await fetch('http://127.0.0.1:' + port + '/valafuse.html')).status, 200);
  assert.match(run.log(), new RegExp('Node server started on ' + port));
});

test('startup failure: server.js missing shows the server message box', async () => {
  const run = h.prepare();
  fs.rmSync(path.join(run.app, 'server.js'));
  h.launch(run);
  await h.waitFor(() => run.log().includes('[app-crash]'), 'app-crash in the log');
  const box = await h.waitFor(() => h.visibleWindow('Valafuse'), 'the message box');
  // The box may be mapped before its text is painted.
  await h.waitFor(() => /Valafuse could not start the local app server/.test(windowText(box).replace(/\s+/g, ' ')), 'the server message in the box');
  assert.ok(!fs.existsSync(portFile(run)));
});

test('pending update: Valafuse.exe.pending replaces Valafuse.exe at start', async () => {
  const run = h.prepare();
  const update = Buffer.concat([fs.readFileSync(path.join(run.app, 'Valafuse.exe')), Buffer.from('pending update')]);
  fs.writeFileSync(path.join(run.app, 'Valafuse.exe.pending'), update);
  h.launch(run);
  await h.waitFor(() => run.log().includes('Applied pending Valafuse.exe update'), 'the update in the log');
  assert.ok(fs.readFileSync(path.join(run.app, 'Valafuse.exe')).equals(update));
  assert.ok(!fs.existsSync(path.join(run.app, 'Valafuse.exe.pending')));
});

test('stale cleanup: an orphaned server and a stale port file are gone at start', async () => {
  const run = h.prepare();
  fs.writeFileSync(portFile(run), '8790');
  const orphan = h.start('node', [path.join(run.app, 'server.js'), '8765'], { cwd: run.app });
  // Outside the port range only the sweep for orphaned servers can end this one.
  const outOfRange = h.start('node', [path.join(run.app, 'server.js'), '8800'], { cwd: run.app });
  await h.waitFor(() => fetch('http://127.0.0.1:8765/valafuse.html').then(() => true, () => false), 'the orphan');
  h.launch(run);
  await h.waitFor(() => run.log().includes('Node server started'), 'the server');
  assert.ok(!h.alive(orphan.pid), 'the orphan still runs');
  assert.ok(!h.alive(outOfRange.pid), 'the orphan outside the port range still runs');
  assert.match(run.log(), /Node server started on 8765/);
  assert.strictEqual(h.read(portFile(run)), '8765');
});

test('app window: shown at start, opened again by an activate request once closed', async () => {
  await startDesktop();
  const run = h.launch(h.prepare());
  await h.waitFor(() => h.visibleWindow('Valafuse'), 'the app window');
  assert.match(run.log(), /Opened embedded app host/);
  await closeAppWindow();
  fs.writeFileSync(path.join(run.requests, 'activate-app.json'), '{}');
  await h.waitFor(() => h.visibleWindow('Valafuse'), 'the app window again');
  assert.match(run.log(), /Activate request received/);
  assert.ok(!fs.existsSync(path.join(run.requests, 'activate-app.json')));
});

test('request files: an https URL goes to the shell, anything else is ignored', async () => {
  const run = h.launch(h.prepare());
  await h.waitFor(() => h.read(portFile(run)), 'the start');
  const request = path.join(run.requests, 'open-external.json');
  fs.writeFileSync(request, JSON.stringify({ url: 'https://example.com/guide' }));
  await h.waitFor(() => run.log().includes('[open-external-fail] https://example.com/guide'), 'the shell open');
  fs.writeFileSync(request, JSON.stringify({ url: 'file:///etc/passwd' }));
  await h.waitFor(() => run.log().includes('ignored invalid url: file:///etc/passwd'), 'the ignored url');
  await h.sleep(500);
  assert.doesNotMatch(run.log(), /file:\/\/\/etc\/passwd ::|opened file:/);
  assert.ok(!fs.existsSync(request));
});

test('missing runtime: the WebView2 dialog, then Close goes on to the tray and overlay', async () => {
  const run = h.prepare();
  const empty = path.join(run.dir, 'no-browser');
  fs.mkdirSync(empty);
  h.launch(run, { WEBVIEW2_BROWSER_EXECUTABLE_FOLDER: empty });
  await h.waitFor(() => h.windowsWithText('Valafuse could not open the app window.').length, 'the WebView2 dialog');
  assert.strictEqual(h.windowsWithText('Live game overlay').length, 0);
  h.xdotool('mousemove', '--window', h.visibleWindow('Close'), '5', '5', 'click', '1');
  await h.waitFor(() => h.windowsWithText('Live game overlay').length, 'the overlay');
  assert.match(run.log(), /Runtime unavailable after install attempt/);
});

test('tray: Open Valafuse shows the closed app window, Exit ends the launcher', async () => {
  await startDesktop();
  const run = h.launch(h.prepare());
  await h.waitFor(() => h.visibleWindow('Valafuse'), 'the app window');
  const server = h.pidsNaming(path.join(run.app, 'server.js'))[0];
  await closeAppWindow();
  // The icon is the first in the tray at the top left; its menu opens below the pointer.
  h.xdotool('mousemove', '12', '16', 'click', '3');
  await h.sleep(700);
  h.xdotool('mousemove', '60', '28', 'click', '1');
  await h.waitFor(() => h.visibleWindow('Valafuse'), 'the app window from the tray');
  h.xdotool('mousemove', '12', '16', 'click', '3');
  await h.sleep(700);
  h.xdotool('mousemove', '60', '50', 'click', '1');
  await h.waitFor(() => run.launcher.exitCode !== null, 'the launcher to exit');
  assert.ok(!fs.existsSync(portFile(run)));
  await h.waitFor(() => !h.alive(server), 'the server to end', 5000);
});

test('overlay: the live game summary follows the League game', async () => {
  const run = h.launch(h.prepare());
  await h.waitFor(() => h.windowsWithText('No live game').length, 'the overlay');
  await h.sleep(4500);
  assert.doesNotMatch(run.log(), /\[overlay\]/);
  const league = await h.startLeague(run, state);
  await h.waitFor(() => /\[overlay\] Live game seen: Ahri {2}Lv 7 {2}1234 g {2}12:34/.test(run.log()), 'the live game line', 10000);
  league.kill('SIGTERM');
  await h.waitFor(() => run.log().includes('[overlay] Live game ended'), 'the end line', 10000);
});
