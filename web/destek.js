// İzleyen taraf: kareleri çizer, fare ve klavyeyi paylaşan tarafa gönderir.
(function () {
  var D = window.DALVERIA, w = window.chrome.webview;
  var $ = function (id) { return document.getElementById(id); };
  var parca = location.hash.slice(1).split('/');
  var kimlik = parca[0], ad = decodeURIComponent(parca[1] || '');
  var kare = $('kare'), cizim = kare.getContext('2d'), mods = 0;

  var soket = new WebSocket(D.sunucu.replace(/^http/, 'ws') + '/oturum/' + kimlik + '/destek');
  soket.onopen = function () { $('durum').textContent = ad; soket.send('merhaba'); };
  soket.onclose = function () { $('durum').textContent = 'Oturum bitti'; w.postMessage('bitti'); };
  soket.onmessage = function (e) {
    if (typeof e.data !== 'string') {
      createImageBitmap(e.data).then(function (r) {
        if (kare.width !== r.width || kare.height !== r.height) { kare.width = r.width; kare.height = r.height; }
        cizim.drawImage(r, 0, 0);
        r.close();
      });
      return;
    }
    var p = e.data.split('|');
    if (p[0] === 'imlec') kare.style.cursor = p[1];
    if (p[0] === 'konum') imlecGoster(+p[1], +p[2]);
  };
  function gonder(m) { if (soket.readyState === 1) soket.send(m); }

  w.addEventListener('message', function (e) { if (e.data === 'kapan') soket.close(); });
  $('kapat').onclick = function () { w.postMessage('kapat'); };
  $('tam').onclick = function () { document.documentElement.requestFullscreen(); };
  $('pano').onclick = function () {
    navigator.clipboard.readText().then(function (t) { if (t) gonder('pano|' + t); });
  };

  // Görüntünün tuvalde kapladığı alan (object-fit: contain).
  function alan() {
    var r = kare.getBoundingClientRect(), o = Math.min(r.width / (kare.width || 1), r.height / (kare.height || 1));
    var g = kare.width * o, y = kare.height * o;
    return { sol: r.left + (r.width - g) / 2, ust: r.top + (r.height - y) / 2, g: g, y: y };
  }
  // Ekran üzerinde 0..65535
  function konum(e) {
    var a = alan(), s = function (v) { return Math.max(0, Math.min(65535, Math.round(v * 65535))); };
    return s((e.clientX - a.sol) / Math.max(1, a.g - 1)) + '|' + s((e.clientY - a.ust) / Math.max(1, a.y - 1));
  }
  function imlecGoster(x, y) {
    var a = alan(), i = $('imlec');
    i.classList.remove('gizli');
    i.style.left = a.sol + x * (a.g - 1) / 65535 - 3 + 'px';
    i.style.top = a.ust + y * (a.y - 1) / 65535 - 3 + 'px';
  }

  kare.addEventListener('mousemove', function (e) { gonder('f|' + konum(e)); });
  kare.addEventListener('mousedown', function (e) { kare.focus(); gonder('b|' + e.button + '|1|' + konum(e)); e.preventDefault(); });
  kare.addEventListener('mouseup', function (e) { gonder('b|' + e.button + '|0|' + konum(e)); });
  kare.addEventListener('contextmenu', function (e) { e.preventDefault(); });
  kare.addEventListener('wheel', function (e) {
    gonder('w|' + Math.round(e.deltaX * 1.2) + '|' + Math.round(-e.deltaY * 1.2));
    e.preventDefault();
  }, { passive: false });

  // Değiştirici tuşlar s| ile, yazılabilir karakterler u| ile, öbürleri sanal tuş koduyla gider.
  function tus(e, bas) {
    var yeni = (e.shiftKey ? 1 : 0) | (e.ctrlKey ? 2 : 0) | (e.altKey ? 4 : 0) | (e.metaKey ? 8 : 0);
    if (yeni !== mods) { mods = yeni; gonder('s|' + mods); }
    e.preventDefault();
    if ([16, 17, 18, 91, 92].indexOf(e.keyCode) >= 0) return;
    if (e.key.length === 1 && !e.ctrlKey && !e.altKey && !e.metaKey) { if (bas) gonder('u|' + e.key.charCodeAt(0)); return; }
    var genis = (e.keyCode >= 33 && e.keyCode <= 46) || e.code === 'NumpadEnter' ? 1 : 0;
    gonder('k|' + e.keyCode + '|' + (bas ? 1 : 0) + '|' + genis);
  }
  kare.addEventListener('keydown', function (e) { tus(e, true); });
  kare.addEventListener('keyup', function (e) { tus(e, false); });
  window.addEventListener('blur', function () { mods = 0; gonder('birak'); });
})();
