// Stand-in for the product's local Node.js server: the launcher starts it and the setup posts the
// terms acceptance to it, on port 3000. Node's built-in http only.
const http = require('http');
const fs = require('fs');
const path = require('path');

// data/ is the user data folder that the uninstaller removes on request.
const acceptedFile = path.join(process.cwd(), 'data', 'terms_accepted.json');

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end('{"ok":true}');
  }
  if (req.method === 'POST' && req.url === '/api/terms/accept') {
    fs.mkdirSync(path.dirname(acceptedFile), { recursive: true });
    fs.writeFileSync(acceptedFile, JSON.stringify({ acceptedAt: new Date().toISOString() }));
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end('{"accepted":true}');
  }
  if (req.method === 'GET' && req.url === '/') {
    const accepted = fs.existsSync(acceptedFile) ? 'accepted' : 'not accepted yet';
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end(`<!doctype html><title>BrimeRix</title><h1>BrimeRix server is running</h1><p>Terms: ${accepted}</p>`);
  }
  res.writeHead(404);
  res.end();
}).listen(3000);
