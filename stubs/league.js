// Stand-in for the League of Legends game and League Client, which these machines cannot run.
// It serves the game's Live Client Data API on 127.0.0.1:2999 and the League Client's local API on a
// free port announced through the lockfile, both over HTTPS with a self-signed certificate, from a
// state file that is read again on every request. Usage: node stubs/league.js STATE.json
const { execFileSync } = require('child_process');
const crypto = require('crypto');
const fs = require('fs');
const https = require('https');
const os = require('os');
const path = require('path');

const stateFile = path.resolve(process.argv[2] || path.join(__dirname, 'league-state.json'));
const certDir = fs.mkdtempSync(path.join(os.tmpdir(), 'league-cert-'));
const keyFile = path.join(certDir, 'key.pem');
const certFile = path.join(certDir, 'cert.pem');
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', keyFile, '-out', certFile,
  '-days', '2', '-subj', '/CN=127.0.0.1'], { stdio: 'ignore' });
const tls = { key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) };
const lockDir = path.join(os.homedir(), 'Riot Games', 'League of Legends');
const lockfile = path.join(lockDir, 'lockfile');
const password = crypto.randomBytes(16).toString('base64url');

function readState() {
  return JSON.parse(fs.readFileSync(stateFile, 'utf8'));
}

function sendJson(res, status, value) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(value));
}

function sendPart(res, value, missing) {
  if (value === undefined || value === null) sendJson(res, 404, { errorCode: 'RPC_ERROR', httpStatus: 404, message: missing });
  else sendJson(res, 200, value);
}

https.createServer(tls, (req, res) => {
  if (req.method === 'GET' && req.url === '/liveclientdata/allgamedata') sendPart(res, readState().liveGame, 'No live game');
  else sendJson(res, 404, { message: 'not found' });
}).listen(2999, '127.0.0.1');

const client = https.createServer(tls, (req, res) => {
  if (req.headers.authorization !== 'Basic ' + Buffer.from('riot:' + password).toString('base64')) {
    sendJson(res, 401, { message: 'Unauthorized' });
    return;
  }
  const state = readState();
  if (req.method === 'GET' && req.url === '/lol-gameflow/v1/session') sendPart(res, state.gameflow, 'No gameflow session');
  else if (req.method === 'GET' && req.url === '/lol-champ-select/v1/session') sendPart(res, state.champSelect, 'No active delegate');
  else sendJson(res, 404, { message: 'not found' });
});
client.listen(0, '127.0.0.1', () => {
  fs.mkdirSync(lockDir, { recursive: true });
  fs.writeFileSync(lockfile, 'LeagueClient:' + process.pid + ':' + client.address().port + ':' + password + ':https');
});

process.on('exit', () => {
  fs.rmSync(lockfile, { force: true });
  fs.rmSync(certDir, { recursive: true, force: true });
});
process.on('SIGINT', () => process.exit(0));
process.on('SIGTERM', () => process.exit(0));
