/*
 * Holds a cropping draft: one size per page, one list of crop frames per page, and an optional
 * list of integer arrays; each frame stores corner points, a rotation value and source indices.
 * Kopya on both classes builds deep copies by cloning arrays and frame objects, so a copy can be
 * edited without changing the original, and Sayi totals frames over all pages.
 */
using System;
using System.Collections.Generic;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Security;
using System.Security.Principal;

namespace SeldeTor
{
    internal sealed class KirpmaCercevesi
    {
        public int No;
        public string Tur;
        public bool Egik;
        public PointF[] P;
        public int Dondur;
        public KirpmaCercevesi Kopya()
        {
            return new KirpmaCercevesi
            {
                No = this.No,
                Tur = this.Tur,
                Egik = this.Egik,
                Dondur = this.Dondur,
                KaynakOge = this.KaynakOge,
                KaynakSayfa = this.KaynakSayfa,
                P = this.P != null ? (PointF[])this.P.Clone() : null
            };
        }
        /// <summary>
        /// Both start at -1 unless assigned, and Kopya carries them over unchanged.
        /// </summary>
        public int KaynakOge = -1;
        public int KaynakSayfa = -1;
    }
    internal sealed class KirpmaTaslagi
    {
        public System.Drawing.Size[] Boylar;
        public List<KirpmaCercevesi>[] Cerceveler;
        public List<int[]> Yuklenen;
        public KirpmaTaslagi Kopya()
        {
            var k = new KirpmaTaslagi();
            // Boylar and Cerceveler must be non-null here, unlike Yuklenen, which stays null in
            // the copy when the source has none.
            k.Boylar = (System.Drawing.Size[])this.Boylar.Clone();
            if (this.Yuklenen != null)
            {
                k.Yuklenen = new List<int[]>();
                foreach (var yuklenen in this.Yuklenen)
                    k.Yuklenen.Add((int[])yuklenen.Clone());
            }
            k.Cerceveler = new List<KirpmaCercevesi>[this.Cerceveler.Length];
            for (int i = 0; i < this.Cerceveler.Length; i++)
            {
                // Capacity is preset to the source count, and each frame goes through its own
                // Kopya so the two drafts share no frame objects.
                k.Cerceveler[i] = new List<KirpmaCercevesi>(this.Cerceveler[i].Count);
                foreach (var c in this.Cerceveler[i])
                    k.Cerceveler[i].Add(c.Kopya());
            }
            return k;
        }
        // Tum sayfalardaki toplam cerceve sayisi
        public int Sayi
        {
            get
            {
                int t = 0;
                // Example: pages holding 2, 0 and 3 frames give 5.
                foreach (var l in this.Cerceveler)
                    t += l.Count;
                return t;
            }
        }
    }
}
