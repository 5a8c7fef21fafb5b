/*
 * Data shapes for the paged message-list JSON that FacturaDownloader.RunAsync deserializes with
 * Newtonsoft, which binds by these property names.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace EfacturaDownloadJob
{
    public class AnafFacturaMesaj
    {
        public string data_creare { get; set; }
        public string cif { get; set; }
        public string detalii { get; set; }
        public string id_solicitare { get; set; }
        public string tip { get; set; }
        public string id { get; set; }
    }

    public class AnafFacturaListaResponse
    {
        public string serial { get; set; }
        public string cui { get; set; }
        public string titlu { get; set; }
        public string refresh_token { get; set; }
        public int numar_inregistrari_in_pagina { get; set; }
        public int numar_total_inregistrari_per_pagina { get; set; }
        public int numar_total_inregistrari { get; set; }
        public int numar_total_pagini { get; set; }
        /// <summary>
        /// RunAsync asks next for this value plus one and keeps paging while that stays at or below
        /// numar_total_pagini.
        /// </summary>
        public int index_pagina_curenta { get; set; }
        /// <summary>
        /// Left null when the field is absent, and RunAsync then stops paging.
        /// </summary>
        public System.Collections.Generic.List<AnafFacturaMesaj> mesaje { get; set; }        
        
    }
}
