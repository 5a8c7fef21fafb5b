/*
 * Reads the token from settingsToken.ini in the given directory and decodes it with CryptoHelper.
 * It returns an empty string on every failure: a missing file, a missing key, a bad encoding, or a
 * read error. Each failure is logged.
 */
using System;
using System.IO;
using EfacturaDownloadJob;

namespace EfacturaDownloadJob
{
    internal static class TokenSettings
    {
        /// <summary>
        /// Citește și decodează tokenul din settingsToken.ini.
        /// </summary>
        public static string LoadToken(string baseDir)
        {
            string path = Path.Combine(baseDir, "settingsToken.ini");
            if (!File.Exists(path))
            {
                Logger.Log($"settingsToken.ini nu exista: {path}");
                return "";
            }

            try
            {
                var ini = new SimpleIni(path);
                string encoded = ini.Get("SendEfactura", "token");
                // Falls back to a token key written before any section header, which SimpleIni
                // stores under the "" section.
                if (string.IsNullOrWhiteSpace(encoded))
                    encoded = ini.Get("", "token");

                if (string.IsNullOrWhiteSpace(encoded))
                {
                    Logger.Log("Token lipsa in settingsToken.ini");
                    return "";
                }

                string decoded;
                try
                {
                    // Decoding has its own catch so its error message is kept apart from file-read
                    // errors.
                    decoded = CryptoHelper.DecodeString(encoded);
                }
                catch (Exception ex)
                {
                    Logger.Log("Eroare la decodarea tokenului: " + ex.Message);
                    return "";
                }

                Logger.Log($"Token decodat (lungime: {decoded.Length})");
                return decoded;
            }
            catch (Exception ex)
            {
                Logger.Log("Eroare la citirea settingsToken.ini: " + ex.Message);
                return "";
            }
        }
    }
}
