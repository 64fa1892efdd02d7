/*
 * Tests the installer's classes directly, on simulated roots built from temporary folders. The
 * marker files that Ambiente looks for decide whether the server, the store config, a reset copy
 * or a running reset is present. On top of those states the tests check Motor.Problemas' messages,
 * the store JSON from Motor.LojaJson, option parsing, the CNPJ and cloud lookups against a local
 * HTTP listener and, with two real processes, the single-instance lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Norlatia.Instalador;
using Xunit;

namespace Norlatia.Testes
{
    public class InstaladorTestes
    {
        static readonly string Exe = Path.Combine(Programas.Build, "Instalador", "NORLATIA-Instalador.exe");
        /// <summary>
        /// Its presence means the server is installed.
        /// </summary>
        const string SERVIDOR = "Program Files/NORLATIA/servidor-loja/servico/NorlatiaServidor.exe";
        /// <summary>
        /// Its presence means the store is configured; Ambiente.Config points here.
        /// </summary>
        const string CONFIG = "ProgramData/Norlatia/servidor/config/store-node.json";
        /// <summary>
        /// A reset copy; with no config present it marks the store as reset.
        /// </summary>
        const string ZERAR = "ProgramData/Norlatia/servidor/zerar/copia.zip";
        /// <summary>
        /// Marks a reset that is still running, which blocks the reset-related operations and
        /// updating.
        /// </summary>
        const string ZERANDO = "ProgramData/Norlatia/servidor/zerar/ZERANDO.json";
        /// <summary>
        /// Prefix of the pre-reset snapshot folders; a timestamp follows it.
        /// </summary>
        const string ANTES = "ProgramData/Norlatia/servidor/antes-de-zerar-";
        /// <summary>
        /// Its presence alone counts as programs installed.
        /// </summary>
        const string PDV = "Program Files/NORLATIA/programas/NORLATIA PDV-win32-x64/NORLATIA PDV.exe";

        // A folder holding the given files (relative paths).
        static string Raiz(params string[] arquivos)
        {
            // Every file holds "{}", enough for checks that only test whether a path exists.
            string r = Programas.Temporaria();
            foreach (string a in arquivos) Criar(r, a);
            return r;
        }

        static void Criar(string raiz, string arquivo)
        {
            string f = Path.Combine(raiz, arquivo);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "{}");
        }

        /// <summary>
        /// A new Ambiente over a fresh root holding just the given marker files.
        /// </summary>
        static Ambiente Amb(params string[] arquivos) { return Ambiente.Criar(Opcoes.Ler(new[] { "/simular:" + Raiz(arquivos) })); }

        static Cnpj Empresa(string numero)
        {
            return new Cnpj { Numero = numero, NomeFantasia = "Mercadinho", Regime = "SIMPLES_NACIONAL", Logradouro = "Rua A", NumeroDoEndereco = "1", Bairro = "Centro", Cidade = "Manaus", Uf = "am", Cep = "69.000-000" };
        }

        static Respostas Loja()
        {
            // The name carries spaces, quotes, accents and parentheses, to exercise the id slug in
            // LojaJson.
            var r = new Respostas { NomeDaLoja = " Mercadinho \"São José\" (FICTÍCIO)", IpDoServidor = "192.168.0.10", NomeNaRede = "Servidor-Loja", DonoNome = "Maria", DonoAcesso = "maria@x.com", DonoSenha = "12345678" };
            r.Cnpjs.Add(Empresa("11222333000181"));
            return r;
        }

        [Fact]
        public void CnpjConferidoAntesDeGuardar()
        {
            // Check digits are verified: changing the last digit or dropping one digit fails.
            Assert.True(Util.CnpjValido("11222333000181") && Util.CnpjValido("11444777000161"));
            // Util.CnpjValido takes digits only, so the punctuated form fails here.
            Assert.False(Util.CnpjValido("11222333000182") || Util.CnpjValido("1122233300018") || Util.CnpjValido("11.222.333/0001-81"));
            // Problemas strips punctuation before checking, so the same punctuated number passes
            // there.
            Assert.Empty(Empresa("11.222.333/0001-81").Problemas());
            var c = new Cnpj { Numero = "11222333000180", Regime = "LUCRO", Uf = "A", Cep = "6900000", CodigoIbge = "130260" };
            // Messages follow a fixed field order: number, name, regime, street, number, district,
            // city, UF, CEP, IBGE; an IBGE code of 6 digits is refused, 7 are required.
            Assert.Equal(new[] { "número do CNPJ inválido (confira os 14 números).", "falta o nome fantasia.", "escolha o regime tributário.",
                "falta a rua do endereço.", "falta o número do endereço (S/N se não houver).", "falta o bairro.", "falta a cidade.",
                "UF inválida (duas letras, ex.: AM).", "CEP inválido (8 números).", "código IBGE do município inválido (7 números)." }, c.Problemas());
        }

        [Fact]
        public void ProblemasDaLojaAntesDeInstalar()
        {
            var r = Loja();
            // Each field is broken once: an octet of 256, a name starting with a hyphen,
            // "Suporte", a 7-character password and a PIN containing a letter.
            r.IpDoServidor = "192.168.0.256"; r.NomeNaRede = "-x"; r.DonoAcesso = "Suporte"; r.DonoSenha = "1234567"; r.DonoPin = "12a";
            // Written with punctuation, this equals the first CNPJ's digits, so it is reported as
            // repeated, not as invalid.
            r.Cnpjs.Add(Empresa("11.222.333/0001-81"));
            r.Cnpjs.Add(Empresa("11222333000182"));
            // Numbering counts every CNPJ, starting at 1; the reserved-access check ignores case,
            // as "Suporte" is refused as "suporte".
            Assert.Equal(new[] { "Informe o IP fixo deste computador na rede da loja (ex.: 192.168.0.10).", "Nome do computador na rede: só letras, números, ponto e hífen.",
                "CNPJ 2: repetido.", "CNPJ 3: número do CNPJ inválido (confira os 14 números).", "A senha do proprietário precisa ter ao menos 8 caracteres.",
                "O PIN do caixa tem de 4 a 6 números (ou fica em branco).", "O acesso \"suporte\" é do usuário da YANDÉ; escolha outro para o proprietário." }, Motor.Problemas(Amb(), r));
        }

        [Fact]
        public void ProblemasDeCadaOperacao()
        {
            // Four disk states: empty, installed (server and config), reset (server, reset copy
            // and one snapshot with a config) and resetting (the ZERANDO marker).
            Ambiente limpo = Amb(), instalado = Amb(SERVIDOR, CONFIG), zerado = Amb(SERVIDOR, ZERAR, ANTES + "20261015-101010/config/store-node.json"), zerando = Amb(SERVIDOR, ZERANDO);
            Assert.Empty(Motor.Problemas(limpo, Loja()));
            Assert.Equal(new[] { "Este computador já tem o servidor da loja. Use a opção de atualizar." }, Motor.Problemas(instalado, Loja()));
            // A cashier-only install with nothing chosen is refused; adding Retaguarda on an
            // installed server is allowed.
            Assert.Equal(new[] { "Nada para instalar." }, Motor.Problemas(limpo, new Respostas { Modelo = Modelo.Caixa }));
            Assert.Empty(Motor.Problemas(instalado, new Respostas { Modelo = Modelo.Caixa, Retaguarda = true }));

            string copia = Raiz("config/store-node.json", "cofre.yrec");
            // Recovery needs a copy folder holding the config and the recovery file; a password of
            // one space raises no problem here.
            var rec = new Respostas { Operacao = "recuperar", Modelo = Modelo.Servidor, PastaCopia = copia, ArquivoRecuperacao = Path.Combine(copia, "cofre.yrec"), SenhaRecuperacao = " " };
            Assert.Empty(Motor.Problemas(limpo, rec));
            Assert.Equal(new[] { "Este computador já tem o servidor da loja. A recuperação é para um computador sem a loja." }, Motor.Problemas(instalado, rec));
            // An empty copy folder and a recovery file outside it give three problems together,
            // not one at a time.
            Assert.Equal(3, Motor.Problemas(limpo, new Respostas { Operacao = "recuperar", PastaCopia = Raiz(), ArquivoRecuperacao = "x.yrec" }).Count);

            rec.Operacao = "zerado-recuperar";
            Assert.Empty(Motor.Problemas(zerado, rec));
            // The reset-only operations check for the reset copy, so an ordinary installed server
            // refuses them.
            Assert.Equal(new[] { "A loja deste servidor não está zerada (o Zerar tudo da Retaguarda): esta opção não vale aqui." }, Motor.Problemas(instalado, rec));
            Assert.Equal(new[] { Motor.ZERANDO }, Motor.Problemas(zerando, rec));
            var conf = Loja();
            conf.Operacao = "zerado-configurar";
            Assert.Empty(Motor.Problemas(zerado, conf));
            Assert.Empty(Motor.Problemas(zerado, new Respostas { Operacao = "zerado-voltar" }));
            // Going back needs a snapshot with a config; the reset copy alone gives one problem.
            Assert.Single(Motor.Problemas(Amb(SERVIDOR, ZERAR), new Respostas { Operacao = "zerado-voltar" }));

            Assert.Equal(new[] { "Não há nada instalado neste computador para atualizar." }, Motor.Problemas(limpo, new Respostas { Operacao = "atualizar" }));
            // Updating needs anything installed; the PDV alone is enough.
            Assert.Empty(Motor.Problemas(Amb(PDV), new Respostas { Operacao = "atualizar" }));
            Assert.Equal(new[] { Motor.ZERANDO }, Motor.Problemas(zerando, new Respostas { Operacao = "atualizar" }));
            // The updater build (its kit holds ATUALIZADOR.txt) refuses everything but "atualizar".
            var atualizador = Ambiente.Criar(Opcoes.Ler(new[] { "/simular:" + Raiz(PDV), "/kit:" + Raiz("ATUALIZADOR.txt") }));
            Assert.StartsWith("Este arquivo é só o atualizador", Motor.Problemas(atualizador, Loja())[0]);
            Assert.Empty(Motor.Problemas(atualizador, new Respostas { Operacao = "atualizar" }));
        }

        [Fact]
        public void LojaJsonLevaOsIdsEDeixaDeForaOsOpcionaisVazios()
        {
            var r = Loja();
            // A blank razão social counts as missing, so it is left out of the JSON.
            r.Cnpjs[0].RazaoSocial = "  ";
            r.Cnpjs.Add(Empresa("11444777000161"));
            r.Cnpjs[1].InscricaoEstadual = "123";
            // The dot is stripped, leaving the seven digits 1302603.
            r.Cnpjs[1].CodigoIbge = "130.2603";
            var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Motor.LojaJson(r));
            Func<object, string, object> de = (o, k) => ((Dictionary<string, object>)o)[k];
            // The id slug lowercases, drops accents and quotes and joins words with hyphens under
            // an "org-" prefix.
            Assert.Equal("org-mercadinho-sao-jose-ficticio", de(j["organizacao"], "id"));
            Assert.Equal("Mercadinho \"São José\" (FICTÍCIO)", de(j["organizacao"], "nome"));
            // The network name is lowercased for both the id ("servidor-" prefix) and the list of
            // network names.
            Assert.Equal("servidor-servidor-loja", de(j["servidor"], "id"));
            Assert.Equal(new object[] { "servidor-loja" }, ((ArrayList)de(j["servidor"], "nomesNaRede")).ToArray());
            var cnpjs = (ArrayList)j["cnpjs"];
            // CNPJ ids are numbered with two digits in list order.
            Assert.Equal(new[] { "cnpj-01", "11222333000181", "cnpj-02", "11444777000161" }, new[] { de(cnpjs[0], "id"), de(cnpjs[0], "cnpj"), de(cnpjs[1], "id"), de(cnpjs[1], "cnpj") });
            Assert.False(((Dictionary<string, object>)cnpjs[0]).ContainsKey("razaoSocial") || ((Dictionary<string, object>)cnpjs[0]).ContainsKey("inscricaoEstadual"));
            Assert.Equal("123", de(cnpjs[1], "inscricaoEstadual"));
            var endereco = (Dictionary<string, object>)de(cnpjs[1], "endereco");
            // UF is uppercased, CEP and IBGE keep only digits, and an empty complemento is left
            // out.
            Assert.Equal(new object[] { "AM", "69000000", "1302603", false }, new object[] { endereco["uf"], endereco["cep"], endereco["codigoMunicipioIbge"], endereco.ContainsKey("complemento") });
            r.NomeNaRede = " ";
            // A name with no letters or digits falls back to "org-loja", and a blank network name
            // to "servidor-loja-01" with an empty list.
            r.NomeDaLoja = "***";
            j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Motor.LojaJson(r));
            Assert.Equal(new object[] { "org-loja", "servidor-loja-01", 0 }, new object[] { de(j["organizacao"], "id"), de(j["servidor"], "id"), ((ArrayList)de(j["servidor"], "nomesNaRede")).Count });
        }

        [Theory]
        [InlineData("/naoexiste", "Opção desconhecida: /naoexiste")]
        [InlineData("/simular:r /simpnputil:x", "/simpnputil precisa do código que o pnputil devolveria (um número).")]
        [InlineData("/simoutrousuario", "/simpnputil e /simoutrousuario só funcionam junto de /simular.")]
        public void OpcaoErradaEhFalhaDeInstalacao(string args, string mensagem)
        {
            // Arguments are split on spaces; a bad option throws FalhaDeInstalacao, not a general
            // exception.
            Assert.Equal(mensagem, Assert.Throws<FalhaDeInstalacao>(() => Opcoes.Ler(args.Split(' '))).Message);
        }

        [Fact]
        public void AmbienteLeODiscoDaRaizSimulada()
        {
            string kit = Raiz();
            // Leading space and CR LF around the URL are trimmed.
            File.WriteAllText(Path.Combine(kit, "NUVEM.txt"), " http://127.0.0.1:9/\r\n");
            // The option name is matched without regard to case; /SIMULAR works.
            using (var a = Ambiente.Criar(Opcoes.Ler(new[] { "/SIMULAR:" + Raiz(), "/kit:" + kit })))
            {
                // The licence cloud is the one the package names.
                Assert.Equal("http://127.0.0.1:9/", a.NuvemUrl);
                // ProgramData sits directly under the simulated root, so its parent is the root
                // where markers are created.
                string raiz = Path.GetDirectoryName(a.ProgramData);
                // The state is read at each question, so it follows what an install leaves behind.
                Criar(raiz, CONFIG);
                Assert.True(a.LojaConfigurada && !a.ServidorInstalado);
                Criar(raiz, SERVIDOR);
                Criar(raiz, PDV);
                Assert.True(a.ServidorInstalado && a.ProgramasInstalados && a.TemPrograma(Motor.PASTA_PDV) && !a.TemPrograma(Motor.PASTA_RETAGUARDA) && !a.LojaZerada);
                // Removing the config while the reset copy exists makes the store count as reset.
                File.Delete(a.Config);
                Criar(raiz, ZERAR);
                foreach (string d in new[] { "20261015-101010/config/store-node.json", "20261016-090000/config/store-node.json", "20261017-090000/x", "x/config/store-node.json" }) Criar(raiz, ANTES + d);
                Assert.True(a.LojaZerada && !a.Zerando);
                // Newest first, ordered by the timestamp in the name.
                Assert.Equal(new[] { "antes-de-zerar-20261016-090000", "antes-de-zerar-20261015-101010" }, a.AntesDeZerar.ConvertAll(Path.GetFileName));
                Criar(raiz, ZERANDO);
                Assert.True(a.Zerando);
            }
        }

        [Fact]
        public void ConsultasDaReceitaEDaNuvem()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once, so
            // HttpListener can take it.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            livre.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            new Thread(() =>
            {
                // Serves the known CNPJ on both paths; any other path gets 404 with SEM_CONTRATO.
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    // Stopping the listener in finally makes GetContext throw, which ends the
                    // background thread.
                    try { c = http.GetContext(); } catch { return; }
                    string corpo = c.Request.Url.AbsolutePath == "/cnpj/v1/11222333000181"
                        ? "{\"razao_social\":\"EXEMPLO LTDA\",\"nome_fantasia\":null,\"logradouro\":\"RUA A\",\"numero\":\"10\",\"municipio\":\"MANAUS\",\"uf\":\"AM\",\"cep\":\"69000-000\",\"codigo_municipio_ibge\":1302603,\"descricao_situacao_cadastral\":\"BAIXADA\",\"opcao_pelo_simples\":false,\"opcao_pelo_mei\":null}"
                        : c.Request.Url.AbsolutePath == "/contratos/11222333000181"
                        ? "{\"nome\":\"Exemplo\",\"autorizadoAte\":null,\"caixas\":{\"total\":2,\"emUso\":2,\"livres\":0},\"extrasPermitidas\":2,\"extrasPendentes\":2}" : null;
                    c.Response.StatusCode = corpo == null ? 404 : 200;
                    byte[] b = Encoding.UTF8.GetBytes(corpo ?? "{\"erro\":\"SEM_CONTRATO\"}");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                // The punctuated CNPJ is requested with digits only, since the server matches only
                // "/cnpj/v1/11222333000181".
                var r = ConsultaCnpj.Consultar(url, "11.222.333/0001-81");
                // A null nome_fantasia becomes "", a false simples option gives REGIME_NORMAL, the
                // CEP keeps digits and the numeric IBGE code becomes text.
                Assert.Equal(new[] { "EXEMPLO LTDA", "", "REGIME_NORMAL", "MANAUS", "69000000", "1302603", "BAIXADA" },
                    new[] { r.Dados.RazaoSocial, r.Dados.NomeFantasia, r.Dados.Regime, r.Dados.Cidade, r.Dados.Cep, r.Dados.CodigoIbge, r.Situacao });
                // A situation other than active adds a warning and does not throw.
                Assert.Equal("Atenção: este CNPJ não está ATIVO na Receita.", r.Aviso);
                // A 404 from the lookup becomes a "not found" failure that shows the CNPJ
                // punctuated.
                Assert.Equal("O CNPJ 11.444.777/0001-61 não foi encontrado na base pública da Receita Federal.",
                    Assert.Throws<FalhaDeInstalacao>(() => ConsultaCnpj.Consultar(url, "11444777000161")).Message);
                var c = Nuvem.Consultar(url, "11.222.333/0001-81");
                // A null autorizadoAte becomes "", an absent "celulares" gives a total of 0, and
                // with 2 extras allowed and 2 pending no extra slot is free.
                Assert.Equal(new object[] { "Exemplo", "", 0, 0, false }, new object[] { c.Nome, c.AutorizadoAte, c.Caixas.Livres, c.Celulares.Total, c.PodeVagaExtra });
                // On a 404 the cloud's "erro" code becomes the message.
                Assert.Equal("SEM_CONTRATO", Assert.Throws<FalhaDeInstalacao>(() => Nuvem.Consultar(url, "11444777000161")).Message);
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void SegundaCopiaNaMesmaRaizSaiCom3()
        {
            string raiz = Raiz(), ordens = Path.Combine(raiz, "ordens.json");
            // An unknown operation, so the first copy fails only after it has read its input.
            File.WriteAllText(ordens, "{\"operacao\":\"nenhuma\"}");
            string args = "\"/simular:" + raiz + "\" \"/respostas:" + ordens + "\"";
            // The lock folder is derived from the install folder under the simulated root, so both
            // copies compete for the same lock.
            string trava = TravaDeInstancia.NomeDaPasta(Path.Combine(raiz, "Program Files", "NORLATIA"));
            // Standard input is redirected so the first copy waits on it while holding the lock.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var primeiro = Process.Start(psi))
            {
                // The first copy holds the lock while it waits for the passwords on its input.
                for (int i = 0; !TravaDeInstancia.JaAberto(trava); i++)
                {
                    // Polls every 100 ms, up to 600 times (60 seconds), and fails early if the
                    // first copy exits before taking the lock.
                    Assert.True(i < 600 && !primeiro.HasExited);
                    Thread.Sleep(100);
                }
                var s = Programas.Rodar(Exe, args, null);
                // The second copy exits with 3 and says the installer is already open.
                Assert.Equal(3, s.Codigo);
                Assert.StartsWith("RESULTADO: FALHOU\nO instalador já está aberto neste computador.", s.Texto.Replace("\r", ""));
                // Closing input lets the first copy go on and report the unknown operation.
                primeiro.StandardInput.Close();
                Assert.Contains("Operacao desconhecida: nenhuma", primeiro.StandardOutput.ReadToEnd());
                primeiro.WaitForExit();
            }
            // Once the first copy has exited, the lock is free again.
            Assert.False(TravaDeInstancia.JaAberto(trava));
        }
    }
}
