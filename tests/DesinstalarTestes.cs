/*
 * Runs the built uninstaller in console simulation against a temporary root, with the substitute
 * removal script beside it, and checks both its printed report and what stays on disk. Each test
 * builds its own store with Instalado before running, except the empty-root case. The raiz field
 * is created per instance, and xUnit makes a new instance for every test, so runs do not share a
 * root.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Norlatia.Testes
{
    // O desinstalador no console (/simular /semtela) com o script substituto stubs/kit/servico/norlatia-desinstalar.ps1.
    public class DesinstalarTestes
    {
        readonly string raiz = Programas.Temporaria();
        string Em(string p) { return Path.Combine(raiz, p); }

        /// <summary>
        /// The database file inside the data folder; its content is its own path, which lets the
        /// backup check compare text.
        /// </summary>
        const string Banco = "ProgramData/Norlatia/servidor/banco/loja.db";

        // Uma loja na raiz da simulação: servidor, PDV com atalho, dados e o pareamento do PDV deste usuário.
        void Instalado()
        {
            // Each file is written with its own relative path as content, so a copy can be traced
            // back to its source.
            foreach (string f in new[] { "Program Files/NORLATIA/servidor-loja/servidor/dist/cli.js",
                "Program Files/NORLATIA/programas/NORLATIA PDV-win32-x64/NORLATIA PDV.exe",
                "Program Files/NORLATIA/norlatia-desinstalar.ps1", "Area de Trabalho/NORLATIA PDV.lnk",
                "ProgramData/Norlatia/servidor/config/store-node.json", Banco,
                "Usuario/Roaming/NORLATIA PDV/norlatia-computador/par.json" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Em(f)));
                File.WriteAllText(Em(f), f);
            }
        }

        // O .exe com o script em servico\, como no kit, rodando de stubs/sistema (o PowerShell).
        Programas.Saida Desinstalar(string extra)
        {
            // The executable is copied to a fresh folder because it looks for the script in
            // servico\ beside itself.
            string pasta = Programas.Temporaria(), exe = Path.Combine(pasta, "NORLATIA-Desinstalador.exe");
            File.Copy(Path.Combine(Programas.Build, "Desinstalador", "NORLATIA-Desinstalador.exe"), exe);
            Directory.CreateDirectory(Path.Combine(pasta, "servico"));
            File.Copy(Path.Combine(Programas.Raiz, "stubs", "kit", "servico", "norlatia-desinstalar.ps1"),
                Path.Combine(pasta, "servico", "norlatia-desinstalar.ps1"));
            // /simular points every system path at raiz; the last argument runs the process from
            // the stub system folder.
            return Programas.Rodar(exe, "/simular:" + raiz + " /semtela" + extra, null, Path.Combine(Programas.Raiz, "stubs", "sistema"));
        }

        [Fact]
        public void ApagandoOsDadosACopiaFicaEOsDadosSaem()
        {
            Instalado();
            // /apagar asks for the data to be deleted, which forces the backup copy first.
            var s = Desinstalar(" /apagar");
            Assert.Equal(0, s.Codigo);
            Assert.Contains("FIM sucesso", s.Texto);
            // Two files sit under ProgramData/Norlatia (the config and the database), hence
            // COPIA_FEITA 2.
            Assert.Contains("COPIA_FEITA 2", s.Texto);
            string copia = Directory.GetDirectories(Em("NORLATIA-Backup"), "antes-de-desinstalar-*").Single();
            Assert.Equal(Banco, File.ReadAllText(Path.Combine(copia, "servidor/banco/loja.db")));
            Assert.False(Directory.Exists(Em("ProgramData/Norlatia")));
            // The pairing folder is renamed with an ".antigo-" suffix rather than deleted.
            Assert.Single(Directory.GetDirectories(Em("Usuario/Roaming/NORLATIA PDV"), "norlatia-computador.antigo-*"));
        }

        [Fact]
        public void RaizVaziaNaoTemNadaParaRemover()
        {
            // No Instalado call: an empty root gives "FIM nada" and exit code 0, not an error.
            var s = Desinstalar(" /apagar");
            Assert.Equal(0, s.Codigo);
            Assert.Contains("FIM nada", s.Texto);
        }

        [Fact]
        public void CopiaQueNaoDaParaFazerNaoApagaNada()
        {
            Instalado();
            // A file with the backup folder's name makes the copy impossible.
            File.WriteAllText(Em("NORLATIA-Backup"), "um arquivo no lugar da pasta");
            var s = Desinstalar(" /apagar");
            Assert.Equal(1, s.Codigo);
            Assert.Contains("ERRO A cópia de segurança dos dados falhou.", s.Texto);
            // When the copy fails, nothing is deleted: the remove step stays NaoFeito and the
            // data, the program and the shortcut are all still there.
            Assert.Contains("NADA_APAGADO sim", s.Texto);
            Assert.Contains("PASSO 7/7 NaoFeito", s.Texto);
            Assert.True(File.Exists(Em(Banco)));
            Assert.True(File.Exists(Em("Program Files/NORLATIA/programas/NORLATIA PDV-win32-x64/NORLATIA PDV.exe")));
            Assert.True(File.Exists(Em("Area de Trabalho/NORLATIA PDV.lnk")));
        }
    }
}
