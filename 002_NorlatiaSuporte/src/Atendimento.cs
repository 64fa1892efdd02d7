using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace Norlatia.Suporte
{
    /// <summary>Um atendimento do suporte YANDÉ (EXE nativo). Duas janelas:
    /// o código e a faixa, com mordida ao relógio.</summary>
    public sealed class Atendimento : IDisposable
    {
        /// <summary>Quanto o hub tem para aceitar a abertura do chamado, e quanto cada pergunta
        /// do código do RustDesk pode esperar.</summary>
        private const int PrazoDaAbertura = 10000;   // ms

        private readonly Contexto ctx;
        private readonly Opcoes op;
        private readonly Lugares lug;

        private LigacaoDoChamado lig { get { return ctx.Ligacao; } }

        // --- estado ------------------------------------------------------
        // sessao identifica NESTA janela; renovacaoDe aponta a sessão que ela substituiu.
        // A sessão é nova de ponta a ponta: código, travas, RustDesk, janelas e aceite.
        private string chamado;
        private string renovacaoDe;
        private string sessao = Guid.NewGuid().ToString("N");
        private string quem;
        private string perfil;
        private string motivo;
        private string tipo;
        private string codigoRustDesk;
        private string exeCopia;
        private string tecnicoRegistrado;
        private string faixaGravada;            // o que foi para junto da bomba agora há pouco
        private string esperaGravada;           // o texto da tela do código, como foi para o teste
        private JobDoSuporte job;
        private GravacaoDasTravas travas;
        private AcompanhadorDoLog log;
        private ConexoesDoRustDesk conexoes;
        private RelogioDaSessao relogioDaSessao;
        private Configuracao cfg;
        private RegistroDeSessoes registro;

        private JanelaChamar janela;
        private Faixa faixa;
        private JanelaAviso aviso;
        private Timer timer;
        private IRelogio relogio;

        private DateTime? pedidoChegouEm;
        /// <summary>
        /// MinValue makes the first tick on the server ask the hub at once.
        /// </summary>
        private DateTime ultimaPergunta = DateTime.MinValue;   // de quando perguntamos ao hub
        private string fimMotivo;
        private string fimDetalhe;
        private bool terminou;
        private bool renovar;
        private bool preparando;                // Preparar corre no outro thread até o Preparado
        private bool fechouNoPreparo;           // a loja fechou a janela do código nesse meio-tempo
        private int semProcesso;
        /// <summary>
        /// Written on the thread-pool thread in Preparar and read on the UI thread by Alerta and
        /// LinhaDoChamado, hence volatile.
        /// </summary>
        private volatile bool decidido;          // a abertura do código já respondeu (ou o prazo estourou)
        private volatile bool localNaAbertura;   // já valia sem rede (servidor errado, chave ruim...)
        private string alertaRegistrado;         // já foi para o relatório local
        private string alertaGravado;            // já foi para o teste grudado
        private int comandosLidos;

        public Atendimento(Contexto ctx, string chamadoAnterior, string quemAnterior,
                           string motivoAnterior, string tipoAnterior)
        {
            this.ctx = ctx;
            op = ctx.Op;
            lug = ctx.Lugares;
            chamado = chamadoAnterior;
            quem = quemAnterior;
            motivo = motivoAnterior;
            tipo = tipoAnterior;
            relogio = new RelogioMonotono(op.Escala);
        }

        private bool NoServidor { get { return lig != null && lig.Ativa; } }
        private string NumeroExibido
        {
            get
            {
                // Hub number first, then the store server's number, then the locally generated
                // one.
                if (NoServidor)
                {
                    if (lig.Chamado.Numero != null) return lig.Chamado.Numero;
                    if (lig.Chamado.NumeroLocal != null) return lig.Chamado.NumeroLocal;
                }
                return chamado;
            }
        }
        private string TecnicoExibido
        {
            get
            {
                string t = NoServidor ? lig.Chamado.Tecnico : null;
                // Falls back to a generic name when there is no technician, capped at 40
                // characters.
                return string.IsNullOrEmpty(t) ? "Técnico YANDÉ" : Limpo(t, 40);
            }
        }

        // ==================================================================
        public void Rodar()
        {
            try
            {
                cfg = Configuracao.Ler(Path.Combine(lug.Componente, "suporte.json"));
            }
            catch (FalhaDoSuporte e)
            {
                // Sem configuração válida: ainda assim mostramos uma janela decente.
                MostrarErroSozinho("O suporte YANDÉ não pode abrir: " + e.Message);
                return;
            }

            registro = RegistroDeSessoes.Escolher(lug.RegistroProtegido, lug.RegistroDoUsuario);

            bool quemFixo = op.Quem != null;
            // A renewal reuses quem. Otherwise the field is empty, or is op.Quem plus " · " and
            // the profile.
            janela = new JanelaChamar(quem ?? (op.Quem == null ? "" : Limpo(op.Quem, 60) +
                                      (string.IsNullOrEmpty(op.Perfil) ? "" : " · " + Limpo(op.Perfil, 40))),
                                      quemFixo, cfg.LimiteSessaoMin);

            janela.Cancelar.Clicou += delegate { janela.Close(); };
            janela.PediuFechar += delegate
            {
                // While Preparar still runs, the window only hides; Preparado then brings down what
                // was started and closes it.
                if (preparando) { fechouNoPreparo = true; janela.Hide(); return; }
                // o Form do código mora no mesmo processo; fechar pelo X é desistência.
                if (!terminou && chamado != null && relogioDaSessao != null) Terminar("cancelado",
                    "a loja fechou a janela do código");
                janela.Close();
            };
            janela.CancelarChamado.Clicou += delegate
            {
                Terminar("cancelado", "a loja cancelou o chamado antes do aceite");
                janela.Close();
            };
            janela.Fechar.Clicou += delegate { janela.Close(); };
            janela.Gerar.Clicou += delegate { Gerar(); };

            janela.Shown += delegate
            {
                if (quem != null)
                {
                    // renovação: já temos o técnico e o motivo — pula a tela de perguntas
                    Gerar();
                    return;
                }
                // Automatic mode fills default answers and generates without waiting for input.
                if (op.Automatico)
                {
                    janela.Motivo.Caixa.Text = op.Motivo ?? "teste automatico";
                    janela.Tipo.Codigo = op.Tipo ?? "IMPRESSORA";
                    if (janela.Quem.Caixa.Text.Length == 0) janela.Quem.Caixa.Text = "Teste automatico";
                    Gerar();
                }
                else if (quemFixo)
                    janela.Tipo.Lista.Focus();
                else
                    janela.Quem.Caixa.Focus();
            };

            Application.Run(janela);

            // Application.Run only returns once the window is closed. A renewal then runs a whole
            // new Atendimento inside this call, and it is disposed when its own Rodar returns.
            if (renovar)
            {
                // sessão nova de verdade: renovacaoDe aponta a que substituiu
                using (Atendimento outro = new Atendimento(ctx, chamado, quem, motivo, tipo)
                {
                    renovacaoDe = sessao,
                    perfil = perfil,
                })
                {
                    outro.Rodar();
                }
            }
        }

        // --- relatório (só local: nada vai para o técnico) --------------
        private List<KeyValuePair<string, object>> Campos(string evento)
        {
            var l = new List<KeyValuePair<string, object>>();
            Action<string, object> add = (k, v) => l.Add(new KeyValuePair<string, object>(k, v));
            add("registro", 1);
            add("evento", evento);
            add("quando", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz",
                CultureInfo.InvariantCulture));
            add("sessao", sessao);
            add("chamado", chamado);
            add("renovacao_de", renovacaoDe);
            add("quem_autorizou", quem);
            add("perfil", perfil);
            add("origem", op.Origem);
            add("usuario_windows", Environment.UserDomainName + "\\" + Environment.UserName);
            add("computador", Environment.MachineName);
            add("nome_no_sistema", NomeNoSistema);
            add("motivo", motivo);
            add("tipo", tipo);
            add("codigo", codigoRustDesk);
            add("limite_min", cfg != null ? cfg.LimiteSessaoMin : 0);
            add("modo", NoServidor ? "servidor" : "local");
            add("chamado_id", NoServidor ? lig.Chamado.Id : null);
            add("chamado_servidor", NoServidor ? lig.Chamado.NumeroLocal : null);
            add("chamado_hub", NoServidor ? lig.Chamado.Numero : null);
            add("componente", cfg != null ? cfg.Versao : null);
            add("rustdesk", cfg != null ? cfg.RustDeskVersao : null);
            return l;
        }

        private void Registrar(string evento, params object[] extra)
        {
            if (registro == null) return;
            var campos = Campos(evento);
            // extra is read as key/value pairs. A trailing odd element is ignored, and every even
            // element must be a string.
            for (int i = 0; i + 1 < extra.Length; i += 2)
                campos.Add(new KeyValuePair<string, object>((string)extra[i], extra[i + 1]));
            // If the log cannot be written while RustDesk is running, the session is brought down
            // first and then the failure is rethrown. The caller's catch of FalhaDoSuporte handles
            // the rest.
            try { registro.Acrescentar(DateTime.Now, campos); }
            catch (Exception e)
            {
                // registro que não grava é falha desta rodada só: nada de sessão não-rastreável.
                if (!terminou && job != null)
                {
                    fimMotivo = "erro";
                    fimDetalhe = "o registro do suporte não gravou (" + e.Message + ")";
                    Derrubar();
                }
                throw new FalhaDoSuporte("O registro do suporte não gravou (" + e.Message
                    + "). Por segurança, o suporte não continua.");
            }
        }

        // --- /rustdesk/suporte/evento ------------------------------------
        private void Evento(string tipo, string rustdeskId, string detalhe)
        {
            // Only on the server; any failure of the hub call is ignored.
            try { if (NoServidor) lig.Evento(tipo, rustdeskId, detalhe); } catch { }
        }

        /// <summary>Igual ao conferir, mas em disco: para o teste ver o que o suporte decidiu, sem
        /// ter que fazer um chamado inteiro. Na operação normal a pasta nem é montada.</summary>
        private void GravarParaOTeste(string nome, string texto, ref string ultimo)
        {
            // The text is remembered before writing, so an identical text is never rewritten, even
            // when the write failed.
            if (op.Simular == null || texto == ultimo) return;
            ultimo = texto;
            try { File.WriteAllText(Path.Combine(op.Simular, nome), texto ?? ""); } catch { }
        }

        /// <summary>O nome desta máquina no sistema YANDÉ (até 60 caracteres); sem ele, o nome do Windows.</summary>
        private string NomeNoSistema
        {
            get
            {
                string nome = Limpo(op.Computador, 60);
                return nome != "" ? nome : Environment.MachineName;
            }
        }

        private static string Limpo(string s, int max)
        {
            return RegistroDeSessoes.Limpo(s, max);
        }

        // --- gerar código ------------------------------------------------
        private void Gerar()
        {
            if (quem == null)
            {
                string q = Limpo(janela.Quem.Caixa.Text, 80);
                string t = janela.Tipo.Codigo;
                string m = NotaDoChamado.Limpar(Limpo(janela.Motivo.Caixa.Text, 140));
                // A name shorter than two characters after cleaning is rejected.
                if (q.Length < 2) { janela.Problema("Diga quem está autorizando (o seu nome)."); janela.Quem.Caixa.Focus(); return; }
                if (t == null) { janela.Problema("Escolha o tipo do problema."); janela.Tipo.Lista.Focus(); return; }
                // A fixed op.Quem overrides whatever was typed, and perfil comes with it.
                if (op.Quem != null)
                {
                    quem = Limpo(op.Quem, 60);
                    perfil = Limpo(op.Perfil, 40);
                }
                else
                {
                    quem = q;
                    perfil = "";
                }
                tipo = t;
                motivo = m;
            }

            // Numbered once per chamado and zero-padded to four digits: 7 becomes "0007". A
            // renewal keeps the number.
            if (chamado == null)
                chamado = registro.ProximoChamado().ToString("0000", CultureInfo.InvariantCulture);

            // Cancelling is disabled while the worker prepares; Preparado turns it back on only on
            // success.
            janela.MostrarCodigo(null, LinhaDoChamado(), "Preparando o acesso seguro…");
            janela.CancelarChamado.Enabled = false;

            // The start point is set 2 s in the past and handed to the log follower.
            DateTimeOffset inicio = DateTimeOffset.Now.AddSeconds(-2);
            preparando = true;
            // Preparar runs off the UI thread because it sleeps and waits on RustDesk. Every
            // exception is turned into a message and handed back to the UI thread through
            // Preparado.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string erro = null;
                try { Preparar(inicio); }
                catch (FalhaDoSuporte e) { erro = e.Message; }
                catch (Exception e) { erro = "O suporte não abriu: " + e.Message; }
                // BeginInvoke throws if the window's handle is already gone (for example, the
                // window was closed meanwhile), so the result is dropped instead of crashing the
                // worker.
                try { janela.BeginInvoke((Action)delegate { Preparado(erro); }); } catch { }
            });
        }

        private string LinhaDoChamado()
        {
            // "Only on this computer" appears only after the decision and only when the server is
            // not in use.
            var partes = new List<string> { "Chamado nº " + NumeroExibido + (decidido && !NoServidor ? " (só neste computador)" : "") };
            if (!string.IsNullOrEmpty(Limpo(op.Loja, 80))) partes.Add(Limpo(op.Loja, 80));
            partes.Add(NomeNoSistema);
            return string.Join(" · ", partes.ToArray());
        }

        private void Preparar(DateTimeOffset inicio)
        {
            // Logged before anything starts. If the log cannot be written, the throw stops the
            // request with no process started.
            Registrar("pedido");

            string original = op.RustDesk != null ? op.RustDesk : Path.Combine(lug.Componente, cfg.RustDeskArquivo);
            // Skipping the signature check is allowed only when both SemAssinatura and Simular are
            // set.
            Conferencia conferencia = Conferencia.Conferir(original, cfg, op.SemAssinatura && op.Simular != null);
            if (!conferencia.Ok)
            {
                // Nunca abrir uma cópia com qualquer problema já confirmado.
                Registrar("conferencia_falhou", "problema", conferencia.Problema, "sha256", conferencia.Sha256, "assinatura", conferencia.Assinatura);
                throw new FalhaDoSuporte(conferencia.Problema + " Por segurança, ele não foi aberto. Avise a YANDÉ.");
            }
            if (OutroRustDeskAberto())
                throw new FalhaDoSuporte("Já há um RustDesk aberto neste computador. Feche-o (perto do relógio do Windows: botão direito no ícone › Sair) e tente de novo.");

            // --- o CÓDIGO do chamado, no servidor YANDÉ -------------------
            // A renovação é um chamado NOVO: por isso o pedido novo, com um "renovação de" anotado.
            if (lig != null && lig.PodeAbrir)
            {
                bool abriu = false;
                // Any exception from Abrir counts as not opened; the session goes on locally.
                try { abriu = lig.Abrir(op.Origem, tipo, motivo, NomeNoSistema, PrazoDaAbertura); }
                catch { }
                if (abriu) ctx.AbertoNoServidorEm = DateTime.UtcNow;
                Registrar("chamado_aberto", "no_servidor", abriu, "resposta", lig.UltimoStatus,
                    "tentativas", lig.Tentativas, "motivo_local", abriu ? null : ctx.MotivoAtual);
            }
            else if (lig != null && renovacaoDe == null)
            {
                // a ligação já existe: anota NA HORA em que o chamado passou a valer no servidor.
                if (lig.Ativa && !ctx.AbertoNoServidorEm.HasValue) ctx.AbertoNoServidorEm = DateTime.UtcNow;
                Registrar("chamado_aberto", "no_servidor", lig.Ativa, "resposta", lig.UltimoStatus,
                    "motivo_local", ctx.MotivoAtual);
            }
            else if (lig == null && renovacaoDe == null)
            {
                // sem ligação: o chamado nasceu local.
                Registrar("chamado_aberto", "no_servidor", false, "motivo_local", ctx.MotivoAtual);
            }

            // localNaAbertura is written before decidido on purpose. Both are volatile, so once
            // the UI thread sees decidido as true, it also sees the final value of localNaAbertura
            // that Alerta relies on.
            localNaAbertura = !NoServidor;   // valia ANTES da rede: nasceu local
            decidido = true;

            // Order matters: verified copy, then locked config, then the log positioned at its
            // current end, and only then the process start. Lines written by earlier RustDesk runs
            // are thus not read as events of this session.
            exeCopia = CopiaDoRustDesk.Preparar(original, cfg, lug.PastaDaCopia);

            string modelo = File.ReadAllText(Path.Combine(lug.Componente, "RustDesk2.modelo.toml"));
            travas = Travas.Gravar(lug.ConfigDoRustDesk, Travas.Montar(modelo, cfg), DateTime.Now);

            log = new AcompanhadorDoLog(lug.LogDoRustDesk, inicio);
            log.Ler();                              // posiciona no fim do log atual
            conexoes = new ConexoesDoRustDesk();

            job = new JobDoSuporte();
            job.Abrir(exeCopia, "", lug.PastaDaCopia);           // sem --password: senha nova a cada sessão

            // Up to 15 attempts, waiting 1.5 s before the first and 2 s before each of the rest:
            // 29.5 s of sleep at most, plus up to PrazoDaAbertura per query. If none answers,
            // codigoRustDesk stays null and the window tells the shop to read the ID in RustDesk.
            for (int i = 0; i < 15 && codigoRustDesk == null; i++)
            {
                Thread.Sleep(i == 0 ? 1500 : 2000);
                codigoRustDesk = IdDoRustDesk.Perguntar(exeCopia, job, PrazoDaAbertura);
            }

            // The acceptance countdown starts here, after the code lookup, not when the button was
            // clicked.
            relogioDaSessao = new RelogioDaSessao(relogio.Agora(), cfg.LimiteSessaoMin,
                                                  cfg.AvisoAntesMin, cfg.EsperaAceiteMin);
            Registrar("codigo_gerado",
                "sha256", conferencia.Sha256, "assinatura", conferencia.Assinatura, "assinante", conferencia.Assinante,
                "travas", travas.Arquivo, "copia_das_travas", travas.Copia);

            // --- o CÓDIGO, no relatório oficial da sessão -------------------
            // Renovação → sessão nova, aceite NOVO, então também aqui vai um CODE_READY novo.
            if (codigoRustDesk != null && Regex.IsMatch(codigoRustDesk, @"^[0-9]{8,12}$"))
                Evento("CODE_READY", codigoRustDesk, renovacaoDe != null ? "renovação: sessão nova, aceite novo" : null);
        }

        private bool OutroRustDeskAberto()
        {
            // Each Process object is disposed as soon as it has been looked at.
            foreach (Process p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if (!p.ProcessName.StartsWith("rustdesk", StringComparison.OrdinalIgnoreCase)) continue;
                        // In normal mode any process whose name starts with "rustdesk" blocks the
                        // start, even one whose module cannot be read. With Simular set, only
                        // copies running from that folder count and unreadable ones are skipped.
                        if (op.Simular == null) return true;   // qualquer RustDesk aberto serve de barreira
                        if (p.MainModule.FileName.StartsWith(op.Simular, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { if (op.Simular == null) return true; }
                }
            }
            return false;
        }

        private void Preparado(string erro)
        {
            preparando = false;
            // The job and travas may or may not exist, depending on where Preparar failed.
            if (erro != null)
            {
                Evento("CANCELED", null, "o suporte não abriu neste computador");   // aviso do técnico, nunca cobra
                if (job != null) { fimMotivo = "erro"; fimDetalhe = erro; Derrubar(); }
                // A senha e a configuração voltam como estavam.
                try { Travas.Restaurar(travas); } catch { }
                // The shop closed the window meanwhile: there is nobody to show the error to.
                if (fechouNoPreparo) { janela.Close(); return; }
                janela.MostrarErro(erro);
                // Automatic mode closes the error window by itself after 1.5 s.
                if (op.Automatico)
                {
                    Timer t = new Timer { Interval = 1500 };
                    t.Tick += delegate { t.Stop(); janela.Close(); };
                    t.Start();
                }
                return;
            }

            // Closed while it was being prepared: a cancel, as by the X once the code shows.
            if (fechouNoPreparo) { Terminar("cancelado", "a loja fechou a janela do código"); return; }
            janela.CancelarChamado.Enabled = true;
            string codigo = codigoRustDesk != null ? IdDoRustDesk.Formatar(codigoRustDesk) : "veja no RustDesk";
            string alerta = Alerta();
            janela.MostrarCodigo(codigo, LinhaDoChamado(), TextoDeEspera(), alerta);
            GravarParaOTeste("alerta.txt", alerta, ref alertaGravado);
            // The 500 ms tick drives everything after this: log events, time limits, process watch
            // and screen updates.
            timer = new Timer { Interval = 500 };
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        /// <summary>O aviso que fica grudado na tela do código: nasceu local ou o hub deu no do médico.</summary>
        private string Alerta()
        {
            // No alert until Preparar has decided between server and local.
            if (!decidido || cfg == null) return null;
            string textoDoAlerta = null, motivoDoAlerta = null;
            if (!NoServidor)
            {
                textoDoAlerta = AvisoSemTecnico.NaTelaDoCodigo(cfg.Contato, false);
                motivoDoAlerta = "local:" + ctx.MotivoAtual;
            }
            else if (lig.Chamado.Desistiu)
            {
                textoDoAlerta = AvisoSemTecnico.NaTelaDoCodigo(cfg.Contato, false);
                motivoDoAlerta = "desistiu";
            }
            else if (lig.Chamado.Numero == null && ctx.AbertoNoServidorEm.HasValue)
            {
                // Elapsed real time is multiplied by op.Escala. With Escala 10, the 60 s threshold
                // is reached after 6 real seconds.
                double esperadoS = (DateTime.UtcNow - ctx.AbertoNoServidorEm.Value).TotalSeconds * op.Escala;
                if (esperadoS >= 60)
                {
                    textoDoAlerta = AvisoSemTecnico.NaTelaDoCodigo(cfg.Contato, true);
                    motivoDoAlerta = "sem_hub";
                }
            }
            // Registra CADA motivo uma vez.
            if (motivoDoAlerta != null && motivoDoAlerta != alertaRegistrado)
            {
                // o motivo que já valia na abertura está no relatório do chamado_aberto; registrar de novo seria repetir
                bool jaNoRelatorio = alertaRegistrado == null && localNaAbertura && motivoDoAlerta.StartsWith("local:");
                alertaRegistrado = motivoDoAlerta;
                if (!jaNoRelatorio)
                {
                    try
                    {
                        if (motivoDoAlerta == "desistiu")
                            Registrar("chamado_desistiu", "motivo_local", "o_servidor_da_loja_desistiu_de_mandar_a_nuvem");
                        else
                            Registrar(motivoDoAlerta == "sem_hub" ? "chamado_sem_hub" : "chamado_local",
                                      "motivo_local", motivoDoAlerta == "sem_hub" ? "sem_numero_do_hub_em_60s" : ctx.MotivoAtual);
                    }
                    // Registrar has brought the session down: the hub and the shop still hear of the end.
                    catch (FalhaDoSuporte) { if (terminou) { AvisarFim("erro", fimDetalhe); MostrarFim(); } }
                }
            }
            return textoDoAlerta;
        }

        private string TextoDeEspera()
        {
            int falta = relogioDaSessao.RestamParaAceitar(relogio.Agora());
            if (pedidoChegouEm.HasValue)
                return "O técnico pediu para entrar: clique em **Aceitar** na janela do RustDesk. Sem o clique, ninguém entra."
                    + (NoServidor && string.IsNullOrEmpty(lig.Chamado.Tecnico) ? "\n(técnico ainda não identificado no Hub)" : "");
            // Minutes shown are capped at EsperaAceiteMin and never below 1. With EsperaAceiteMin
            // 10: falta 12 shows 10, falta 0 shows 1.
            string linha = "⏳ Aguardando o técnico… (fecha sozinho em " + (falta >= cfg.EsperaAceiteMin ? cfg.EsperaAceiteMin : Math.Max(1, falta)) + " min)";
            if (codigoRustDesk == null) linha += "\nO código aparece na janela do RustDesk (campo ID).";
            return linha;
        }

        /// <summary>Comandos do teste: como a loja faria pelo mouse.</summary>
        private void ComandosDoTeste()
        {
            if (op.Simular == null) return;
            string caminho = Path.Combine(op.Simular, "suporte-comandos.txt");
            string[] todas;
            try { todas = File.Exists(caminho) ? File.ReadAllLines(caminho) : new string[0]; }
            catch (IOException) { return; }            // o teste ainda está escrevendo: tenta no próximo Tick

            // comandosLidos survives between ticks, so each line of the file runs once even as the
            // test keeps appending. Lines not understood are still counted and skipped.
            while (comandosLidos < todas.Length && !terminou)
            {
                string c = todas[comandosLidos].Trim();
                if (c == "encerrar" && faixa != null) faixa.Encerrar.Disparar();
                else if (c == "fechar-faixa" && faixa != null) faixa.Close();
                else if (c == "renovar" && aviso != null) aviso.Renovar.Disparar();
                else if (c == "aviso-encerrar" && aviso != null) aviso.Encerrar.Disparar();
                else if (c == "cancelar" && janela.Visible) janela.CancelarChamado.Disparar();
                comandosLidos++;
            }
        }

        private void Tick()
        {
            if (terminou) return;
            ComandosDoTeste();
            // A command may have ended the session; nothing below may touch the torn-down job or
            // clock.
            if (terminou) return;   // o teste mandou encerrar e a janela fechou
            try
            {
                // 1) o relogio da porta: o que comprovadamente acabou
                foreach (EventoDoLog ev in log.Ler())
                {
                    Mudanca m = conexoes.Aplicar(ev);
                    if (m == Mudanca.PedidoChegou)
                    {
                        // Only the first request of a session is logged. A later one just
                        // refreshes the text.
                        if (!pedidoChegouEm.HasValue)
                        {
                            pedidoChegouEm = DateTime.Now;
                            Registrar("pedido_chegou", "endereco_tecnico", conexoes.EnderecoDoTecnico,
                                "tecnico_no_hub", NoServidor ? lig.Chamado.Tecnico : null);
                        }
                        janela.Situacao(TextoDeEspera());
                    }
                    else if (m == Mudanca.PedidoCaiu)
                    {
                        // Clearing pedidoChegouEm makes TextoDeEspera fall back to the waiting
                        // line.
                        pedidoChegouEm = null;       // o cronômetro do aceite volta do zero
                        janela.Situacao(TextoDeEspera());
                        Registrar("pedido_caiu", "detalhe", Limpo(ev.Detalhe, 200));
                    }
                    else if (m == Mudanca.Aceita)
                    {
                        Aceitou();
                    }
                    else if (m == Mudanca.Terminou)
                    {
                        Terminar("tecnico_encerrou", Limpo(conexoes.MotivoDoFim, 200));
                        // After the end, the rest of this batch of log events is not processed.
                        return;
                    }
                }

                // 2) o relogio do tempo
                DateTime agora = relogio.Agora();
                AcaoDoRelogio acao = relogioDaSessao.Tick(agora);
                if (acao == AcaoDoRelogio.EncerrarSemAceite)
                {
                    Terminar("sem_aceite", "ninguém aceitou em " + cfg.EsperaAceiteMin + " minutos");
                    return;
                }
                if (acao == AcaoDoRelogio.EncerrarPorLimite)
                {
                    Terminar("limite", "a sessão chegou a " + cfg.LimiteSessaoMin + " minutos");
                    return;
                }
                if (acao == AcaoDoRelogio.Avisar) Avisar();

                // 3) o RustDesk fechado
                if (job.Ativos() == 0)
                {
                    // Four ticks in a row without a live process, about 2 s at 500 ms, before
                    // ending. One live process resets the count.
                    if (++semProcesso >= 4)
                    {
                        Terminar("rustdesk_fechado", "o RustDesk foi fechado na loja");
                        return;
                    }
                }
                else semProcesso = 0;

                // 3b) o número e o técnico do hub
                if (NoServidor && (DateTime.UtcNow - ultimaPergunta).TotalSeconds >= 5)
                {
                    ultimaPergunta = DateTime.UtcNow;          // uma pergunta a cada 5 s, no máximo
                    lig.Perguntar(null);
                }
                // Logged each time the hub reports a different technician, not only the first.
                if (NoServidor && !string.IsNullOrEmpty(lig.Chamado.Tecnico)
                    && tecnicoRegistrado != lig.Chamado.Tecnico)
                {
                    tecnicoRegistrado = lig.Chamado.Tecnico;
                    Registrar("tecnico", "tecnico", Limpo(tecnicoRegistrado, 40));
                }

                // 4) as janelas
                // a faixa é a última coisa redesenhada: nada aqui pode tomar a frente dela
                if (faixa != null)
                {
                    // faixa exists only after Aceitou, so Aceite has a value here.
                    faixa.Atualizar(TecnicoExibido, NumeroExibido, relogioDaSessao.Aceite.Value,
                                    relogioDaSessao.RestamMin(agora));
                    faixa.PorCima();
                    GravarParaOTeste("faixa.txt", faixa.TextoAtual, ref faixaGravada);
                }
                else if (janela.Visible)
                {
                    string espera = TextoDeEspera(), alerta = Alerta();
                    janela.Situacao(espera, LinhaDoChamado(), alerta);
                    GravarParaOTeste("espera.txt", espera, ref esperaGravada);     // o texto da tela, para o teste
                    GravarParaOTeste("alerta.txt", alerta, ref alertaGravado);     // o texto do alerta, para o teste
                }
            }
            catch (FalhaDoSuporte e)
            {
                // A log that did not write: Registrar has brought the session down already, and
                // the hub and the shop still hear of the end.
                if (terminou) { AvisarFim("erro", fimDetalhe); MostrarFim(); return; }
                // Unlike the other ends, this path does not go through Terminar, so it sets
                // fimMotivo and calls Derrubar and MostrarFim itself.
                AvisarFim("erro", e.Message);    // aviso ANTES do fechamento: a trava precisa cair
                fimMotivo = "erro";
                fimDetalhe = e.Message;
                Derrubar();
                MostrarFim();
            }
        }

        /// <summary>Aviso para o SERVIDOR YANDÉ (fire-and-forget):
        ///   CANCELED · o técnico nunca foi aceito
        ///   ENDED    · tudo que houve depois do aceite
        ///   A renovação não escreve aqui: a sessão da renovação é outra.</summary>
        private void AvisarFim(string motivoFim, string detalhe)
        {
            if (motivoFim == "renovada") return;           // a sessão da renovação é outra, com aviso próprio
            // The hub hears CANCELED until acceptance and ENDED after it.
            bool aceitou = relogioDaSessao != null && relogioDaSessao.Aceite.HasValue;
            Evento(aceitou ? "ENDED" : "CANCELED", null, motivoFim + ": " + (detalhe ?? ""));
        }

        // --- o aceite: começa a contar ----------------------------------
        private void Aceitou()
        {
            relogioDaSessao.Aceitou(relogio.Agora());
            Registrar("aceite",
                "aceito_em", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
                "endereco_tecnico", conexoes.EnderecoDoTecnico);

            janela.Hide();
            faixa = new Faixa(true);
            faixa.Encerrar.Clicou += delegate { Terminar("loja_encerrou", "a loja clicou em Encerrar agora"); };
            faixa.TentouFechar += delegate { Terminar("loja_encerrou", "a loja fechou a faixa"); };
            faixa.Atualizar(TecnicoExibido, NumeroExibido, relogioDaSessao.Aceite.Value, relogioDaSessao.RestamMin(relogio.Agora()));
            faixa.Show(janela);                     // por cima, sem roubar o foco do RustDesk
            GravarParaOTeste("faixa.txt", faixa.TextoAtual, ref faixaGravada);
            Evento("ACCEPTED", null, renovacaoDe != null ? "renovação: aceite novo" : null);
        }

        // --- o aviso antes do fim ---------------------------------------
        private void Avisar()
        {
            Registrar("aviso", "termina_as", relogioDaSessao.TerminaAs.Value.ToString("HH:mm", CultureInfo.InvariantCulture));

            aviso = new JanelaAviso(cfg.AvisoAntesMin, cfg.LimiteSessaoMin);
            aviso.Encerrar.Clicou += delegate { Terminar("loja_encerrou", "a loja clicou em Encerrar no aviso dos "
                + cfg.AvisoAntesMin + " minutos"); };
            aviso.Renovar.Clicou += delegate
            {
                // renovar must be set before Terminar, so that Terminar closes quietly instead of
                // showing the report and Rodar starts the next session.
                renovar = true;
                Terminar("renovada", "a loja autorizou mais " + cfg.LimiteSessaoMin + " minutos: sessão nova, com aceite novo");
            };
            aviso.Mostrar(relogioDaSessao.TerminaAs.Value);
            aviso.Show(janela);
        }

        // --- o fim -------------------------------------------------------
        /// <summary>Derruba RustDesk e timers e restaura o config. Não abre janela.</summary>
        private void Derrubar()
        {
            // terminou is set first, so Terminar, Tick and the close handlers that fire during
            // teardown all return at once.
            terminou = true;
            if (timer != null) timer.Stop();
            if (relogioDaSessao != null) relogioDaSessao.Encerrar();
            if (job != null)
            {
                job.Encerrar();
                // Confirma que o RustDesk morreu antes de reabrir o config que o prendia.
                for (int i = 0; i < 20 && job.Ativos() > 0; i++) Thread.Sleep(100);
            }
            // Also runs when travas is null (Preparar failed early); any exception there is
            // dropped.
            try { Travas.Restaurar(travas); }
            catch { /* já restaurado */ }
        }

        private void Terminar(string motivoFim, string detalhe)
        {
            if (terminou) return;
            AvisarFim(motivoFim, detalhe);          // aviso de ponta a ponta ANTES da queda
            fimMotivo = motivoFim;
            fimDetalhe = detalhe;
            Derrubar();                              // primeiro a senha e a configuração voltam ao normal
            // Read after Derrubar. duration_min uses the session clock and rounds to 0.1 min, so
            // 754 s gives 12.6. It is 0 if nothing was accepted.
            DateTime agora = relogio.Agora();
            try
            {
                Registrar("fim",
                    "motivo_fim", motivoFim, "detalhe", detalhe,
                    "fim_em", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
                    "duracao_min", relogioDaSessao != null && relogioDaSessao.Aceite.HasValue
                        ? Math.Round((agora - relogioDaSessao.Aceite.Value).TotalMinutes, 1) : 0,
                    "processos_vivos", job != null ? job.Ativos() : 0);
            }
            catch (FalhaDoSuporte) { /* derrubado pelo próprio Registrar */ }

            // A cancel or a renewal closes without the report window.
            if (motivoFim == "cancelado" || renovar)
            {
                Fechar();
                return;
            }
            MostrarFim();
        }

        /// <summary>Relatório para quem ficou na loja. Sem texto de quem foi embora.</summary>
        private void MostrarFim()
        {
            // Soltar is called before hiding the banner.
            if (faixa != null) { faixa.Soltar(); faixa.Hide(); }
            if (aviso != null) aviso.Hide();

            string relatorio = fimMotivo == "limite"
                ? "A sessão chegou a " + Duracao(cfg.LimiteSessaoMin) + ". Para continuar, chame o suporte de novo."
                : fimMotivo == "sem_aceite"
                    ? "Ninguém aceitou o acesso em " + cfg.EsperaAceiteMin + " minutos."
                    : fimMotivo == "tecnico_encerrou" ? "O técnico encerrou a conexão."
                    : fimMotivo == "loja_encerrou" ? "A loja encerrou o suporte."
                    : fimMotivo == "rustdesk_fechado" ? "O RustDesk foi fechado neste computador."
                    : fimDetalhe;

            JanelaFim fim = new JanelaFim(DateTime.Now, relatorio);
            fim.Fechar.Clicou += delegate { fim.Close(); };
            // Closing the report closes janela, which ends Application.Run in Rodar.
            fim.FormClosed += delegate { Fechar(); };
            janela.Hide();
            fim.Show();

            if (op.Automatico)
            {
                Timer t = new Timer { Interval = 1500 };
                t.Tick += delegate { t.Stop(); fim.Close(); };
                t.Start();
            }
        }

        private static string Duracao(int min)
        {
            // Only 60 becomes "1 hora"; 90 gives "90 minutos".
            return min == 60 ? "1 hora" : min + " minutos";
        }

        private void Fechar()
        {
            if (faixa != null) { faixa.Soltar(); faixa.Dispose(); faixa = null; }
            if (aviso != null) { aviso.Dispose(); aviso = null; }
            // Closing janela ends the message loop started in Rodar.
            janela.Close();
        }

        private void MostrarErroSozinho(string texto)
        {
            // No configuration could be read, so a fixed limit of 60 is passed.
            JanelaChamar erro = new JanelaChamar("", false, 60);
            erro.MostrarErro(texto);
            erro.Fechar.Clicou += delegate { erro.Close(); };
            Application.Run(erro);
        }

        public void Dispose()
        {
            if (timer != null) timer.Dispose();
            // Ends RustDesk if the session object is dropped while it is still running.
            if (job != null) { job.Encerrar(); job.Dispose(); job = null; }
            if (faixa != null) { faixa.Soltar(); faixa.Dispose(); }
        }
    }
}
