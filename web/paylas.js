// Paylaşan taraf: ekran karelerini izleyiciye gönderir, izleyicinin girdisini programa iletir.
(function () {
  var D = window.DALVERIA, w = window.chrome.webview;
  var $ = function (id) { return document.getElementById(id); };
  var kimlik = crypto.randomUUID();
  var kontrol = false;
  // Programın paylaştığı üç yuva: {veri, g, y}
  var yuvalar = [];
  var tuval = document.createElement('canvas'), cizim = tuval.getContext('2d');
  // İzleyiciden gelip programa geçen iletiler; başka her şey atılır.
  var izinli = /^(f\|\d+\|\d+|b\|\d\|[01]\|\d+\|\d+|w\|-?\d+\|-?\d+|k\|\d+\|[01]\|\d+|u\|\d+|s\|\d+|birak|pano\|[\s\S]*)$/;

  $('kimlik').textContent = kimlik;
  $('bilgisayar').textContent = D.bilgisayar;
  if (D.ekranlar > 1) $('sonraki-ekran').classList.remove('gizli');
  if (D.yonetici) $('yonetici').classList.add('gizli');
  if (D.ekip) $('baglan').classList.remove('gizli');

  ['yakala', 'yakala-dur', 'sonraki-ekran', 'yonetici'].forEach(function (ad) {
    $(ad).onclick = function () { w.postMessage(ad); };
  });
  $('kontrol').onclick = function () {
    kontrol = !kontrol;
    w.postMessage('kontrol|' + (kontrol ? 1 : 0));
    $('kontrol').textContent = kontrol ? 'Denetimi geri al' : 'Denetim ver';
  };
  document.querySelectorAll('[data-duzen]').forEach(function (b) {
    b.onclick = function () { w.postMessage('pencere|' + b.dataset.duzen); };
  });
  $('baglan').onsubmit = function (e) {
    e.preventDefault();
    w.postMessage('baglan|' + $('hedef').value.trim() + '|' + encodeURIComponent($('ad').value));
  };

  var soket = new WebSocket(D.sunucu.replace(/^http/, 'ws') + '/oturum/' + kimlik + '/paylas');
  soket.onopen = function () { $('durum').textContent = 'Destek bekleniyor'; };
  soket.onclose = function () { $('durum').textContent = 'Bağlantı kapandı'; };
  soket.onmessage = function (e) {
    if (typeof e.data !== 'string') return;
    if (e.data === 'merhaba') { $('durum').textContent = 'Destek bağlandı'; return; }
    if (izinli.test(e.data)) w.postMessage(e.data);
  };

  w.addEventListener('sharedbufferreceived', function (e) {
    var d = e.additionalData;
    yuvalar[d.yuva] = { veri: new Uint8ClampedArray(e.getBuffer()), g: d.g, y: d.y };
  });

  w.addEventListener('message', function (e) {
    var m = String(e.data), p = m.split('|');
    if (p[0] === 'kare') return kareGonder(+p[1]);
    if (p[0] === 'imlec' || p[0] === 'konum') { if (soket.readyState === 1) soket.send(m); return; }
    if (m === 'yakalama-yok') $('uyari').textContent = 'Ekran yakalanamıyor.';
    if (m === 'kapan') soket.close();
  });

  // Kare tuvale kopyalanınca yuva geri verilir; sıkıştırılmış görüntü ardından gönderilir.
  function kareGonder(n) {
    var y = yuvalar[n];
    if (!y) return;
    $('uyari').textContent = '';
    tuval.width = y.g; tuval.height = y.y;
    cizim.putImageData(new ImageData(new Uint8ClampedArray(y.veri), y.g, y.y), 0, 0);
    w.postMessage('yuva|' + n);
    // Ağ yetişemiyorsa kare atlanır.
    if (soket.readyState !== 1 || soket.bufferedAmount > 1 << 20) return;
    tuval.toBlob(function (b) { if (b && soket.readyState === 1) soket.send(b); }, 'image/jpeg', 0.75);
  }
})();
