/*
 * Applies a stored pending layout to the layout boxes of a record once that record's new items
 * have loaded, then handles page drag-and-drop and the tab strip. Paste and drop paths fill in
 * bekleyenYerlesim, or create a new record in the background. BekleyenYerlesimUygula later finds
 * that state, places the new boxes, rebuilds the page list and selection, and reports the result.
 * Drag-and-drop passes only a token through the data object, while the full SayfaPanosu stays in
 * surukPanosu until the drop is handled. The tab helpers keep the shared SekmeHesap.Depo and the
 * list selection in step, so opening, cycling or closing tabs always lands on a record the list
 * can show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeldeTor
{
    sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>Bekleyen yerleşimi, kayıt yüklenince yeni gelen kutulara uygular.</summary>
        void BekleyenYerlesimUygula(TaramaKaydi k)
        {
            // Nothing runs unless a pending layout exists, it belongs to this record's Kimlik and
            // the flat box list is loaded.
            BekleyenYerlesim bekleyen = bekleyenYerlesim;
            if (bekleyen == null || k == null || bekleyen.Kimlik != k.Kimlik || duzKutular == null)
                return;

            // New boxes are those whose item index is at or past IlkOge, the first item the
            // pending operation added.
            var yeni = duzKutular.FindAll(x => x.Oge != null
                && x.Oge.KayitOgesi >= bekleyen.IlkOge);
            // If the new items have not arrived yet, the pending layout is kept so a later load
            // can apply it.
            if (yeni.Count == 0)
                return;
            // Cleared before any placement so the same layout is never applied twice.
            bekleyenYerlesim = null;

            var eskiler = duzKutular.FindAll(x => !yeni.Contains(x));
            // Old boxes get back their saved page and geometry; the key includes the page only for
            // "belge" items and uses -1 otherwise, plus the face.
            if (bekleyen.EskiYerler != null)
                foreach (YerlesimKutusu kutu in eskiler)
                {
                    if (kutu.Oge == null)
                        continue;
                    double[] y;
                    if (bekleyen.EskiYerler.TryGetValue(
                            Anahtar(kutu.Oge.KayitOgesi,
                                kutu.Oge.Tur == "belge" ? kutu.Oge.KayitSayfasi : -1, kutu.Yuz),
                            out y))
                    {
                        // The saved array is ordered page, X, Y, scale, angle.
                        kutu.Sayfa = (int)y[0];
                        kutu.X = y[1];
                        kutu.Y = y[2];
                        kutu.Olcek = y[3];
                        kutu.Aci = y[4];
                    }
                }

            // sayfa becomes the page count used by the old boxes: a box on page 4 makes it at
            // least 5.
            int sayfa = 0;
            int ilkHedef = int.MaxValue;
            int sonHedef = 0;
            foreach (YerlesimKutusu kutu in eskiler)
                sayfa = Math.Max(sayfa, kutu.Sayfa + 1);
            // ilkHedef and sonHedef span the pages of the new boxes; yeni is non-empty here, so
            // ilkHedef is always set.
            foreach (YerlesimKutusu kutu in yeni)
            {
                ilkHedef = Math.Min(ilkHedef, kutu.Sayfa);
                sonHedef = Math.Max(sonHedef, kutu.Sayfa);
            }
            // The insert position is clamped to 0..sayfa, so konum may equal sayfa, which means
            // appending after the last page.
            int konum = Math.Max(0, Math.Min(bekleyen.Konum, sayfa));
            int eklenenSayfa;
            bool yerKalmadi = false;
            bool ciftBolundu = false;
            bool sayfaAcildi = false;

            // Page paste: every distinct source page in the clipboard becomes one new page, in
            // ascending source order.
            if (bekleyen.Kip == "yapistir" && bekleyen.Pano != null)
            {
                var kaynakSayfalar = new List<int>();
                foreach (YerlesimKutusu kutu in bekleyen.Pano.Kutular)
                    if (!kaynakSayfalar.Contains(kutu.Sayfa))
                        kaynakSayfalar.Add(kutu.Sayfa);
                kaynakSayfalar.Sort();
                // An empty clipboard still opens one page.
                int toplamSayfa = Math.Max(1, kaynakSayfalar.Count);
                // Old boxes at or after konum are pushed back by toplamSayfa pages, and sayfa
                // grows to match.
                YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum, toplamSayfa);

                var once = new Dictionary<string, YerlesimKutusu>();
                // Only the first box seen for each clipboard key is kept as the source for that
                // key.
                foreach (KeyValuePair<YerlesimKutusu, string> kutu in bekleyen.Pano.Anahtar)
                    if (!once.ContainsKey(kutu.Value))
                        once[kutu.Value] = kutu.Key;

                var secilemeyen = new List<YerlesimKutusu>();
                foreach (YerlesimKutusu kutu in yeni)
                {
                    // New box keys use the item index relative to IlkOge: with IlkOge 5, item 7
                    // matches clipboard item 2.
                    string anahtar = Anahtar(kutu.Oge.KayitOgesi - bekleyen.IlkOge,
                        kutu.Oge.Tur == "belge" ? kutu.Oge.KayitSayfasi : -1, kutu.Yuz);
                    YerlesimKutusu kaynak;
                    if (!once.TryGetValue(anahtar, out kaynak))
                    {
                        secilemeyen.Add(kutu);
                        continue;
                    }
                    // Source pages {3, 7} map to konum and konum+1; a box from page 7 goes to
                    // konum+1.
                    kutu.Sayfa = konum + Math.Max(0, kaynakSayfalar.IndexOf(kaynak.Sayfa));
                    kutu.X = kaynak.X;
                    kutu.Y = kaynak.Y;
                    kutu.Olcek = kaynak.Olcek;
                    kutu.Aci = kaynak.Aci;
                }

                // Boxes with no clipboard match keep their relative page spread and go on extra
                // pages after the pasted block: pages 4..6 become three pages starting at
                // konum+toplamSayfa.
                if (secilemeyen.Count > 0)
                {
                    int secilemeyenIlk = int.MaxValue;
                    int secilemeyenSon = 0;
                    foreach (YerlesimKutusu kutu in secilemeyen)
                    {
                        secilemeyenIlk = Math.Min(secilemeyenIlk, kutu.Sayfa);
                        secilemeyenSon = Math.Max(secilemeyenSon, kutu.Sayfa);
                    }
                    int secilemeyenSayfa = secilemeyenSon - secilemeyenIlk + 1;
                    YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum + toplamSayfa, secilemeyenSayfa);
                    foreach (YerlesimKutusu kutu in secilemeyen)
                        kutu.Sayfa = konum + toplamSayfa + (kutu.Sayfa - secilemeyenIlk);
                    toplamSayfa += secilemeyenSayfa;
                }
                eklenenSayfa = toplamSayfa;
            }
            else if (bekleyen.Kip == "oge" && bekleyen.Pano != null)
            {
                // Item paste goes onto an existing page unless a new page is asked for or the
                // layout is empty.
                bool yeniSayfa = bekleyen.YeniSayfa || sayfa == 0;
                // When inserting a new page the limit is sayfa; otherwise konum must name an
                // existing page, so the limit is sayfa-1.
                konum = yeniSayfa
                    ? Math.Max(0, Math.Min(bekleyen.Konum, sayfa))
                    : Math.Max(0, Math.Min(bekleyen.Konum, sayfa - 1));
                if (yeniSayfa)
                    YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum, 1);
                var once = new Dictionary<string, YerlesimKutusu>();
                foreach (KeyValuePair<YerlesimKutusu, string> kutu in bekleyen.Pano.Anahtar)
                    if (!once.ContainsKey(kutu.Value))
                        once[kutu.Value] = kutu.Key;

                // yerlesik holds every box already occupying space and grows as each new box is
                // placed.
                var yerlesik = new List<YerlesimKutusu>(eskiler);
                var secilemeyenSayfa = new List<YerlesimKutusu>();
                var ogeler = new List<SigdirOge>();
                foreach (YerlesimKutusu kutu in yeni)
                    if (kutu.Oge != null && !ogeler.Contains(kutu.Oge))
                        ogeler.Add(kutu.Oge);
                // Boxes are handled one item at a time so that all of an item's faces land
                // together or move together.
                foreach (SigdirOge oge in ogeler)
                {
                    List<YerlesimKutusu> kutular = yeni.FindAll(x => x.Oge == oge);
                    YerlesimKutusu on = kutular.Find(x => x.Yuz == "on");
                    YerlesimKutusu arka = kutular.Find(x => x.Yuz == "arka");
                    // An item with exactly one unrotated front and back face is placed as a pair.
                    if (kutular.Count == 2 && on != null && arka != null
                        && on.Aci == 0 && arka.Aci == 0)
                    {
                        foreach (YerlesimKutusu kutu in kutular)
                        {
                            // Pair lookup always uses page -1 in the key, and only position and
                            // scale are copied from the source.
                            string cizimAnahtari = Anahtar(kutu.Oge.KayitOgesi - bekleyen.IlkOge,
                                -1, kutu.Yuz);
                            YerlesimKutusu kaynak;
                            if (once.TryGetValue(cizimAnahtari, out kaynak))
                            {
                                kutu.X = kaynak.X;
                                kutu.Y = kaynak.Y;
                                kutu.Olcek = kaynak.Olcek;
                            }
                        }
                        // If the pair fits on konum it counts as occupied; otherwise both faces
                        // wait for the overflow page.
                        if (YerlesimHesap.CiftYerBul(yerlesik, on, arka, konum))
                        {
                            yerlesik.Add(on);
                            yerlesik.Add(arka);
                        }
                        else
                        {
                            secilemeyenSayfa.Add(on);
                            secilemeyenSayfa.Add(arka);
                        }
                        continue;
                    }

                    // Tracks this item's boxes placed so far, so they can be withdrawn if a later
                    // face does not fit.
                    List<YerlesimKutusu> yeniKutular = new List<YerlesimKutusu>();
                    foreach (YerlesimKutusu yeniKutu in kutular)
                    {
                        string cizimAnahtari = Anahtar(yeniKutu.Oge.KayitOgesi - bekleyen.IlkOge,
                            yeniKutu.Oge.Tur == "belge" ? yeniKutu.Oge.KayitSayfasi : -1, yeniKutu.Yuz);
                        YerlesimKutusu once1;
                        // Source geometry is copied first so that BosYerBul starts from the
                        // clipboard size, scale and angle.
                        if (once.TryGetValue(cizimAnahtari, out once1))
                        {
                            yeniKutu.X = once1.X;
                            yeniKutu.Y = once1.Y;
                            yeniKutu.Olcek = once1.Olcek;
                            yeniKutu.Aci = once1.Aci;
                        }
                        yeniKutu.Sayfa = konum;
                        double x;
                        double y;
                        // One face that does not fit sends the whole item to the overflow page.
                        // Its placed faces leave yerlesik and get back their source X/Y, because
                        // BosYerBul may already have moved them.
                        if (!YerlesimHesap.BosYerBul(yerlesik, yeniKutu, konum, out x, out y))
                        {
                            foreach (YerlesimKutusu yerlestirildi in yeniKutular)
                                yerlesik.Remove(yerlestirildi);
                            foreach (YerlesimKutusu kutu in kutular)
                            {
                                string paketAnahtari = Anahtar(kutu.Oge.KayitOgesi - bekleyen.IlkOge,
                                    kutu.Oge.Tur == "belge" ? kutu.Oge.KayitSayfasi : -1, kutu.Yuz);
                                YerlesimKutusu eski;
                                if (once.TryGetValue(paketAnahtari, out eski))
                                {
                                    kutu.X = eski.X;
                                    kutu.Y = eski.Y;
                                }
                                secilemeyenSayfa.Add(kutu);
                            }
                            break;
                        }
                        yeniKutu.X = x;
                        yeniKutu.Y = y;
                        yerlesik.Add(yeniKutu);
                        yeniKutular.Add(yeniKutu);
                    }
                }

                // Item paste adds one page unless something overflows.
                eklenenSayfa = 1;
                if (secilemeyenSayfa.Count > 0)
                {
                    // A single overflow page is opened directly after konum.
                    YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum + 1, 1);
                    var taranan = new HashSet<YerlesimKutusu>();
                    foreach (YerlesimKutusu kutu in secilemeyenSayfa)
                    {
                        if (taranan.Contains(kutu))
                            continue;
                        // A front face looks for its own back face among the overflow boxes and
                        // tries pair placement; taranan stops that back face from being placed
                        // again.
                        YerlesimKutusu tamamlayici = kutu.Yuz == "on"
                            ? secilemeyenSayfa.Find(z => z.Oge == kutu.Oge && z.Yuz == "arka")
                            : null;
                        if (tamamlayici != null && !taranan.Contains(tamamlayici)
                            && YerlesimHesap.CiftYerBul(yerlesik, kutu, tamamlayici, konum + 1))
                        {
                            yerlesik.Add(kutu);
                            yerlesik.Add(tamamlayici);
                            taranan.Add(tamamlayici);
                            continue;
                        }

                        // A box that is not paired is searched for a free spot on the overflow
                        // page.
                        kutu.Sayfa = konum + 1;
                        double x;
                        double y;
                        if (YerlesimHesap.BosYerBul(yerlesik, kutu, konum + 1, out x, out y))
                        {
                            kutu.X = x;
                            kutu.Y = y;
                        }
                        else
                        {
                            // With no free spot the box is centred on the page and yerKalmadi
                            // records this for the status text.
                            yerKalmadi = true;
                            kutu.X = (YerlesimHesap.SayfaG - kutu.G) / 2;
                            kutu.Y = (YerlesimHesap.SayfaY - kutu.H) / 2;
                        }
                        yerlesik.Add(kutu);
                    }
                    eklenenSayfa = 2;
                    sayfaAcildi = true;
                    // If every new box overflowed, nothing went onto konum, so konum moves to the
                    // overflow page and only that one page counts as added.
                    if (secilemeyenSayfa.Count == yeni.Count)
                    {
                        // Hiçbiri sığmadıysa hepsi yeni açılan sayfadadır.
                        konum++;
                        eklenenSayfa = 1;
                        ciftBolundu = true;
                    }
                }
            }
            else if (bekleyen.Kip == "bu")
            {
                // "bu" mode clamps konum to an existing page, or to 0 when the layout is empty.
                konum = Math.Max(0, Math.Min(bekleyen.Konum, Math.Max(0, sayfa - 1)));
                // Only pages after the first target page are inserted: new boxes on pages 0..2
                // give 2 pages opened after konum.
                eklenenSayfa = sonHedef - ilkHedef;
                YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum + 1, eklenenSayfa);
                var yerlesik = new List<YerlesimKutusu>(eskiler);
                foreach (YerlesimKutusu kutu in yeni)
                {
                    // Boxes not on the first target page keep their offset: page 2 with ilkHedef 0
                    // goes to konum+2.
                    if (kutu.Sayfa != ilkHedef)
                    {
                        kutu.Sayfa = konum + (kutu.Sayfa - ilkHedef);
                        continue;
                    }

                    // First-page boxes share the existing konum page and are searched for free
                    // space among the old boxes.
                    kutu.Sayfa = konum;
                    double x;
                    double y;
                    if (YerlesimHesap.BosYerBul(yerlesik, kutu, konum, out x, out y))
                    {
                        kutu.X = x;
                        kutu.Y = y;
                    }
                    else
                    {
                        yerKalmadi = true;
                        kutu.X = (YerlesimHesap.SayfaG - kutu.G) / 2;
                        kutu.Y = (YerlesimHesap.SayfaY - kutu.H) / 2;
                    }
                    yerlesik.Add(kutu);
                }
                // The count now includes the existing konum page: in the example above it ends at
                // 3.
                eklenenSayfa++;
            }
            else
            {
                // Default mode inserts the full page span of the new boxes at konum and shifts
                // each box by the same offset.
                eklenenSayfa = sonHedef - ilkHedef + 1;
                YerlesimHesap.SayfalariAc(eskiler, ref sayfa, konum, eklenenSayfa);
                foreach (YerlesimKutusu kutu in yeni)
                    kutu.Sayfa = konum + (kutu.Sayfa - ilkHedef);
            }

            // Old boxes come first, then new ones, in the rebuilt list.
            duzKutular.Clear();
            duzKutular.AddRange(eskiler);
            duzKutular.AddRange(yeni);
            // The page count is never below 1, even when no box is left.
            duzSayfaSayisi = YerlesimHesap.SayfaSayisi(duzKutular, Math.Max(1, sayfa));
            // Selection, hover and text-edit indices are reset because earlier references may
            // point at boxes that moved.
            duzSecili = null;
            duzUzerinde = null;
            duzYazi = -1;
            duzUzerindeYazi = -1;
            // The current page is konum, capped at the last page.
            duzSayfa = Math.Min(konum, duzSayfaSayisi - 1);
            DuzSayfalariYenile();
            duzSonuc = YerlesimHesap.Sonuc(duzKutular);
            DuzCetvel();
            goruntuleyici.Gecersiz();
            DuzUygula();

            // A fresh snapshot is taken, and the name of the previous snapshot is carried over to
            // it.
            string simdiAd = duzSimdi != null ? duzSimdi.Ad : null;
            duzSimdi = DuzAnlikAl();
            duzSimdi.Ad = simdiAd;
            DuzenlemeDugmeleri();
            GeriYineleYaz();
            // After an item paste the new boxes are selected: all of them in the multi-selection
            // when there are several, with the last one as primary; yeni is non-empty, so the
            // index is valid.
            if (bekleyen.Kip == "oge")
            {
                goruntuleyici.SayfaSeciminiTemizle();
                duzCoklu.Clear();
                if (yeni.Count > 1)
                    duzCoklu.AddRange(yeni);
                duzSecili = yeni[yeni.Count - 1];
                DuzYenile();
            }
            else
            {
                // For page modes the added pages are selected, skipping any index past the page
                // count.
                var sayfalar = new List<int>();
                for (int i = 0; i < eklenenSayfa; i++)
                    if (konum + i < duzSayfaSayisi)
                        sayfalar.Add(konum + i);
                goruntuleyici.SayfaSeciminiAyarla(sayfalar);
            }
            goruntuleyici.SayfayaGit(konum);

            // Title is one-based: konum 2 with 3 added pages gives "3–5".
            string baslik = eklenenSayfa > 1
                ? (konum + 1).ToString(CultureInfo.InvariantCulture) + "–" + (konum + eklenenSayfa).ToString(CultureInfo.InvariantCulture)
                : (konum + 1).ToString(CultureInfo.InvariantCulture);
            // Each item is counted once, even when it has two faces.
            var eklenenOgeler = new List<SigdirOge>();
            foreach (YerlesimKutusu kutu in yeni)
                if (kutu.Oge != null && !eklenenOgeler.Contains(kutu.Oge))
                    eklenenOgeler.Add(kutu.Oge);
            // A new document gets only the "opened" message with item or page count.
            if (bekleyen.YeniBelge)
            {
                Durum(YeniBelgeAcildiMetni + (bekleyen.Kip == "oge" ? BelgeSayiMetni(eklenenOgeler.Count) : SayfaSayiMetni(eklenenSayfa)) + ".", Tasarim.OK);
                return;
            }
            // konum was already incremented here, so the zero-based konum equals the one-based
            // number of the full page: a full page 3 (konum 2) gives title "4" and "Sayfa 3
            // doluydu".
            if (bekleyen.Kip == "oge" && ciftBolundu)
                Durum(BelgeSayiMetni(eklenenOgeler.Count) + " yapıştırıldı: Sayfa " + baslik
                    + ". Sayfa " + konum.ToString(CultureInfo.InvariantCulture)
                    + " doluydu; arkasına yeni sayfa açıldı.", Tasarim.WA);
            else if (bekleyen.Kip == "oge" && sayfaAcildi)
                Durum(BelgeSayiMetni(eklenenOgeler.Count) + " yapıştırıldı: Sayfa " + baslik
                    + ". Sayfada yer kalmadı; kalanı yeni sayfaya kondu.", Tasarim.WA);
            else if (bekleyen.Kip == "oge")
                Durum(BelgeSayiMetni(eklenenOgeler.Count) + " yapıştırıldı: Sayfa " + baslik + ". Geri almak için Ctrl+Z.", Tasarim.OK);
            else if (bekleyen.Kip == "yapistir")
                Durum(SayfaSayiMetni(eklenenSayfa) + " yapıştırıldı: Sayfa " + baslik + ". Geri almak için Ctrl+Z.", Tasarim.OK);
            else if (yerKalmadi)
                Durum("Eklendi: Sayfa " + baslik + ". Sayfada boş yer yoktu; belge ortaya kondu. Taşıyın ya da küçültün.", Tasarim.WA);
            else
                Durum("Eklendi: Sayfa " + baslik + ".", Tasarim.OK);
        }
        /// <summary>
        /// Creates a new record from clipboard contents on a worker thread, then queues a pending
        /// layout for it.
        /// </summary>
        void YeniBelgeOlarakYapistir(SayfaPanosu p)
        {
            // Refuses while the window is closed or another job is running; isVar is the busy
            // flag.
            if (p == null || kapandi || isVar) return;
            // Root, name and data are copied into locals so the worker does not read form fields.
            string kok = this.kok;
            string ad = p.KaynakAd;
            PanoOgeleri veri = p.Veri;
            isVar = true;
            Durum(YeniBelgeAciliyorMetni, Tasarim.TX2);
            Dugmeler();
            System.Threading.Tasks.Task.Run(delegate
            {
                TaramaKaydi yeni = null;
                string hata = null;
                // Any failure is turned into short reason text for the status line.
                try { yeni = TaramaDeposu.YeniKayit(kok, ad, veri); }
                catch (Exception x) { hata = KisaNeden(x); }
                // The first delegate handles the result; the second also clears the busy flag.
                Don(delegate
                {
                    isVar = false;
                    if (kapandi) return;
                    // A null record means creation failed and hata carries the reason.
                    if (yeni == null)
                    {
                        Durum(YeniBelgeAcilamadiMetni + hata, Tasarim.ER);
                        Dugmeler();
                        return;
                    }
                    // The pending layout targets the new record from its first item at page 0 and
                    // always opens a page; item clipboards use "oge" mode, page clipboards
                    // "yapistir".
                    var bekleyen = new BekleyenYerlesim();
                    bekleyen.Kimlik = yeni.Kimlik;
                    bekleyen.Kip = p.Oge ? "oge" : "yapistir";
                    bekleyen.IlkOge = 0;
                    bekleyen.Konum = 0;
                    bekleyen.Pano = p;
                    bekleyen.YeniBelge = true;
                    bekleyen.YeniSayfa = true;
                    bekleyenYerlesim = bekleyen;
                    // The list is refreshed and the new record selected; its loading later
                    // triggers BekleyenYerlesimUygula.
                    Yenile();
                    SekmeKaydiSec(yeni.Kimlik);
                    HazirlikIste();
                    OnizlemeGuncelle();
                    Dugmeler();
                    // The status keeps saying "opening" until the layout is applied.
                    Durum(YeniBelgeAciliyorMetni, Tasarim.TX2);
                }, delegate { isVar = false; });
            });
        }

        // --- Sayfa sürükle-bırak -----------------------------------------

        System.Windows.Forms.IDataObject SurukleVerisi(List<int> sayfalar)
        {
            // Returns null when pages may not be copied or no clipboard could be built, so no drag
            // starts.
            if (!SayfaKopyalanir()) return null;
            SayfaPanosu p = PanoKur(sayfalar);
            if (p == null) return null;
            // The full clipboard stays in the form; the data object carries only its token.
            surukPanosu = p;
            var veri = new System.Windows.Forms.DataObject();
            veri.SetData(SurukleBicimi, p.Belirtec);
            Durum(SurukleIpucuMetni, Tasarim.TX2);
            return veri;
        }

        /// <summary>Bırakma bir sekmenin üstünde mi, yoksa listenin yeni belge
        /// yuvasında mı?</summary>
        TaramaKaydi BirakmaHedefi(object kaynak, System.Windows.Forms.DragEventArgs e,
            out bool yeniBelge)
        {
            // The target is accepted only if the dragged token matches the current surukPanosu,
            // compared ordinally, so stale or foreign drags are rejected.
            yeniBelge = false;
            SayfaPanosu p = surukPanosu;
            if (p == null || e.Data == null || !e.Data.GetDataPresent(SurukleBicimi)) return null;
            if (!string.Equals(e.Data.GetData(SurukleBicimi) as string, p.Belirtec, StringComparison.Ordinal))
                return null;
            System.Windows.Forms.Control kontrol = kaynak as System.Windows.Forms.Control;
            if (kontrol == null) return null;
            // Drag coordinates are screen-based and are converted to the control's client space.
            Point nokta = kontrol.PointToClient(new Point(e.X, e.Y));
            if (kontrol == sekmeSeridi)
            {
                // On the tab strip the tab under the pointer names the record; a miss gives null.
                string kimlik = sekmeSeridi.NoktadakiKimlik(nokta);
                return kimlik == null ? null : Bul(kimlik);
            }
            // On the list the row or the new-document slot under the pointer decides; the slot
            // sets yeniBelge.
            if (kontrol == liste) return liste.NoktadakiKayit(nokta, out yeniBelge);
            return null;
        }

        /// <summary>
        /// Drag-over feedback: no drop on the source record, with no target, or while busy.
        /// </summary>
        void BirakmaUstunde(object s, System.Windows.Forms.DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(SurukleBicimi)) return;
            bool yeniBelge;
            TaramaKaydi hedef = BirakmaHedefi(s, e, out yeniBelge);
            SayfaPanosu p = surukPanosu;
            if (p == null || isVar || (hedef == null && !yeniBelge)
                || hedef != null && hedef.Kimlik == p.KaynakKimlik)
            {
                // Rejected drops also clear any highlight left from an earlier position.
                e.Effect = System.Windows.Forms.DragDropEffects.None;
                BirakmaVurgusu(null, false);
                return;
            }
            // Shift'le sürüklerken hedefte kaynak silinir: imleçte bu da belli olsun.
            e.Effect = (e.KeyState & 4) != 0
                ? System.Windows.Forms.DragDropEffects.Move : System.Windows.Forms.DragDropEffects.Copy;
            // Highlights the target tab and row, or the new-document slot.
            BirakmaVurgusu(hedef != null ? hedef.Kimlik : null, yeniBelge);
        }

        /// <summary>
        /// Sets the drop highlight on both the tab strip and the list; null and false clear it.
        /// </summary>
        void BirakmaVurgusu(string kimlik, bool yeniBelge)
        {
            if (sekmeSeridi != null) sekmeSeridi.BirakmaHedefi = kimlik;
            if (liste != null)
            {
                liste.BirakmaHedefi = kimlik;
                liste.YeniBelgeVurgusu = yeniBelge;
            }
        }

        /// <summary>
        /// Checks the target again on drop, clears the highlight and reads the Shift bit as move.
        /// </summary>
        void Birakildi(object s, System.Windows.Forms.DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(SurukleBicimi)) return;
            bool yeniBelge;
            TaramaKaydi hedef = BirakmaHedefi(s, e, out yeniBelge);
            BirakmaVurgusu(null, false);
            SayfaPanosu p = surukPanosu;
            if (p == null || hedef == null && !yeniBelge
                || hedef != null && hedef.Kimlik == p.KaynakKimlik) return;
            bool tasi = (e.KeyState & 4) != 0;
            string kimlik = hedef != null ? hedef.Kimlik : null;
            // The work is posted with BeginInvoke so it runs after the drop event has returned.
            BeginInvoke(new System.Windows.Forms.MethodInvoker(
                delegate { SurukleBirakildi(p, kimlik, tasi); }));
        }

        /// <summary>
        /// Finishes a drop: optionally removes the dragged pages from the source, then pastes into
        /// the target or a new document.
        /// </summary>
        void SurukleBirakildi(SayfaPanosu p, string hedef, bool tasi)
        {
            // The drag clipboard is released first so the same drag cannot be handled twice.
            surukPanosu = null;
            if (kapandi || p == null || isVar) return;
            TaramaKaydi k = hedef != null ? Bul(hedef) : null;
            // A named target that no longer exists cancels the drop.
            if (hedef != null && k == null) return;
            // Targets with areas still to mark refuse the paste and show a warning.
            if (k != null && k.IsaretlenecekVar)
            {
                Durum(PanoAlanSecMetni, Tasarim.WA);
                return;
            }
            TaramaKaydi kaynak = liste.SeciliKayit;
            // Moving removes the source pages only when the selected record is the source and
            // editing is allowed; otherwise the drop acts as a copy.
            if (tasi && kaynak != null && kaynak.Kimlik == p.KaynakKimlik && DuzenlemeOlur())
                DuzSayfalariKaldir(p.Sayfalar, "taşıma");
            if (k == null)
            {
                YeniBelgeOlarakYapistir(p);
                return;
            }
            // The target and clipboard are stored, then the target is selected so the paste runs
            // once that record is active.
            bekleyenHedef = k.Kimlik;
            bekleyenHedefPano = p;
            SekmeKaydiSec(k.Kimlik);
        }

        // --- Sekmeler ---------------------------------------------------

        void SekmeleriKur()
        {
            sekmeSeridi = new TaramaSekmeleri(SekmeHesap.Depo);
            sekmeSeridi.Dock = DockStyle.Top;
            sekmeSeridi.KayitBul = Bul;
            sekmeSeridi.Secildi += SekmeSecildi;
            sekmeSeridi.SagTik += SekmeSagTik;
            Controls.Add(sekmeSeridi);
            // Menü önde, sekme altında kalır: sekme yüksekliği gelince ikisi üst üste
            // binmesin diye "Top" dock'ta menü üstte olur.
            sekmeSeridi.SendToBack();
            menuSatiri.SendToBack();
            ust.BackColor = Tasarim.SERIT;
            // Draws a one-pixel bottom border under the top band.
            ust.Paint += delegate(object o, System.Windows.Forms.PaintEventArgs pe)
            {
                using (var p = new Pen(TaramaSekmeleri.Cizgi))
                    pe.Graphics.DrawLine(p, 0, ust.Height - 1, ust.Width, ust.Height - 1);
            };

            // Menu items act on sekmeMenuKimlik when clicked; the second delegate of each item
            // decides whether it is enabled.
            sekmeMenu = AcilirMenu(false);
            MenuyeEkle(sekmeMenu, -1, "Kapat", "Ctrl+W", delegate { SekmeKapat(sekmeMenuKimlik); }, null);
            MenuyeEkle(sekmeMenu, -1, "Diğerlerini kapat", null,
                delegate { SekmeHesap.Depo.DigerleriniKapat(sekmeMenuKimlik); },
                delegate { return SekmeHesap.Depo.DigerleriKapanir(sekmeMenuKimlik); });
            MenuyeEkle(sekmeMenu, -1, "Sağdakileri kapat", null,
                delegate { SekmeHesap.Depo.SagdakileriKapat(sekmeMenuKimlik); },
                delegate { return SekmeHesap.Depo.SagdakilerKapanir(sekmeMenuKimlik); });
            sekmeMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            sekmeMenuSabit = MenuyeEkle(sekmeMenu, -1, "Sabitle", null,
                delegate { SekmeSabitle(sekmeMenuKimlik); }, null);
            MenuyeEkle(sekmeMenu, -1, YenidenAdlandirMetni, "F2",
                delegate { AdVer(Bul(sekmeMenuKimlik)); }, null);

            // The form follows changes in the shared store; SekmeleriKapat removes this handler.
            SekmeHesap.Depo.Degisti += SekmelerDegisti;
        }

        /// <summary>
        /// Detaches from the shared static store so it no longer calls into this form.
        /// </summary>
        void SekmeleriKapat()
        {
            SekmeGorunumuSakla();
            SekmeHesap.Depo.Degisti -= SekmelerDegisti;
        }

        /// <summary>
        /// Adds tab commands to a context menu that always act on the store's active tab.
        /// </summary>
        void SekmeMenusuEkle(System.Windows.Forms.ContextMenuStrip g)
        {
            SekmeHesap d = SekmeHesap.Depo;
            MenuyeEkle(g, -1, "Sonraki sekme", "Ctrl+Tab", delegate { d.Sonraki(); },
                delegate { return d.Sayi > 1; });
            MenuyeEkle(g, -1, "Önceki sekme", "Ctrl+Shift+Tab", delegate { d.Onceki(); },
                delegate { return d.Sayi > 1; });
            MenuyeEkle(g, -1, "Sekmeyi kapat", "Ctrl+W", delegate { SekmeKapat(d.Etkin); },
                delegate { return d.Etkin != null; });
            // The pin item shows a check mark while the active tab is pinned.
            Isaretle(MenuyeEkle(g, -1, "Sekmeyi sabitle", null, delegate { SekmeSabitle(d.Etkin); },
                delegate { return d.Etkin != null; }), delegate
            {
                Sekme sk = d.Bul(d.Etkin);
                return sk != null && sk.Sabit;
            });
        }

        /// <summary>Sekme kısayolları: Ctrl+Tab / Ctrl+Shift+Tab gezinir,
        /// Ctrl+W kapatır, Ctrl+1..9 sıraya gider.</summary>
        bool SekmeTusu(System.Windows.Forms.Keys tus)
        {
            if (sekmeSeridi == null || mdAcik) return false;
            SekmeHesap d = SekmeHesap.Depo;
            switch (tus)
            {
                case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Tab:
                    d.Sonraki();
                    return true;
                case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Tab:
                    d.Onceki();
                    return true;
                case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W:
                    SekmeKapat(d.Etkin);
                    return true;
            }
            // Number shortcuts need Control alone as modifier; Ctrl+Shift+3 is ignored.
            if ((tus & System.Windows.Forms.Keys.Modifiers) != System.Windows.Forms.Keys.Control) return false;
            System.Windows.Forms.Keys anahtar = tus & System.Windows.Forms.Keys.KeyCode;
            // Top-row and keypad digits both map to a 1-based position: D3 or NumPad3 gives 3, and
            // any other key gives 0.
            int sira = anahtar >= System.Windows.Forms.Keys.D1 && anahtar <= System.Windows.Forms.Keys.D9
                ? (int)anahtar - (int)System.Windows.Forms.Keys.D1 + 1
                : anahtar >= System.Windows.Forms.Keys.NumPad1 && anahtar <= System.Windows.Forms.Keys.NumPad9
                  ? (int)anahtar - (int)System.Windows.Forms.Keys.NumPad1 + 1 : 0;
            if (sira == 0) return false;
            d.Sira(sira);
            return true;
        }

        /// <summary>Seçili kaydı sekmede açar; sekmeler doluysa etkin sekmenin
        /// kaydına döner ve false verir.</summary>
        bool SekmeyeAc()
        {
            TaramaKaydi s = liste.SeciliKayit;
            if (s == null || sekmeSeridi == null) return true;
            SekmeSonucu sekmeSonucu = SekmeHesap.Depo.Ac(s.Kimlik);
            // Any store message, such as the full-tabs notice, is shown as a warning.
            string ileti = SekmeHesap.Ileti(sekmeSonucu);
            if (ileti != null) Durum(ileti, Tasarim.WA);
            string etkin = SekmeHesap.Depo.Etkin;
            // Only a full store, outside tabless selection and with a different active tab,
            // reverts the selection.
            if (sekmeSonucu != SekmeSonucu.Dolu || sekmesizSecim || etkin == null || etkin == s.Kimlik)
                return true;
            sekmeEtkin = etkin;
            SekmeKaydiSec(etkin);
            return false;
        }

        /// <summary>Sekmedeki kaydı listede seçer; kayıt artık yoksa sekmeyi
        /// kapatır.</summary>
        void SekmeKaydiSec(string kimlik)
        {
            if (kapandi) return;
            if (kimlik == null) { liste.SecimiKaldir(); return; }
            TaramaKaydi k = Bul(kimlik);
            if (k == null) { SekmeHesap.Depo.Kapat(kimlik); return; }
            TaramaKaydi secili = liste.SeciliKayit;
            // No work when the record is already selected and visible on a row.
            if (secili != null && secili.Kimlik == kimlik && liste.SatirdaMi(kimlik)) return;
            // A filter that hides the record is cleared and the filter list refilled, and a search
            // that hides it is dropped, so the list can show the record.
            if (!SuzgecteMi(k, suzgec))
            {
                suzgec = null;
                suzgecler.Doldur(tum, null);
            }
            if (!AramadaGorunur(k)) AramaBirak();
            // Refills the list with the record selected.
            ListeyiDoldur(kimlik);
        }
    }
}
