/*
 * Runs the installer with no one at the screen, in three ways. Silencioso reads a JSON orders file
 * and passwords from standard input, fills a Respostas, hands it to a Motor according to the
 * "operacao" key, prints the motor's lines and a RESULTADO line, and returns 0 or 1. Capturas
 * opens the Assistente off screen, sets sample answers that fit the machine state reported by
 * Ambiente, and saves a PNG of each page and dialog. RoteiroDeTela plays a JSON list of steps
 * against the open windows on a 200 ms timer, one step at a time, and ends the process with the
 * outcome written to a result file. The three classes share no state; each works on the Ambiente
 * or Assistente it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Norlatia.Instalador {
    // O instalador sem janelas: le-se um arquivo de ordens (JSON) com as respostas que a tela
    // coleta, e a voz sai no terminal (UTF-8, para aceitar os acentos do Windows em portugues).
    // As senhas chegam pela entrada padrao, uma por linha, nunca na linha de comando.
    public static class Silencioso {
        // Le o arquivo de ordens, roda a operacao com o motor de sempre e responde.
        public static int Rodar(Ambiente amb, string arquivo) {
            // Standard output is rewrapped as UTF-8 without a byte-order mark, so the first line
            // the caller reads carries no BOM bytes.
            StreamWriter voz = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            // Flushing on every write lets each motor line reach the caller as soon as it is
            // printed, not when the process ends.
            voz.AutoFlush = true;
            // From here on every Console.WriteLine in this method, including the motor.Linha
            // handler, goes through this writer.
            Console.SetOut(voz);
            // Nested JSON objects come back as Dictionary<string, object>, and the cast in the
            // cnpjs loop relies on that.
            Dictionary<string, object> ordens = new JavaScriptSerializer().Deserialize<
                Dictionary<string, object>>(File.ReadAllText(arquivo, Encoding.UTF8));
            // A missing key or a null value gives "", so callers only test Length; non-text values
            // are converted, e.g. {"numero": 100} gives "100".
            Func<IDictionary<string, object>, string, string> txt = (m, k) =>
                m.ContainsKey(k) && m[k] != null ? Convert.ToString(m[k]) : "";
            // Only a real JSON true or false counts; a missing key or a string such as "true"
            // falls back to padrao.
            Func<string, bool, bool> ligado = (k, padrao) =>
                ordens.ContainsKey(k) && ordens[k] is bool ? (bool)ordens[k] : padrao;
            Queue<string> entrada = new Queue<string>();
            string lido;
            // All of standard input is read before any operation starts, so a caller that leaves
            // the stream open keeps the process waiting here.
            using (StreamReader leitor = new StreamReader(Console.OpenStandardInput(),
                new UTF8Encoding(false))) lido = leitor.ReadToEnd();
            // Splitting on \n and trimming \r accepts both line endings: "abc\r\n1234\r\n" queues
            // "abc", "1234" and a final "".
            foreach (string l in lido.Split('\n')) entrada.Enqueue(l.TrimEnd('\r'));
            // Lines are handed out in the order the branches below call senha, which fixes what
            // each line means; once the queue is empty every call gives "".
            Func<string> senha = () => entrada.Count > 0 ? entrada.Dequeue() : "";
            Motor motor = new Motor(amb);
            // Each progress line the motor raises becomes one line of output, ahead of the final
            // RESULTADO line.
            motor.Linha += t => Console.WriteLine(t);
            string op = txt(ordens, "operacao");
            // A missing or empty "operacao" is treated as a plain install.
            if (op.Length == 0) op = "instalar";
            try {
                Respostas r = new Respostas();
                string modelo = txt(ordens, "modelo");
                // The match is exact and case-sensitive: only "caixa" and "servidor" are
                // recognised, and anything else, including no key, gives Completo.
                r.Modelo = modelo == "caixa" ? Modelo.Caixa
                    : modelo == "servidor" ? Modelo.Servidor : Modelo.Completo;
                // Retaguarda defaults to on for every model but Caixa; Pdv defaults to on for all
                // of them.
                r.Retaguarda = ligado("retaguarda", r.Modelo != Modelo.Caixa);
                r.Pdv = ligado("pdv", true);
                if (op == "instalar" || op == "zerado-configurar") {
                    r.NomeDaLoja = txt(ordens, "nomeDaLoja");
                    // NomeDaUnidade is only overwritten when the orders give one, so otherwise the
                    // value Respostas already holds stays.
                    if (txt(ordens, "nomeDaUnidade").Length > 0)
                        r.NomeDaUnidade = txt(ordens, "nomeDaUnidade");
                    r.IpDoServidor = txt(ordens, "ipDoServidor");
                    r.NomeNaRede = txt(ordens, "nomeNaRede");
                    r.DonoNome = txt(ordens, "donoNome");
                    r.DonoAcesso = txt(ordens, "donoAcesso");
                    // Each element must be a JSON object; anything else throws an
                    // InvalidCastException, which is not caught here because only
                    // FalhaDeInstalacao is.
                    if (ordens.ContainsKey("cnpjs") && ordens["cnpjs"] is IEnumerable)
                        foreach (object o in (IEnumerable)ordens["cnpjs"]) {
                            IDictionary<string, object> c = (IDictionary<string, object>)o;
                            // The CNPJ goes in key "cnpj", while key "numero" is the street number
                            // (NumeroDoEndereco).
                            r.Cnpjs.Add(new Cnpj { Numero = txt(c, "cnpj"),
                                NomeFantasia = txt(c, "nomeFantasia"), RazaoSocial = txt(c, "razaoSocial"),
                                Regime = txt(c, "regime").Length > 0 ? txt(c, "regime") : "SIMPLES_NACIONAL",
                                InscricaoEstadual = txt(c, "inscricaoEstadual"),
                                Logradouro = txt(c, "logradouro"), NumeroDoEndereco = txt(c, "numero"),
                                Complemento = txt(c, "complemento"), Bairro = txt(c, "bairro"),
                                Cidade = txt(c, "cidade"), Uf = txt(c, "uf"),
                                Cep = txt(c, "cep"), CodigoIbge = txt(c, "codigoIbge") });
                        }
                    // Without a server no stdin line is consumed here; with one, the first line is
                    // the owner's password and the second the PIN.
                    if (r.TemServidor) { // as senhas dos acessos so existem com servidor
                        r.DonoSenha = senha();
                        r.DonoPin = senha();
                    }
                    // Only zerado-configurar sets Operacao here; a plain install keeps whatever
                    // Operacao Respostas starts with.
                    if (op == "zerado-configurar") { r.Operacao = op; motor.ConfigurarDoZero(r); }
                    else motor.Instalar(r);
                } else if (op == "recuperar") {
                    // Recovery always runs as Servidor whatever "modelo" says; Pdv is on when
                    // modelo was "completo" or "pdv" is true, and Retaguarda defaults to on.
                    r.Operacao = "recuperar";
                    r.Modelo = Modelo.Servidor;
                    r.Pdv = modelo == "completo" || ligado("pdv", false);
                    r.Retaguarda = ligado("retaguarda", true);
                    r.PastaCopia = txt(ordens, "pastaCopia");
                    r.ArquivoRecuperacao = txt(ordens, "arquivoRecuperacao");
                    // The first stdin line is the recovery password.
                    r.SenhaRecuperacao = senha();
                    motor.Recuperar(r);
                } else if (op == "zerado-recuperar") {
                    // Recovery of a zeroed store forces a bare server: Pdv and Retaguarda are off
                    // regardless of the orders.
                    r.Operacao = op;
                    r.Modelo = Modelo.Servidor;
                    r.Pdv = false;
                    r.Retaguarda = false;
                    r.PastaCopia = txt(ordens, "pastaCopia");
                    r.ArquivoRecuperacao = txt(ordens, "arquivoRecuperacao");
                    r.SenhaRecuperacao = senha();
                    motor.RecuperarZerada(r);
                } else if (op == "zerado-voltar") {
                    // Uses only the "pasta" key; neither Respostas nor stdin is read.
                    motor.VoltarAntesDeZerar(txt(ordens, "pasta"));
                } else if (op == "atualizar") {
                    motor.Atualizar();
                    // Programs are reopened only when the environment came from the updater and
                    // has something listed to reopen.
                    if (amb.Atualizador && amb.Reabrir.Count > 0) motor.Reabrir(amb.Reabrir);
                } else if (op == "servico") {
                    motor.ConcluirServico();
                } else if (op == "copia") {
                    motor.CopiaDeSeguranca(txt(ordens, "pasta"));
                } else if (op == "cofre") {
                    // The first stdin line is passed as the second argument.
                    motor.CopiaDoCofre(txt(ordens, "pasta"), senha());
                } else if (op == "pareamentos") {
                    // One tab-separated line per pending request, fields Id, Codigo, Tipo,
                    // Computador in that order, all printed before RESULTADO.
                    foreach (Pedido p in motor.Pareamentos())
                        Console.WriteLine("PEDIDO\t" + p.Id + "\t" + p.Codigo + "\t"
                            + p.Tipo + "\t" + p.Computador);
                } else if (op == "aprovar") {
                    // The request is rebuilt from just its Id and Codigo; "nome" goes as a
                    // separate argument.
                    motor.Aprovar(new Pedido { Id = txt(ordens, "pedido"),
                        Codigo = txt(ordens, "codigo") }, txt(ordens, "nome"));
                } else throw new FalhaDeInstalacao("Operacao desconhecida: " + op);
                // Reached only when the chosen branch returned; the log is written after the
                // RESULTADO line in both outcomes, and the return value becomes the exit code.
                Console.WriteLine("RESULTADO: OK");
                motor.GravarRegistro();
                return 0;
            } catch (FalhaDeInstalacao e) {
                // An unknown operation also lands here through the FalhaDeInstalacao thrown above.
                // Other exception types pass through with no RESULTADO line and no GravarRegistro.
                Console.WriteLine("RESULTADO: FALHOU");
                Console.WriteLine(e.Message);
                motor.GravarRegistro();
                return 1;
            }
        }
    }

    // Painel de testes: abre cada quadro do assistente e as caixas de verdade com dados
    // FICTICIOS e guarda um PNG de cada uma em uma pasta.
    public static class Capturas {
        /// <summary>
        /// Creates the folder if needed, then captures only the flows that fit the machine's state;
        /// every path that returns gives 0.
        /// </summary>
        public static int Gerar(Ambiente amb, string pasta) {
            Directory.CreateDirectory(pasta);
            Assistente a = new Assistente(amb, true);
            a.StartPosition = FormStartPosition.Manual;
            // The window has to be shown for the capture, so it is placed far off screen and kept
            // out of the taskbar.
            a.Location = new System.Drawing.Point(-4000, -4000);
            a.ShowInTaskbar = false;
            a.Show();
            // DoEvents first processes pending layout and paint of the page just shown; the bitmap
            // has the form's outer size and is saved as pasta\nome.png.
            Action<Form, string> tirar = (f, nome) => {
                Application.DoEvents();
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(f.Width, f.Height)) {
                    Ui.Foto(f, bmp);
                    bmp.Save(Path.Combine(pasta, nome + ".png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
            };
            tirar(a, "01-inicio");
            // r is the assistant's own Respostas, so each change below is what the next page built
            // reads.
            Respostas r = a.R;

            // In updater mode only the update summary and end pages are captured, and only on a
            // machine with the server or programs installed; no other flow follows.
            if (amb.Atualizador) { // o -atualizar so serve para o terminal ja instalado
                if (amb.ServidorInstalado || amb.ProgramasInstalados) {
                    a.Escolha = "atualizar";
                    r.Operacao = "atualizar";
                    a.Mostrar(new PaginaResumo(a));
                    tirar(a, "a02-resumo-atualizar");
                    a.Mostrar(new PaginaFim(a));
                    tirar(a, "a03-fim-atualizar");
                }
                a.Dispose();
                return 0;
            }

            // Clean machine: neither a server is installed nor a store configured.
            if (!amb.ServidorInstalado && !amb.LojaConfigurada) { // maquina limpa
                r.NomeDaLoja = "Mercadinho Exemplo (FICTÍCIO)";
                r.IpDoServidor = "192.168.0.10";
                r.NomeNaRede = "servidor-loja";
                r.DonoNome = "Maria Exemplo";
                r.DonoAcesso = "maria@exemplo.com";
                r.DonoSenha = "exemplo-exemplo";
                r.DonoPin = "1234";
                r.Cnpjs.Add(new Cnpj { Numero = "11222333000181", NomeFantasia = "Mercadinho Exemplo",
                    RazaoSocial = "Exemplo Comércio Ltda", Regime = "SIMPLES_NACIONAL",
                    InscricaoEstadual = "000000000", Logradouro = "Rua Exemplo", NumeroDoEndereco = "100",
                    Bairro = "Centro", Cidade = "Manaus", Uf = "AM", Cep = "69000000",
                    CodigoIbge = "1302603" });
                // The second CNPJ leaves RazaoSocial, InscricaoEstadual and CodigoIbge unset.
                r.Cnpjs.Add(new Cnpj { Numero = "11444777000161", NomeFantasia = "Exemplo Atacado",
                    Regime = "REGIME_NORMAL", Logradouro = "Av. Exemplo", NumeroDoEndereco = "200",
                    Bairro = "Centro", Cidade = "Manaus", Uf = "AM", Cep = "69000000" });
                // Completo: o quadro dos CNPJs e a caixa de consulta de um deles
                a.Escolha = "completo";
                r.Modelo = Modelo.Completo;
                r.Pdv = true;
                r.Retaguarda = true;
                a.Mostrar(new PaginaCnpjs(a));
                tirar(a, "02-cnpjs");
                // The dialog gets the first CNPJ and amb.CnpjApi, is shown off screen like the
                // assistant, and is disposed when the using block ends.
                using (DialogoCnpj dlg = new DialogoCnpj(r.Cnpjs[0], amb.CnpjApi)) {
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = new System.Drawing.Point(-4000, -3000);
                    dlg.Show();
                    tirar(dlg, "03-cnpj-dialogo");
                    dlg.Close();
                }
                // Servidor recebendo a licenca pela nuvem: a ativacao e o aviso sem vaga
                if (amb.NuvemUrl == null) amb.NuvemUrl = "https://exemplo.invalid";
                a.Mostrar(new PaginaLicenca(a));
                tirar(a, "04-licenca");
                // The flag is static, so it is set just for the second licence page and cleared
                // before any later page is built.
                PaginaLicenca.CapturaSemVaga = true;
                a.Mostrar(new PaginaLicenca(a));
                tirar(a, "04b-licenca-sem-vaga");
                PaginaLicenca.CapturaSemVaga = false;
                a.Mostrar(new PaginaLoja(a));
                tirar(a, "05-loja");
                a.Mostrar(new PaginaDono(a));
                tirar(a, "06-dono");
                a.Mostrar(new PaginaResumo(a));
                tirar(a, "07-resumo-completo");
                // The progress page is shown first, then fed a fixed value, title and log text by
                // its own Mostrar.
                PaginaProgresso prog = new PaginaProgresso(a);
                a.Mostrar(prog);
                prog.Mostrar(45, "Instalando o servidor da loja como serviço do Windows",
                    "== Abrindo o pacote\r\nPacote aberto: 20699 arquivos.\r\n\r\n" +
                    "== Configurando a loja\r\nInstalação criada.\r\n\r\n" +
                    "== Instalando o servidor da loja como serviço do Windows\r\n"
                        + "1/6 copiando o servidor para C:\\Program Files\\NORLATIA\\servidor-loja\r\n");
                tirar(a, "08-progresso");
                // The end page is built after this value is set.
                a.Motor.ResultadoLicenca = "ATIVADA";
                a.Mostrar(new PaginaFim(a));
                tirar(a, "09-fim-completo");
                // The error and log path make the next end page the failure variant; both are
                // cleared right after so later pages are built without them.
                a.Erro = "O servidor da loja não foi instalado.\r\n\r\no servidor ja esta ligado numa "
                    + "janela (porta 8443 em uso). Feche a janela do servidor e rode de novo.";
                a.ArquivoDoRegistro = @"C:\ProgramData\Norlatia\instalador\instalador-20261004-120000.log";
                a.Mostrar(new PaginaFim(a));
                tirar(a, "10-fim-com-erro");
                a.Erro = null;
                a.ArquivoDoRegistro = null;
                // Caixa
                a.Escolha = "caixa";
                // The cashier summary and end pages are captured twice, without and then with
                // Retaguarda, and Retaguarda is reset to false afterwards.
                r.Modelo = Modelo.Caixa;
                r.Pdv = true;
                r.Retaguarda = false;
                a.Mostrar(new PaginaResumo(a));
                tirar(a, "11-resumo-caixa");
                a.Mostrar(new PaginaFim(a));
                tirar(a, "12-fim-caixa");
                r.Retaguarda = true;
                a.Mostrar(new PaginaResumo(a));
                tirar(a, "11b-resumo-caixa-com-retaguarda");
                a.Mostrar(new PaginaFim(a));
                tirar(a, "12b-fim-caixa-com-retaguarda");
                r.Retaguarda = false;
                // Recuperar (copia + arquivo de recuperacao)
                a.Escolha = "recuperar";
                // Shaped like the recuperar branch of Silencioso: Servidor, no Pdv, Retaguarda on.
                r.Operacao = "recuperar";
                r.Modelo = Modelo.Servidor;
                r.Pdv = false;
                r.Retaguarda = true;
                r.PastaCopia = @"E:\norlatia-copia-20261004-180000";
                r.ArquivoRecuperacao = @"E:\NORLATIA-COFRE-RECUPERACAO-servidor-loja"
                    + @"-20261004-181500.yrec";
                r.SenhaRecuperacao = "exemplo-exemplo";
                a.Mostrar(new PaginaRecuperar(a));
                tirar(a, "13-recuperar");
            } else if (!amb.Zerando) {
                // Reached only when a server is installed or a store configured; while the store
                // is zeroing, nothing past the first capture is taken.
                if (amb.LojaZerada) { // máquina zerada: a área do zerado-voltar
                    // fluxo 1: configurar do zero
                    r.NomeDaLoja = "Mercadinho Exemplo (FICTÍCIO)";
                    r.IpDoServidor = "192.168.0.10";
                    r.NomeNaRede = "servidor-loja";
                    r.DonoNome = "Maria Exemplo";
                    r.DonoAcesso = "maria@exemplo.com";
                    r.DonoSenha = "exemplo-exemplo";
                    r.DonoPin = "1234";
                    r.Cnpjs.Add(new Cnpj { Numero = "11222333000181", NomeFantasia = "Mercadinho Exemplo",
                        RazaoSocial = "Exemplo Comércio Ltda", Regime = "SIMPLES_NACIONAL",
                        InscricaoEstadual = "000000000", Logradouro = "Rua Exemplo", NumeroDoEndereco = "100",
                        Bairro = "Centro", Cidade = "Manaus", Uf = "AM", Cep = "69000000",
                        CodigoIbge = "1302603" });
                    // All four flows reuse the same r, so each one sets operation, model and the
                    // Pdv and Retaguarda flags again before its pages.
                    a.Escolha = "zerado-configurar";
                    r.Operacao = "zerado-configurar";
                    r.Modelo = Modelo.Completo;
                    r.Pdv = true;
                    r.Retaguarda = true;
                    a.Mostrar(new PaginaResumo(a));
                    tirar(a, "z02-resumo-configurar-do-zero");
                    a.Motor.ResultadoLicenca = "ATIVADA";
                    a.Mostrar(new PaginaFim(a));
                    tirar(a, "z03-fim-configurar-do-zero");
                    // Cleared so the recovery end page is not built with it.
                    a.Motor.ResultadoLicenca = null;
                    // fluxo 2: recuperar uma copia
                    a.Escolha = "zerado-recuperar";
                    r.Operacao = "zerado-recuperar";
                    r.Modelo = Modelo.Servidor;
                    r.Pdv = false;
                    r.Retaguarda = false;
                    r.PastaCopia = @"E:\norlatia-copia-20261015-180000";
                    r.ArquivoRecuperacao = @"E:\NORLATIA-COFRE-RECUPERACAO-servidor-loja"
                        + @"-20261015-181500.yrec";
                    r.SenhaRecuperacao = "exemplo-exemplo";
                    a.Mostrar(new PaginaRecuperar(a));
                    tirar(a, "z04-recuperar-copia");
                    a.Mostrar(new PaginaResumo(a));
                    tirar(a, "z05-resumo-recuperar-copia");
                    a.Mostrar(new PaginaFim(a));
                    tirar(a, "z06-fim-recuperar-copia");
                    // fluxo 3: voltar ao estado de antes de zerar
                    if (amb.AntesDeZerar.Count > 0) {
                        // This flow runs only when amb.AntesDeZerar has entries.
                        a.Escolha = "zerado-voltar";
                        r.Operacao = "zerado-voltar";
                        PaginaVoltarZerar quadroVoltar = new PaginaVoltarZerar(a);
                        a.Mostrar(quadroVoltar);
                        tirar(a, "z07-voltar-antes-de-zerar");
                        // Validar runs on the page after its capture and before the summary is
                        // built.
                        quadroVoltar.Validar();
                        a.Mostrar(new PaginaResumo(a));
                        tirar(a, "z08-resumo-voltar");
                        PaginaProgresso progVoltar = new PaginaProgresso(a);
                        a.Mostrar(progVoltar);
                        // The log text includes a.PastaDaFerramenta, so it shows the tool folder
                        // of this machine.
                        progVoltar.Mostrar(30, "Devolvendo a loja de antes de zerar",
                            "== Abrindo o pacote (só os roteiros)\r\nPacote aberto: 9 arquivos.\r\n\r\n"
                                + "== Devolvendo a loja de antes de zerar\r\n"
                                + "1/3 parando o servidor da loja\r\nParando o servidor da loja...\r\n"
                                + "2/3 devolvendo a loja de " + a.PastaDaFerramenta + "\r\n"
                                + "  de volta: certificados\r\n  de volta: cofre\r\n  de volta: config\r\n");
                        tirar(a, "z09-progresso-voltar");
                        a.Mostrar(new PaginaFim(a));
                        tirar(a, "z10-fim-voltar");
                    }
                    // fluxo 4: o fim com erro depois de falhar a recuperacao
                    a.Escolha = "zerado-recuperar";
                    // Same operation as flow 2, with Erro and the log path set for the failure
                    // variant and cleared after the capture.
                    a.Erro = "A cópia não foi recuperada. A loja continua zerada.\r\n\r\nas chaves do cofre"
                        + " NAO foram restauradas (confira a senha e o arquivo). O que chegou da copia"
                        + " ficou em C:\\ProgramData\\Norlatia\\servidor\\recuperacao-incompleta-20261016-143000;"
                        + " a loja continua zerada (corrija e rode de novo).";
                    a.ArquivoDoRegistro = @"C:\ProgramData\Norlatia\instalador\instalador-20261016-143000.log";
                    a.Mostrar(new PaginaFim(a));
                    tirar(a, "z11-fim-recuperar-com-erro");
                    a.Erro = null;
                    a.ArquivoDoRegistro = null;
                } else { // maquina com tudo instalado: o que so aparece instalado
                    // Installed machine: backup, vault and update summary pages, then the approval
                    // dialog with a single sample request.
                    a.Escolha = "copia";
                    a.Mostrar(new PaginaCopia(a));
                    tirar(a, "02-copia");
                    a.Escolha = "cofre";
                    a.Mostrar(new PaginaCofre(a));
                    tirar(a, "03-cofre");
                    a.Escolha = "atualizar";
                    a.Mostrar(new PaginaResumo(a));
                    tirar(a, "04-resumo-atualizar");
                    List<Pedido> lista = new List<Pedido>();
                    lista.Add(new Pedido { Id = "par-exemplo", Codigo = "482913", Tipo = "PDV",
                        Computador = "CAIXA-02", Expira = "12:45:10" });
                    // The dialog gets the assistant and the list, is shown off screen, and is
                    // disposed when the using block ends.
                    using (DialogoAprovar dlg = new DialogoAprovar(a, lista)) {
                        dlg.StartPosition = FormStartPosition.Manual;
                        dlg.Location = new System.Drawing.Point(-4000, -3000);
                        dlg.Show();
                        tirar(dlg, "05-aprovar");
                        dlg.Close();
                    }
                }
            }
            a.Dispose();
            return 0;
        }
    }

    // O roteiro do teste automatico da tela: um JSON de passos que o assistente executa sozinho.
    // Cada passo: "janela": titulo da janela aberta agora;
    // "marcar": nome da opcao (ou "nome#n" para o n-esimo com o mesmo nome), com "valor" opcional;
    // "texto": nome do campo que recebe "valor";
    // "preenchido": nome -> passa quando o campo esta com texto; "pausa": segundos;
    // "clicar": nome do botao; "esperar": titulo da tela atual; "foto": salva um PNG.
    // "segundos" da o prazo de cada passo (30 se faltar).
    public sealed class RoteiroDeTela {
        /// <summary>
        /// Each entry becomes a Dictionary&lt;string, object&gt; after deserialization; Tic casts
        /// it so.
        /// </summary>
        private readonly ArrayList passos;
        private readonly Assistente assistente;
        /// <summary>
        /// Written next to the script as arquivo + ".resultado.txt".
        /// </summary>
        private readonly string resultado;
        /// <summary>
        /// Index of the step being tried; it only moves forward.
        /// </summary>
        private int atual;
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and the steps can touch
        /// controls directly.
        /// </summary>
        private readonly Timer relogio = new Timer { Interval = 200 };
        /// <summary>
        /// When the current step became current; used both for its timeout and for "pausa".
        /// </summary>
        private DateTime desde = DateTime.Now;

        public RoteiroDeTela(Assistente a, string arquivo) {
            assistente = a;
            resultado = arquivo + ".resultado.txt";
            // An old result file is removed first, so the caller cannot read an outcome from an
            // earlier run.
            try { File.Delete(resultado); } catch { }
            passos = new JavaScriptSerializer().Deserialize<ArrayList>(
                File.ReadAllText(arquivo, Encoding.UTF8));
            relogio.Tick += (s, e) => Tic();
            relogio.Start();
        }

        /// <summary>
        /// Returns null when no form is visible.
        /// </summary>
        private static Form Frente() {
            Form f = null;
            foreach (Form janela in Application.OpenForms) if (janela.Visible) f = janela;
            return f; // a janela aberta por ultimo (a que esta na frente)
        }

        /// <summary>
        /// Depth-first, parent before children, collecting every control with that name, not just
        /// the first.
        /// </summary>
        private static void Buscar(Control pai, string nome, List<Control> achados) {
            foreach (Control c in pai.Controls) {
                if (c.Name == nome) achados.Add(c);
                Buscar(c, nome, achados);
            }
        }

        /// <summary>
        /// "nome#n" picks the n-th match counting from 1, e.g. "opcao#2" gives achados[1]; a '#' in
        /// first position is not a separator, and a non-numeric suffix throws, which Tic reports as
        /// a failure.
        /// </summary>
        private static Control Achar(object alvo) {
            string nome = Convert.ToString(alvo);
            int indice = 1;
            int cerquilha = nome.LastIndexOf('#');
            if (cerquilha > 0) { indice = int.Parse(nome.Substring(cerquilha + 1)); nome = nome.Substring(0, cerquilha); }
            Form f = Frente();
            if (f == null) return null;
            List<Control> achados = new List<Control>();
            Buscar(f, nome, achados);
            // Null when there are fewer matches than the index; the step then counts as not done
            // yet and is retried on the next tick.
            return achados.Count < indice ? null : achados[indice - 1];
        }

        /// <summary>
        /// Stops the timer, writes the outcome, and ends the process at once; the exit code is 0
        /// only for "OK".
        /// </summary>
        private void Fim(string texto) {
            relogio.Stop();
            try { File.WriteAllText(resultado, texto + "\r\n", new UTF8Encoding(false)); } catch { }
            Environment.Exit(texto == "OK" ? 0 : 1);
        }

        /// <summary>
        /// Each tick retries the current step; true moves on and restarts the clock, false keeps
        /// trying until more than "segundos" (default 30) have passed, e.g. "segundos": 5 fails on
        /// the first tick after 5 s.
        /// </summary>
        private void Tic() {
            if (atual >= passos.Count) { Fim("OK"); return; }
            var p = (Dictionary<string, object>)passos[atual];
            try {
                int ate = p.ContainsKey("segundos") ? Convert.ToInt32(p["segundos"]) : 30;
                // Failure messages count steps from 1 and include the step's JSON and the
                // assistant's current title.
                if (Passo(p)) { atual++; desde = DateTime.Now; }
                else if ((DateTime.Now - desde).TotalSeconds > ate)
                    Fim("FALHOU no passo " + (atual + 1) + " ("
                        + new JavaScriptSerializer().Serialize(p) + "): não aconteceu em "
                        + ate + " s. Tela: " + assistente.TituloAtual);
            } catch (Exception e) { Fim("FALHOU no passo " + (atual + 1) + ": " + e.Message); }
        }

        /// <summary>
        /// The first key found, in this order, decides the step; a step with both "texto" and
        /// "marcar" only runs "marcar".
        /// </summary>
        private bool Passo(Dictionary<string, object> p) {
            if (p.ContainsKey("esperar"))
                return Frente() == assistente && assistente.TituloAtual == Convert.ToString(p["esperar"]);
            if (p.ContainsKey("janela")) {
                Form f = Frente();
                return f != null && f.Text == Convert.ToString(p["janela"]);
            }
            if (p.ContainsKey("marcar")) {
                Control c = Achar(p["marcar"]);
                if (c == null) return false;
                // "valor" defaults to true, so "valor": false unchecks the option.
                bool valor = !p.ContainsKey("valor") || Convert.ToBoolean(p["valor"]);
                RadioButton r = c as RadioButton;
                CheckBox k = c as CheckBox;
                if (r != null) r.Checked = valor;
                else if (k != null) k.Checked = valor;
                else throw new Exception("não é opção: " + c.Name);
                return true;
            }
            if (p.ContainsKey("texto")) {
                Control c = Achar(p["texto"]);
                if (c == null) return false;
                // A "texto" step with no "valor" key throws here, and Tic reports it as a failure.
                c.Text = Convert.ToString(p["valor"]);
                return true;
            }
            if (p.ContainsKey("preenchido")) {
                Control c = Achar(p["preenchido"]);
                // The field must be enabled and hold more than whitespace; until then the step
                // keeps polling.
                return c != null && c.Enabled && c.Text.Trim().Length > 0;
            }
            // Measured from when the step became current: "pausa": 2 passes on the first tick at
            // or after 2 s.
            if (p.ContainsKey("pausa")) return (DateTime.Now - desde).TotalSeconds >= Convert.ToDouble(p["pausa"]);
            if (p.ContainsKey("clicar")) {
                Button b = Achar(p["clicar"]) as Button;
                // A button that is missing, disabled or hidden is retried on the next tick.
                if (b == null || !b.Enabled || !b.Visible) return false;
                // The step is advanced here and false is returned, so Tic does not advance a
                // second time.
                atual++;
                desde = DateTime.Now;
                // Since the timer is stopped, Fim never runs on this path and the process ends
                // however the click leads it to.
                if (atual >= passos.Count) { // ultimo passo: o resultado sai ANTES do clique
                    relogio.Stop();
                    try { File.WriteAllText(resultado, "OK\r\n", new UTF8Encoding(false)); }
                    catch { }
                }
                // The click is posted to the button's form and runs after this tick returns, not
                // inside it.
                b.FindForm().BeginInvoke(new Action(() => b.PerformClick()));
                return false;
            }
            // The value is the full path of the PNG; the front window is the one captured.
            if (p.ContainsKey("foto")) {
                Form f = Frente();
                if (f == null) return false;
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                {
                    Ui.Foto(f, bmp);
                    bmp.Save(Convert.ToString(p["foto"]), System.Drawing.Imaging.ImageFormat.Png);
                }
                return true;
            }
            // A step with none of the known keys ends the run as a failure through Tic's catch.
            throw new Exception("passo desconhecido");
        }
    }
}
