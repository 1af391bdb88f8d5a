// Stand-in for the product's first-run setup: writes chat/config.json with the server's port and a
// self-signed certificate for 127.0.0.1, in the data folder that the tray hands over as
// ICY_AI_DATA_DIR. On failure the reason goes to chat/setup.log and the exit code is 1.
'use strict';
const fs = require('fs'), path = require('path'), { execFileSync } = require('child_process');
const chat = path.join(process.env.ICY_AI_DATA_DIR || '', 'chat');
try {
  if (!process.env.ICY_AI_DATA_DIR) throw new Error('ICY_AI_DATA_DIR is not set.');
  const certs = path.join(chat, 'certs');
  fs.mkdirSync(certs, { recursive: true });
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '825', '-subj', '/CN=127.0.0.1',
    '-addext', 'subjectAltName=IP:127.0.0.1', '-keyout', path.join(certs, 'key.pem'), '-out', path.join(certs, 'cert.pem')], { stdio: 'pipe' });
  fs.writeFileSync(path.join(chat, 'config.json'), JSON.stringify({ port: 47810 }, null, 2));
} catch (error) {
  try { fs.mkdirSync(chat, { recursive: true }); fs.appendFileSync(path.join(chat, 'setup.log'), new Date().toISOString() + ' ' + error.message + '\n'); } catch {}
  process.exit(1);
}
