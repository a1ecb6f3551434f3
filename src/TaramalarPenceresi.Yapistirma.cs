/*
 * Removes and reorders pages in the layout editor, and copies and pastes boxes between scan
 * records through a SayfaPanosu. Page edits take a signature with DuzImza before changing
 * duzKutular and the page count, then hand it to DuzBitir with the step label in duzAdimAdi. A
 * paste stores a BekleyenYerlesim holding the first new item index, a target position and the
 * current box positions, then starts the add. When the record's model is rebuilt,
 * SayfaPanosuModelKuruldu either starts a deferred paste or applies that pending layout. Copy and
 * CanliYerler both build their box keys with Anahtar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        static string Anahtar(int oge, int sayfa, string yuz)
        {
            // Invariant culture keeps the key the same under any locale, and a null face becomes
            // empty. For example, Anahtar(2, -1, null) gives "2|-1|".
            return oge.ToString(CultureInfo.InvariantCulture) + "|" + sayfa.ToString(CultureInfo.InvariantCulture) + "|" + (yuz ?? "");
        }

        void DuzSayfalariKaldir(List<int> sayfalar, string adim)
        {
            if (!DuzenlemeOlur() || sayfalar == null || sayfalar.Count == 0)
            {
                return;
            }
            // The signature is taken after pending work is finished and before any change, so
            // DuzBitir can compare against the state before removal.
            DuzOkBitir();
            string imza = DuzImza();
            var gidecek = new List<int>(sayfalar);
            gidecek.Sort();
            // Pages are removed from highest to lowest, so each deletion leaves lower indices
            // still to be processed untouched. For {1,3}, page 3 goes first; removing 1 first
            // would turn old page 3 into page 2.
            gidecek.Reverse(); // sondan başa
            bool cikarilanVar = false;
            foreach (int s in gidecek)
            {
                if (s < 0 || s >= duzSayfaSayisi) continue;
                // Bu sayfadaki her öğe önce çıkarılır, sonra sayfa silinir.
                foreach (SigdirOge o in DuzSayfaOgeleri(s))
                {
                    int oNo = DuzOgeNo(o);
                    // All boxes of the item are collected, including boxes on other pages, so the
                    // whole item leaves the layout.
                    var eski = duzKutular.FindAll(x => ReferenceEquals(x.Oge, o));
                    var kopya = DuzKutuKopyasi(eski);
                    foreach (YerlesimKutusu x in kopya)
                    {
                        // The saved copy is renumbered for after the deletion: boxes on the
                        // removed page get -1, and later pages move down by one.
                        if (x.Sayfa == s) x.Sayfa = -1;
                        else if (x.Sayfa > s) x.Sayfa--;
                    }
                    duzCikanKutular[o] = kopya;
                    duzKutular.RemoveAll(x => ReferenceEquals(x.Oge, o));
                    duzOgeler.Remove(o);
                    duzBaski.Cikarilan.Add(o);
                    DuzCikarilanYaz(oNo, true);
                    cikarilanVar = true;
                }
                // The page is deleted only after its items are taken out.
                YerlesimHesap.SayfaSil(duzKutular, ref duzSayfaSayisi, s);
            }
            // Selection and hover are cleared because they may point at removed items or text.
            duzSecili = null; duzUzerinde = null; duzYazi = -1; duzUzerindeYazi = -1;
            // After the descending sort, the last entry is the lowest removed page, and the view
            // moves there, clamped to the remaining pages. Removing {2,5} from 7 pages leaves 5
            // pages, and the current page becomes 2. If every page is removed, Min gives -1 and
            // Max raises it to 0.
            duzSayfa = Math.Max(0, Math.Min(gidecek[gidecek.Count - 1], duzSayfaSayisi - 1));
            duzAdimAdi = adim;
            DuzSayfalariYenile();
            DuzBitir(imza);
            if (cikarilanVar) DuzCikarilanSatirlari();
            goruntuleyici.SayfaSeciminiTemizle();
            goruntuleyici.SayfayaGit(duzSayfa);
            DuzBelgeDenetle();
        }

        void DuzSayfalarTasi(List<int> secili, int yer)
        {
            if (!DuzenlemeOlur() || secili == null || secili.Count == 0)
            {
                return;
            }
            DuzOkBitir();
            string imza = DuzImza();
            int[] yeniSira = YerlesimHesap.YeniSira(duzSayfaSayisi, secili, yer);
            int[] eskiKonum = new int[duzSayfaSayisi];
            for (int i = 0; i < yeniSira.Length && i < eskiKonum.Length; i++)
            {
                // This inverts the order: yeniSira maps a new position to an old page, and
                // eskiKonum maps an old page to its new position. For example, if yeniSira is
                // {1,2,0}, eskiKonum becomes {2,0,1}.
                if (yeniSira[i] >= 0 && yeniSira[i] < eskiKonum.Length) eskiKonum[yeniSira[i]] = i;
            }
            YerlesimHesap.SayfalariTasi(duzKutular, duzSayfaSayisi, secili, yer);
            // The current page follows its content to the new position.
            if (duzSayfa >= 0 && duzSayfa < eskiKonum.Length) duzSayfa = eskiKonum[duzSayfa];
            duzAdimAdi = "sayfa sırası";
            DuzBitir(imza);
            // Kaynaktaki seçim de yeni yerleşimin AYNI SAYFALARINI göstermeli.
            var yenSecili = new List<int>();
            foreach (int s in secili) if (s >= 0 && s < eskiKonum.Length) yenSecili.Add(eskiKonum[s]);
            yenSecili.Sort();
            goruntuleyici.SayfaSeciminiAyarla(yenSecili);
            if (yenSecili.Count > 0) goruntuleyici.SayfayaGit(yenSecili[0]);
        }

        // Kopyalanan kutulardan pano içeriği kurulur; her kutu için kaynak öğe ve sayfa sırasından bir anahtar tutulur.
        SayfaPanosu PanoTamamla(TaramaKaydi k, List<YerlesimKutusu> kutular, List<int> sayfalar, bool oge)
        {
            // Sorting by page, then Y, then X puts boxes in reading order, so source items are
            // numbered in the order they first appear.
            var siralanmis = new List<YerlesimKutusu>(kutular);
            siralanmis.Sort(delegate(YerlesimKutusu a, YerlesimKutusu b)
            {
                int c = a.Sayfa.CompareTo(b.Sayfa);
                if (c == 0) c = a.Y.CompareTo(b.Y);
                if (c == 0) c = a.X.CompareTo(b.X);
                return c;
            });
            var kaynaklar = new List<int>();
            var sayfaNolari = new Dictionary<int, List<int>>();
            foreach (YerlesimKutusu x in siralanmis)
            {
                SigdirOge o = x.Oge;
                if (o == null || o.KayitOgesi < 0) continue;
                if (!kaynaklar.Contains(o.KayitOgesi)) kaynaklar.Add(o.KayitOgesi);
                // Belgenin hangi sayfaları panoda kaldı? Orijinal sayfa numarası tutulur.
                if (o.Tur != "belge" || o.KayitSayfasi < 0) continue;
                List<int> nos;
                if (!sayfaNolari.TryGetValue(o.KayitOgesi, out nos)) { nos = new List<int>(); sayfaNolari[o.KayitOgesi] = nos; }
                if (!nos.Contains(o.KayitSayfasi)) nos.Add(o.KayitSayfasi);
            }
            // If no box has a source item, a warning is shown and nothing is copied.
            if (kaynaklar.Count == 0)
            {
                Durum(PanoBosMetni, Tasarim.WA);
                return null;
            }
            var ogeParcaListesi = new List<OgeParcasi>();
            foreach (int kaynak in kaynaklar)
            {
                var p = new OgeParcasi();
                p.KayitOgesi = kaynak;
                List<int> nos;
                // Document items carry their sorted original page numbers; other items leave
                // Sayfalar unset.
                if (sayfaNolari.TryGetValue(kaynak, out nos)) { nos.Sort(); p.Sayfalar = nos; }
                ogeParcaListesi.Add(p);
            }
            PanoOgeleri veri;
            // A storage failure is reported in the status line and the copy returns null.
            try { veri = TaramaDeposu.OgeleriAl(k.Klasor, ogeParcaListesi); }
            catch (Exception x) { Durum("Kopyalanamadı: " + KisaNeden(x), Tasarim.ER); return null; }
            var p2 = new SayfaPanosu();
            p2.Belirtec = Guid.NewGuid().ToString("N");
            p2.KaynakKimlik = k.Kimlik;
            p2.KaynakAd = GorunenAd(k);
            p2.Veri = veri;
            // Kutular keeps the caller's list in its original order; the sorted copy is used only
            // for numbering.
            p2.Kutular = kutular;
            p2.Sayfalar = sayfalar;
            p2.Oge = oge;
            var ogeler = new List<SigdirOge>();
            var kaynakSayfalar = new List<int>();
            foreach (YerlesimKutusu x2 in kutular)
            {
                if (x2.Oge != null && !ogeler.Contains(x2.Oge)) ogeler.Add(x2.Oge);
                if (!kaynakSayfalar.Contains(x2.Sayfa)) kaynakSayfalar.Add(x2.Sayfa);
            }
            p2.OgeSayisi = ogeler.Count;
            // Adet is the number of explicitly copied pages if given, otherwise the number of
            // distinct box pages, with a minimum of 1.
            p2.Adet = sayfalar != null ? sayfalar.Count : Math.Max(1, kaynakSayfalar.Count);
            foreach (YerlesimKutusu x2 in kutular)
            {
                SigdirOge o = x2.Oge;
                if (o == null || o.KayitOgesi < 0) continue;
                int sayfaNo = -1;
                // The page part of the key is the position within that source's sorted page list,
                // not the original number. If pages 4 and 7 were copied, a box from page 7 gets 1.
                if (o.Tur == "belge" && sayfaNolari.TryGetValue(o.KayitOgesi, out var no)) sayfaNo = no.IndexOf(o.KayitSayfasi);
                // The item part of the key is the source's index in first-appearance order, giving
                // keys such as "0|1|" for a null face.
                p2.Anahtar[x2] = Anahtar(kaynaklar.IndexOf(o.KayitOgesi), sayfaNo, x2.Yuz);
            }
            return p2;
        }

        void PanoyuKayda(SayfaPanosu p, int konum)
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (p == null || !EklenebilirMi())
            {
                return;
            }
            // Records that still have areas to mark refuse the paste.
            if (k.IsaretlenecekVar)
            {
                Durum(PanoAlanSecMetni, Tasarim.WA);
                return;
            }
            TaramaIcerigi ic = sonIc;
            // The pending layout is prepared only in edit mode with loaded content. IlkOge is the
            // item count before the paste, so the new items start at that index.
            if (DuzenlemeOlur() && ic != null && ic.Ogeler != null)
            {
                var b = new BekleyenYerlesim();
                b.Kimlik = k.Kimlik;
                b.Kip = "yapistir";
                b.IlkOge = ic.Ogeler.Count;
                b.Pano = p;
                // int.MaxValue is kept as it is. A negative position is replaced by
                // YapistirmaYeri, and any other value is converted to a position that skips empty
                // pages.
                b.Konum = konum == int.MaxValue ? int.MaxValue : SikiKonum(konum < 0 ? YapistirmaYeri() : konum);
                b.EskiYerler = CanliYerler();
                bekleyenYerlesim = b;
            }
            IcerikAdimi("yapıştırma", k);
            string klasor = k.Klasor;
            PanoOgeleri veri = p.Veri;
            // The add delegate captures only the folder and the clipboard data, not the record or
            // clipboard object.
            EkleCalistir(k, SayfaSayiMetni(p.Adet), new Func<TaramaIcerigi>(() => TaramaDeposu.PanodanEkle(klasor, veri)), null);
        }

        // Düzenleme yerindeki kutuların şu anki yerleri: sayfa (boş sayfalar sayılmadan), X, Y, ölçek, açı.
        Dictionary<string, double[]> CanliYerler()
        {
            var yerler = new Dictionary<string, double[]>();
            if (duzKutular == null) return yerler;
            foreach (YerlesimKutusu x in duzKutular)
            {
                if (x.Oge == null || x.Oge.KayitOgesi < 0) continue;
                // Non-document items use page -1 in their key, so all their boxes with the same
                // face share one key.
                string anahtar = Anahtar(x.Oge.KayitOgesi, x.Oge.Tur == "belge" ? x.Oge.KayitSayfasi : -1, x.Yuz);
                // Only the first box for a key is kept. The array holds compact page, X, Y, scale
                // and angle, in that order.
                if (!yerler.ContainsKey(anahtar))
                {
                    yerler[anahtar] = new double[] { SikiKonum(x.Sayfa), x.X, x.Y, x.Olcek, x.Aci };
                }
            }
            return yerler;
        }

        // Panodan yapıştırma yeri: seçili son sayfadan (yoksa geçerli sayfadan) sonra; o sayfa boşsa sayfanın kendisi.
        int YapistirmaYeri()
        {
            if (duzKutular == null || duzKutular.Count == 0) return 0;
            var secili = IsSayfalari();
            // The last entry of the selected pages is used; with no selection, the viewer's
            // current page is used.
            int s = secili.Count > 0 ? secili[secili.Count - 1] : goruntuleyici.GecerliSayfa;
            if (s < 0) s = 0;
            if (YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi).Contains(s)) return s; // boş sayfaya
            return s + 1;
        }

        // Boş sayfalar sayılmadan konum.
        int SikiKonum(int konum)
        {
            if (duzKutular == null) return Math.Max(0, konum);
            int geri = 0;
            // Each empty page before the position is subtracted. With empty pages {1,3}, position
            // 4 becomes 2.
            foreach (int s in YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi)) if (s < konum) geri++;
            return Math.Max(0, konum - geri);
        }

        void BelgeYeriHazirla(TaramaKaydi k, string yer)
        {
            TaramaIcerigi ic = sonIc;
            if (k == null || (yer != "bu" && yer != "yeni")) return;
            if (!DuzenlemeOlur() || ic == null || ic.Ogeler == null) return;
            int sayfa = goruntuleyici.GecerliSayfa;
            if (sayfa < 0) sayfa = 0;
            // An empty layout, or an empty current page, always places the document in "yeni" mode
            // on that page. Otherwise "bu" uses the current page and "yeni" uses the next one.
            bool bos = duzKutular.Count == 0 || YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi).Contains(sayfa);
            var b = new BekleyenYerlesim();
            b.Kimlik = k.Kimlik;
            b.IlkOge = ic.Ogeler.Count;
            if (bos)
            {
                b.Kip = "yeni";
                b.Konum = SikiKonum(sayfa);
            }
            else if (yer == "bu") { b.Kip = "bu"; b.Konum = SikiKonum(sayfa); }
            else { b.Kip = "yeni"; b.Konum = SikiKonum(sayfa + 1); }
            b.EskiYerler = CanliYerler();
            bekleyenYerlesim = b;
        }

        void BekleyenYerlesimBirak(TaramaKaydi k)
        {
            // The pending layout is dropped only when it belongs to this record.
            if (bekleyenYerlesim != null && k != null && bekleyenYerlesim.Kimlik == k.Kimlik)
            {
                bekleyenYerlesim = null;
            }
        }

        void SayfaPanosuModelKuruldu(TaramaKaydi k)
        {
            // Switching to another record clears the page selection.
            if (k != null && k.Kimlik != seritKimlik)
            {
                seritKimlik = k.Kimlik;
                goruntuleyici.SayfaSeciminiTemizle();
            }
            if (bekleyenHedef != null)
            {
                // A deferred paste runs only for the target record and only once no pending layout
                // remains. BeginInvoke delays it until the current call has returned, and the
                // kapandi check skips it if the form has closed.
                if (k != null && k.Kimlik == bekleyenHedef && bekleyenYerlesim == null)
                {
                    SayfaPanosu p = bekleyenHedefPano;
                    bekleyenHedef = null; bekleyenHedefPano = null;
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        if (kapandi) return;
                        PanoyuKayda(p, int.MaxValue);
                    });
                    return;
                }
                // A rebuild for any other record discards the deferred paste target.
                if (k == null || k.Kimlik != bekleyenHedef) { bekleyenHedef = null; bekleyenHedefPano = null; }
            }
            BekleyenYerlesimUygula(k);
        }
    }
}
