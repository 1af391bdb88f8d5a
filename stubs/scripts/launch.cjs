// Stand-in for the product's Node server: serves HTTPS on 127.0.0.1 at the port in chat/config.json
// with chat/certs, answers the tray on /api/launcher when it sends ICY_AI_CONTROL_TOKEN, and
// logs one line a request to chat/server.log.
'use strict';
const fs = require('fs'), path = require('path'), https = require('https');
const data = process.env.ICY_AI_DATA_DIR, chat = path.join(data, 'chat'), updates = path.join(data, 'updates');
const configFile = path.join(chat, 'config.json'), logFile = path.join(chat, 'server.log');
const config = JSON.parse(fs.readFileSync(configFile, 'utf8'));
const offered = new Set();
let busy = false;

const log = line => fs.appendFileSync(logFile, new Date().toISOString() + ' server ' + line + '\n');
const escape = text => text.replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);
const page = (title, body) => '<!doctype html><meta charset="utf-8"><title>' + title + '</title><h1>' + title + '</h1>' + body;
const setupPage = page('Server setup', `<form><select name="model"><option>small</option><option>large</option></select> <button>Apply</button></form><p id="result"></p>
<script>document.forms[0].onsubmit = async event => {
  event.preventDefault();
  const token = new URLSearchParams(location.hash.slice(1)).get('setup');
  const reply = await fetch('/api/setup', { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-ICY-AI-Launcher': token }, body: JSON.stringify({ model: event.target.model.value }) });
  document.getElementById('result').textContent = reply.ok ? 'Applying…' : 'Refused (' + reply.status + ')';
};</script>`);

// An update installer is offered once: the first .exe in the updates folder not offered before.
function nextUpdate() {
  if (!fs.existsSync(updates)) return undefined;
  const file = fs.readdirSync(updates).map(name => path.join(updates, name)).find(file => /\.exe$/i.test(file) && !offered.has(file));
  if (file) offered.add(file);
  return file;
}

function act(body, send) {
  const request = JSON.parse(body || '{}');
  if (request.action === 'stop') {
    // Setup that is still applying must not be cut off.
    if (busy) return send(409, { error: 'Setup is applying.' });
    send(200, { stopping: true }, () => process.exit(0));
  } else if (request.action === 'update-failed') {
    log('launcher reported update-failed');
    send(200, {});
  } else send(400, { error: 'Unknown action.' });
}

function apply(body, send) {
  const model = JSON.parse(body || '{}').model;
  if (typeof model !== 'string' || !model) return send(400, { error: 'No model chosen.' });
  if (busy) return send(409, { error: 'Setup is applying.' });
  busy = true;
  send(202, { applying: model });
  setTimeout(() => { config.model = model; fs.writeFileSync(configFile, JSON.stringify(config, null, 2)); busy = false; log('setup applied: ' + model); }, 3000);
}

const server = https.createServer({ cert: fs.readFileSync(path.join(chat, 'certs', 'cert.pem')), key: fs.readFileSync(path.join(chat, 'certs', 'key.pem')) }, (req, res) => {
  const url = req.url.split('?')[0];
  const reply = (status, type, text, done) => { log(req.method + ' ' + url + ' ' + status); res.writeHead(status, { 'Content-Type': type }); res.end(text, done); };
  const send = (status, value, done) => reply(status, 'application/json', JSON.stringify(value), done);
  const html = text => reply(200, 'text/html; charset=utf-8', text);
  let body = '';
  req.on('data', chunk => body += chunk);
  req.on('end', () => {
    try {
      if (url.startsWith('/api/') && req.headers['x-icy-ai-launcher'] !== process.env.ICY_AI_CONTROL_TOKEN) return send(403, { error: 'Forbidden.' });
      if (url === '/api/setup' && req.method === 'POST') return apply(body, send);
      if (url === '/api/launcher' && req.method === 'POST') return act(body, send);
      if (url === '/api/launcher') {
        const state = { ready: true, setupPending: !config.model, busy }, install = nextUpdate();
        if (install) state.install = install;
        return send(200, state);
      }
      if (url === '/') return html(page('ICY AI', config.model ? '<p>Model: ' + escape(config.model) + '</p>' : '<p>Setup is pending.</p>'));
      if (url === '/setup') return html(setupPage);
      if (url === '/server-log') return html(page('Server log', '<pre>' + escape(fs.existsSync(logFile) ? fs.readFileSync(logFile, 'utf8') : '') + '</pre>'));
      reply(404, 'text/plain', 'Not found');
    } catch (error) { send(400, { error: error.message }); }
  });
});
server.listen(config.port, '127.0.0.1', () => log('listening on 127.0.0.1:' + config.port));
