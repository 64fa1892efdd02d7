// Stand-in for the store server's command line (servidor/dist/cli.js in the product's package),
// run by the package's node.exe. Only the commands the installer calls. The store lives in files
// under its data folder: config/store-node.json (the config), dados/usuarios.json,
// dados/computadores.json and dados/pareamento/<id>.json (the pairing requests that
// NorlatiaServidor.exe takes and `aprovar` approves). licenca-ativar-caixas, and `aprovar` of a pdv, ask the licence server's stand-in: it always refuses.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto');

function falha(texto) { console.error('erro: ' + texto); process.exit(1); }
function ler(arquivo, padrao) { return fs.existsSync(arquivo) ? JSON.parse(fs.readFileSync(arquivo, 'utf8')) : padrao; }
function gravar(arquivo, valor) {
  fs.mkdirSync(path.dirname(arquivo), { recursive: true });
  fs.writeFileSync(arquivo + '.novo', JSON.stringify(valor, null, 2) + '\n');
  fs.renameSync(arquivo + '.novo', arquivo);
}
function hash(senha) {
  const sal = crypto.randomBytes(16).toString('hex');
  return { algoritmo: 'scrypt', sal, hash: crypto.scryptSync(senha, sal, 32).toString('hex') };
}

// Positional arguments and "--name value" options.
const pos = [], opc = {};
const argv = process.argv.slice(2);
for (let i = 0; i < argv.length; i++) {
  if (argv[i].startsWith('--')) opc[argv[i].slice(2)] = argv[++i]; else pos.push(argv[i]);
}
const comando = pos.shift();
// The data folder holds config/store-node.json.
const dados = comando === 'configurar' ? pos[1] : opc.config && path.dirname(path.dirname(opc.config));
if (!dados) falha('uso: cli.js configurar <loja.json> <dados> | <comando> ... --config <store-node.json>');
const config = path.join(dados, 'config', 'store-node.json'), banco = path.join(dados, 'dados');
if (comando !== 'configurar' && !fs.existsSync(config)) falha('a loja não está configurada (' + config + ')');

// The licence server's stand-in: no contract for any CNPJ, so no seat and no extra seat.
function semContrato() {
  const cnpjs = ler(config).cnpjs.map(c => c.cnpj).join(', ');
  console.log('Consultando o contrato dos CNPJs ' + cnpjs + ' no servidor de licenças...');
  return 'nenhum contrato para os CNPJs desta loja (SEM_CONTRATO)';
}

if (comando === 'configurar') {
  const loja = ler(pos[0]);
  if (!loja) falha('arquivo da loja não encontrado: ' + pos[0]);
  // stdin: the owner's password twice, then the PIN twice or one empty line for no PIN.
  const linhas = fs.readFileSync(0, 'utf8').split(/\r?\n/);
  if (!linhas[0] || linhas[0] !== linhas[1]) falha('as duas senhas do proprietário não conferem');
  if (linhas[2] && linhas[2] !== linhas[3]) falha('os dois PINs do proprietário não conferem');
  const { proprietario, ...resto } = loja;
  gravar(config, { ...resto, listen: { adminPort: 8443, pairingPort: 8444 }, configuradaEm: new Date().toISOString() });
  gravar(path.join(banco, 'usuarios.json'), [{ acesso: proprietario.acesso, nome: proprietario.nome, perfil: 'proprietario', senha: hash(linhas[0]), pin: linhas[2] ? hash(linhas[2]) : null }]);
  gravar(path.join(banco, 'computadores.json'), []);
  fs.rmSync(path.join(banco, 'pareamento'), { recursive: true, force: true });
  console.log('Loja "' + loja.organizacao.nome + '" configurada com ' + loja.cnpjs.length + ' CNPJ(s); proprietário ' + proprietario.acesso + '.');
  console.log('Configuração em ' + config);
} else if (comando === 'usuario-criar') {
  if (!opc.acesso || !opc.nome || !opc.perfil) falha('uso: usuario-criar --acesso <acesso> --nome <nome> --perfil <perfil> --config <cfg> --senha-mestre sim');
  // --senha-mestre sim: the user enters with the system owner's master password, kept (as a
  // hash) in servidor/dono-do-sistema.json beside dist/.
  const dono = ler(path.join(__dirname, '..', 'dono-do-sistema.json'), null);
  if (opc['senha-mestre'] === 'sim' && !dono) console.log('atenção: sem servidor/dono-do-sistema.json; o usuário fica sem senha até uma atualização que a traga.');
  const usuarios = ler(path.join(banco, 'usuarios.json'), []).filter(u => u.acesso !== opc.acesso);
  usuarios.push({ acesso: opc.acesso, nome: opc.nome, perfil: opc.perfil, senha: opc['senha-mestre'] === 'sim' && dono ? dono.senhaMestre : null });
  gravar(path.join(banco, 'usuarios.json'), usuarios);
  console.log('Usuário ' + opc.acesso + ' (' + opc.perfil + ') gravado.');
} else if (comando === 'licenca-ativar-caixas') {
  if (opc['vaga-extra'] === 'sim') fs.readFileSync(0, 'utf8'); // the master password, one line
  // The installer shows the last line inside parentheses: no final period.
  console.log('licença não ativada: ' + semContrato() + (opc['vaga-extra'] === 'sim' ? '; sem contrato não há vaga extra' : ''));
  process.exit(3);
} else if (comando === 'pareamentos' || comando === 'aprovar') {
  const pasta = path.join(banco, 'pareamento');
  const pedidos = (fs.existsSync(pasta) ? fs.readdirSync(pasta) : []).filter(f => f.endsWith('.json'))
    .map(f => ler(path.join(pasta, f))).filter(p => p.estado === 'pendente' && new Date(p.expira) > new Date());
  if (comando === 'pareamentos') {
    for (const p of pedidos) console.log(p.id + ' código ' + p.codigo + ' ' + p.tipo + ' "' + p.computador + '" expira ' + new Date(p.expira).toLocaleString('pt-BR'));
    if (pedidos.length === 0) console.log('Nenhum pedido de pareamento esperando.');
  } else {
    const p = pedidos.find(x => x.id === pos[0]);
    if (!p) falha('não há pedido de pareamento esperando com o id ' + pos[0] + ' (já aprovado ou expirado?)');
    if (p.codigo !== pos[1]) falha('o código ' + pos[1] + ' não é o do pedido ' + p.id);
    if (!opc.nome) falha('informe --nome "<nome do computador na loja>"');
    // A caixa takes a seat of the contract; without one it is paired but not activated.
    const licenca = p.tipo === 'pdv' ? 'não ativado: ' + semContrato() : undefined;
    const computadores = ler(path.join(banco, 'computadores.json'), []);
    const computador = { id: 'comp-' + String(computadores.length + 1).padStart(3, '0'), nome: opc.nome, tipo: p.tipo, computador: p.computador, aprovadoEm: new Date().toISOString(), licenca };
    computadores.push(computador);
    gravar(path.join(banco, 'computadores.json'), computadores);
    // NorlatiaServidor.exe hands the credentials to the program that asked.
    gravar(path.join(pasta, p.id + '.json'), { ...p, estado: 'aprovado', nome: opc.nome, computadorId: computador.id, token: crypto.randomBytes(24).toString('hex') });
    console.log('Computador aprovado: ' + opc.nome + ' (' + computador.id + ', ' + p.tipo + ', "' + p.computador + '").');
    if (licenca) console.log('Caixa aprovado, mas ' + licenca + '; ative quando houver contrato.');
  }
} else falha('comando desconhecido: ' + comando);
