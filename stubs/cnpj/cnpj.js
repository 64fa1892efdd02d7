// Stand-in for the public CNPJ registry that the installer's CNPJ dialog asks (ConsultaCnpj:
// GET <base>/cnpj/v1/<14 digits>, the base being http://127.0.0.1:<port>/api), answering from
// empresas.json beside this file, a few fictitious companies in the registry's own fields. An
// unknown CNPJ gets the registry's 404 "not found"; a number that is not 14 digits gets its 400.
// Usage: node stubs/cnpj/cnpj.js [port]   (or PORTA=<port>; default 8791; 0 = any free port).
// It listens on 127.0.0.1 and prints the base to give the installer (/cnpj-api:<base>).
'use strict';
const http = require('http'), fs = require('fs'), path = require('path');

const empresas = JSON.parse(fs.readFileSync(path.join(__dirname, 'empresas.json'), 'utf8'));
const servidor = http.createServer((pedido, resposta) => {
  const m = /^\/api\/cnpj\/v1\/([^/?]*)/.exec(pedido.url);
  const cnpj = m ? decodeURIComponent(m[1]).replace(/\D/g, '') : '';
  let codigo = 200, corpo = empresas[cnpj] && { cnpj, ...empresas[cnpj] };
  if (!m) { codigo = 404; corpo = { message: 'Rota não encontrada.', type: 'not_found', name: 'NotFoundError' }; }
  else if (cnpj.length !== 14) { codigo = 400; corpo = { message: 'CNPJ ' + m[1] + ' inválido.', type: 'bad_request', name: 'BadRequestError' }; }
  else if (!corpo) { codigo = 404; corpo = { message: 'CNPJ ' + cnpj + ' não encontrado.', type: 'not_found', name: 'NotFoundError' }; }
  resposta.writeHead(codigo, { 'Content-Type': 'application/json; charset=utf-8' });
  resposta.end(JSON.stringify(corpo));
});
servidor.listen(Number(process.argv[2] || process.env.PORTA || 8791), '127.0.0.1', () =>
  console.log('base pública de CNPJ (substituta) em http://127.0.0.1:' + servidor.address().port + '/api'));
