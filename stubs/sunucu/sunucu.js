// STAND-IN for the support server, which can't be had: it relays every WebSocket message between
// the two sides of one session. A side connects to /oturum/<id>/paylas or /oturum/<id>/destek;
// what one side sends reaches every socket of the other side of that id.
// Start: node sunucu.js <port>   (listens on 127.0.0.1)
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2] || 8080);
const oturumlar = new Map();
const sunucu = new WebSocketServer({ host: '127.0.0.1', port });

sunucu.on('connection', (soket, istek) => {
  const m = /^\/oturum\/([0-9a-f-]{36})\/(paylas|destek)$/.exec(istek.url);
  if (!m) return soket.close(1008, 'adres');
  const [, kimlik, taraf] = m;
  if (!oturumlar.has(kimlik)) oturumlar.set(kimlik, { paylas: new Set(), destek: new Set() });
  const oturum = oturumlar.get(kimlik);
  oturum[taraf].add(soket);
  const karsi = oturum[taraf === 'paylas' ? 'destek' : 'paylas'];
  soket.on('message', (veri, ikili) => {
    for (const k of karsi) if (k.readyState === 1) k.send(veri, { binary: ikili });
  });
  soket.on('close', () => {
    oturum[taraf].delete(soket);
    // The viewer's session ends when the shared side leaves.
    if (taraf === 'paylas') for (const k of karsi) k.close();
    if (!oturum.paylas.size && !oturum.destek.size) oturumlar.delete(kimlik);
  });
});
sunucu.on('listening', () => console.log('sunucu 127.0.0.1:' + port));
