/*
 * Builds the runtime settings from the [SendEfactura] section of settings.ini, filling in defaults
 * for missing keys. It then reads and decodes the token from settingsToken.ini in baseDir. A
 * missing or undecodable token leaves Token empty rather than throwing, so Program's loop can see
 * the empty token and skip the download.
 */
using System;
using System.IO;
using System.Text;

namespace EfacturaDownloadJob
{
    public class Settings
    {
        public string Cif { get; set; }
        /// <summary>
        /// Holds "prod" or "test", which FacturaDownloader puts directly into the request path.
        /// </summary>
        public string Productie { get; set; }
        public int IntervalPreluareFacturi { get; set; }
        public string RulareServiciuDescarcare { get; set; }
        public string PreluareFacturi { get; set; }
        public string Token { get; set; }

        public string DbHost { get; set; }
        public int DbPort { get; set; }
        public string DbPath { get; set; }
        public string DbUser { get; set; }
        public string DbPassword { get; set; }


        public string PathSalvareZip { get; set; } = "";
        public string UrlAnaf { get; set; }

        public static Settings Load(string iniPath, string baseDir)
        {
            var ini = new SimpleIni(iniPath);
            var s = new Settings();

            // Section SendEfactura
            s.Cif = ini.Get("SendEfactura", "cui", "").Trim();

            string prod = ini.Get("SendEfactura", "productie", "");
            // Only the exact text "1" selects "prod"; any other value, including a missing key,
            // selects "test".
            s.Productie = (prod.Trim() == "1") ? "prod" : "test";

            s.RulareServiciuDescarcare =
                ini.Get("SendEfactura", "rulare_serviciu_descarcare", "0").Trim();
            s.PreluareFacturi =
                ini.Get("SendEfactura", "preluare_facturi", "0").Trim();

            // A missing key falls back to "15", and text that does not parse also becomes 15. A
            // zero or negative value is kept here, and Program treats it as 15.
            if (!int.TryParse(ini.Get("SendEfactura", "interval_preluare_facturi", "15"), out int interval))
                interval = 15;
            s.IntervalPreluareFacturi = interval;

            s.DbHost = ini.Get("SendEfactura", "ip_db", "localhost").Trim();
            if (!int.TryParse(ini.Get("SendEfactura", "port_db", "3050"), out int port))
                port = 3050;
            s.DbPort = port;

            s.DbPath = ini.Get("SendEfactura", "path_db", "").Trim();
            s.DbUser = ini.Get("SendEfactura", "utilizator_db", "SYSDBA").Trim();
            s.DbPassword = ini.Get("SendEfactura", "parola_db", "masterkey").Trim();

            s.UrlAnaf = ini.Get("SendEfactura", "url_anaf", "https://api.anaf.ro/").Trim();
            s.PathSalvareZip = ini.Get("SendEfactura", "path_salvare_zip", "").Trim();

            // Token: preluăm la FIECARE citire de pe disc (settingsToken.ini)
            string tokFile = Path.Combine(baseDir, "settingsToken.ini");
            // The token file is read again on every Load, so a replaced token takes effect on the
            // next cycle without a restart.
            if (File.Exists(tokFile))
            {
                Logger.Log("settingsToken.ini gasit: " + tokFile);
                var tokIni = new SimpleIni(tokFile);
                string encoded = tokIni.Get("SendEfactura", "token", "").Trim();
                if (!string.IsNullOrEmpty(encoded))
                {
                    try
                    {
                        // Malformed Base64 throws FormatException here, and the catch turns that
                        // into an empty token.
                        s.Token = DecodeString(encoded);
                        Logger.Log("Token decodat (lungime: " + s.Token.Length + ")");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Eroare la decodarea tokenului: " + ex.Message);
                        s.Token = "";
                    }
                }
                else
                {
                    Logger.Log("Token gol in settingsToken.ini");
                    s.Token = "";
                }
            }
            else
            {
                Logger.Log("settingsToken.ini nu a fost gasit in: " + tokFile);
                s.Token = "";
            }

            return s;
        }

        /// <summary>
        /// This is the reverse of CryptoHelper.EncodeString: Base64 decoding to UTF-8 text, then a
        /// letter shift of -3.
        /// </summary>
        private static string DecodeString(string encodedInput)
        {
            byte[] bytes = Convert.FromBase64String(encodedInput);
            string cipher = Encoding.UTF8.GetString(bytes);
            return CaesarCipher(cipher, -3);
        }

        /// <summary>
        /// Each letter is shifted and wrapped back into its own case range. For example, 'b' - 3
        /// gives '_', which is below 'a', so 26 is added and the result is 'y'. Characters that are
        /// not letters pass through unchanged.
        /// </summary>
        private static string CaesarCipher(string input, int shift)
        {
            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (char.IsLetter(c))
                {
                    char shifted = (char)(c + shift);
                    if (char.IsLower(c))
                    {
                        if (shifted < 'a') shifted += (char)26;
                        if (shifted > 'z') shifted -= (char)26;
                    }
                    else if (char.IsUpper(c))
                    {
                        if (shifted < 'A') shifted += (char)26;
                        if (shifted > 'Z') shifted -= (char)26;
                    }
                    sb.Append(shifted);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
