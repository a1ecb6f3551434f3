/*
 * One record of the scan history, with its counts, names, folder and print and PDF timestamps.
 */
using System;

namespace SeldeTor
{
    /// <summary>Tarama geçmişindeki bir kayıt.</summary>
    internal sealed class TaramaKaydi
    {
        public string Kimlik;

        public string Tur;

        public string Ad;

        public string Filtre;

        public DateTime Zaman;

        public int OgeSayisi;

        public int SayfaSayisi;

        public string Klasor;

        public string ListeAdi;

        public int DosyaSayisi;

        public bool IsaretlenecekVar;

        public YenidenCekYuzu YenidenYuz;

        public string VerilenAd;

        public DateTime YazdirmaZamani;

        public DateTime PdfZamani;

        public int YazdirmaNusha;

        /// <summary>
        /// DateTime.MinValue means never printed; PdfVar uses the same rule for PDF creation.
        /// </summary>
        public bool Yazdirildi
        {
            get { return YazdirmaZamani != DateTime.MinValue; }
        }

        public bool PdfVar
        {
            get { return PdfZamani != DateTime.MinValue; }
        }
    }
}
