/*
 * Six string properties, with the same names as AnafFacturaMesaj, all defaulting to null.
 */
namespace EfacturaDownloadJob
{
    public class JSONFacturiMesaj
    {
        public string data_creare { get; set; }
        public string cif { get; set; }
        public string detalii { get; set; }
        public string id_solicitare { get; set; }
        public string tip { get; set; }
        public string id { get; set; }
    }
}
