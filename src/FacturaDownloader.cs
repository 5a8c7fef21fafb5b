/*
 * Pulls the list of received-invoice messages from the ANAF paging endpoint for the configured CIF
 * and records the new ones in DOCUMENTE_IMPORT_EFACT. RunAsync requests one page at a time and
 * filters each message by type. It skips a message whose ID_SOLICITARE already exists and inserts
 * the rest through the shared Db. The response's own page index and page count decide whether
 * another page is fetched. Any HTTP, error-body, JSON or empty-list problem ends the run early,
 * and the caller starts a new run on its next interval.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace EfacturaDownloadJob
{
    internal class FacturaDownloader
    {
        private readonly Settings _settings;
        /// <summary>
        /// The caller owns and disposes this connection, and this class only runs commands on it.
        /// </summary>
        private readonly Db _db;

        public FacturaDownloader(Settings settings, Db db)
        {
            _settings = settings;
            _db = db;
        }

        /// <summary>
        /// Replaces the characters / ' _ . * , with spaces, collapses whitespace runs to one space,
        /// and then trims. For example, "A.B,  C" becomes "A B   C" and then "A B C". Null or empty
        /// input returns an empty string.
        /// </summary>
        public static string CleanValue(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            // înlocuiește caracterele nepermise cu spațiu
            string cleaned = Regex.Replace(input, @"[\/'_.\*,]", " ");

            // elimină spații multiple
            cleaned = Regex.Replace(cleaned, @"\s+", " ");

            // protejează pentru insert SQL (apostrof -> '')
            cleaned = cleaned.Replace("'", "''");

            // elimină spațiile de la capete
            return cleaned.Trim();
        }

        /// <summary>
        /// Interoghează ANAF pentru mesajele de factură primită și inserează
        /// în DOCUMENTE_IMPORT_EFACT mesajele noi, filtrând DOAR tipul
        /// "FACTURĂ PRIMITĂ". Restul sunt ignorate.
        /// </summary>
        public async Task RunAsync()
        {
            int index_pagina_curenta = 1;
            // This value only lets the loop condition hold for the first request, and the first
            // parsed response replaces it with the real page count.
            int numar_total_pagini = 100000;

            // The query window is in Unix milliseconds, from 60 days back to one minute before
            // now. Both bounds are fixed once, so every page in the run uses the same window.
            long timestampNow = ToUnixTimestamp(DateTime.Now.AddMinutes(-1));
            long timestamp60 = ToUnixTimestamp(DateTime.Now.AddDays(-60));

            do
            {
                string url =
                    $"{_settings.UrlAnaf}{_settings.Productie}/FCTEL/rest/listaMesajePaginatieFactura" +
                    $"?pagina={index_pagina_curenta}&startTime={timestamp60}&endTime={timestampNow}&cif={_settings.Cif}";

                Logger.Log($"Cerere pagina {index_pagina_curenta}/{numar_total_pagini} | URL = {url}");

                // Each page gets a new handler and client with proxy use turned off, and the
                // bearer token comes from the settings loaded for this cycle.
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    handler.UseProxy = false;

                    using (HttpClient client = new HttpClient(handler))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", _settings.Token);

                        string raspuns = "";
                        HttpResponseMessage result;
                        try
                        {
                            result = await client.GetAsync(url);
                            raspuns = await result.Content.ReadAsStringAsync();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Eroare la cererea HTTP: " + ex.Message);
                            // A transport failure ends paging, and inserts from pages already
                            // handled are kept.
                            break;
                        }

                        Logger.Log($"HTTP status: {(int)result.StatusCode} {result.ReasonPhrase}");
                        // A 401 is only logged, and the body checks below still run.
                        if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Logger.Log("401 Unauthorized - probabil token invalid sau expirat.");
                        }

                        // Any body containing the substring "eroare" counts as an error response
                        // and stops the run before parsing.
                        if (raspuns.Contains("eroare"))
                        {
                            Logger.Log("Raspuns cu eroare de la ANAF: " + raspuns);
                            break;
                        }

                        AnafFacturaListaResponse obj;
                        try
                        {
                            obj = Newtonsoft.Json.JsonConvert.DeserializeObject<AnafFacturaListaResponse>(raspuns);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Eroare la deserializare JSON: " + ex.Message);
                            Logger.Log("JSON primit (primele 1000 caractere): " +
                                       (raspuns.Length > 1000 ? raspuns.Substring(0, 1000) + "..." : raspuns));
                            break;
                        }

                        // A parsed body without a message list also ends paging, because the
                        // paging fields cannot be relied on.
                        if (obj == null || obj.mesaje == null)
                        {
                            Logger.Log("JSON OK, dar obj.mesaje este null sau lipsa.");
                            break;
                        }

                        Logger.Log($"Numar mesaje in raspuns: {obj.mesaje.Count}");

                        int inserate = 0;
                        int existaDeja = 0;
                        int altTip = 0;

                        foreach (var mesaj in obj.mesaje)
                        {
                            // FILTRARE: insert DOAR dacă este factură primită
                            if (!string.Equals(mesaj.tip,
                                               "FACTURA PRIMITA",                                               
                                               StringComparison.OrdinalIgnoreCase))
                            {                                
                                altTip++;
                                continue;
                            }

                            // A null id_solicitare is looked up as an empty string, which is the
                            // same value the insert would store. Because of this, such messages
                            // match each other after the first one is stored.
                            string existaExp = _db.ExecScalarString(
                                "SELECT ID_SOLICITARE FROM DOCUMENTE_IMPORT_EFACT WHERE ID_SOLICITARE = @id_solicitare",
                                new FbParameter("@id_solicitare", mesaj.id_solicitare ?? ""));

                            if (!string.IsNullOrEmpty(existaExp))
                            {
                                existaDeja++;
                                continue;
                            }

                            string data;
                            // The first eight characters of data_creare are split 4-2-2 with
                            // dashes, so "abcdefgh..." becomes "abcd-ef-gh". A shorter or missing
                            // value uses today's local date.
                            if (!string.IsNullOrEmpty(mesaj.data_creare) && mesaj.data_creare.Length >= 8)
                            {
                                data = mesaj.data_creare.Substring(0, 4) + "-" +
                                       mesaj.data_creare.Substring(4, 2) + "-" +
                                       mesaj.data_creare.Substring(6, 2);
                            }
                            else
                            {
                                data = DateTime.Now.ToString("yyyy-MM-dd");
                            }

                            // Extragem CIF emitent din detalii
                            string cifEmitent = ExtractDetalii(mesaj.detalii, "cif_emitent");
                            // Partner and address stay empty, so CleanValue writes empty strings
                            // to both columns.
                            string partener = "";
                            string adresa = "";

                            string sql = @"
                        insert into DOCUMENTE_IMPORT_EFACT 
                        (DATA, ID_SOLICITARE, ID_ANAF, CIF, CIF_EMITENT, PARTENER, ADRESA)
                        values (
                            @data,
                            @id_solicitare,
                            @id_anaf,
                            @cif,
                            @cif_emitent,
                            @partener,
                            @adresa
                        );
                    ";

                            // A failed insert is logged along with the SQL text and is not
                            // counted. The message is still absent from the table, so a later run
                            // treats it as new again while it is inside the query window.
                            try
                            {
                                _db.ExecNonQuery(sql,
                                    new FbParameter("@data", data),
                                    new FbParameter("@id_solicitare", mesaj.id_solicitare ?? ""),
                                    new FbParameter("@id_anaf", mesaj.id ?? ""),
                                    new FbParameter("@cif", mesaj.cif ?? ""),
                                    new FbParameter("@cif_emitent", cifEmitent),
                                    new FbParameter("@partener", CleanValue(partener)),
                                    new FbParameter("@adresa", CleanValue(adresa)));
                                inserate++;
                                Logger.Log("Factura noua inserata: ID_SOLICITARE=" + mesaj.id_solicitare +
                                           ", CIF_EMITENT=" + cifEmitent);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Eroare la insert DB: " + ex.Message);
                                Logger.Log("SQL: " + sql);
                            }
                        }

                        // factura_primita is the page total minus altTip, so it includes existing,
                        // inserted and failed messages.
                        Logger.Log(
                            $"Pagina {index_pagina_curenta}: mesaje={obj.mesaje.Count}, " +
                            $"factura_primita={obj.mesaje.Count - altTip}, inserate={inserate}, " +
                            $"deja_existente={existaDeja}, alt_tip={altTip}");

                        // Paging follows the server's reported index rather than the local
                        // counter. For example, index 2 with 3 total pages fetches page 3 next,
                        // and a response reporting 0 pages stops the loop.
                        index_pagina_curenta = obj.index_pagina_curenta + 1;
                        numar_total_pagini = obj.numar_total_pagini;
                    }
                }
            } while (index_pagina_curenta <= numar_total_pagini);
        }

        /// <summary>
        /// Converts to UTC and then counts milliseconds since the Unix epoch, which is the unit the
        /// endpoint's startTime and endTime use.
        /// </summary>
        private static long ToUnixTimestamp(DateTime dt)
        {
            DateTime utc = dt.ToUniversalTime();
            return (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Finds "key=" ignoring case and returns the text up to the next ';', ',' or space,
        /// trimmed. For example, "cif_emitent=123;x=1" gives "123". A missing key or empty input
        /// gives an empty string.
        /// </summary>
        private static string ExtractDetalii(string detalii, string cheie)
        {
            if (string.IsNullOrEmpty(detalii) || string.IsNullOrEmpty(cheie))
                return "";
            string prefix = cheie + "=";
            int idx = detalii.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return "";
            idx += prefix.Length;
            int end = detalii.IndexOfAny(new char[] { ';', ',', ' ' }, idx);
            if (end < 0) end = detalii.Length;
            return detalii.Substring(idx, end - idx).Trim();
        }
    }
}
