using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SeldeTor
{
    /// <summary>Şablondaki bir yüzün yerleşimi.</summary>
    internal sealed class SablonYuzu
    {
        public int Oge;
        public string Yuz;
        public int Sayfa;
        public double X;
        public double Y;
        public double Olcek;
        public double Aci;
    }

    /// <summary>Şablondaki bir yuva.</summary>
    internal sealed class SablonYuvasi
    {
        public string Tur;
        public bool Arka;
        public double[] KartBoyut;
        public string BelgeBoyut;
    }

    /// <summary>Kitaplik şablonu: içerdiği listeler ve sayfa çizimi.</summary>
    internal sealed class KitaplikSablonu
    {
        public long Id;
        public string Ad;
        /// <summary>
        /// Starts as an empty list rather than null, so ids can be added without a null check
        /// first.
        /// </summary>
        public List<long> Listeler = new List<long>();
        /// <summary>Şablon tam kuruldu mu.</summary>
        public bool Hazir;
        /// <summary>Herkese açık mı.</summary>
        public bool HerkeseAcik;
        /// <summary>Sayfa/panel çizimi.</summary>
        public Sablon Sablon;
        /// <summary>Kaydın güncelleme tarihi.</summary>
        public DateTime Guncelleme = DateTime.MinValue;
    }
}
