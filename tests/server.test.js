// The local app server and the app page, started as the launcher starts them, beside the League stand-in.
const { test, afterEach } = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('child_process');
const fs = require('fs');
const path = require('path');
const h = require('./helper');

const port = 8780;
const base = 'http://127.0.0.1:' + port;
const lockfileMessage = 'League Client lockfile not found. Open League Client, not only the game.';
const state = {
  gameflow: { phase: 'ChampSelect' },
  champSelect: {
    localPlayerCellId: 7,
    myTeam: [{ cellId: 7, assignedPosition: 'jungle', championId: 64 }, { cellId: 8, assignedPosition: 'bottom', championId: 222 }],
    theirTeam: [{ cellId: 2, championId: 91 }],
    bans: { myTeamBans: [350], theirTeamBans: [412], numBans: 2 },
    timer: { phase: 'FINALIZATION' }
  },
  liveGame: {
    activePlayer: { riotId: 'Tester#1', level: 11, currentGold: 845 },
    allPlayers: [
      { riotId: 'Tester#1', championName: 'Lee Sin', team: 'ORDER', level: 11, scores: { kills: 5, deaths: 2, assists: 7, creepScore: 101 } },
      { riotId: 'Other#2', championName: 'Talon', team: 'CHAOS', level: 10, scores: { kills: 2, deaths: 5, assists: 1, creepScore: 88 } }
    ],
    gameData: { gameMode: 'ARAM', gameTime: 65 }
  }
};

afterEach(h.endAll);

/** server.js as the launcher starts it, with a stand-in parent process of its own. */
async function startServer(run) {
  const parent = h.start('sleep', ['600']);
  h.start('node', [path.join(run.app, 'server.js'), String(port)], { cwd: run.app, env: { ...run.env, VALAFUSE_PARENT_PID: String(parent.pid) } });
  await h.waitFor(() => fetch(base + '/valafuse.html').then(() => true, () => false), 'the server');
  return parent;
}

async function get(route) {
  const response = await fetch(base + route);
  return { status: response.status, body: await response.text() };
}

function pageDom() {
  return execFileSync('chromium', ['--headless', '--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking',
    '--disable-component-update', '--disable-sync', '--virtual-time-budget=3000', '--dump-dom', base + '/valafuse.html?app=1&view=league'],
  { encoding: 'utf8', stdio: ['ignore', 'pipe', 'ignore'] });
}

test('server: the page, the folder bound, the League routes and the parent watch', async () => {
  const run = h.prepare();
  const parent = await startServer(run);
  const page = fs.readFileSync(path.join(run.app, 'valafuse.html'), 'utf8');
  for (const route of ['/', '/valafuse.html']) {
    const answer = await fetch(base + route);
    assert.strictEqual(await answer.text(), page);
    assert.strictEqual(answer.headers.get('content-type'), 'text/html');
    assert.strictEqual(answer.headers.get('cache-control'), 'no-store');
  }
  fs.writeFileSync(path.join(run.dir, 'outside.txt'), 'outside');
  assert.deepStrictEqual(await get('/..%2foutside.txt'), { status: 404, body: 'not found' });
  assert.deepStrictEqual(await get('/nothing.js'), { status: 404, body: 'not found' });

  const league = await h.startLeague(run, state);
  assert.deepStrictEqual(JSON.parse((await get('/api/live')).body), { ok: true, source: 'live-client', data: state.liveGame });
  assert.deepStrictEqual(JSON.parse((await get('/api/champ-select')).body), { ok: true, source: 'league-client', data: state.champSelect });
  assert.deepStrictEqual(JSON.parse((await get('/api/lcu-gameflow')).body), { ok: true, source: 'league-client', data: state.gameflow });

  // A non-2xx answer upstream is a failure.
  fs.writeFileSync(path.join(run.dir, 'league-state.json'), JSON.stringify({ gameflow: state.gameflow }));
  const noGame = await get('/api/live');
  assert.strictEqual(noGame.status, 503);
  assert.match(JSON.parse(noGame.body).error, /404/);

  league.kill('SIGTERM');
  await h.waitFor(() => !fs.existsSync(run.lockfile), 'the lockfile to go');
  const live = await get('/api/live');
  assert.strictEqual(live.status, 503);
  assert.strictEqual(JSON.parse(live.body).source, 'live-client');
  for (const route of ['/api/champ-select', '/api/lcu-gameflow']) {
    const answer = await get(route);
    assert.strictEqual(answer.status, 503);
    assert.deepStrictEqual(JSON.parse(answer.body), { ok: false, source: 'league-client', error: lockfileMessage });
  }

  const server = h.pidsNaming(path.join(run.app, 'server.js'))[0];
  parent.kill('SIGKILL');
  await h.waitFor(() => !h.alive(server), 'the server to end with its parent', 5000);
});

test('page: phase, champion select and live game from the League stand-in, else the error', async () => {
  const run = h.prepare();
  await startServer(run);
  assert.match(pageDom(), new RegExp(lockfileMessage.replace(/\./g, '\\.')));

  await h.startLeague(run, state);
  const dom = pageDom();
  assert.match(dom, /Phase: ChampSelect/);
  assert.match(dom, /<tr class="me"><td>You<\/td><td>jungle<\/td><td>Champion 64<\/td><\/tr>/);
  assert.match(dom, /<td>Cell 8<\/td><td>bottom<\/td><td>Champion 222<\/td>/);
  assert.match(dom, /Their team: 91/);
  assert.match(dom, /Bans: 350, 412/);
  assert.match(dom, /Timer: FINALIZATION/);
  assert.match(dom, /ARAM 1:05/);
  assert.match(dom, /Gold: 845/);
  assert.match(dom, /<td>ORDER<\/td><td>Tester#1<\/td><td>Lee Sin<\/td><td>Lv 11<\/td><td>5\/2\/7<\/td><td>CS 101<\/td>/);
  assert.match(dom, /<td>CHAOS<\/td><td>Other#2<\/td><td>Talon<\/td>/);
});
