using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Norlatia.Testes
{
    /// <summary>
    /// The installer's wizard driven by /tela scripts (RoteiroDeTela), started as the README says,
    /// with the licence cloud and CNPJ registry stand-ins on free 127.0.0.1 ports: what silent mode
    /// does not go through (the pages, the CNPJ dialog, the licence page, the approval dialog, the
    /// updater's automatic start).
    /// </summary>
    public class TelaTestes : IClassFixture<TelaTestes.Substitutos>
    {
        public sealed class Substitutos : IDisposable
        {
            public readonly string Nuvem, Cnpj;
            readonly Process nuvem, cnpj;
            // One store installed "servidor" through the pages: (root, exit code, result file).
            public readonly Lazy<Tuple<string, int, string>> Servidor;

            public Substitutos()
            {
                nuvem = Servir("nuvem/nuvem.js", out Nuvem);
                cnpj = Servir("cnpj/cnpj.js", out Cnpj);
                Servidor = new Lazy<Tuple<string, int, string>>(() =>
                {
                    string r = Programas.Temporaria();
                    Programas.Saida t = Tela(r, "[{'marcar':'opcao-servidor'},{'clicar':'Avançar >'}," + Empresa + "{'clicar':'Avançar >'},"
                        // An empty store name stops on its page with the message.
                        + "{'esperar':'A loja e este servidor'},{'texto':'Nome da loja ou do grupo','valor':' '},{'clicar':'Avançar >'},{'janela':'Confira'},{'clicar':''},"
                        + "{'esperar':'A loja e este servidor'},{'texto':'Nome da loja ou do grupo','valor':'Mercadinho Tela'},{'marcar':'avancado'},{'texto':'ip','valor':'192.168.0.10'},{'clicar':'Avançar >'},"
                        + "{'esperar':'Quem entra no sistema'},{'texto':'Nome','valor':'Maria Teste'},{'texto':'Acesso (e-mail ou apelido, sem espaços)','valor':'maria'},"
                        + "{'texto':'Senha (mínimo 8 caracteres)','valor':'senha-do-dono-1'},{'texto':'Repita a senha','valor':'senha-do-dono-1'},{'clicar':'Avançar >'},"
                        + "{'esperar':'Confira antes de continuar'},{'clicar':'Avançar >'},{'esperar':'Pronto','segundos':90}]");
                    return Tuple.Create(r, t.Codigo, t.Texto);
                });
            }

            static Process Servir(string js, out string url)
            {
                Process p = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Programas.Raiz, "stubs", js) + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
                url = Regex.Match(p.StandardOutput.ReadLine(), @"http://\S+").Value;
                return p;
            }

            // The exit code and the script's .resultado.txt (null when the window closed before the script's end).
            public Programas.Saida Tela(string raiz, string passos, string exe = null, string opcoes = "")
            {
                string roteiro = Path.Combine(Programas.Temporaria(), "roteiro.json");
                File.WriteAllText(roteiro, passos.Replace('\'', '"'));
                Programas.Saida t = Programas.Rodar(exe ?? Instalador, "/simular:\"" + raiz + "\" /tela:\"" + roteiro + "\" /nuvem:" + Nuvem + " /cnpj-api:" + Cnpj + " " + opcoes, null, Sistema);
                t.Texto = File.Exists(roteiro + ".resultado.txt") ? File.ReadAllText(roteiro + ".resultado.txt") : null;
                return t;
            }

            public void Dispose() { nuvem.Kill(); cnpj.Kill(); }
        }

        static readonly string Sistema = Path.Combine(Programas.Raiz, "stubs", "sistema");
        static readonly string Instalador = Path.Combine(Programas.Build, "Instalador", "NORLATIA-Instalador.exe");
        // The CNPJ dialog: Consultar fills the fields from the registry, Guardar keeps them; then the licence page.
        const string Empresa = "{'esperar':'Empresas (CNPJ) desta loja'},{'clicar':'Adicionar…'},{'janela':'Empresa (CNPJ)'},{'texto':'CNPJ','valor':'11222333000181'},"
            + "{'clicar':'Consultar'},{'preenchido':'Bairro'},{'clicar':'Guardar'},{'esperar':'Empresas (CNPJ) desta loja'},{'clicar':'Avançar >'},{'esperar':'Licença da YANDÉ'},{'pausa':2},";
        readonly Substitutos substitutos;

        public TelaTestes(Substitutos substitutos) { this.substitutos = substitutos; }

        static string Copia(string de)
        {
            string para = Programas.Temporaria();
            foreach (string d in Directory.GetDirectories(de, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(para + d.Substring(de.Length));
            foreach (string f in Directory.GetFiles(de, "*", SearchOption.AllDirectories)) File.Copy(f, para + f.Substring(de.Length));
            return para;
        }

        static string Dados(string r) { return Path.Combine(r, "ProgramData", "Norlatia", "servidor"); }

        [Fact]
        public void ServidorPelasPaginasAteOFim()
        {
            var t = substitutos.Servidor.Value;
            Assert.True(t.Item2 == 0 && t.Item3 == "OK\r\n", t.Item3);
            string config = File.ReadAllText(Path.Combine(Dados(t.Item1), "config", "store-node.json"));
            // The company as the registry stand-in has it, through the dialog into the store's config.
            Assert.Contains("Mercadinho Tela", config);
            Assert.Contains("MERCADINHO EXEMPLO", config);
            Assert.Contains("RUA DAS FLORES", config);
        }

        [Fact]
        public async Task CnpjInvalidoELicencaRecusada()
        {
            string r = Programas.Temporaria();
            // Enter in the CNPJ box consults the registry (not Guardar, the dialog's accept button).
            var enter = Task.Run(() => Programas.Xdotool("search --sync --onlyvisible --name \"^Empresa \\(CNPJ\\)$\" sleep 1 key Return"));
            var t = substitutos.Tela(r, "[{'marcar':'opcao-completo'},{'clicar':'Avançar >'},{'esperar':'Empresas (CNPJ) desta loja'},{'clicar':'Adicionar…'},{'janela':'Empresa (CNPJ)'},"
                + "{'texto':'CNPJ','valor':'11222333000181'},{'preenchido':'Bairro','segundos':10},"
                // Guardar refuses a CNPJ whose check digits are wrong, and the dialog stays.
                + "{'texto':'CNPJ','valor':'11.222.333/0001-82'},{'clicar':'Guardar'},{'janela':'Confira os dados'},{'clicar':''},{'janela':'Empresa (CNPJ)'},{'clicar':'Cancelar'},"
                // A PDV install can't pass the licence page: the cloud has no contract for the CNPJ.
                + Empresa + "{'clicar':'Avançar >'},{'janela':'Confira'},{'clicar':''},{'esperar':'Licença da YANDÉ'},{'esperar':'A loja e este servidor','segundos':3}]");
            await enter;
            Assert.Equal(1, t.Codigo);
            Assert.Equal("FALHOU no passo 29 ({\"esperar\":\"A loja e este servidor\",\"segundos\":3}): não aconteceu em 3 s. Tela: Licença da YANDÉ\r\n", t.Texto);
            Assert.False(Directory.Exists(Dados(r)));
        }

        [Fact]
        public void AprovarPeloDialogo()
        {
            string r = Copia(substitutos.Servidor.Value.Item1), dados = Dados(r);
            // A Retaguarda on another computer asks the store server to pair, then the server is switched off.
            string pedido;
            Func<string, string, ProcessStartInfo> mono = (exe, args) => new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            ProcessStartInfo retaguarda = mono(Path.Combine(r, "Program Files", "NORLATIA", "programas", "NORLATIA Retaguarda-win32-x64", "NORLATIA Retaguarda.exe"), "--norlatia-pareamento-local --norlatia-pareamento-porta=8444");
            retaguarda.EnvironmentVariables["NORLATIA_INSTALACAO_DADOS_TESTE"] = Programas.Temporaria();
            using (Process servidor = Process.Start(mono(Path.Combine(r, "Program Files", "NORLATIA", "servidor-loja", "servico", "NorlatiaServidor.exe"), "--console --setup \"" + Path.Combine(dados, "config", "store-node.json") + "\"")))
            using (Process programa = servidor.StandardOutput.ReadLine() == null ? null : Process.Start(retaguarda))
            {
                pedido = programa.StandardOutput.ReadLine().Split(' ')[1];
                programa.Kill();
                servidor.StandardInput.Close();
                servidor.WaitForExit();
            }
            var t = substitutos.Tela(r, "[{'marcar':'opcao-aprovar'},{'clicar':'Avançar >'},{'janela':'Aprovar um computador'},{'pausa':1},"
                + "{'texto':'Nome deste computador na loja (ex.: Caixa 001, Retaguarda)','valor':'Retaguarda 2'},{'clicar':'Aprovar'},{'janela':'Confira o código'},{'clicar':''},{'pausa':1},{'clicar':''},"
                + "{'clicar':'Fechar'},{'esperar':'Este computador já tem o servidor da loja'}]");
            Assert.True(t.Codigo == 0 && t.Texto == "OK\r\n", t.Texto);
            Assert.Contains("\"aprovado\"", File.ReadAllText(Path.Combine(dados, "dados", "pareamento", pedido + ".json")));
            Assert.Contains("Retaguarda 2", File.ReadAllText(Path.Combine(dados, "dados", "computadores.json")));
        }

        [Fact]
        public void AtualizadorComecaSozinhoEReabre()
        {
            string r = Copia(substitutos.Servidor.Value.Item1);
            // No click: the update starts after 5 s, and 5 s after it ends the Retaguarda reopens and the window closes.
            var t = substitutos.Tela(r, "[{'esperar':'Atualizar esta loja'},{'esperar':'Pronto','segundos':60},{'pausa':30,'segundos':40}]",
                Path.Combine(Programas.Build, "Atualizador", "NORLATIA-Instalador.exe"), "/reabrir:retaguarda");
            Assert.True(t.Codigo == 0 && t.Texto == null, t.Texto);
            Assert.True(File.Exists(Path.Combine(r, "ProgramData", "reabriu-retaguarda.txt")));
            Assert.Single(Directory.GetDirectories(Path.Combine(r, "Program Files", "NORLATIA"), "servidor-loja.anterior-*"));
        }
    }
}
