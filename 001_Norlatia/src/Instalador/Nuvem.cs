using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Norlatia.Instalador {
    // O contrato do CNPJ na nuvem de licenças da YANDÉ: GET <nuvem>/contratos/<14 números>.
    public static class Nuvem {
        public sealed class Vagas {
            public int Total, EmUso, Livres;
        }

        public sealed class Contrato {
            public string Nome = "", Cnpj = "", AutorizadoAte = "";   // AutorizadoAte vazio: sem autorização vigente
            public Vagas Caixas = new Vagas(), Celulares = new Vagas();
            public int ExtrasPermitidas, ExtrasPendentes;
            // Uma vaga extra pela senha mestre só enquanto as pendentes não chegam ao limite.
            public bool PodeVagaExtra { get { return ExtrasPendentes < ExtrasPermitidas; } }
        }

        // "Sem contrato" (HTTP 404) chega como FalhaDeInstalacao("SEM_CONTRATO"), o texto que a página compara.
        public static Contrato Consultar(string url, string cnpj) {
            Dictionary<string, object> j;
            try { j = Json(url.TrimEnd('/') + "/contratos/" + Util.SoDigitos(cnpj)); }
            catch (WebException e) when (Codigo(e) == 404) { throw new FalhaDeInstalacao("SEM_CONTRATO"); }
            return new Contrato {
                Nome = Texto(j, "nome"), Cnpj = Texto(j, "cnpj"), AutorizadoAte = Texto(j, "autorizadoAte"),
                Caixas = LerVagas(j, "caixas"), Celulares = LerVagas(j, "celulares"),
                ExtrasPermitidas = Numero(j, "extrasPermitidas"), ExtrasPendentes = Numero(j, "extrasPendentes")
            };
        }

        private static Vagas LerVagas(Dictionary<string, object> j, string k) {
            Dictionary<string, object> v = (j.ContainsKey(k) ? j[k] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            return new Vagas { Total = Numero(v, "total"), EmUso = Numero(v, "emUso"), Livres = Numero(v, "livres") };
        }

        // GET com resposta JSON; um código HTTP de erro sai como WebException.
        internal static Dictionary<string, object> Json(string url) {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.Accept = "application/json";
            using (WebResponse r = q.GetResponse())
            using (StreamReader l = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l.ReadToEnd()) ?? new Dictionary<string, object>();
        }

        internal static int Codigo(WebException e) {
            HttpWebResponse r = e.Response as HttpWebResponse;
            return r == null ? 0 : (int)r.StatusCode;
        }

        internal static string Texto(Dictionary<string, object> j, string k) {
            return j.ContainsKey(k) && j[k] != null ? Convert.ToString(j[k], CultureInfo.InvariantCulture).Trim() : "";
        }

        private static int Numero(Dictionary<string, object> j, string k) {
            return j.ContainsKey(k) && j[k] != null ? Convert.ToInt32(j[k], CultureInfo.InvariantCulture) : 0;
        }
    }

    // A consulta do CNPJ na base pública (o formato da BrasilAPI): GET <apiBase>/cnpj/v1/<14 números>.
    public static class ConsultaCnpj {
        public sealed class Resultado {
            public Cnpj Dados;
            public string Situacao = "", Aviso = "";
        }

        public static Resultado Consultar(string apiBase, string cnpj) {
            string d = Util.SoDigitos(cnpj);
            Dictionary<string, object> j;
            try { j = Nuvem.Json(apiBase.TrimEnd('/') + "/cnpj/v1/" + d); }
            catch (WebException e) when (Nuvem.Codigo(e) == 404) { throw new FalhaDeInstalacao("O CNPJ " + Util.FormatarCnpj(d) + " não foi encontrado na base pública da Receita Federal."); }
            catch (WebException e) { throw new FalhaDeInstalacao("A base pública da Receita Federal não respondeu (" + e.Message + ")."); }
            Func<string, string> t = k => Nuvem.Texto(j, k);
            // O regime sai das opções pelo MEI e pelo Simples; sem elas, fica o que a pessoa escolheu.
            string regime = t("opcao_pelo_mei") == "True" ? "MEI" : t("opcao_pelo_simples") == "True" ? "SIMPLES_NACIONAL" : t("opcao_pelo_simples") == "False" ? "REGIME_NORMAL" : "";
            Resultado r = new Resultado {
                Dados = new Cnpj {
                    Numero = d, RazaoSocial = t("razao_social"), NomeFantasia = t("nome_fantasia"), Regime = regime,
                    Logradouro = t("logradouro"), NumeroDoEndereco = t("numero"), Complemento = t("complemento"), Bairro = t("bairro"),
                    Cidade = t("municipio"), Uf = t("uf"), Cep = Util.SoDigitos(t("cep")), CodigoIbge = t("codigo_municipio_ibge")
                },
                Situacao = t("descricao_situacao_cadastral").Length > 0 ? t("descricao_situacao_cadastral") : "não informada"
            };
            if (r.Situacao != "ATIVA") r.Aviso = "Atenção: este CNPJ não está ATIVO na Receita.";
            if (regime.Length == 0) r.Aviso = (r.Aviso + " A base não informa o regime: escolha-o.").Trim();
            return r;
        }
    }
}
