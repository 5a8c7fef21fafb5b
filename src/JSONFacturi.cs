/*
 * Message-list shapes whose properties all start with non-null values: an empty list and empty
 * strings. This means a directly constructed instance can be read without null checks.
 */
using System.Collections.Generic;

namespace EfacturaDownloadJob
{
    internal class JSONFacturi
    {
        public List<MesajFactura> mesaje { get; set; } = new List<MesajFactura>();
        public int index_pagina_curenta { get; set; }
        public int numar_total_pagini { get; set; }
    }

    internal class MesajFactura
    {
        public string tip { get; set; } = "";
        public string id_solicitare { get; set; } = "";
        public string id { get; set; } = "";
        public string cif { get; set; } = "";
        public string data_creare { get; set; } = "";
        public string detalii { get; set; } = "";
    }
}
