// Valafuse local app server. The launcher starts it as `node server.js <port>` with VALAFUSE_PARENT_PID
// set; it serves the app page from its own folder and the League data routes on 127.0.0.1.
const fs = require('fs');
const http = require('http');
const https = require('https');
const os = require('os');
const path = require('path');

const root = __dirname;
const port = Number(process.argv[2]);
const contentTypes = {
  '.html': 'text/html',
  '.css': 'text/css',
  '.js': 'text/javascript',
  '.json': 'application/json',
  '.ico': 'image/x-icon',
  '.png': 'image/png',
  '.zip': 'application/zip'
};
const lockfileMessage = 'League Client lockfile not found. Open League Client, not only the game.';

function send(res, status, text, contentType) {
  res.writeHead(status, { 'Content-Type': contentType, 'Cache-Control': 'no-store' });
  res.end(text);
}

function sendJson(res, status, json) {
  send(res, status, json, 'application/json');
}

/**
 * The path is unescaped and resolved under this folder. It is served only if it stays inside the
 * folder and names a file; anything else answers 404.
 */
function serveFile(res, requestPath) {
  const full = path.resolve(root, decodeURIComponent(requestPath).replace(/^\/+/, ''));
  if ((full !== root && !full.startsWith(root + path.sep)) || !fs.existsSync(full) || !fs.statSync(full).isFile()) {
    send(res, 404, 'not found', 'text/plain');
    return;
  }
  send(res, 200, fs.readFileSync(full), contentTypes[path.extname(full).toLowerCase()] || 'text/plain');
}

/**
 * GETs an upstream HTTPS URL. A self-signed certificate is accepted only from a loopback address,
 * the request times out after 1.6 seconds, and a non-2xx answer is a failure.
 */
function request(url, authorization) {
  return new Promise((resolve, reject) => {
    const u = new URL(url);
    const loopback = u.hostname === '127.0.0.1' || u.hostname === 'localhost' || u.hostname === '[::1]';
    const headers = authorization ? { Authorization: authorization } : {};
    const client = u.protocol === 'http:' ? http : https;
    const req = client.get(u, { headers, rejectUnauthorized: !loopback, timeout: 1600 }, res => {
      let data = '';
      res.setEncoding('utf8');
      res.on('data', chunk => data += chunk);
      res.on('end', () => {
        if (res.statusCode >= 200 && res.statusCode < 300) resolve(data);
        else reject(new Error('HTTP ' + res.statusCode + ': ' + data));
      });
    });
    req.on('timeout', () => req.destroy(new Error('The operation has timed out')));
    req.on('error', reject);
  });
}

/**
 * The lockfile is colon-separated as name:pid:port:password:protocol. The first readable candidate
 * with at least 5 fields wins.
 */
function readLockfile() {
  const candidates = [
    'C:\\Riot Games\\League of Legends\\lockfile',
    'C:\\Program Files\\Riot Games\\League of Legends\\lockfile',
    'C:\\Program Files (x86)\\Riot Games\\League of Legends\\lockfile',
    path.join(os.homedir(), 'Riot Games', 'League of Legends', 'lockfile')
  ];
  for (const file of candidates) {
    let parts;
    try {
      parts = fs.readFileSync(file, 'utf8').trim().split(':');
    } catch {
      continue;
    }
    if (parts.length >= 5) return { port: parts[2], password: parts[3], protocol: parts[4] };
  }
  return null;
}

async function proxyLive(res) {
  try {
    const data = await request('https://127.0.0.1:2999/liveclientdata/allgamedata');
    sendJson(res, 200, '{"ok":true,"source":"live-client","data":' + data + '}');
  } catch (error) {
    sendJson(res, 503, JSON.stringify({ ok: false, source: 'live-client', error: error.message }));
  }
}

async function proxyLcu(res, endpoint) {
  try {
    const lock = readLockfile();
    if (!lock) throw new Error(lockfileMessage);
    const auth = 'Basic ' + Buffer.from('riot:' + lock.password, 'ascii').toString('base64');
    const data = await request(lock.protocol + '://127.0.0.1:' + lock.port + endpoint, auth);
    sendJson(res, 200, '{"ok":true,"source":"league-client","data":' + data + '}');
  } catch (error) {
    sendJson(res, 503, JSON.stringify({ ok: false, source: 'league-client', error: error.message }));
  }
}

async function handle(req, res) {
  try {
    const requestPath = new URL(req.url, 'http://127.0.0.1').pathname;
    if (requestPath === '/api/live') await proxyLive(res);
    else if (requestPath === '/api/champ-select') await proxyLcu(res, '/lol-champ-select/v1/session');
    else if (requestPath === '/api/lcu-gameflow') await proxyLcu(res, '/lol-gameflow/v1/session');
    else serveFile(res, requestPath === '/' ? '/valafuse.html' : requestPath);
  } catch {
    sendJson(res, 500, '{"ok":false,"error":"Valafuse server error"}');
  }
}

http.createServer(handle).listen(port, '127.0.0.1');

// The server ends once the launcher that started it is gone.
const parentPid = Number(process.env.VALAFUSE_PARENT_PID);
if (parentPid > 0) {
  setInterval(() => {
    try {
      process.kill(parentPid, 0);
    } catch (error) {
      if (error.code === 'ESRCH') process.exit(0);
    }
  }, 1500);
}
