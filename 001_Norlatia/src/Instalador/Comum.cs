using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Norlatia.Instalador {
    // Erro esperado: a mensagem vai para a pessoa, tal como está aqui.
    public sealed class FalhaDeInstalacao : Exception {
        public FalhaDeInstalacao(string m) : base(m) { }
    }

    public static class Util {
        // Um argumento da linha de comando com as aspas do Windows: barras antes de aspas (e no
        // fim) dobram, as aspas de dentro ganham uma barra. Todo argumento de processo passa aqui.
        public static string Aspas(string s) {
            StringBuilder b = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in s ?? "") {
                if (c == '\\') { barras++; continue; }
                b.Append('\\', c == '"' ? barras * 2 + 1 : barras).Append(c);
                barras = 0;
            }
            return b.Append('\\', barras * 2).Append('"').ToString();
        }

        public static string SoDigitos(string s) {
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "") if (c >= '0' && c <= '9') b.Append(c);
            return b.ToString();
        }

        // 11222333000181 -> 11.222.333/0001-81; o que não tem 14 números fica como veio.
        public static string FormatarCnpj(string s) {
            string d = SoDigitos(s);
            if (d.Length != 14) return s ?? "";
            return d.Substring(0, 2) + "." + d.Substring(2, 3) + "." + d.Substring(5, 3) + "/" + d.Substring(8, 4) + "-" + d.Substring(12, 2);
        }

        // 14 números com os dois dígitos verificadores certos (módulo 11, pesos de 2 a 9).
        public static bool CnpjValido(string s) {
            if (s == null || s.Length != 14 || SoDigitos(s) != s) return false;
            for (int n = 12; n <= 13; n++) {
                int soma = 0;
                for (int i = 0; i < n; i++) soma += (s[i] - '0') * ((n - 1 - i) % 8 + 2);
                int dv = soma % 11 < 2 ? 0 : 11 - soma % 11;
                if (s[n] - '0' != dv) return false;
            }
            return true;
        }

        // Um IPv4 com quatro partes de 0 a 255.
        public static bool IpValido(string s) {
            string[] p = (s ?? "").Trim().Split('.');
            if (p.Length != 4) return false;
            foreach (string x in p) if (x.Length == 0 || x.Length > 3 || SoDigitos(x) != x || int.Parse(x) > 255) return false;
            return true;
        }

        // Os IPv4 das placas de rede ligadas, sem o 127.0.0.1.
        public static List<string> IpsDesteComputador() {
            List<string> l = new List<string>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation u in n.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork && !l.Contains(u.Address.ToString())) l.Add(u.Address.ToString());
            }
            return l;
        }

        // O id de loja.json: minúsculas sem acento, o resto vira hífen ("Mercadinho Exemplo (FICTÍCIO)"
        // -> "mercadinho-exemplo-ficticio"); sem letra nem número, fica a reserva.
        public static string Identificador(string texto, string reserva) {
            StringBuilder b = new StringBuilder();
            foreach (char c in (texto ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant()) {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) b.Append(c);
                else if (b.Length > 0 && b[b.Length - 1] != '-') b.Append('-');
            }
            string id = b.ToString().TrimEnd('-');
            return id.Length > 0 ? id : reserva;
        }

        // A data ISO do contrato (2027-10-10T00:00:00.000Z) como 10/10/2027, pelas posições fixas.
        public static string DataBr(string iso) {
            if (iso == null || iso.Length < 10) return iso ?? "";
            return iso.Substring(8, 2) + "/" + iso.Substring(5, 2) + "/" + iso.Substring(0, 4);
        }
    }

    // Uma empresa (CNPJ) da loja, como vai para loja.json. Os campos nunca são null.
    public sealed class Cnpj {
        public string Numero = "", NomeFantasia = "", RazaoSocial = "", Regime = "", InscricaoEstadual = "";
        public string Logradouro = "", NumeroDoEndereco = "", Complemento = "", Bairro = "", Cidade = "", Uf = "", Cep = "", CodigoIbge = "";

        // O código gravado e o texto mostrado, na ordem da caixa de escolha.
        public static readonly string[][] REGIMES = {
            new string[] { "SIMPLES_NACIONAL", "Simples Nacional" },
            new string[] { "MEI", "MEI (microempreendedor individual)" },
            new string[] { "REGIME_NORMAL", "Regime normal (lucro presumido ou real)" },
        };

        public string NomeDoRegime {
            get {
                foreach (string[] r in REGIMES) if (r[0] == Regime) return r[1];
                return Regime;
            }
        }

        // O que impede de guardar; loja.json exige tudo menos razão social, inscrição estadual,
        // complemento e código IBGE.
        public List<string> Problemas() {
            List<string> p = new List<string>();
            if (!Util.CnpjValido(Util.SoDigitos(Numero))) p.Add("número do CNPJ inválido (confira os 14 números).");
            if (NomeFantasia.Trim().Length == 0) p.Add("falta o nome fantasia.");
            if (Array.Find(REGIMES, r => r[0] == Regime) == null) p.Add("escolha o regime tributário.");
            if (Logradouro.Trim().Length == 0) p.Add("falta a rua do endereço.");
            if (NumeroDoEndereco.Trim().Length == 0) p.Add("falta o número do endereço (S/N se não houver).");
            if (Bairro.Trim().Length == 0) p.Add("falta o bairro.");
            if (Cidade.Trim().Length == 0) p.Add("falta a cidade.");
            if (!System.Text.RegularExpressions.Regex.IsMatch(Uf.Trim(), "^[A-Za-z]{2}$")) p.Add("UF inválida (duas letras, ex.: AM).");
            if (Util.SoDigitos(Cep).Length != 8) p.Add("CEP inválido (8 números).");
            if (CodigoIbge.Trim().Length > 0 && Util.SoDigitos(CodigoIbge).Length != 7) p.Add("código IBGE do município inválido (7 números).");
            return p;
        }
    }

    // As respostas do assistente (ou do arquivo de ordens). Os textos nunca são null.
    public sealed class Respostas {
        public string Operacao = "instalar";
        public Modelo Modelo = Modelo.Completo;
        public bool Pdv, Retaguarda;
        public string NomeDaLoja = "", NomeDaUnidade = "01 - Matriz", IpDoServidor = "", NomeNaRede = "";
        public string DonoNome = "", DonoAcesso = "", DonoSenha = "", DonoPin = "";
        public string PastaCopia = "", ArquivoRecuperacao = "", SenhaRecuperacao = "";
        public string SenhaMestreVagaExtra = "";
        public readonly List<Cnpj> Cnpjs = new List<Cnpj>();

        public bool TemServidor { get { return Modelo != Modelo.Caixa; } }
        public bool TemPdv { get { return Pdv; } }
        public bool TemRetaguarda { get { return Retaguarda; } }
        // A página da licença guarda a senha mestre só quando a vaga extra é usada.
        public bool VagaExtra { get { return SenhaMestreVagaExtra.Length > 0; } }
    }

    // Um pedido de pareamento esperando aprovação no servidor.
    public sealed class Pedido {
        public string Id, Codigo, Tipo, Computador, Expira;
    }
}
