/*
 * Nested helper classes that run deferred work for the window. The timer classes check the
 * window's flags on each tick (kapandi, isVar and, for one, duzKutular) and count kalan down. They
 * then stop and dispose their own Timer and open a crop, area-selection or text-editor view. Two
 * work classes compute output size estimates or read a PDF, and they pass their results to the
 * window through pencere.Don. KutuSuzgeci supplies predicates that compare boxes with its oge and
 * sayfa fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        private sealed partial class KutuSuzgeci
        {
            /// <summary>
            /// The array is read as a pair, and the first non-null entry decides the match. At
            /// least one of g[0] and g[1] must be non-null, or reading .Oge throws.
            /// </summary>
            public bool AyniOgeMi(YerlesimKutusu[] g)
            {
                return (g[0] ?? g[1]).Oge == oge;
            }

            public bool SayfadaMi(YerlesimKutusu k)
            {
                return k.Sayfa == sayfa;
            }
        }

        /// <summary>
        /// Waits while the window is busy or has no flat boxes yet, then opens the crop view in
        /// "egik" mode on the first box. If kalan starts at 3, the first two ticks return with
        /// kalan at 2 and 1, and the third tick reaches 0 and stops the timer even if the window is
        /// still busy.
        /// </summary>
        private sealed class EgikKirpmaZamani
        {
            public Timer zaman;
            public int kalan;
            public TaramalarPenceresi pencere;

            public void Tik(object sender, EventArgs e)
            {
                // Because of short-circuiting, kalan is only decremented while the window is open
                // and still waiting.
                if (!pencere.kapandi && (pencere.isVar || pencere.duzKutular == null || pencere.duzKutular.Count == 0) && --kalan > 0)
                {
                    return;
                }
                zaman.Stop();
                zaman.Dispose();
                // The conditions are checked again because the countdown can run out while the
                // list is still empty; in that case nothing opens.
                if (pencere.kapandi || pencere.duzKutular == null || pencere.duzKutular.Count == 0)
                {
                    return;
                }
                // The selection is set before KirpmaAc so that the crop view has a box to work on.
                pencere.duzSecili = pencere.duzKutular[0];
                pencere.KirpmaAc("egik");
            }
        }
        /// <summary>
        /// Each instance binds one filter code to a click handler, so several controls can share
        /// FiltreSec with different codes.
        /// </summary>
        private sealed class FiltreSecici
        {
            public string kod;
            public TaramalarPenceresi pencere;

            public void Tikla(object sender, EventArgs e)
            {
                pencere.FiltreSec(kod);
            }
        }

        /// <summary>
        /// Waits until the window is no longer busy or kalan runs out, then opens the crop view and
        /// optionally applies a preview crop.
        /// </summary>
        private sealed class OnizlemeKirpmaZamani
        {
            public bool uygula;
            public bool yerinde;
            public Timer zaman;
            public int kalan;
            public TaramalarPenceresi pencere;
            public string kip;

            public void Tik(object sender, EventArgs e)
            {
                if (!pencere.kapandi && pencere.isVar && --kalan > 0)
                {
                    return;
                }
                zaman.Stop();
                zaman.Dispose();
                if (pencere.kapandi)
                {
                    return;
                }
                // KirpmaAcik is checked again after the open call, because the later steps need
                // the view to actually be open.
                if (!pencere.KirpmaAcik) pencere.KirpmaAc("kimlik");
                // The "kirpma-yeniden" mode only re-selects preview 0 and skips applying.
                if (kip == "kirpma-yeniden" && pencere.KirpmaAcik)
                {
                    pencere.goruntuleyici.Kirp.OnizlemeYenidenSec(0);
                    return;
                }
                if (!uygula || !pencere.KirpmaAcik) return;
                MakasPaneli p = pencere.goruntuleyici.Kirp;
                TaramaIcerigi ic = p.Icerik;
                // When set, the value is a comma-separated list of index:x:y entries. For example,
                // "0:120.5:80,1:64:64" clicks page 0 at (120.5, 80) and page 1 at (64, 64), parsed
                // with the invariant culture. Entries that do not split into exactly three parts
                // are skipped, and malformed numbers throw from int.Parse or float.Parse.
                string elKes = Environment.GetEnvironmentVariable("SELDETOR_ONIZLEME_KES");
                if (!string.IsNullOrEmpty(elKes))
                {
                    foreach (string par in elKes.Split(','))
                    {
                        string[] pp = par.Split(':');
                        if (pp.Length == 3)
                        {
                            p.OnizlemeTikla(int.Parse(pp[0]), new PointF(
                                float.Parse(pp[1], CultureInfo.InvariantCulture),
                                float.Parse(pp[2], CultureInfo.InvariantCulture)));
                        }
                    }
                    p.UygulaIste();
                    if (yerinde) pencere.OnizlemeYerinde();
                    return;
                }
                // Without the variable, each page is clicked at its centre; an 800×600 image gets
                // a click at (400, 300). Each image is decoded only to read its size, with
                // validation turned off.
                for (int i = 0; i < ic.Dosyalar.Count; i++)
                {
                    Size s;
                    using (MemoryStream ms = new MemoryStream(ic.Dosyalar[i]))
                    using (Image img = Image.FromStream(ms, false, false))
                    {
                        s = img.Size;
                    }
                    p.OnizlemeTikla(i, new PointF(s.Width / 2f, s.Height / 2f));
                }
                p.UygulaIste();
                if (yerinde) pencere.OnizlemeYerinde();
            }
        }
        private enum DuzIs { Yok, Tasi, Boyut, Dondur, Yazi }

        /// <summary>
        /// Opens the area-selection view once the window is idle or kalan runs out, unless the
        /// window has closed.
        /// </summary>
        private sealed class AlanSecZamani
        {
            public Timer zaman;
            public int kalan;
            public TaramalarPenceresi pencere;

            public void Tik(object sender, EventArgs e)
            {
                if (!pencere.kapandi && pencere.isVar && --kalan > 0)
                {
                    return;
                }
                zaman.Stop();
                zaman.Dispose();
                if (!pencere.kapandi) pencere.AlanSecAc();
            }
        }

        /// <summary>
        /// Polls until a record is selected and MdOlur allows it, then opens the text editor. If
        /// deneme starts at 0, the 51st tick stops the timer without opening anything.
        /// </summary>
        private sealed class MetinDuzenleyiciZamani
        {
            public Timer z;
            public int deneme;
            public TaramalarPenceresi pencere;

            public void Tik(object sender, EventArgs e)
            {
                if (pencere.kapandi || ++deneme > 50)
                {
                    z.Stop();
                    z.Dispose();
                    return;
                }
                if (pencere.liste.SeciliKayit == null) return;
                if (!pencere.MdOlur()) return;
                z.Stop();
                z.Dispose();
                pencere.MetinDuzenleyiciAc();
            }
        }
        /// <summary>
        /// Computes output size estimates for the given DPI values. The partial-result callback
        /// updates tahminBoyutlari under the same imza, so the resolution text refreshes while the
        /// work continues.
        /// </summary>
        private sealed class TahminIsi
        {
            public KopyaBaskisi b;
            public List<List<PdfYer>> yerler;
            public BaskiKatmani katman;
            public string baslik;
            public int[] dpiler;
            public TaramalarPenceresi pencere;
            public string imza;

            public void Calistir()
            {
                long[] sonuc = null;
                bool hata = false;
                try
                {
                    sonuc = KopyaCikti.Tahminler(b, yerler, baslik, katman,
                        dpiler,
                        delegate (Image g) { return pencere.TahminKopyasi(b, g); },
                        delegate (long[] kismi)
                        {
                            pencere.Don(delegate
                            {
                                pencere.tahminImza = imza;
                                pencere.tahminBoyutlari = kismi;
                                pencere.CozunurlukMetni();
                            }, delegate { });
                        });
                }
                catch (Exception) { hata = true; }
                // tahminCalisiyor is cleared on every path. A non-null final result replaces the
                // partial ones, and only an exception marks imza as failed in tahminHatali.
                pencere.Don(delegate
                {
                    pencere.tahminCalisiyor = false;
                    if (sonuc != null) { pencere.tahminImza = imza; pencere.tahminBoyutlari = sonuc; }
                    else if (hata) { pencere.tahminHatali = imza; }
                    pencere.CozunurlukMetni();
                }, delegate { });
            }
        }

        /// <summary>
        /// Reads a PDF file into JPEG page images and reports progress through ilerleme.
        /// </summary>
        private sealed class PdfOkumaIsi
        {
            public PdfIsi p;
            public Action<string, int, int> ilerleme;
            public TaramalarPenceresi pencere;
            public string yol;

            public void Calistir()
            {
                List<byte[]> sayfalar = null;
                string hata = null;
                string uyari = null;
                try
                {
                    // The size limit is checked from p.Bayt before the file is read into memory.
                    if (p.Bayt > PdfOkuyucu.DosyaEnCokBayt)
                    {
                        throw new IOException(p.Ad + " çok büyük");
                    }
                    byte[] bayt = File.ReadAllBytes(yol);
                    sayfalar = PdfOkuyucu.SayfalariJpeg(bayt, PdfOkuyucu.EnCokSayfa, PdfOkuyucu.UzunKenar,
                        delegate (int okunan, int toplam)
                        {
                            ilerleme(null, okunan, toplam);
                            // A callback with okunan at 0 is used to report the total page count
                            // to the window once.
                            if (okunan == 0) pencere.Don(delegate { pencere.PdfSayisiBelli(p, toplam); }, delegate { });
                        }, pencere.PdfVazgecildiMi, out uyari);
                    // A null page list turns the warning into the error, and the warning is
                    // cleared so that it is not also reported separately.
                    if (sayfalar == null) { hata = uyari ?? "PDF açılamadı."; uyari = null; }
                }
                catch (Exception ex)
                {
                    hata = "Dosya okunamadı: " + TaramalarPenceresi.KisaNeden(ex);
                }
                // The first delegate hands over the pages, error and warning. The second delegate
                // is the only fallback here that does anything, clearing pdfIsliyor.
                pencere.Don(delegate { pencere.PdfOkumaBitti(p, sayfalar, hata, uyari); },
                        delegate { pencere.pdfIsliyor = false; });
            }
        }
    }
}
