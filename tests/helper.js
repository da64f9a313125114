// Starts the launcher as a user would: a copy of the build output in a fresh temp folder, a temp HOME,
// the Windows stand-ins first on PATH, `mono Valafuse.exe`. Every process it starts is ended by pid.
const { spawn, execFileSync } = require('child_process');
const fs = require('fs');
const os = require('os');
const path = require('path');

const repo = path.resolve(__dirname, '..');
const build = path.join(repo, 'bin', 'Release', 'net48');
const started = [];

function sleep(ms) {
  return new Promise(resolve => setTimeout(resolve, ms));
}

async function waitFor(check, what, ms = 20000) {
  const deadline = Date.now() + ms;
  for (;;) {
    const value = await check();
    if (value) return value;
    if (Date.now() > deadline) throw new Error('timed out waiting for ' + what);
    await sleep(250);
  }
}

function read(file) {
  try {
    return fs.readFileSync(file, 'utf8');
  } catch {
    return '';
  }
}

/** Starts a program and remembers it, so that endAll ends it. */
function start(command, args, options) {
  const child = spawn(command, args, { stdio: 'ignore', ...options });
  started.push(child.pid);
  return child;
}

/** The pids of the processes whose command line names text. */
function pidsNaming(text) {
  return fs.readdirSync('/proc').filter(pid => /^\d+$/.test(pid) && Number(pid) !== process.pid
    && read('/proc/' + pid + '/cmdline').includes(text)).map(Number);
}

/** Whether pid runs: a zombie that no one has reaped yet has ended. */
function alive(pid) {
  const stat = read('/proc/' + pid + '/stat');
  return stat !== '' && !/^\d+ \(.*\) Z/s.test(stat);
}

/** A fresh folder holding a copy of the build, a HOME and the env a user's shell would give. */
function prepare() {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'launcher-'));
  const app = path.join(dir, 'app');
  const home = path.join(dir, 'home');
  fs.cpSync(build, app, { recursive: true });
  fs.mkdirSync(home);
  const env = { ...process.env, HOME: home, PATH: path.join(repo, 'stubs', 'bin') + ':' + process.env.PATH };
  const requests = path.join(home, '.local', 'share', 'Valafuse');
  const lockfile = path.join(home, 'Riot Games', 'League of Legends', 'lockfile');
  return { dir, app, home, env, requests, lockfile, log: () => read(path.join(app, 'Valafuse-live.log')) };
}

function launch(run, env = {}) {
  run.launcher = start('mono', ['Valafuse.exe'], { cwd: run.app, env: { ...run.env, ...env } });
  return run;
}

/** A started League stand-in serving the given state, with the lockfile in the run's HOME. */
function startLeague(run, state) {
  const stateFile = path.join(run.dir, 'league-state.json');
  fs.writeFileSync(stateFile, JSON.stringify(state));
  const child = start('node', [path.join(repo, 'stubs', 'league.js'), stateFile], { env: run.env });
  return waitFor(() => fs.existsSync(run.lockfile) && child, 'the League stand-in');
}

async function endAll() {
  for (const pid of started.splice(0)) {
    try {
      process.kill(pid, 'SIGKILL');
    } catch {
    }
  }
  // The servers started by a launcher, and its browsers, end with it: their folder names the run.
  for (const pid of pidsNaming(os.tmpdir() + '/launcher-')) {
    try {
      process.kill(pid, 'SIGKILL');
    } catch {
    }
  }
  await sleep(300);
}

function xdotool(...args) {
  try {
    return execFileSync('xdotool', args, { encoding: 'utf8' }).trim();
  } catch {
    return '';
  }
}

/** The id of a visible window whose title is exactly title, or ''. */
function visibleWindow(title) {
  return xdotool('search', '--onlyvisible', '--name', '^' + title + '$').split('\n')[0];
}

/** The ids of the visible windows showing text as their title. */
function windowsWithText(text) {
  return xdotool('search', '--onlyvisible', '--name', '.').split('\n').filter(id => id && xdotool('getwindowname', id).includes(text));
}

module.exports = { repo, sleep, waitFor, read, start, pidsNaming, alive, prepare, launch, startLeague, endAll, xdotool, visibleWindow, windowsWithText };
