/*
 * Shows three wizard pages: a read-only summary of the pending work, a progress page that runs the
 * Motor and echoes what it reports, and a final page with the result and next steps. All three
 * read shared state from the Assistente: Escolha picks the branch, R holds the answers, Amb
 * describes the machine, and Erro, ArquivoDoRegistro and the Motor's result fields feed the final
 * text. The progress page copies that state, starts one background thread and relays the Motor's
 * Linha and Etapa events to the UI thread. It then hands the error text and log path to
 * A.Terminou. The final page reads Erro and ArquivoDoRegistro in its constructor, so it reflects
 * whatever they hold when it is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    // Página de resumo, antes do progresso: resume o que vai ser feito, em palavras, para a pessoa confirmar.
    public sealed class PaginaResumo : Pagina
    {
        /// <summary>
        /// The summary text is computed once here, so later changes to Escolha or R do not reach
        /// this page unless it is built again.
        /// </summary>
        public PaginaResumo(Assistente a) : base(a)
        {
            TextBox box = new TextBox();
            box.Left = 8; box.Top = 6; box.Width = 704; box.Height = 330;
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Font = Ui.Fonte;
            box.BackColor = SystemColors.Window;
            // Keeping the box out of the tab order lets keyboard focus move between the wizard's
            // buttons instead of stopping in the text.
            box.TabStop = false;
            box.Text = Texto(a);
            // Puts the caret at the start with nothing selected, so the text is not shown
            // highlighted and the view starts at the first line.
            box.Select(0, 0);
            Controls.Add(box);
        }

        public override string Titulo { get { return "Confira antes de continuar"; } }
        public override string Subtitulo { get { return "Nada foi alterado neste computador até aqui."; } }
        /// <summary>
        /// Only the Next button label depends on the choice. Both recovery choices share
        /// "Recuperar", and any other value, such as "servico", "programas" or "caixa", falls
        /// through to "Instalar".
        /// </summary>
        public override string TextoDoAvancar
        {
            get
            {
                if (A.Escolha == "atualizar") return "Atualizar";
                if (A.Escolha == "recuperar" || A.Escolha == "zerado-recuperar") return "Recuperar";
                if (A.Escolha == "zerado-configurar") return "Configurar";
                if (A.Escolha == "zerado-voltar") return "Voltar a loja";
                return "Instalar";
            }
        }

        /// <summary>
        /// Collects lines in a list and joins them at the end. The first four Escolha values get
        /// their own branch, and everything else, including plain install, recover,
        /// zerado-configurar, programas and caixa, shares the last branch.
        /// </summary>
        private static string Texto(Assistente a)
        {
            Respostas R = a.R;
            Ambiente Amb = a.Amb;
            List<string> l = new List<string>();
            if (a.Escolha == "atualizar")
            {
                // Amb.Atualizador switches the wording between updater and installer and adds the
                // two lines saying only the programs are replaced.
                l.Add(Amb.Atualizador ? "ATUALIZAR PARA A VERSÃO DESTE ATUALIZADOR" : "ATUALIZAR PARA A VERSÃO DESTE INSTALADOR");
                l.Add("");
                if (Amb.Atualizador)
                {
                    l.Add("Só os programas são trocados. Os dados da loja, o banco, o cofre e o pareamento dos caixas não são tocados.");
                    l.Add("O que não mudou (o Node, as dependências, o motor de tela e o programa da digital) é conferido e reaproveitado da versão instalada.");
                    l.Add("");
                }
                // The server paragraph and its downtime warning appear only when Amb reports an
                // installed server.
                if (Amb.ServidorInstalado)
                {
                    l.Add("• Servidor da loja: os dados são copiados antes, a versão atual fica guardada e a nova é instalada.");
                    l.Add("  Os caixas ficam sem servidor por alguns minutos. Faça com a loja fechada ou sem venda em andamento.");
                }
                // Each program gets a line only if TemPrograma finds its folder, so an update on a
                // server-only machine lists no programs.
                if (Amb.TemPrograma(Motor.PASTA_PDV)) l.Add("• NORLATIA PDV deste computador (feche o PDV antes).");
                if (Amb.TemPrograma(Motor.PASTA_RETAGUARDA)) l.Add("• NORLATIA Retaguarda deste computador (feche a Retaguarda antes).");
                l.Add("");
                l.Add("O pareamento e as configurações continuam valendo.");
                // The release notes go after a blank line and only when the text is non-empty, so
                // TextoDasNovidades must return an empty string, not null, when there is nothing
                // to show.
                string n = Programa.TextoDasNovidades(Amb);
                if (n.Length > 0) { l.Add(""); l.Add(n); }
            }
            else if (a.Escolha == "zerado-recuperar")
            {
                l.Add("RECUPERAR UMA CÓPIA NESTE SERVIDOR (A LOJA FOI ZERADA)");
                l.Add("");
                // The copy folder and vault file shown are the ones picked earlier on the wizard
                // and stored in R.
                l.Add("• Dados: " + R.PastaCopia);
                l.Add("• Cofre: " + R.ArquivoRecuperacao);
                l.Add("• O servidor da loja é parado, a cópia chega em " + Amb.Dados + " e as chaves do cofre voltam a este computador; depois o servidor liga com a loja recuperada.");
                l.Add("• Ficam como estão, sem nada por cima: os registros (logs), a pasta do zerar (a cópia e o pacote de XML), a loja de antes de zerar e a memória da numeração.");
                l.Add("• O serviço do Windows, o IP e o pareamento dos caixas não mudam.");
            }
            else if (a.Escolha == "zerado-voltar")
            {
                l.Add("VOLTAR A LOJA DE ANTES DE ZERAR");
                l.Add("");
                l.Add("• Volta: " + a.PastaDaFerramenta);
                l.Add("• Para: " + Amb.Dados + " (as pastas são movidas — nada é copiado por cima nem apagado).");
                l.Add("• O servidor da loja é parado e liga de novo com esta loja. O cofre abre neste computador, sem a cópia de recuperação.");
                l.Add("• Ficam como estão: a pasta do zerar (a cópia e o pacote de XML) e a memória da numeração.");
                l.Add("");
                l.Add("O que foi feito depois do zerar não existe nesta loja. O zerar tirou a licença: confira na Retaguarda.");
            }
            else if (a.Escolha == "servico")
            {
                l.Add("CONCLUIR A INSTALAÇÃO DO SERVIDOR");
                l.Add("");
                l.Add("• Instala o serviço do Windows \"NORLATIA - servidor da loja\" e liga o servidor.");
                l.Add("• Os dados da loja que já estão em " + Amb.Dados + " são mantidos.");
            }
            else
            {
                // The explicit choices are tested first, then the model. For example, Escolha
                // "completo" with a Modelo that is neither Caixa nor Servidor gets the combined
                // server-and-till title.
                l.Add(a.Escolha == "zerado-configurar" ? "CONFIGURAR A LOJA DO ZERO (O SERVIDOR JÁ ESTÁ INSTALADO)" : a.Escolha == "recuperar" ? "RECUPERAR A LOJA NESTE COMPUTADOR" : a.Escolha == "programas" ? "PROGRAMAS NESTE COMPUTADOR" : R.Modelo == Modelo.Caixa ? "SÓ CAIXA" : R.Modelo == Modelo.Servidor ? "SERVIDOR DEDICADO" : "SERVIDOR E CAIXA NESTE COMPUTADOR");
                l.Add("");
                // Recovery lists only the source paths and the service destination. The store,
                // CNPJ and owner details below are skipped because this branch comes before the
                // TemServidor test.
                if (a.Escolha == "recuperar")
                {
                    l.Add("• Dados: " + R.PastaCopia);
                    l.Add("• Cofre: " + R.ArquivoRecuperacao);
                    l.Add("• O servidor da loja é instalado como serviço do Windows em " + Amb.DestinoServidor + ".");
                }
                else if (R.TemServidor)
                {
                    // Store details are shown only when the answers include a server; a till-only
                    // install skips straight to the program lines.
                    l.Add("Loja: " + R.NomeDaLoja + " — " + R.NomeDaUnidade);
                    // NomeNaRede and DonoPin are read with .Length, so both must be
                    // non-null, empty when unset.
                    l.Add("Servidor: IP " + R.IpDoServidor + (R.NomeNaRede.Length > 0 ? ", nome na rede " + R.NomeNaRede : ""));
                    // Writes one line per CNPJ in list order, and an empty list adds no line.
                    foreach (Cnpj c in R.Cnpjs)
                        l.Add("CNPJ " + Util.FormatarCnpj(c.Numero) + " — " + c.NomeFantasia + " (" + c.NomeDoRegime + ")");
                    // The licence line appears only when a PDV is included and has three outcomes.
                    // With no cloud URL, activation is left for later; with VagaExtra, an extra
                    // seat is added; otherwise one contract seat is used.
                    if (R.TemPdv) l.Add(Amb.NuvemUrl != null ? (R.VagaExtra ? "Licença: sem vaga livre no contrato — uma vaga EXTRA será adicionada com a senha mestre (pendente de cobrança na TORMENIA) e o caixa ativado." : "Licença: o caixa é ativado pelo contrato do CNPJ na nuvem da TORMENIA (uma vaga descontada).") : "Licença: este instalador não tem a nuvem configurada; a ativação fica para a Retaguarda.");
                    // An empty PIN is worded as "no PIN", so the summary never prints the PIN
                    // itself.
                    l.Add("Proprietário: " + R.DonoNome + " (acesso " + R.DonoAcesso + ")" + (R.DonoPin.Length > 0 ? ", com PIN do caixa" : ", sem PIN do caixa"));
                    l.Add("Usuário da TORMENIA: suporte (administrador do sistema), entra com a senha mestre que vem neste instalador");
                    l.Add("");
                    l.Add("O que será feito:");
                    // zerado-configurar describes reusing the service that is already there. Any
                    // other choice with a server describes a new service, data folder, vault keys
                    // and firewall ports.
                    if (a.Escolha == "zerado-configurar")
                    {
                        l.Add("• A loja nova é gravada em " + Amb.Dados + " e o servidor da loja (o serviço do Windows que já está aqui, parado desde o zerar) é ligado com ela.");
                        l.Add("• Chaves do cofre novas, protegidas pelo Windows deste computador. Faça a cópia de recuperação do cofre no fim.");
                        l.Add("• A pasta do zerar, a loja de antes e a memória da numeração continuam guardadas.");
                        // This bullet only appears when at least one program is in the answers.
                        if (R.TemPdv || R.TemRetaguarda) l.Add("• Os programas deste computador são ligados à loja nova (o pareamento com a loja zerada é guardado com outro nome, não apagado).");
                        l.Add("• Os caixas dos outros computadores pedem o pareamento de novo (o zerar tirou os computadores da loja).");
                    }
                    else
                    {
                        l.Add("• Servidor da loja em " + Amb.DestinoServidor + ", como serviço do Windows (liga sozinho com o computador).");
                        l.Add("• Dados da loja em " + Amb.Dados + ", pasta só para o sistema e os administradores.");
                        l.Add("• Chaves do cofre protegidas pelo Windows deste computador.");
                        l.Add("• Portas 8443 e 8444 liberadas só para a rede local da loja (em qualquer tipo de rede do Windows).");
                    }
                }
                // The PDV and Retaguarda lines are left out for zerado-configurar because the
                // bullet above already covers programs on this machine. They still appear for
                // recover, programas and the install choices.
                if (R.TemPdv && a.Escolha != "zerado-configurar") l.Add("• NORLATIA PDV em " + Amb.Programas + ", com atalho na área de trabalho.");
                if (R.TemRetaguarda && a.Escolha != "zerado-configurar") l.Add("• NORLATIA Retaguarda em " + Amb.Programas + ", com atalho na área de trabalho.");
                // Only the caixa choice gets the explicit note that no server is installed.
                if (a.Escolha == "caixa") { l.Add(""); l.Add("O servidor da loja NÃO é instalado neste computador."); }
            }
            // Multiline TextBox needs CRLF to break lines, so the list is joined with \r\n rather
            // than \n.
            return string.Join("\r\n", l.ToArray());
        }
    }

    // Página de progresso: roda o motor num segundo plano e mostra o andamento.
    public sealed class PaginaProgresso : Pagina
    {
        /// <summary>
        /// The bar runs from 0 to 100, and every value written to it must stay in that range.
        /// </summary>
        private readonly ProgressBar barra;
        private readonly Label etapa;
        private readonly TextBox registro;
        /// <summary>
        /// Set once the worker starts so that entering the page again, for example after going
        /// back, never launches a second run.
        /// </summary>
        private bool comecou;

        public PaginaProgresso(Assistente a) : base(a)
        {
            etapa = Ui.Rotulo(this, "Preparando…", 8, 6, 700, 20);
            etapa.Font = Ui.Negrito;
            barra = new ProgressBar();
            barra.Left = 8; barra.Top = 30; barra.Width = 704; barra.Height = 18;
            barra.Minimum = 0; barra.Maximum = 100;
            Controls.Add(barra);
            registro = new TextBox();
            registro.Left = 8; registro.Top = 58; registro.Width = 704; registro.Height = 280;
            registro.Multiline = true;
            registro.ReadOnly = true;
            registro.ScrollBars = ScrollBars.Vertical;
            // A fixed-width font keeps the log lines from the Motor aligned as they are written.
            registro.Font = new Font("Consolas", 8.5f);
            registro.BackColor = SystemColors.Window;
            registro.TabStop = false;
            Controls.Add(registro);
        }

        public override string Titulo { get { return "Trabalhando…"; } }
        public override string Subtitulo { get { return "Não desligue o computador nem feche esta janela."; } }

        /// <summary>
        /// Writes the controls directly, so it must be called on the UI thread. Unlike the event
        /// path below, pct is not clamped, and ProgressBar.Value rejects values outside
        /// Minimum..Maximum.
        /// </summary>
        public void Mostrar(int pct, string texto, string linhas)
        {
            barra.Value = pct;
            etapa.Text = texto;
            registro.Text = linhas;
        }

        public override void Entrar()
        {
            // While A.Captura is set nothing starts and comecou stays false, so a later Entrar can
            // still start the run.
            if (comecou || A.Captura) return;
            comecou = true;
            // The wizard is marked busy before the thread starts and stays so until A.Terminou is
            // called from the worker's final callback.
            A.Ocupado(true);
            // These values are copied into locals before the thread starts, so the worker uses the
            // choice, answers and tool folder and password as they were now.
            Motor motor = A.Motor;
            Respostas R = A.R;
            Ambiente amb = A.Amb;
            string escolha = A.Escolha;
            string pasta = A.PastaDaFerramenta;
            string senha = A.SenhaDaFerramenta;
            // Linha is raised on the worker thread, so each line is posted to the UI thread with
            // BeginInvoke, which does not wait. Exceptions are swallowed, such as the one
            // BeginInvoke throws when the window handle no longer exists.
            Action<string> mostrarLinha = delegate(string t)
            {
                try { BeginInvoke((Action)delegate { registro.AppendText(t + "\r\n"); }); }
                catch { }
            };
            // The percentage is clamped before it reaches the bar: 120 becomes 100 and -5 becomes
            // 0, so a stray value from the Motor cannot throw on the UI thread.
            Action<int, string> mostrarPasso = delegate(int pct, string t)
            {
                try { BeginInvoke((Action)delegate { barra.Value = Math.Max(0, Math.Min(100, pct)); etapa.Text = t; }); }
                catch { }
            };
            // Subscribing before the thread starts ensures the first lines and steps the Motor
            // reports are not lost.
            motor.Linha += mostrarLinha;
            motor.Etapa += mostrarPasso;
            // A background thread does not keep the process alive, so closing the window ends the
            // program even if the Motor is still running.
            new Thread(delegate()
            {
                string erro = null;
                try
                {
                    // After an update, the Motor's Reabrir is called only when this is the
                    // updater, there are programs to reopen, and PodeReabrir is false. The final
                    // page shows matching text for each case.
                    if (escolha == "atualizar")
                    {
                        motor.Atualizar();
                        if (amb.Atualizador && amb.Reabrir.Count > 0 && !motor.PodeReabrir) motor.Reabrir(amb.Reabrir);
                    }
                    else if (escolha == "recuperar") motor.Recuperar(R);
                    else if (escolha == "servico") motor.ConcluirServico();
                    else if (escolha == "copia") motor.CopiaDeSeguranca(pasta);
                    else if (escolha == "cofre") motor.CopiaDoCofre(pasta, senha);
                    else if (escolha == "zerado-configurar") motor.ConfigurarDoZero(R);
                    else if (escolha == "zerado-recuperar") motor.RecuperarZerada(R);
                    else if (escolha == "zerado-voltar") motor.VoltarAntesDeZerar(pasta);
                    else motor.Instalar(R);
                }
                catch (FalhaDeInstalacao f) { erro = f.Message; }
                catch (Exception ex) { erro = "Erro inesperado: " + ex.Message; }
                // The log is written after success or failure alike, still on the worker thread,
                // and its path goes to the final page.
                string arquivo = motor.GravarRegistro();
                try
                {
                    // This delegate is queued after every line and step posted before it, so the
                    // UI shows the full log before the handlers are removed and Terminou receives
                    // a null erro on success.
                    BeginInvoke((Action)delegate
                    {
                        motor.Linha -= mostrarLinha;
                        motor.Etapa -= mostrarPasso;
                        A.Terminou(erro, arquivo);
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }

    // Página final: conclusão (ou o erro), com atalhos úteis.
    public sealed class PaginaFim : Pagina
    {
        /// <summary>
        /// The text and buttons are decided here from a.Erro, a.Escolha and a.ArquivoDoRegistro, so
        /// these must already hold the run's outcome when the page is built.
        /// </summary>
        public PaginaFim(Assistente a) : base(a)
        {
            TextBox box = new TextBox();
            box.Left = 8; box.Top = 6; box.Width = 704; box.Height = 290;
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Font = Ui.Fonte;
            box.BackColor = SystemColors.Window;
            box.TabStop = false;
            box.Text = Texto(a);
            box.Select(0, 0);
            Controls.Add(box);
            // Approving another computer is offered only on a machine with an installed server and
            // only after a run without error.
            if (a.Amb.ServidorInstalado && a.Erro == null)
            {
                Button aprovar = Ui.Botao(this, "Aprovar um computador…", 8, 306, 200);
                aprovar.Click += delegate { DialogoAprovar.Abrir(this, a); };
            }
            // The vault-copy button is also hidden after the cofre, copia, atualizar and programas
            // choices, which do not create new vault keys.
            if (a.Amb.ServidorInstalado && a.Erro == null && a.Escolha != "cofre" && a.Escolha != "copia" && a.Escolha != "atualizar" && a.Escolha != "programas")
            {
                Button cofre = Ui.Botao(this, "Cópia de recuperação do cofre…", 216, 306, 230);
                cofre.Click += delegate { a.IrParaOCofre(); };
            }
            if (a.ArquivoDoRegistro != null)
            {
                Button abrir = Ui.Botao(this, "Abrir o registro", 454, 306, 140);
                // The log path is passed through Util.Aspas before going to Notepad, and any
                // failure to start Notepad is ignored, so the page stays open.
                abrir.Click += delegate { try { System.Diagnostics.Process.Start("notepad.exe", Util.Aspas(a.ArquivoDoRegistro)); } catch { } };
            }
        }

        /// <summary>
        /// A null Erro means success, and the title and subtitle both follow that single test.
        /// </summary>
        public override string Titulo { get { return A.Erro == null ? "Pronto" : "Não foi concluído"; } }
        public override string Subtitulo { get { return A.Erro == null ? "Veja os próximos passos." : "Nada foi apagado. Veja o motivo abaixo."; } }
        public override string TextoDoAvancar { get { return "Concluir"; } }

        /// <summary>
        /// On error, the text is the message, a short instruction and the log path, and it returns
        /// early. On success, one branch per Escolha builds the next steps and the log path is
        /// added at the end.
        /// </summary>
        private static string Texto(Assistente a)
        {
            Respostas R = a.R;
            List<string> l = new List<string>();
            if (a.Erro != null)
            {
                l.Add(a.Erro);
                l.Add("");
                l.Add("O que fazer: confira a mensagem acima, corrija e abra o instalador de novo. Se não der, envie o registro ao suporte.");
                if (a.ArquivoDoRegistro != null) l.Add("Registro: " + a.ArquivoDoRegistro);
                return string.Join("\r\n", l.ToArray());
            }
            // When no server IP was answered, a generic phrase takes its place, which requires
            // IpDoServidor to be an empty string, not null.
            string ip = R.IpDoServidor.Length > 0 ? R.IpDoServidor : "o IP do servidor";
            if (a.Escolha == "completo" || a.Escolha == "servidor")
            {
                l.Add("O servidor da loja está instalado e ligado. Ele liga sozinho quando o computador liga.");
                l.Add("");
                l.Add("PRÓXIMOS PASSOS");
                if (R.TemRetaguarda) l.Add("1. Abra a NORLATIA Retaguarda pelo atalho. A configuração com o servidor deste computador já foi feita, ou seu vínculo anterior foi preservado.");
                else l.Add("1. No computador da Retaguarda, informe " + ip + " e a porta 8444 para pedir o pareamento.");
                if (!R.TemRetaguarda) l.Add("2. Clique em \"Aprovar um computador…\" aqui embaixo, confira o código e aprove.");
                // Numbering depends on the Retaguarda answer. With it, step 1 is followed by steps
                // from 2; without it, steps 1 and 2 are fixed and counting resumes at 3. passo++
                // prints the current number, then advances.
                int passo = R.TemRetaguarda ? 2 : 3;
                l.Add(passo++ + ". Na Retaguarda, entre como " + R.DonoAcesso + " (proprietário) para os dados da loja; a TORMENIA entra como suporte, com a senha mestre, para cadastrar os caixas, as séries e a licença.");
                l.Add(passo++ + ". Em Fiscal › Empresas e CNPJ, importe o certificado A1 e informe o CSC de cada CNPJ (comece em homologação).");
                l.Add(passo++ + ". Faça a CÓPIA DE RECUPERAÇÃO DO COFRE: com um pendrive no computador, clique no botão aqui embaixo. Sem ela, se este computador quebrar, a cópia dos dados não monta a loja em outro.");
                if (a.Escolha == "completo") l.Add(passo++ + ". Abra o NORLATIA PDV pelo atalho. Ele também já está configurado; entre com seu acesso. Em F12, confira impressora e demais equipamentos.");
                // "ATIVADA" is the only result treated as success; any other non-null result is
                // shown in parentheses. For example, with Retaguarda and completo: login 2, fiscal
                // 3, vault 4, PDV 5, licence 6, migration 7.
                if (a.Escolha == "completo" && a.Motor.ResultadoLicenca != null) l.Add(passo++ + ". Licença do caixa: " + (a.Motor.ResultadoLicenca == "ATIVADA" ? (R.VagaExtra ? "ativada com uma vaga EXTRA do contrato, pendente de cobrança na TORMENIA." : "ativada pelo contrato da TORMENIA (uma vaga descontada).") : "ainda não ativada (" + a.Motor.ResultadoLicenca + "). Ative em Equipe e acesso › Caixas e computadores quando houver internet."));
                l.Add(passo++ + ". Migrar o sistema antigo: na Retaguarda, abra Migração com a senha mestre e carregue o backup; o sistema mostra um ensaio para conferir antes de gravar.");
                l.Add("");
                l.Add("Nos outros caixas: rode este mesmo instalador e escolha \"Só caixa\". Cada caixa aprovado desconta uma vaga do contrato.");
            }
            else if (a.Escolha == "caixa")
            {
                l.Add("Os programas foram instalados neste computador.");
                l.Add("");
                l.Add("PRÓXIMOS PASSOS");
                l.Add("1. Abra o NORLATIA PDV (atalho na área de trabalho). Ele pede o endereço do servidor da loja: informe o IP do servidor e a porta 8444. Aparece um código de 6 números.");
                l.Add("2. Aprove este caixa: na Retaguarda, como suporte (Equipe e acesso › Caixas e computadores), ou no servidor, abrindo este instalador e escolhendo \"Aprovar um computador\". Na aprovação, o servidor desconta uma vaga do contrato da TORMENIA; sem vaga livre, o caixa não é ativado.");
                l.Add("3. No PDV, F12 abre a configuração deste caixa: impressora de cupom, balança e leitor de digital.");
                // The cleanup summary is shown for a till only when it starts with "Espaço". It
                // appears after a blank line between steps 3 and 4.
                if (a.Motor.ResumoDaLimpeza != null && a.Motor.ResumoDaLimpeza.StartsWith("Espaço")) { l.Add(""); l.Add(a.Motor.ResumoDaLimpeza); }
                // Step 4 exists only when the Retaguarda was installed, so a PDV-only till ends at
                // step 3.
                if (R.TemRetaguarda) l.Add("4. Abra a NORLATIA Retaguarda (atalho na área de trabalho). Ela também pede o endereço do servidor da loja: informe o IP e a porta 8444 e aprove o código de 6 números do mesmo jeito (passo 2). Retaguarda não gasta vaga do contrato.");
            }
            else if (a.Escolha == "programas")
            {
                l.Add("Os programas foram instalados neste computador.");
                l.Add("");
                l.Add("Abra-os pelos atalhos da área de trabalho. Na primeira vez cada um pede o pareamento: informe o IP deste servidor e a porta 8444, e aprove pelo instalador (\"Aprovar um computador\").");
            }
            else if (a.Escolha == "atualizar")
            {
                l.Add(a.Amb.Atualizador ? "Este computador foi atualizado para a versão deste atualizador. Os dados, o banco, o cofre e o pareamento não foram tocados." : "Este computador foi atualizado para a versão deste instalador.");
                l.Add("");
                // This mirrors the worker's reopen test. When PodeReabrir is true, the program
                // reopens by itself; otherwise the text from AbrirPeloAtalho and a note about the
                // other Windows account are shown.
                if (a.Amb.Atualizador && a.Amb.Reabrir.Count > 0)
                {
                    if (a.Motor.PodeReabrir) l.Add("Em instantes o programa abre de novo sozinho e esta janela fecha.");
                    else { l.Add(Motor.AbrirPeloAtalho(a.Amb.Reabrir)); l.Add("A atualização foi autorizada com outra conta do Windows; abra com o usuário de sempre deste computador."); }
                    l.Add("");
                }
                if (a.Amb.ServidorInstalado)
                {
                    l.Add("Os dados de antes da atualização foram copiados e a versão anterior do servidor ficou guardada.");
                    l.Add("Atualize também os outros computadores (caixas e Retaguarda) com este mesmo " + (a.Amb.Atualizador ? "atualizador." : "instalador."));
                }
                // A blank separator is added only when the last line is not already blank, which
                // avoids double gaps. The Count check keeps l[l.Count - 1] from indexing an empty
                // list.
                if (a.Motor.ResumoDaLimpeza != null) { if (l.Count == 0 || l[l.Count - 1] != "") l.Add(""); l.Add(a.Motor.ResumoDaLimpeza); }
                string n = Programa.TextoDasNovidades(a.Amb);
                if (n.Length > 0) { if (l.Count == 0 || l[l.Count - 1] != "") l.Add(""); l.Add(n); }
            }
            else if (a.Escolha == "recuperar")
            {
                l.Add("A loja foi trazida para este computador e o servidor está ligado.");
                l.Add("");
                l.Add("Confira:");
                l.Add("1. Este computador está com o MESMO IP fixo do servidor antigo.");
                l.Add("2. Abra um caixa e veja se ele entra. O pareamento continua valendo.");
                l.Add("3. O servidor antigo não deve voltar a ser ligado na rede com esta mesma loja.");
            }
            else if (a.Escolha == "zerado-configurar")
            {
                l.Add("A loja foi configurada do zero neste servidor e o servidor da loja está ligado com ela.");
                l.Add("");
                l.Add("PRÓXIMOS PASSOS");
                l.Add("1. Faça a CÓPIA DE RECUPERAÇÃO DO COFRE (botão aqui embaixo): as chaves do cofre são novas e a cópia antiga não serve para esta loja.");
                l.Add("2. Na Retaguarda, entre como " + R.DonoAcesso + " (proprietário); a TORMENIA entra como suporte, com a senha mestre, para cadastrar os caixas, as séries e a licença.");
                l.Add("3. Em Fiscal › Empresas e CNPJ, importe o certificado A1 e informe o CSC de cada CNPJ. A numeração volta da memória quando o mesmo CNPJ é cadastrado de novo.");
                l.Add("4. Nos outros caixas: abra o PDV, peça o pareamento e aprove (\"Aprovar um computador…\" aqui embaixo). O zerar tirou os computadores da loja.");
                // Step 5 appears only when the Motor recorded a licence result during this run.
                if (a.Motor.ResultadoLicenca != null) l.Add("5. Licença do caixa deste computador: " + (a.Motor.ResultadoLicenca == "ATIVADA" ? "ativada pelo contrato da TORMENIA." : "ainda não ativada (" + a.Motor.ResultadoLicenca + "). Ative em Equipe e acesso › Caixas e computadores."));
                l.Add("");
                l.Add("A pasta do zerar (a cópia e o pacote de XML), a loja de antes e a memória da numeração continuam em " + a.Amb.Dados + ".");
            }
            else if (a.Escolha == "zerado-recuperar")
            {
                l.Add("A cópia foi trazida para este servidor e o servidor da loja está ligado com ela.");
                l.Add("");
                l.Add("Confira:");
                l.Add("1. Abra um caixa e veja se ele entra. O pareamento que a cópia tinha continua valendo.");
                l.Add("2. Na Retaguarda, confira a licença (Equipe e acesso) e o certificado A1 (Fiscal › Empresas e CNPJ).");
                l.Add("3. O que foi vendido depois desta cópia não volta.");
                l.Add("");
                l.Add("A pasta do zerar, a loja de antes e a memória da numeração continuam em " + a.Amb.Dados + ".");
            }
            else if (a.Escolha == "zerado-voltar")
            {
                l.Add("A loja de antes de zerar voltou a ser a loja deste servidor, e o servidor da loja está ligado com ela.");
                l.Add("");
                l.Add("Confira:");
                l.Add("1. Abra um caixa e veja se ele entra: o pareamento de antes do zerar volta a valer.");
                l.Add("2. O zerar tirou a licença: na Retaguarda, em Equipe e acesso › Caixas e computadores, ative de novo.");
                l.Add("");
                l.Add("A pasta do zerar (a cópia e o pacote de XML) e a memória da numeração continuam em " + a.Amb.Dados + ".");
            }
            else if (a.Escolha == "servico")
            {
                l.Add("O serviço do Windows foi instalado e o servidor da loja está ligado.");
            }
            else if (a.Escolha == "copia")
            {
                l.Add("Cópia de segurança feita. O servidor já voltou a funcionar.");
                l.Add("");
                l.Add("O caminho da cópia está no registro (botão abaixo).");
            }
            else if (a.Escolha == "cofre")
            {
                l.Add("Cópia de recuperação do cofre gravada e conferida em " + a.PastaDaFerramenta + ".");
                l.Add("");
                l.Add("Guarde o pendrive fora do servidor e a senha em outro lugar. Sem a senha o arquivo não abre.");
            }
            // Every success branch ends with the log path after a blank line. A choice that
            // matches no branch shows only this line, or empty text when there is no log.
            if (a.ArquivoDoRegistro != null) { l.Add(""); l.Add("Registro desta execução: " + a.ArquivoDoRegistro); }
            return string.Join("\r\n", l.ToArray());
        }
    }
}
