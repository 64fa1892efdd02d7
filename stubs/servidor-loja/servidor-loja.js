// Stand-in for the store server's support endpoints (the product's own server, a host), as
// ServidorDaLoja and LigacaoDoChamado (002_NorlatiaSuporte/src/Ligacao.cs) call them: HTTPS on
// 127.0.0.1 with a self-signed certificate made here by openssl, every call a POST of JSON.
//   node servidor-loja.js <porta> <pasta>
// <pasta> holds what the run controls and what it reads back:
//   bilhetes.txt   the valid bilhetes, one a line (the run writes them)
//   central.json   what the hub said: {"numero_hub": "...", "tecnico": "...", "desistiu": true|false}
//   chamados/<id>.json  each ticket opened here, with the events it took
//   cert.pem, chave.pem the certificate (made when missing); its SHA-256 (of the DER) is printed
//                  as "sha256 <hex>" and written to sha256.txt
'use strict';
const fs = require('fs'), path = require('path'), https = require('https'), crypto = require('crypto');
const { execFileSync } = require('child_process');

const porta = Number(process.argv[2]), pasta = path.resolve(process.argv[3] || '.');
const chamados = path.join(pasta, 'chamados');
fs.mkdirSync(chamados, { recursive: true });
const cert = path.join(pasta, 'cert.pem'), chave = path.join(pasta, 'chave.pem');
if (!fs.existsSync(cert))
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', chave, '-out', cert,
    '-days', '7', '-subj', '/CN=servidor-da-loja-teste', '-addext', 'subjectAltName=IP:127.0.0.1,DNS:localhost'], { stdio: 'ignore' });
const sha = new crypto.X509Certificate(fs.readFileSync(cert)).fingerprint256.replace(/:/g, '').toLowerCase();
fs.writeFileSync(path.join(pasta, 'sha256.txt'), sha + '\n');

const BILHETE = /^[A-Za-z0-9_-]{16,128}$/, UUID = /^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/;
const TIPOS = ['CODE_READY', 'ACCEPTED', 'ENDED', 'CANCELED'];

function ler(f, padrao) { try { return JSON.parse(fs.readFileSync(f, 'utf8')); } catch (e) { return padrao; } }
function validos() {
  try { return fs.readFileSync(path.join(pasta, 'bilhetes.txt'), 'utf8').split(/\r?\n/).map(s => s.trim()).filter(Boolean); }
  catch (e) { return []; }
}
// The ticket the call names, when its bilhete is the one it was opened with.
function doChamado(c) {
  if (typeof c.id !== 'string' || !UUID.test(c.id)) return null;
  const t = ler(path.join(chamados, c.id + '.json'), null);
  return t && t.bilhete === (c.bilhete === undefined ? null : c.bilhete) ? t : null;
}

function atender(caminho, c) {
  if (caminho === '/rustdesk/suporte/chamado') {
    // Without a bilhete only the computer that saved this server (its maintenance) opens one.
    const b = c.bilhete === undefined ? null : c.bilhete;
    if (b !== null && (typeof b !== 'string' || !BILHETE.test(b))) return [400, { erro: 'BILHETE_INVALIDO' }];
    if (b !== null && !validos().includes(b)) return [403, { erro: 'BILHETE_DESCONHECIDO' }];
    const n = fs.readdirSync(chamados).length + 1;
    const t = { id: crypto.randomUUID(), numero: 'LJ-' + String(n).padStart(4, '0'), bilhete: b,
      origem: c.origem, tipo: c.tipo, motivo: c.motivo, computador: c.computador, aberto_em: new Date().toISOString(), eventos: [] };
    fs.writeFileSync(path.join(chamados, t.id + '.json'), JSON.stringify(t, null, 1));
    return [201, { id: t.id, numero: t.numero }];
  }
  const t = doChamado(c);
  if (caminho === '/rustdesk/suporte/situacao') {
    if (!t) return [404, { erro: 'CHAMADO_DESCONHECIDO' }];
    const h = ler(path.join(pasta, 'central.json'), {});
    return [200, { numero: t.numero, numero_hub: h.numero_hub || null, tecnico: h.tecnico || null, desistiu: h.desistiu === true }];
  }
  if (caminho === '/rustdesk/suporte/evento') {
    if (!t) return [404, { erro: 'CHAMADO_DESCONHECIDO' }];
    if (!TIPOS.includes(c.tipo)) return [400, { erro: 'TIPO_INVALIDO' }];
    t.eventos.push({ tipo: c.tipo, rustdesk_id: c.rustdesk_id, detalhe: c.detalhe, quando: new Date().toISOString() });
    fs.writeFileSync(path.join(chamados, t.id + '.json'), JSON.stringify(t, null, 1));
    return [200, {}];
  }
  return [404, { erro: 'CAMINHO_DESCONHECIDO' }];
}

https.createServer({ cert: fs.readFileSync(cert), key: fs.readFileSync(chave) }, (req, res) => {
  let corpo = '';
  req.setEncoding('utf8');
  req.on('data', d => { corpo += d; });
  req.on('end', () => {
    let r, c = null;
    try { c = JSON.parse(corpo); } catch (e) { }
    r = req.method !== 'POST' ? [405, { erro: 'SO_POST' }]
      : c === null || typeof c !== 'object' || Array.isArray(c) ? [400, { erro: 'JSON_INVALIDO' }] : atender(req.url, c);
    console.log(req.method + ' ' + req.url + ' ' + corpo + ' -> ' + r[0] + ' ' + JSON.stringify(r[1]));
    res.writeHead(r[0], { 'Content-Type': 'application/json; charset=utf-8' });
    res.end(JSON.stringify(r[1]));
  });
}).listen(porta, '127.0.0.1', () => console.log('sha256 ' + sha + '\nouvindo 127.0.0.1:' + porta));
