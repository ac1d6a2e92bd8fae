// paylas.html and destek.html paired in Debian's Chromium through stubs/sunucu: frames reach the
// viewer, the viewer's input arrives at paylas.html as the messages it posts to the program.
// window.chrome.webview and window.DALVERIA are supplied here, as the program would.
const http = require('http'), fs = require('fs'), path = require('path'), assert = require('assert');
const { spawn } = require('child_process');
const { chromium } = require('playwright-core');
const web = path.join(__dirname, '..', 'web');
const adres = 'http://127.0.0.1:18181/';
const sunucu = spawn('node', [path.join(__dirname, '..', 'stubs', 'sunucu', 'sunucu.js'), '18180'], { stdio: 'inherit' });
const dosyalar = http.createServer((q, r) => {
  const d = path.join(web, path.basename(q.url.split('#')[0]));
  if (!fs.existsSync(d)) { r.writeHead(404); return r.end(); }
  r.writeHead(200, { 'Content-Type': { '.html': 'text/html', '.js': 'text/javascript' }[path.extname(d)] || 'text/css' });
  r.end(fs.readFileSync(d));
}).listen(18181, '127.0.0.1');
const program = () => {
  const dinleyen = { message: [], sharedbufferreceived: [] };
  window.giden = [];
  window.chrome = { webview: { postMessage: m => giden.push(m), addEventListener: (t, f) => dinleyen[t].push(f) } };
  window.programdan = (t, e) => dinleyen[t].forEach(f => f(e));
  window.DALVERIA = { sunucu: 'http://127.0.0.1:18180', surum: '1', ekip: '', yonetici: true, ekranlar: 1, bilgisayar: 'deneme' };
};

(async () => {
  const tarayici = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
  const b = await tarayici.newContext();
  await b.addInitScript(program);
  const p = await b.newPage(), d = await b.newPage();
  await p.goto(adres + 'paylas.html');
  await p.waitForFunction(() => document.getElementById('durum').textContent === 'Destek bekleniyor');
  await d.goto(adres + 'destek.html#' + await p.textContent('#kimlik') + '/Ay%C5%9Fe');
  await p.waitForFunction(() => document.getElementById('durum').textContent === 'Destek bağlandı');
  assert.strictEqual(await d.textContent('#durum'), 'Ayşe');
  await p.evaluate(() => {
    for (let i = 0; i < 3; i++) {
      const a = new ArrayBuffer(64 * 48 * 4), v = new Uint8Array(a);
      for (let j = 0; j < v.length; j += 4) v.set([200, 30, 40, 255], j);
      programdan('sharedbufferreceived', { additionalData: { yuva: i, g: 64, y: 48 }, getBuffer: () => a });
    }
    programdan('message', { data: 'kare|1' });
  });
  await d.waitForFunction(() => document.getElementById('kare').width === 64);
  await d.waitForTimeout(200);
  const piksel = await d.evaluate(() => document.getElementById('kare').getContext('2d').getImageData(32, 24, 1, 1).data);
  assert.ok(Math.abs(piksel[0] - 200) < 8 && Math.abs(piksel[1] - 30) < 8 && Math.abs(piksel[2] - 40) < 8, JSON.stringify(piksel));
  const k = await d.locator('#kare').boundingBox();
  await d.mouse.click(k.x + k.width / 2, k.y + k.height / 2, { button: 'right' });
  await d.keyboard.press('a');
  await d.keyboard.press('F5');
  await p.waitForFunction(() => giden.length >= 7, null, { timeout: 5000 }).catch(() => {});
  assert.deepStrictEqual(await p.evaluate(() => giden), ['yuva|1', 'f|32802|32813', 'b|2|1|32802|32813', 'b|2|0|32802|32813', 'u|97', 'k|116|1|0', 'k|116|0|0']);
  await p.evaluate(() => programdan('message', { data: 'kapan' }));
  await d.waitForFunction(() => giden.includes('bitti'));
  await tarayici.close();
  console.log('sayfalar: geçti');
})().catch(e => { console.error(e); process.exitCode = 1; }).finally(() => { sunucu.kill(); process.exit(); });
