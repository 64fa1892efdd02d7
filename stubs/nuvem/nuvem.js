// Stand-in for the licence cloud (a licence server) that the installer asks about a CNPJ's
// contract (Nuvem.Consultar: GET <url>/contratos/<14 digits>). A licence server's stand-in always
// refuses: every CNPJ gets 404 SEM_CONTRATO, so no seat and no extra seat is ever granted.
// Usage: node stubs/nuvem/nuvem.js [port]   (or PORTA=<port>; default 8790; 0 = any free port).
// It listens on 127.0.0.1 and prints the URL to give the installer (/nuvem:<url> or NUVEM.txt).
'use strict';
const http = require('http');

const servidor = http.createServer((pedido, resposta) => {
  const m = /^\/contratos\/(\d{14})$/.exec(pedido.url);
  resposta.writeHead(404, { 'Content-Type': 'application/json; charset=utf-8' });
  resposta.end(JSON.stringify(m && pedido.method === 'GET'
    ? { erro: 'SEM_CONTRATO', mensagem: 'Nenhum contrato para o CNPJ ' + m[1] + '.' }
    : { erro: 'NAO_ENCONTRADO' }));
});
servidor.listen(Number(process.argv[2] || process.env.PORTA || 8790), '127.0.0.1', () =>
  console.log('nuvem de licenças (sempre recusa) em http://127.0.0.1:' + servidor.address().port));
