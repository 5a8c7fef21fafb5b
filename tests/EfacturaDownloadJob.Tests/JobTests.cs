/*
 * Integration tests that drive the e-invoice download job against a real Firebird database and a
 * local HTTP service on port 18088. Each test writes settings.ini and settingsToken.ini into its
 * own temporary directory, loads them through Settings.Load and empties the import and partner
 * tables. It then runs FacturaDownloader and/or ZipInvoiceInterpreter and checks the rows and
 * files they produce.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EfacturaDownloadJob.Tests
{
    /// <summary>
    /// Ruleaza prin ./run.sh test: Firebird pe localhost:3050 cu baza efactura_test.fdb creata din src/schema.sql
    /// si stand-in-ul ANAF (stubs/anaf_stub.py) pe portul 18088, cu paginare de cate 2 mesaje.
    /// Testele din clasa ruleaza pe rand; fiecare goleste tabelele inainte.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const string Cif = "40123456";
        private const string TokenStub = "token-stub-efactura-2026";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a separate temporary
        /// directory, which also serves as path_salvare_zip for saved archives.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("efactura_test").FullName;

        /// <summary>
        /// The recursive delete removes any downloaded archives along with both ini files.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Both files use the [SendEfactura] section. The productie value is written raw so tests
        /// can check how Settings maps it.
        /// </summary>
        private Settings Load(string encodedToken, string productie = "0")
        {
            File.WriteAllText(Path.Combine(_dir, "settings.ini"),
                "[SendEfactura]\ncui=" + Cif + "\nproductie=" + productie + "\nip_db=localhost\nport_db=3050\n" +
                "path_db=/var/lib/firebird/3.0/data/efactura_test.fdb\nutilizator_db=SYSDBA\nparola_db=masterkey\n" +
                "url_anaf=http://127.0.0.1:18088/\npath_salvare_zip=" + _dir + "\n");
            File.WriteAllText(Path.Combine(_dir, "settingsToken.ini"), "[SendEfactura]\ntoken=" + encodedToken + "\n");
            return Settings.Load(Path.Combine(_dir, "settings.ini"), _dir);
        }

        /// <summary>
        /// Both tables are emptied so that row counts and partner ids reflect only the current
        /// test.
        /// </summary>
        private Db EmptyDb(Settings settings)
        {
            var db = new Db(settings);
            db.ExecNonQuery("DELETE FROM DOCUMENTE_IMPORT_EFACT");
            db.ExecNonQuery("DELETE FROM PARTENERI");
            return db;
        }

        /// <summary>
        /// Rows[0] throws when no row matches, so a missing document fails the test instead of
        /// yielding null.
        /// </summary>
        private static DataRow Row(Db db, string idSolicitare) =>
            db.GetTable("SELECT * FROM DOCUMENTE_IMPORT_EFACT WHERE ID_SOLICITARE = '" + idSolicitare + "'").Rows[0];

        [Fact]
        public void Settings_CitesteCheileSiDecodeazaTokenul()
        {
            // The token is written encoded with CryptoHelper.EncodeString, and Settings must
            // return the decoded plain value. A productie of "1" maps to "prod".
            var s = Load(CryptoHelper.EncodeString(TokenStub), "1");
            Assert.Equal("prod", s.Productie);
            Assert.Equal(Cif, s.Cif);
            Assert.Equal("http://127.0.0.1:18088/", s.UrlAnaf);
            Assert.Equal(_dir, s.PathSalvareZip);
            Assert.Equal(TokenStub, s.Token);

            // A token that is not valid base64 gives an empty token rather than an exception. A
            // productie of "2" maps to "test".
            s = Load("nu e base64!", "2");
            Assert.Equal("test", s.Productie);
            Assert.Equal("", s.Token);
        }

        [Fact]
        public async Task ListaMesaje_InsereazaDoarFacturilePrimite_OSinguraData()
        {
            // The service rejects this token, so the first run must insert nothing. The same db
            // connection is reused for the later runs.
            var refuzat = Load(CryptoHelper.EncodeString("token-refuzat"));
            using (var db = EmptyDb(refuzat))
            {
                await new FacturaDownloader(refuzat, db).RunAsync();
                Assert.Equal("0", db.ExecScalarString("SELECT COUNT(*) FROM DOCUMENTE_IMPORT_EFACT"));

                var settings = Load(CryptoHelper.EncodeString(TokenStub));
                // The second run checks that messages already recorded are not inserted again.
                // With pages of two messages, the four listed messages span two pages, so paging
                // must be followed.
                await new FacturaDownloader(settings, db).RunAsync();
                await new FacturaDownloader(settings, db).RunAsync();

                var ids = db.GetTable("SELECT ID_SOLICITARE FROM DOCUMENTE_IMPORT_EFACT ORDER BY ID_SOLICITARE")
                    .Rows.Cast<DataRow>().Select(r => (string)r["ID_SOLICITARE"]);
                // ORDER BY fixes the sequence, so the comparison checks both the content and the
                // order of the ids.
                Assert.Equal(new[] { "5001", "5002", "5003" }, ids); // 5004 e FACTURA TRIMISA
                var row = Row(db, "5002");
                Assert.Equal("3002", row["ID_ANAF"]);
                Assert.Equal(Cif, row["CIF"]);
                Assert.Equal("30333444", row["CIF_EMITENT"]);
            }
        }

        [Fact]
        public async Task ZipPrimite_SalvatSiInterpretat()
        {
            var settings = Load(CryptoHelper.EncodeString(TokenStub));
            using (var db = EmptyDb(settings))
            {
                await new FacturaDownloader(settings, db).RunAsync();
                // The interpreter runs after the downloader because it works on the rows the
                // downloader inserted.
                await new ZipInvoiceInterpreter(settings, db).ProcessAllAsync();

                foreach (DataRow r in db.GetTable("SELECT DATA, PATH FROM DOCUMENTE_IMPORT_EFACT").Rows)
                {
                    var data = (DateTime)r["DATA"];
                    // Each archive is expected under primite/year/month, taken from the row's DATA
                    // column. PATH holds only the file name inside that folder.
                    Assert.True(File.Exists(Path.Combine(_dir, "primite", data.ToString("yyyy"), data.ToString("MM"), (string)r["PATH"])));
                }

                var alfa = Row(db, "5001");
                Assert.Equal("ALFA DISTRIBUTIE SRL", alfa["PARTENER"]);
                Assert.Equal("ALF-101", alfa["NUMAR_DOCUMENT"]);
                Assert.Equal(1190.00m, alfa["VALOARE"]);
                Assert.Equal(new DateTime(2026, 11, 2), alfa["DATA_DOC"]);
                Assert.Equal(new DateTime(2026, 12, 2), alfa["DATA_SCADENT"]);
                Assert.Equal("SECTOR1", alfa["ORAS"]);
                Assert.Equal("BUCURESTI", alfa["JUDET_FURNIZOR"]);
                Assert.Equal("Banca Transilvania", alfa["BANCA_FURNIZOR"]);
                Assert.Equal("RO31BTRL0123456789012345", alfa["CONT_FURNIZOR"]);

                var beta = Row(db, "5002");
                Assert.Equal("CLUJ", beta["JUDET_FURNIZOR"]);
                // An invalid IBAN is stored as an empty string, not as NULL.
                Assert.Equal("", beta["CONT_FURNIZOR"]); // IBAN invalid
                // When the invoice has no due date, DATA_SCADENT falls back to the issue date.
                Assert.Equal(new DateTime(2026, 11, 5), beta["DATA_SCADENT"]); // fara DueDate: data emiterii

                // Documents 5001 and 5003 share a supplier and therefore one partner row. 5002
                // gets its own partner, which makes two partners in total.
                Assert.Equal(alfa["ID_PARTENER"], Row(db, "5003")["ID_PARTENER"]);
                Assert.NotEqual(alfa["ID_PARTENER"], beta["ID_PARTENER"]);
                Assert.Equal("2", db.ExecScalarString("SELECT COUNT(*) FROM PARTENERI"));
                Assert.Equal("ALFA DISTRIBUTIE SRL", db.ExecScalarString(
                    "SELECT NUME FROM PARTENERI WHERE ID_PARTENER = " + alfa["ID_PARTENER"]));
            }
        }

        [Fact]
        public async Task ZipPrimite_RaspunsFaraZip_MarcatCorupt()
        {
            var settings = Load(CryptoHelper.EncodeString(TokenStub));
            using (var db = EmptyDb(settings))
            {
                // The row is inserted by hand with an id the service answers without a ZIP
                // archive, so no downloader run is needed.
                db.ExecNonQuery("INSERT INTO DOCUMENTE_IMPORT_EFACT (DATA, ID_SOLICITARE, ID_ANAF, CIF, CIF_EMITENT) " +
                                "VALUES (CURRENT_DATE, '9999', '9999', '" + Cif + "', '30111222')");
                await new ZipInvoiceInterpreter(settings, db).ProcessAllAsync();

                Assert.Equal("Fisier ZIP corupt sau invalid", Row(db, "9999")["MESAJ"]);
                // PATH stays NULL, so the row counts as not yet interpreted and is picked up again
                // on the next run.
                Assert.Equal(DBNull.Value, Row(db, "9999")["PATH"]); // neinterpretat: reluat la rularea urmatoare
            }
        }
    }
}
