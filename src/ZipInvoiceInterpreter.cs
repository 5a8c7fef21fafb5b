/*
 * Fills in pending e-invoice import rows: it reads rows of DOCUMENTE_IMPORT_EFACT that have no
 * PATH, downloads each row's ZIP archive over HTTP, and saves it under a dated folder. It then
 * extracts the archive into a shared Temp folder and reads supplier, amount, dates and bank data
 * from the UBL XML inside. It finds or creates the matching PARTENERI row and writes everything
 * back to the import row. Writing PATH is what removes a row from later runs. The download and the
 * interpretation step must build the same file name, and rows must be handled one at a time
 * because every row uses the same Temp folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using FirebirdSql.Data.FirebirdClient;

namespace EfacturaDownloadJob
{
    internal class ZipInvoiceInterpreter
    {
        /// <summary>
        /// Supplies the download URL parts, the bearer token and the base folder for saved
        /// archives.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Runs every query and update; all SQL is built as literal strings before being passed
        /// here.
        /// </summary>
        private readonly Db _db;

        public ZipInvoiceInterpreter(Settings settings, Db db)
        {
            _settings = settings;
            _db = db;
        }

        /// <summary>
        /// Se ocupa de facturile primite care au inregistrari in DOCUMENTE_IMPORT_EFACT
        /// si nu au fost inca interpretate (PATH IS NULL).
        /// </summary>
        public async Task ProcessAllAsync()
        {
            try
            {
                // An empty or NULL PATH marks a row as not yet interpreted. Rows that failed
                // earlier still match, so they are tried again on each run.
                string sql = @"
                    SELECT ID_DOCIMP, DATA, ID_ANAF, ID_SOLICITARE, CIF_EMITENT, NUMAR_DOCUMENT, PATH
                    FROM DOCUMENTE_IMPORT_EFACT
                    WHERE PATH IS NULL OR PATH = ''";
                var dt = _db.GetTable(sql);
                Logger.Log($"ZIP interpreter: gasit {dt.Rows.Count} inregistrari fara PATH.");

                // Each row has its own try/catch, so one bad row is logged and the loop moves on
                // to the next.
                foreach (DataRow row in dt.Rows)
                {
                    try
                    {
                        var id = Convert.ToInt32(row["ID_DOCIMP"]);
                        var data = Convert.ToDateTime(row["DATA"]);
                        // A DBNull column converts to an empty string, so the later checks see ""
                        // rather than null.
                        var idIncarcare = Convert.ToString(row["ID_ANAF"]) ?? "";
                        var idDescarcare = Convert.ToString(row["ID_SOLICITARE"]) ?? "";
                        var cui = Convert.ToString(row["CIF_EMITENT"]) ?? "";
                        var numarDoc = Convert.ToString(row["NUMAR_DOCUMENT"]) ?? "";
                        // With no document number, the row id is used, so the archive file name
                        // still has a value in that position, for example "123_45_...zip" for id
                        // 45.
                        if (string.IsNullOrWhiteSpace(numarDoc)) numarDoc = id.ToString();

                        await DownloadAndInterpretOneAsync(idIncarcare, idDescarcare, data, id, cui, numarDoc);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Eroare la procesarea unei linii DOCUMENTE_IMPORT_EFACT: " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Eroare in ProcessAllAsync (ZipInvoiceInterpreter): " + ex);
            }
        }

        private async Task DownloadAndInterpretOneAsync(string idIncarcare, string idDescarcare, DateTime data,
            int idDocImp, string cui, string numarDocument)
        {
            // ID_ANAF is the id sent to the download endpoint; without it there is nothing to
            // fetch, and PATH stays empty.
            if (string.IsNullOrWhiteSpace(idIncarcare))
            {
                Logger.Log($"ID_INCARCARE lipsa pentru ID_DOCIMP={idDocImp}, sar peste.");
                return;
            }

            string dataDescarcare = data.ToString("yyyy-MM-dd");
            Logger.Log($"Descarcare ZIP pentru ID_DOCIMP={idDocImp}, id_incarcare={idIncarcare}, data={dataDescarcare}.");

            // On success this returns the saved path. Any HTTP or IO failure comes back as "" and
            // stops the row here, leaving PATH unset.
            string zipPath = DownloadZipPrimite(idIncarcare, data, idDocImp, cui, numarDocument);
            if (string.IsNullOrEmpty(zipPath))
            {
                Logger.Log($"Nu s-a putut descarca ZIP pentru ID_DOCIMP={idDocImp}.");
                return;
            }

            // The path is not passed on; the interpreter rebuilds it from the same cui, document
            // number and date.
            InterpretareFisierZipPrimit(idIncarcare, idDescarcare, data, idDocImp, cui, numarDocument);
        }

        private string DownloadZipPrimite(string idIncarcare, DateTime data, int idDocImp, string cui, string numarDocument)
        {
            try
            {
                // Slashes would add folder levels to the file name, so "A/7" becomes "A_7". The
                // interpreter applies the same replacement.
                numarDocument = numarDocument.Replace("/", "_");

                if (string.IsNullOrWhiteSpace(idIncarcare))
                    return "";

                // The base URL and the environment segment are joined with no separator, so the
                // settings must carry their own slashes.
                string url = _settings.UrlAnaf + _settings.Productie + "/FCTEL/rest/descarcare?id=" + idIncarcare;

                // Ignores any system proxy settings, and a new client is created for each
                // download.
                var handler = new HttpClientHandler { UseProxy = false };
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Token);

                    Logger.Log("HTTP GET (ZIP primite): " + url);
                    // The call blocks on the async request, so each download finishes before the
                    // row moves on.
                    HttpResponseMessage response = httpClient.GetAsync(url).GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log($"Eroare la descarcare ZIP (status {(int)response.StatusCode}): {response.ReasonPhrase}");
                        return "";
                    }

                    // The whole body is read into memory in one ReadBytes call, sized by the
                    // stream's Length.
                    Stream fileStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                    byte[] zipData;
                    using (var reader = new BinaryReader(fileStream))
                        zipData = reader.ReadBytes((int)fileStream.Length);

                    int year = data.Year;
                    int month = data.Month;
                    int day = data.Day;

                    // Pads to two digits, so month 3 gives "03" and month 11 stays "11". Folder
                    // and file names sort in date order this way.
                    string strMonth = month < 10 ? "0" + month : month.ToString();
                    string strDay = day < 10 ? "0" + day : day.ToString();

                    string baseDir = _settings.PathSalvareZip;
                    // With no configured folder, archives are stored next to the running program.
                    if (string.IsNullOrWhiteSpace(baseDir))
                        baseDir = AppDomain.CurrentDomain.BaseDirectory;

                    // The layout is base/primite/year/MM; a missing folder is created on first
                    // use.
                    string dir = Path.Combine(baseDir, "primite", year.ToString(), strMonth);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // The name has the form cui_document_year-MM-DD.zip. A second download for the
                    // same supplier, number and date overwrites the first.
                    string fileName = $"{cui}_{numarDocument}_{year}-{strMonth}-{strDay}.zip";
                    string fullPath = Path.Combine(dir, fileName);

                    File.WriteAllBytes(fullPath, zipData);
                    Logger.Log("ZIP salvat: " + fullPath);

                    return fullPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Eroare in DownloadZipPrimite: " + ex);
                return "";
            }
        }

        private void InterpretareFisierZipPrimit(string index_incarcare, string index_descarcare, DateTime data,
            int id, string cui, string numar_document)
        {
            try
            {
                int year = data.Year;
                int month = data.Month;
                int day = data.Day;

                string strMonth = month < 10 ? "0" + month : month.ToString();
                string strDay = day < 10 ? "0" + day : day.ToString();

                string baseDir = _settings.PathSalvareZip;
                if (string.IsNullOrWhiteSpace(baseDir))
                    baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // This must produce exactly the name built in DownloadZipPrimite. If the two
                // differ, File.Exists fails and the row gets the "Eroare interpretare fisier ZIP"
                // message.
                string zipPath = Path.Combine(baseDir, "primite", year.ToString(), strMonth,
                    $"{cui}_{numar_document.Replace("/", "_")}_{year}-{strMonth}-{strDay}.zip");

                // Temp is shared by every row, so it is emptied before each extraction. Files that
                // cannot be deleted are skipped silently.
                string folderPath = Path.Combine(baseDir, "Temp");
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                // curatam folderul temporar
                foreach (string file in Directory.GetFiles(folderPath))
                {
                    try { File.Delete(file); } catch { }
                }

                if (!File.Exists(zipPath))
                {
                    Logger.Log("ZIP nu exista: " + zipPath);
                    // Records the failure in mesaj but leaves PATH empty, so the next run retries
                    // the row.
                    string updNoZip = $"update DOCUMENTE_IMPORT_EFACT set mesaj='Eroare interpretare fisier ZIP' where id_docimp={id}";
                    _db.ExecNonQuery(updNoZip);
                    return;
                }

                // Only the first four bytes are read. The zip local file header signature is
                // 50-4B-03-04, so error bodies or other content saved as .zip are rejected before
                // extraction.
                byte[] header = new byte[4];
                using (var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
                    fs.Read(header, 0, 4);
                string hdrHex = BitConverter.ToString(header);

                if (hdrHex != "50-4B-03-04")
                {
                    Logger.Log("ZIP corupt sau invalid (header: " + hdrHex + ") → " + zipPath);
                    string upd = $"update DOCUMENTE_IMPORT_EFACT set mesaj='Fisier ZIP corupt sau invalid' where id_docimp={id}";
                    _db.ExecNonQuery(upd);
                    return;
                }

                // The true argument lets extraction overwrite files already in Temp.
                ZipFile.ExtractToDirectory(zipPath, folderPath, true);

                // The invoice XML is expected to be named after the row's ID_SOLICITARE value. If
                // it is missing, the method returns without setting mesaj or PATH.
                string xmlPath = Path.Combine(folderPath, index_descarcare + ".xml");
                if (!File.Exists(xmlPath))
                {
                    Logger.Log("XML nu exista: " + xmlPath);
                    return;
                }

                var xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the document are not
                // fetched during Load.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(xmlPath);

                // The XML is parsed a second time as an XDocument so it can be navigated by
                // element name. Every lookup must use the UBL cac or cbc namespace, or it returns
                // null.
                var xTree = XDocument.Parse(xmlDoc.InnerXml);
                XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
                XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

                // The supplier's legal name passes through CleanValue. A missing element yields
                // the text "null", not an empty string, and the result is cut to 50 characters.
                string partener = CleanValue(xTree.Root?
                    .Element(cac + "AccountingSupplierParty")?
                    .Element(cac + "Party")?
                    .Element(cac + "PartyLegalEntity")?
                    .Element(cbc + "RegistrationName")?.Value ?? "null");
                if (partener.Length > 50) partener = partener.Substring(0, 50);

                // The amount is copied as raw text, for example "1190.00", and becomes "0" when
                // absent. It is not parsed as a number.
                string suma = xTree.Root?.Element(cac + "LegalMonetaryTotal")?
                    .Element(cbc + "TaxInclusiveAmount")?.Value ?? "0";
                // The invoice ID from the XML replaces NUMAR_DOCUMENT in the row; the stored
                // number is used only when the XML has none.
                string serie = xTree.Root?.Element(cbc + "ID")?.Value ?? numar_document;
                string dataEmitere = xTree.Root?.Element(cbc + "IssueDate")?.Value ?? data.ToString("yyyy-MM-dd");
                var dueNode = xTree.Root?.Element(cbc + "DueDate");
                // A missing or blank due date falls back to the issue date, so DATA_SCADENT is
                // never empty.
                string dataScadenta = (dueNode == null || string.IsNullOrWhiteSpace(dueNode.Value))
                    ? dataEmitere : dueNode.Value;

                string bank = xTree.Root?.Element(cac + "PaymentMeans")?
                    .Element(cac + "PayeeFinancialAccount")?
                    .Element(cbc + "Name")?.Value;
                string banca = string.IsNullOrWhiteSpace(bank) ? "" : bank;

                string ibanXml = xTree.Root?.Element(cac + "PaymentMeans")?
                    .Element(cac + "PayeeFinancialAccount")?
                    .Element(cbc + "ID")?.Value;
                string ibanNormalized = NormalizeIban(ibanXml);
                // The account is stored only when it passes the Romanian IBAN check; anything else
                // is saved as an empty string.
                string cont = IsValidIbanRo(ibanNormalized) ? ibanNormalized : "";

                string oras = xTree.Root?.Element(cac + "AccountingSupplierParty")?.Element(cac + "Party")?
                    .Element(cac + "PostalAddress")?.Element(cbc + "CityName")?.Value;
                if (string.IsNullOrWhiteSpace(oras)) oras = "";

                string adresa = CleanValue(xTree.Root?.Element(cac + "AccountingSupplierParty")?.Element(cac + "Party")?
                    .Element(cac + "PostalAddress")?.Element(cbc + "StreetName")?.Value ?? "");

                string judet = xTree.Root?.Element(cac + "AccountingSupplierParty")?.Element(cac + "Party")?
                    .Element(cac + "PostalAddress")?.Element(cbc + "CountrySubentity")?.Value;
                // A county code such as "RO-CJ" becomes "CLUJ"; an unknown value is kept as given.
                if (string.IsNullOrWhiteSpace(judet))
                    judet = "";
                else
                    judet = JudetReversAcronim(judet);

                string sector = "";
                // For Bucharest the city name from the address is also copied into SECTOR.
                if (judet.Trim().ToUpper() == "BUCURESTI")
                    sector = oras;

                int idPartener = 0;
                // The same characters are stripped from the supplier's fiscal code here as from
                // CNP_COD_FISC in the query, so "RO 123-456" and "123456" match. Replace removes
                // every "RO", in any case.
                string cuiClean = (cui ?? "")
                    .Replace("RO", "", StringComparison.OrdinalIgnoreCase)
                    .Replace(" ", "").Replace("-", "").Replace("/", "")
                    .Replace(".", "").Replace(",", "").Replace("*", "")
                    .Replace("_", "").Trim();

                string partnerQuerySql = "SELECT ID_PARTENER FROM PARTENERI WHERE TRIM(REPLACE(REPLACE(REPLACE(REPLACE(" +
                                         "REPLACE(REPLACE(REPLACE(REPLACE(CNP_COD_FISC,'RO',''),' ',''),'-',''),'/',''),'.',''),',',''),'*',''),'_',''))" +
                                         " = '" + cuiClean.Replace("'", "''") + "'";
                var dtPartner = _db.GetTable(partnerQuerySql);

                // When no partner matches, one is inserted with an id from GEN_PARTENER. RETURNING
                // hands back that id in the same statement.
                if (dtPartner.Rows.Count == 0)
                {
                    string insertPartnerSql =
                        "INSERT INTO PARTENERI (ID_PARTENER, NUME, CNP_COD_FISC, IS_FIRMA, IS_FURNIZOR, IS_CLIENT, IS_UNIVERSAL, " +
                        "ID_CATEGPART, ACT_IDENTITATE, JUDET, SECTOR, LOCALITATE, ADRESA, CONT, BANCA, IS_BLOCAT_INTRARE, IS_BLOCAT_IESIRE, IS_ACTIV) " +
                        "VALUES (GEN_ID(GEN_PARTENER, 1), '" + CleanValue(partener) + "', '" + CleanValue(cui) + "', 'da', 'nu', 'da', 'nu', 1, " +
                        "'null', '" + CleanValue(judet) + "', '" + CleanValue(sector) + "', '" + CleanValue(oras) + "', '" + CleanValue(adresa) + "', " +
                        "'" + CleanValue(cont) + "', '" + CleanValue(banca) + "', 'nu', 'nu', 'da') RETURNING ID_PARTENER AS IDP;";
                    var dtId = _db.GetTable(insertPartnerSql);
                    if (dtId.Rows.Count > 0)
                        idPartener = Convert.ToInt32(dtId.Rows[0]["IDP"]);
                }
                else
                {
                    // With several matches, the first row returned is used.
                    idPartener = Convert.ToInt32(dtPartner.Rows[0]["ID_PARTENER"]);
                }

                // Writing PATH here is the step that marks the row as interpreted. The SQL text is
                // built from CleanValue output or values with doubled apostrophes.
                string updateSql =
                    "UPDATE DOCUMENTE_IMPORT_EFACT SET " +
                    "PARTENER='" + CleanValue(partener) + "', " +
                    "NUMAR_DOCUMENT='" + CleanValue(serie) + "', " +
                    "VALOARE='" + suma.Replace("'", "''") + "', " +
                    "DATA_DOC='" + dataEmitere.Replace("'", "''") + "', " +
                    "DATA_SCADENT='" + dataScadenta.Replace("'", "''") + "', " +
                    "ORAS='" + CleanValue(oras) + "', " +
                    "ADRESA='" + CleanValue(adresa) + "', " +
                    "JUDET_FURNIZOR='" + CleanValue(judet) + "', " +
                    "BANCA_FURNIZOR='" + CleanValue(banca) + "', " +
                    "CONT_FURNIZOR='" + CleanValue(cont) + "', " +
                    "PATH='" + Path.GetFileName(zipPath).Replace("'", "''") + "', " +
                    "ID_PARTENER=" + (idPartener > 0 ? idPartener.ToString() : "NULL") +
                    " WHERE ID_DOCIMP=" + id.ToString();
                _db.ExecNonQuery(updateSql);

                Logger.Log($"DOCUMENTE_IMPORT_EFACT actualizat pentru ID_DOCIMP={id}.");
            }
            catch (Exception ex)
            {
                Logger.Log("Eroare in InterpretareFisierZipPrimit: " + ex);
            }
        }

        /// <summary>
        /// Turns / ' _ . * , into spaces, collapses runs of whitespace and trims. For example,
        /// "S.C. ALFA_BETA S.R.L." becomes "S C ALFA BETA S R L". Null or empty input gives "".
        /// </summary>
        public static string CleanValue(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            string replaceSpecial = Regex.Replace(input, @"[\/'_.\*,]", " ");
            string cleaned = Regex.Replace(replaceSpecial, @"\s+", " ").Replace("'", "''");
            return cleaned.Trim();
        }

        /// <summary>
        /// Drops spaces and punctuation and upper-cases, so "ro49 aaaa-1b" becomes "RO49AAAA1B".
        /// </summary>
        private string NormalizeIban(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban)) return "";
            return new string(iban.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Applies the ISO 13616 mod-97 check, limited to Romanian IBANs of exactly 24 characters.
        /// </summary>
        private bool IsValidIbanRo(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban)) return false;
            iban = NormalizeIban(iban);
            if (!iban.StartsWith("RO") || iban.Length != 24) return false;

            // The country code and check digits move to the end: "RO49AAAA…" becomes "AAAA…RO49".
            string recon = iban.Substring(4) + iban.Substring(0, 4);
            var sb = new StringBuilder(recon.Length * 2);
            foreach (char c in recon)
            {
                // Each letter becomes two digits, with A=10 through Z=35, so R→27 and O→24. Any
                // other character fails the check.
                if (char.IsDigit(c)) sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append((c - 'A' + 10).ToString());
                else return false;
            }

            // The remainder is built one digit at a time, mod = (mod*10 + d) % 97, so the long
            // number never overflows an int. A valid IBAN leaves a remainder of 1.
            int mod = 0;
            foreach (char d in sb.ToString())
                mod = (mod * 10 + (d - '0')) % 97;

            return mod == 1;
        }

        /// <summary>
        /// Converteste acronim județ (ex: RO-B) în numele complet da județ (ex: BUCURESTI).
        /// </summary>
        private string JudetReversAcronim(string acronim)
        {
            // The comparison is trimmed and upper-cased, so " ro-cj " matches. The default branch
            // returns the input untouched, without trimming.
            switch (acronim.Trim().ToUpper())
            {
                case "RO-AB": return "ALBA";
                case "RO-AR": return "ARAD";
                case "RO-AG": return "ARGES";
                case "RO-BC": return "BACAU";
                case "RO-BH": return "BIHOR";
                case "RO-BN": return "BISTRITA NASAUD";
                case "RO-BT": return "BOTOSANI";
                case "RO-BR": return "BRAILA";
                case "RO-BV": return "BRASOV";
                case "RO-BZ": return "BUZAU";
                case "RO-CL": return "CALARASI";
                case "RO-CS": return "CARAS SEVERIN";
                case "RO-CJ": return "CLUJ";
                case "RO-CT": return "CONSTANTA";
                case "RO-CV": return "COVASNA";
                case "RO-DB": return "DAMBOVITA";
                case "RO-DJ": return "DOLJ";
                case "RO-GL": return "GALATI";
                case "RO-GR": return "GIURGIU";
                case "RO-GJ": return "GORJ";
                case "RO-HR": return "HARGHITA";
                case "RO-HD": return "HUNEDOARA";
                case "RO-IL": return "IALOMITA";
                case "RO-IS": return "IASI";
                case "RO-IF": return "ILFOV";
                case "RO-MM": return "MARAMURES";
                case "RO-MH": return "MEHEDINTI";
                case "RO-MS": return "MURES";
                case "RO-NT": return "NEAMT";
                case "RO-OT": return "OLT";
                case "RO-PH": return "PRAHOVA";
                case "RO-SJ": return "SALAJ";
                case "RO-SM": return "SATU MARE";
                case "RO-SB": return "SIBIU";
                case "RO-SV": return "SUCEAVA";
                case "RO-TR": return "TELEORMAN";
                case "RO-TM": return "TIMIS";
                case "RO-TL": return "TULCEA";
                case "RO-VL": return "VALCEA";
                case "RO-VS": return "VASLUI";
                case "RO-VN": return "VRANCEA";
                case "RO-B": return "BUCURESTI";
                default: return acronim;
            }
        }
    }
}
