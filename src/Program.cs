using System;
using System.IO;
using System.Threading.Tasks;

namespace EfacturaDownloadJob
{
    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // Both ini files and the default log live next to the executable, not in the working
            // directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string iniPath = Path.Combine(baseDir, "settings.ini");

            // init logger
            Logger.Init(Path.Combine(baseDir, "efactura_job_log.txt"));

            Logger.Log("=== Pornire EfacturaDownloadJob ===");
            Logger.Log("Director baza: " + baseDir);
            Logger.Log("Cale settings.ini: " + iniPath);

            // Checked only at start-up; after this the loop never exits.
            if (!File.Exists(iniPath))
            {
                Logger.Log("NU exista settings.ini in: " + iniPath);
                return 1; // se iese doar dacă nu există settings - sunt parametrii de runtime
            }

            // BUCLA INFINITĂ: job-ul trebuie să meargă în permanență,
            // cu interval din settings.ini -> interval_preluare_facturi
            while (true)
            {
                Settings settings = null;

                // If settings.ini is removed later, Load does not throw. SimpleIni yields
                // defaults, rulare_serviciu_descarcare becomes "0", and the job only waits.
                try
                {
                    // 1) încărcăm setările la fiecare iterație (ca să poată fi modificate settings.ini / settingsToken.ini fără restart)
                    settings = Settings.Load(iniPath, baseDir);


                    Logger.Log("Settings.ini re-citit.");

                    Logger.Log($"Settings incarcate: CIF={settings.Cif}, Productie={settings.Productie}, " +
                               $"Interval={settings.IntervalPreluareFacturi} min, " +
                               $"RulareServiciuDescarcare={settings.RulareServiciuDescarcare}, " +
                               $"PreluareFacturi={settings.PreluareFacturi}");

                }
                catch (Exception ex)
                {
                    Logger.Log("Eroare la citirea settings.ini: " + ex.Message);
                    // dacă nu pot citi settings, aștept 1 minut și încerc din nou în loc să ies
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    // continue skips the interval wait, because the one-minute delay has already
                    // run.
                    continue;
                }

                // Zero or negative intervals fall back to 15 minutes; a non-numeric value already
                // became 15 in Settings.Load.
                int intervalMin = settings.IntervalPreluareFacturi > 0
                   ? settings.IntervalPreluareFacturi
                   : 15;

                // 2) dacă nu avem permisiune să rulăm download-ul -> așteptăm următorul interval fără să ieșim
                if (settings.RulareServiciuDescarcare != "1")
                {
                    // Only the first failing gate is logged, and every branch falls through to the
                    // same interval wait.
                    Logger.Log($"rulare_serviciu_descarcare != 1, job nu ruleaza, asteapta {intervalMin} minute.");
                }
                else if (settings.PreluareFacturi != "1")
                {
                    Logger.Log($"preluare_facturi != 1, job nu ruleaza, asteapta {intervalMin} minute.");
                }
                else if (string.IsNullOrWhiteSpace(settings.Cif))
                {
                    Logger.Log($"CIF lipsa, job nu ruleaza, asteapta {intervalMin} minute.");
                }
                else if (string.IsNullOrWhiteSpace(settings.Token))
                {
                    Logger.Log($"Token lipsa sau invalid, job nu ruleaza, asteapta {intervalMin} minute.");
                }
                else
                {
                    // 3) totul e ok -> recreăm Db + FacturaDownloader la fiecare iterație
                    try
                    {
                        // The connection opens once per cycle and is closed by Dispose before the
                        // wait. A failure to open lands in the outer catch.
                        using (var db = new Db(settings))
                        {
                            Logger.Log("Conexiune Firebird deschisa.");

                            var downloader = new FacturaDownloader(settings, db);
                            Logger.Log("Pornire preluare facturi...");
                            await downloader.RunAsync();
                            Logger.Log("Preluare facturi terminata.");

                            try
                            {
                                Logger.Log("Inainte de new ZipInvoiceInterpreter...");
                                // This separate try keeps an interpreter failure from being
                                // reported as a job failure. Rows inserted by the downloader stay
                                // stored either way.
                                var zipInterpreter = new ZipInvoiceInterpreter(settings, db);
                                Logger.Log("Dupa new ZipInvoiceInterpreter.");

                                Logger.Log("Inainte de ProcessAllAsync...");
                                await zipInterpreter.ProcessAllAsync();
                                Logger.Log("Dupa ProcessAllAsync.");
                            }
                            catch (Exception exZip)
                            {
                                Logger.Log("Eroare in zona ZipInterpreter / ProcessAllAsync: " + exZip);
                            }
                        }

                        // Logged after the using block, so it appears only when no exception
                        // escaped it.
                        Logger.Log("Conexiune Firebird inchisa.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Eroare in timpul rularii jobului: " + ex);
                    }
                }

                // 4) înainte de următorul ciclu, eliberăm explicit referința ca obiectul să poată fi prins de GC/dispose
                Logger.Log($"Astept {intervalMin} minute inainte de urmatoarea rulare...");

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(intervalMin));
                }
                catch
                {
                    // prindem eventuale OperationCanceledException/TaskCanceledException
                    // fără să ieșim definitiv din buclă
                }

                settings = null;
            }
        }
    }
}
