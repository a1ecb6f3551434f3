/*
 * Builds the inputs for text reading, draws the text-selection overlay, and handles how a saved
 * layout template is applied to, shown for and chosen for the selected scan record.
 * BolgeKirpiklari turns a text region into ordered crop requests. KirpiklariOku reads crops in
 * every candidate rotation and keeps the best-scoring one. MetinSecCiz draws numbered region boxes
 * in device pixels over the paper preview. SablonluHazirla prepares a print with either a
 * hand-edited arrangement or the record's or list's template, and stores the resolved name, id,
 * mismatch count and signature in the sonSablon* fields. SablonCipi, SablonMenusuKur and
 * SablonDegistiyse read those fields, so they reflect whatever SablonluHazirla last prepared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>Bölgenin üzerindeki her görsel için okunacak kırpığı hazırla;
        /// sonuç yukarıdan aşağıya, soldan sağa sıralanır.</summary>
        private List<KirpikIstegi> BolgeKirpiklari(MetinBolgesi b)
        {
            // Requests are built in placement order but then insertion-sorted into reading order,
            // so each one's on-paper rectangle is kept at the same index in layout.
            var r = new List<KirpikIstegi>();
            var layout = new List<RectangleF>();   // r ile aynı sırada, sıralama için
            KopyaBaskisi bsk = baski;
            if (bsk == null || bsk.Gorsel == null) return r;
            // The edited layout (duzSonuc) is used only when edit boxes exist and the edit result
            // was computed for this exact print object; otherwise the print's own layout is read.
            SigdirSonuc y = duzKutular != null && ReferenceEquals(duzBaski, bsk)
                && duzSonuc != null ? duzSonuc : bsk.Yerlesim;
            // A region whose page index is outside the layout's faces yields an empty list rather
            // than throwing.
            if (y == null || b.Sayfa < 0 || b.Sayfa >= y.Yuzler.Count) return r;
            foreach (var yr in y.Yuzler[b.Sayfa].Yerlesimler)
            {
                // Placements whose image is not a Bitmap are skipped, so they contribute no
                // request.
                var bmp = bsk.Gorsel(yr) as Bitmap;
                if (bmp == null) continue;
                double cx, cy, cw, ch;
                // PayliYer turns the placement's millimetre rectangle into cx, cy, cw, ch for this
                // bitmap; both the bounds test and the pixel-area calculation below use these
                // values.
                KopyaYazdirma.PayliYer(bmp, yr.XMm, yr.YMm,
                    yr.GenislikMm, yr.YukseklikMm, out cx, out cy, out cw, out ch);
                // Yalnız görselin bölgeyle kesişen kısmı okunur.
                RectangleF etki = RectangleF.Intersect(
                    MetinSecHesap.YerlesimSiniri(cx, cy, cw, ch, yr.Aci), b.Kutu);
                // A placement whose rotated bounds do not overlap the region is skipped, and the
                // overlap (etki) becomes the sort key.
                if (etki.Width <= 0 || etki.Height <= 0) continue;
                Rectangle dilim;
                int donus;
                // GorselAlani yields the pixel slice of the bitmap under the region and the
                // rotation needed to make it upright; a false result drops this placement.
                if (!MetinSecHesap.GorselAlani(cx, cy, cw, ch, yr.Aci,
                    bmp.Width, bmp.Height, b.Kutu, out dilim, out donus)) continue;
                var iz = new KirpikIstegi();
                iz.Alan = dilim;
                iz.G = bmp.Width; iz.Y = bmp.Height;
                iz.Donus = donus;
                GorselKaynagi k;
                // When the bitmap has a known source page, the request carries that page and no
                // pixels are cropped here; otherwise the bitmap itself is cropped below.
                if (bsk.Kaynaklar.TryGetValue(bmp, out k) && k != null && k.Sayfa != null)
                {
                    iz.Sayfa = k.Sayfa;
                    // Görselin kart dışındaki payı, kaynak sayfada atlanacak kenar olarak iletilir.
                    var yl = bmp.Tag as GorselPayi;
                    // The card's outer margin is converted from millimetres to bitmap pixels per
                    // axis. Example: a 1000 px wide bitmap of a 60 mm card with a 3 mm margin
                    // gives 1000 × 3 / (60 + 6), about 45 px to skip on each side.
                    if (yl != null && yl.PayMm > 0)
                    {
                        iz.PayX = bmp.Width * yl.PayMm / (yl.KartGenislikMm + 2 * yl.PayMm);
                        iz.PayY = bmp.Height * yl.PayMm / (yl.KartYukseklikMm + 2 * yl.PayMm);
                    }
                }
                else
                {
                    // Kaynağı bilinmeyen görsel: doğrudan bitmap'ten kırpılır.
                    iz.Kirpik = Kirp(bmp, dilim);
                    // A failed crop drops the request; a successful one is rotated in place so
                    // text reads upright.
                    if (iz.Kirpik == null) continue;
                    Dondur(iz.Kirpik, donus);
                }
                // Finds the insertion point. Rectangles clearly above (top more than 2 units
                // higher) or on the same row (tops within 2) and not to the right are passed.
                // Example: with an existing item at top 10, left 20, a new one at top 11, left 5
                // shares its row and lies left of it, so it goes to index 0.
                int k2 = 0;
                while (k2 < layout.Count)
                {
                    RectangleF f = layout[k2];
                    if (f.Top < etki.Top - 2f) { k2++; continue; }
                    if (Math.Abs(f.Top - etki.Top) <= 2f) if (f.Left <= etki.Left) { k2++; continue; }
                    break;
                }
                layout.Insert(k2, etki); r.Insert(k2, iz);
            }
            return r;
        }

        /// <summary>Kırpığı yazının yazıldığı biçimde çevir.</summary>
        private static void Dondur(Bitmap b, int derece)
        {
            // Normalises any angle into 0–359, so -90 becomes 270. Angles that are not 90, 180 or
            // 270 leave the bitmap unchanged.
            int a = ((derece % 360) + 360) % 360;
            if (a == 90) b.RotateFlip(RotateFlipType.Rotate90FlipNone);
            else if (a == 180) b.RotateFlip(RotateFlipType.Rotate180FlipNone);
            else if (a == 270) b.RotateFlip(RotateFlipType.Rotate270FlipNone);
        }

        /// <summary>Kırpıkları oku; her birinde hangi yön en yüksek puanı
        /// alırsa o alınır.</summary>
        private static string KirpiklariOku(List<OkumaKirpigi> kirpiklar,
            string yon, string sira, out List<OcrParagrafi> paragraflar)
        {
            var parcalar = new List<string>(kirpiklar.Count);
            paragraflar = new List<OcrParagrafi>();
            try
            {
                // Every crop is read once per candidate rotation from Donusler, and the arrays
                // below hold that crop's score, text and paragraphs for each candidate.
                int[] donusler = MetinSecHesap.Donusler(yon);
                foreach (OkumaKirpigi k in kirpiklar)
                {
                    Bitmap b = k.Resim;
                    int[] puan = new int[donusler.Length];
                    string[] metinler = new string[donusler.Length];
                    List<OcrParagrafi>[] parca = new List<OcrParagrafi>[donusler.Length];
                    for (int i = 0; i < donusler.Length; i++)
                    {
                        // DonmusKutu maps the crop's kept area into the coordinates of the image
                        // as rotated by this candidate.
                        RectangleF d = MetinSecHesap.DonmusKutu(k.Tutulan,
                            b.Width, b.Height, donusler[i]);
                        OcrSonucu o;
                        if (donusler[i] == 0)
                            o = Ocr.Oku(b, sira, d);
                        else
                        {
                            // Non-zero rotations work on a copy, so the original stays unrotated
                            // for the next candidate; the copy is disposed after reading.
                            using (Bitmap d2 = new Bitmap(b))
                            {
                                Dondur(d2, donusler[i]);
                                o = Ocr.Oku(d2, sira, d);
                            }
                        }
                        puan[i] = MetinSecHesap.YonPuani(o);
                        metinler[i] = o.Metin ?? "";
                        parca[i] = o.Paragraflar;
                    }
                    // Only the winning rotation's text and paragraphs are kept; null paragraph
                    // lists are skipped.
                    int iyi = MetinSecHesap.EnIyi(puan);
                    parcalar.Add(metinler[iyi]);
                    if (parca[iyi] != null) paragraflar.AddRange(parca[iyi]);
                }
            }
            finally
            {
                // Every crop bitmap is disposed here, even when reading throws, so callers must
                // not use the OkumaKirpigi images after this call.
                foreach (OkumaKirpigi k in kirpiklar) k.Resim.Dispose();
            }
            // Birlestir joins the per-crop texts in list order, which BolgeKirpiklari has already
            // sorted top to bottom, left to right.
            return MetinSecHesap.Birlestir(parcalar);
        }

        /// <summary>
        /// Bu yüzün metin bölgelerini orta önizlemenin üzerine, kâğıt
        /// koordinatından <c>MsEkrana</c> ile taşıyarak çiz; seçili olan ayrıca
        /// tutamaçlı ve sil düğmeli gösterilir, sürüklenen seçim kesikli çizilir.
        /// </summary>
        private void MetinSecCiz(Graphics g, int i)
        {
            // The paper corners (0,0) and (210,297) in millimetres are mapped to device pixels,
            // and the scale is pixels per millimetre from the width. Example: corners mapping to x
            // 40 and x 460 give a scale of 2.
            PointF[] dk = { new PointF(0, 0), new PointF(210, 297) };
            AygitNoktalari(g, dk);
            float olcek = (dk[1].X - dk[0].X) / 210f;
            // A zero or negative scale means the preview cannot be mapped, so nothing is drawn.
            if (olcek <= 0) return;
            float ox = dk[0].X, oy = dk[0].Y;
            // Önizlemenin üzerindeki görünür denetimlerin altına çizilmez.
            g.ResetTransform();
            g.PageUnit = GraphicsUnit.Pixel;
            g.PageScale = 1f;
            using (Region kirpmaAlani = new Region(goruntuleyici.ClientRectangle))
            {
                foreach (Control kk in goruntuleyici.Controls)
                    if (kk.Visible) kirpmaAlani.Exclude(kk.Bounds);
                g.Clip = kirpmaAlani;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Font font = Tasarim.Metin(9f, true);
            int secili = MsSecili();
            for (int k = 0; k < bolgeler.Count; k++)
            {
                MetinBolgesi b = bolgeler[k];
                if (b.Sayfa != i) continue;
                // While a region is being moved or resized (msIs with msIsOynadi), its live box
                // msIsKutu is drawn instead of the stored one.
                RectangleF r = MsEkrana(ReferenceEquals(b, msIs) && msIsOynadi
                    ? msIsKutu : b.Kutu, new PointF(ox, oy), olcek);
                using (SolidBrush d = new SolidBrush(Tasarim.A(MsMavi, 0.12f)))
                    g.FillRectangle(d, r);
                using (Pen kalem = new Pen(MsMavi, 2f))
                    g.DrawRectangle(kalem, r.X, r.Y, r.Width, r.Height);
                // Numara rozeti kutunun sol üst köşesinde; seçili olanınki dışarı kayar.
                RectangleF rz = k == secili
                    ? new RectangleF(r.X - 24, r.Y - 24, 22, 22)
                    : new RectangleF(r.X - 11, r.Y - 11, 22, 22);
                // Badges are 22 px circles. An unselected badge is centred on the box's top-left
                // corner (offset -11). The selected one is offset -24 so it sits fully outside,
                // clear of the corner handle.
                using (SolidBrush d = new SolidBrush(MsMavi))
                    g.FillEllipse(d, rz);
                TextRenderer.DrawText(g, (k + 1).ToString(), font,
                    Rectangle.Round(rz), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);
            }
            // Handles and the delete button are drawn only for the selected region, and only when
            // it lies on the face being drawn.
            if (secili >= 0 && bolgeler[secili].Sayfa == i)
            {
                MetinBolgesi b = bolgeler[secili];
                RectangleF r = MsEkrana(ReferenceEquals(b, msIs) && msIsOynadi
                    ? msIsKutu : b.Kutu, new PointF(ox, oy), olcek);
                using (SolidBrush d = new SolidBrush(Color.White))
                using (Pen kalem = new Pen(Tasarim.PR, 1.5f))
                    for (int k = 0; k < 8; k++)
                    {
                        // MsTutamacYeri gives the centre of each of the eight handles, and each is
                        // drawn as an 8 × 8 square around it.
                        PointF c = MsTutamacYeri(r, k);
                        RectangleF t = new RectangleF(c.X - 4, c.Y - 4, 8, 8);
                        g.FillRectangle(d, t);
                        g.DrawRectangle(kalem, t.X, t.Y, t.Width, t.Height);
                    }
                // Sil düğmesi: açık dolgulu daire içinde çarpı.
                RectangleF dg = MsSilYeri(r);
                // The cross is inset 7 px from the bounds that MsSilYeri returns.
                using (SolidBrush d = new SolidBrush(Tasarim.CARD))
                    g.FillEllipse(d, dg);
                using (Pen kalem = new Pen(Tasarim.TX2, 1.5f))
                {
                    g.DrawEllipse(kalem, dg);
                    g.DrawLine(kalem, dg.X + 7, dg.Y + 7, dg.Right - 7, dg.Bottom - 7);
                    g.DrawLine(kalem, dg.Right - 7, dg.Y + 7, dg.X + 7, dg.Bottom - 7);
                }
            }
            // The drag rectangle is kept in paper millimetres and scaled by hand with the origin
            // and scale computed above.
            if (msSuruk && msSayfa == i)
            {
                RectangleF t = MetinSecHesap.Kutu(msBas, msSon);
                using (Pen kalem = new Pen(MsMavi, 1.5f))
                {
                    kalem.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(kalem, ox + t.X * olcek, oy + t.Y * olcek,
                        t.Width * olcek, t.Height * olcek);
                }
            }
        }

        /// <summary>Şablon sırası düğmesi, uygulamadan sonraki özet etiketi, ilişkilendirilenler ve koleksiyon menüsü.</summary>
        private void SablonKur()
        {
            // Seçici: uygulanan şablonun adı ve ▾ işareti.
            bSablonSecici = Dugme(SeciciMetni(null), DugmeBicimi.Ikincil);
            // The selector starts disabled; SablonMenusuAc and OnizlemeSablonSecici both do
            // nothing unless it is enabled.
            bSablonSecici.Enabled = false;
            bSablonSecici.Click += (s, e) => SablonMenusuAc();
            sag.Controls.Add(bSablonSecici);
            DuzenlemeKur();

            lSablonCip = Etiket("", 9f, Tasarim.AC, true);
            lSablonCip.AutoSize = false;
            lSablonCip.AutoEllipsis = true;
            lSablonCip.TextAlign = ContentAlignment.MiddleLeft;
            lSablonCip.Visible = false;
            lSablonUyum = Etiket("", 8.75f, Tasarim.MU, false);
            lSablonUyum.AutoSize = false;
            lSablonUyum.AutoEllipsis = true;
            lSablonUyum.TextAlign = ContentAlignment.MiddleLeft;
            lSablonUyum.Visible = false;
            sag.Controls.Add(lSablonCip);
            sag.Controls.Add(lSablonUyum);
            // Şablon koleksiyonu değişince seçili kaydın şablonu yeniden
            // denetlenir ve panel yenilenir.
            sablonDegisti = delegate
            {
                // The work is skipped once kapandi is set, so a change arriving after the window
                // closed has no effect.
                Don(delegate
                {
                    if (!kapandi) { SablonDegistiyse(); SablonPaneliYenile(); }
                }, delegate { });
            };
            // The handler is kept in sablonDegisti so SablonKapat can detach it from the static
            // Degisti event.
            HazirListeler.Degisti += sablonDegisti;
            SablonPaneliKur();
        }

        /// <summary>Seçici düğmesinin yazısı; ad yoksa kendiliğinden.</summary>
        internal static string SeciciMetni(string ad)
        {
            // Example: a null or empty name gives SeciciOneki + KendiligindenMetni + " ▾".
            return SeciciOneki + (string.IsNullOrEmpty(ad)
                ? KendiligindenMetni : ad) + " ▾";
        }

        /// <summary>İlk uygun kaydı seç; hazırlanınca düzenleme önizlemesini aç.</summary>
        public void OnizlemeDuzenle()
        {
            // The first record with nothing to mark and Tur "dosya" is preferred; if there is
            // none, the first record with nothing to mark is taken.
            if (kapandi || tum.Count == 0) return;
            TaramaKaydi hedef = null;
            foreach (TaramaKaydi k in tum)
                if (!k.IsaretlenecekVar && k.Tur == "dosya") { hedef = k; break; }
            if (hedef == null)
                foreach (TaramaKaydi k in tum)
                    if (!k.IsaretlenecekVar) { hedef = k; break; }
            if (hedef == null) return;
            // If the active filter would hide the target, it is cleared so ListeyiDoldur can
            // select the record.
            if (!SuzgecteMi(hedef, suzgec))
            {
                suzgec = null;
                suzgecler.Doldur(tum, null);
            }
            ListeyiDoldur(hedef.Kimlik);
            // The id is captured now, and editing opens only once work has stopped, this record is
            // the prepared one and a print exists.
            string beklenen = hedef.Kimlik;
            OnizlemeSonra(() => !isVar && hazirKimlik == beklenen && baski != null,
                DuzenlemeOnizleme);
        }

        /// <summary>
        /// Selects the first record of type "dosya" with nothing to mark, clearing a filter that
        /// would hide it, without waiting for preparation.
        /// </summary>
        public void OnizlemeListeli()
        {
            if (kapandi || tum.Count == 0) return;
            foreach (TaramaKaydi k in tum)
                if (!k.IsaretlenecekVar && k.Tur == "dosya")
                {
                    if (!SuzgecteMi(k, suzgec))
                    {
                        suzgec = null;
                        suzgecler.Doldur(tum, null);
                    }
                    ListeyiDoldur(k.Kimlik);
                    break;
                }
        }

        /// <summary>
        /// Opens the template collection once no work is running.
        /// </summary>
        public void OnizlemeSablonlar()
        {
            OnizlemeSonra(() => !isVar, SablonlariAc);
        }

        /// <summary>
        /// Opens the selector menu once a print exists and the selector is enabled.
        /// </summary>
        public void OnizlemeSablonSecici()
        {
            OnizlemeSonra(() => !isVar && baski != null && bSablonSecici != null
                && bSablonSecici.Enabled, SablonMenusuAc);
        }

        /// <summary>Listeleme/yerleşim zaman uyumsuz olduğundan biraz
        /// bekler; şart oluşunca çağırır, vakit dolarsa vazgeçer.</summary>
        private void OnizlemeSonra(Func<bool> hazir, MethodInvoker yap)
        {
            Timer zaman = new Timer();
            // Polls every 150 ms. A tick that finds the condition false decrements kalan, so after
            // 80 false ticks the timer stops without acting.
            int kalan = 80;   // 150 ms × 80 ≈ 12 sn
            zaman.Interval = 150;
            zaman.Tick += delegate
            {
                bool tamam = hazir();
                // On success or timeout the timer is stopped and disposed. yap runs only if the
                // condition held and the window is still open, and any exception it throws is
                // swallowed.
                if (!tamam && --kalan > 0) return;
                zaman.Stop();
                zaman.Dispose();
                try { if (tamam && !kapandi) yap(); }
                catch (Exception) { }
            };
            zaman.Start();
        }
        /// <summary>
        /// Detaches the change handler and disposes the menu, clearing both fields, so repeat calls
        /// do nothing.
        /// </summary>
        private void SablonKapat()
        {
            if (sablonDegisti != null) { HazirListeler.Degisti -= sablonDegisti; sablonDegisti = null; }
            if (sablonMenusu != null) { sablonMenusu.Dispose(); sablonMenusu = null; }
        }

        /// <summary>
        /// A per-record template id in kayitSablonu takes priority over the list's template. If
        /// that id is no longer in the library, the result is null, with no fallback to the list.
        /// </summary>
        private Sablon UygulananSablon(string kimlik, TaramaIcerigi ic)
        {
            long sb;
            bool bulundu;
            lock (kayitSablonu) bulundu = kimlik != null && kayitSablonu.TryGetValue(kimlik, out sb);
            if (bulundu)
            {
                long sbId;
                lock (kayitSablonu) sbId = kayitSablonu[kimlik];
                KitaplikSablonu k = HazirListeler.SablonBul(sbId);
                return k == null ? null : k.Sablon;
            }
            // Otherwise the template comes from the content's list; a ListeId of 0 or less, or an
            // unknown list, yields null.
            HazirListe l = ic != null && ic.ListeId > 0 ? HazirListeler.Bul(ic.ListeId) : null;
            return l == null ? null : l.Sablon;
        }

        /// <summary>Kaydın uyguladığı şablonun kitaplıktaki Id'si; yoksa 0.</summary>
        private long UygulananSablonId(string kimlik, TaramaIcerigi ic)
        {
            // Mirrors UygulananSablon but returns the library id, giving 0 when the record's id is
            // missing from the library or the list has no template.
            long sb;
            lock (kayitSablonu)
                if (kimlik != null && kayitSablonu.TryGetValue(kimlik, out sb))
                    return HazirListeler.SablonBul(sb) != null ? sb : 0;
            HazirListe l = ic != null && ic.ListeId > 0 ? HazirListeler.Bul(ic.ListeId) : null;
            return l == null || l.Sablon == null ? 0 : l.SablonId;
        }

        /// <summary>
        /// Prepares a print for a record. A hand-edited arrangement in kayitYerlesimi overrides any
        /// template: the print is prepared without one and the arrangement is applied afterwards.
        /// </summary>
        private KopyaBaskisi SablonluHazirla(TaramaIcerigi ic, string kimlik,
            string filtre, int parlaklik, bool temizle)
        {
            Sablon kayit;
            lock (kayitYerlesimi) kayitYerlesimi.TryGetValue(kimlik, out kayit);
            Sablon liste = UygulananSablon(kimlik, ic);
            long listeSb = UygulananSablonId(kimlik, ic);
            Dictionary<int, string> ek; HashSet<int> yk;
            DuzOgeAyarlari(kimlik, out ek, out yk);
            Sablon once = kayit == null ? liste : null;
            KopyaBaskisi b = KopyaCikti.Hazirla(ic, SigdirDuzen.Siki, filtre,
                once, null, ek, yk, parlaklik, temizle);
            // The arrangement is applied only to an unmarked print that has a layout; if applying
            // it throws, the freshly prepared layout is kept.
            if (kayit != null && !b.Isaretlenecek && b.Yerlesim != null)
            {
                try
                {
                    b.Yerlesim = YerlesimHesap.SirayaUygula(
                        BaskiOgeleri(b), kayit);
                }
                catch (Exception) { }
            }
            sonIc = ic;
            SablonPaneliIcerik(kimlik, ic);
            // Uygulananın görünür adı koleksiyondan çözümlenir.
            KitaplikSablonu gorunen = kayit == null && liste != null
                ? HazirListeler.SablonBul(listeSb) : null;
            // The name and id come from the library only on the template path, so a hand-edited
            // record leaves them null and 0.
            sonSablonAdi = gorunen != null ? gorunen.Ad : null;
            sonSablonId = gorunen != null ? gorunen.Id : 0;
            // The mismatch count is kept only when a template was passed to Hazirla.
            sonSablondaYok = once != null ? b.SablondaYok : 0;
            // The signature is always taken from the record's or list's template, even when a
            // hand-edited arrangement was used; SablonDegistiyse compares against it.
            sonSablonImza = Imza(liste);
            return b;
        }

        /// <summary>Şablonun karşılaştırma için yazılı biçimi.</summary>
        private static string Imza(Sablon s)
        {
            // Gives "" for no template and "?" when writing fails, so two templates that both fail
            // to write compare as equal.
            if (s == null) return "";
            try { return Sablon.Yaz(s); }
            catch (Exception) { return "?"; }
        }

        /// <summary>Baskıdaki ögeler: çıkarılmamış görseller ve yerleşimde
        /// yer alanlar.</summary>
        private static List<SigdirOge> BaskiOgeleri(KopyaBaskisi b)
        {
            // Non-removed images come first in dictionary order, followed by layout items not
            // already listed, each added once.
            var oge = new List<SigdirOge>();
            foreach (SigdirOge o in b.Gorseller.Keys)
                if (!b.Cikarilan.Contains(o)) oge.Add(o);
            if (b.Yerlesim != null)
                foreach (SigdirYuz yuz in b.Yerlesim.Yuzler)
                    foreach (SigdirYerlesim y in yuz.Yerlesimler)
                        if (y.Oge != null && !oge.Contains(y.Oge)) oge.Add(y.Oge);
            return oge;
        }

        /// <summary>
        /// Editing is allowed only for an unmarked, prepared record while no work runs, and only if
        /// its print is unmarked and has a layout.
        /// </summary>
        private bool DuzenlenebilirMi(TaramaKaydi k)
        {
            return k != null && !k.IsaretlenecekVar && !isVar && HazirMi(k)
                && baski != null && !baski.Isaretlenecek && baski.Yerlesim != null;
        }

        /// <summary>
        /// Refreshes the edit buttons, then stores whether a record is given in duzenleGorunur,
        /// returning early when it has not changed.
        /// </summary>
        private void SablonDugmeleri(TaramaKaydi k)
        {
            if (bSablonSecici == null) return;
            DuzenlemeDugmeleri();
            bool duz = k != null;
            if (duz == duzenleGorunur) return;
            duzenleGorunur = duz;
        }

        /// <summary>Uygulanan şablonun adını seçiciye ve etikete yaz.</summary>
        private void SablonCipi(TaramaKaydi k)
        {
            // The panel is refreshed first, before any early return.
            SablonPaneliYenile();
            if (lSablonCip == null) return;
            bool duz = k != null && !k.IsaretlenecekVar && HazirMi(k) && baski != null;
            // While a stale indicator is showing and no ready record is shown, the label is left
            // as it is.
            if (!duz && BayatGosteriliyor())
            {
                return;   // Bayatlık tutucusu bu etiketi ödünç almış — elleme.
            }
            string ad = duz ? sonSablonAdi : null;
            string secici = ad;
            // A hand-edited record without a template name gets "Elle düzenlendi" on the selector,
            // but the chip stays hidden because ad is null.
            if (duz && ad == null)
            {
                bool elle;
                lock (kayitYerlesimi) elle = kayitYerlesimi.ContainsKey(k.Kimlik);
                if (elle) secici = "Elle düzenlendi";
            }
            SeciciYazisi(secici);
            bool g = !string.IsNullOrEmpty(ad);
            if (g) lSablonCip.Text = SeciciOneki + ad;
            // The mismatch line appears only alongside a visible template name.
            int son = duz && g != false ? sonSablondaYok : 0;
            lSablonUyum.Text = son > 0 ? son + SablondaYokMetni : "";
            bool u = son > 0;
            // SagYerlesim runs only when the visibility of the chip or the mismatch line changes.
            if (g == cipGorunur && u == lSablonUyum.Visible) return;
            cipGorunur = g;
            lSablonCip.Visible = g;
            lSablonUyum.Visible = u;
            SagYerlesim();
        }

        /// <summary>
        /// Stacks the chip (22 px, 2 px gap) and, if visible, the mismatch line (20 px, 2 px gap),
        /// then adds 2. Example: oy 100 with both visible places them at 100 and 124 and returns
        /// 148.
        /// </summary>
        private int SablonCipYerlesim(int x, int w, int oy)
        {
            if (lSablonCip == null || !cipGorunur) return oy;
            lSablonCip.Bounds = new Rectangle(x, oy, w, 22); oy += 24;
            if (lSablonUyum.Visible) { lSablonUyum.Bounds = new Rectangle(x, oy, w, 20); oy += 22; }
            return oy + 2;
        }

        /// <summary>Uygulanan şablon değiştiyse seçili kaydı yeniden hazırla;
        /// şablonlar penceresi açıkken bir şey yapılmaz.</summary>
        private void SablonDegistiyse()
        {
            // Nothing happens while the collection dialog is open; SablonlariAc calls this again
            // after the dialog closes.
            if (pencereAcik) return;
            TaramaKaydi k = liste.SeciliKayit;
            TaramaIcerigi ic = sonIc;
            if (k == null || ic == null || isVar || !HazirMi(k)) return;
            // Re-preparing happens only when the applied template's written form differs from the
            // one recorded at preparation.
            if (Imza(UygulananSablon(k.Kimlik, ic)) == sonSablonImza) return;
            // Clearing hazirKimlik marks the record as unprepared before requesting preparation.
            hazirKimlik = null;
            HazirlikIste();
        }

        /// <summary>Koleksiyon penceresini aç.</summary>
        private void SablonlariAc()
        {
            // pencereAcik blocks re-entry and suspends SablonDegistiyse, and the finally block
            // resets it even if the dialog throws.
            if (kapandi || pencereAcik) return;
            pencereAcik = true;
            // The collection is reloaded before opening unless the engine exists and is in preview
            // mode.
            if (SablonMotoru == null || !SablonMotoru.OnizlemeKipi)
                HazirListeler.Yenile();
            try
            {
                using (var f = new SablonlarPenceresi(SablonMotoru, sonSablonId))
                    f.ShowDialog(this);
            }
            finally { pencereAcik = false; }
            if (!kapandi) SablonDegistiyse();
        }

        /// <summary>
        /// The selector's text is kept in seritAdlari. When it is unchanged, the tooltip and strip
        /// layout are not redone; the tooltip drops the " ▾" marker.
        /// </summary>
        private void SeciciYazisi(string ad)
        {
            if (bSablonSecici == null) return;
            string eski;
            if (seritAdlari.TryGetValue(bSablonSecici, out eski) && eski == SeciciMetni(ad)) return;
            seritAdlari[bSablonSecici] = SeciciMetni(ad);
            if (ipucu != null) ipucu.SetToolTip(bSablonSecici, SeciciMetni(ad).Replace(" ▾", ""));
            SeritYerlesim();
        }

        /// <summary>
        /// The previous menu is disposed before a new one is built, so only one exists at a time.
        /// </summary>
        private void SablonMenusuAc()
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || bSablonSecici == null || !bSablonSecici.Enabled) return;
            if (sablonMenusu != null) sablonMenusu.Dispose();
            sablonMenusu = KoyuMenu();
            sablonMenusu.Renderer = new MenuCubuguCizici();
            sablonMenusu.ShowCheckMargin = true;
            SablonMenusuKur(sablonMenusu, k);
            Tasarim.MenuGoster(sablonMenusu, bSablonSecici, new Point(0, bSablonSecici.Height + 2));
        }

        /// <summary>Şablon seçici menüsünü kur.</summary>
        private void SablonMenusuKur(ContextMenuStrip m, TaramaKaydi k)
        {
            // aktif is the resolved library id only when a name was resolved, so a record without
            // a template name checks the automatic item.
            TaramaIcerigi ic = sonIc;
            HazirListe lst = ic != null && ic.ListeId > 0 ? HazirListeler.Bul(ic.ListeId) : null;
            long aktif = sonSablonAdi != null ? sonSablonId : 0;
            bool bu;
            // For a hand-edited record, neither the automatic item nor any template item is
            // checked.
            lock (kayitYerlesimi) bu = kayitYerlesimi.ContainsKey(k.Kimlik);

            ToolStripMenuItem tepe = MenuOgesi(BuKaydaUygulaMetni, null);
            tepe.Enabled = false;
            tepe.Font = Tasarim.Metin(8f, true);
            m.Items.Add(tepe);

            List<KitaplikSablonu> tum = HazirListeler.Kitaplik();
            // Şablon çoksa öge yazısına göre arama kutusu.
            List<ToolStripMenuItem> ogeler = new List<ToolStripMenuItem>();
            // With more than eight templates, a search box filters only the template items by
            // case-insensitive substring under Turkish culture rules, and an empty query shows
            // them all.
            if (tum.Count > 8)
            {
                ToolStripTextBox ara = new ToolStripTextBox();
                ara.BackColor = Tasarim.HALKA; ara.ForeColor = Tasarim.TX;
                ara.BorderStyle = BorderStyle.FixedSingle;
                ara.AutoSize = false; ara.Width = AramaGenislik;
                ara.TextChanged += delegate
                {
                    string n = (ara.Text ?? "").Trim();
                    System.Globalization.CultureInfo c = new System.Globalization.CultureInfo("tr-TR");
                    foreach (ToolStripMenuItem o in ogeler)
                        o.Visible = n.Length == 0
                            || c.CompareInfo.IndexOf(o.Text, n, System.Globalization.CompareOptions.IgnoreCase) >= 0;
                };
                m.Items.Add(ara);
            }

            // The automatic item is labelled as the list's template when the list has no library
            // template id (SablonId below 1).
            ToolStripMenuItem yer = MenuOgesi(KendiligindenYerlesimMetni, lst != null && lst.SablonId < 1 ? ListeSablonuMetni : null);
            yer.Checked = aktif == 0 && !bu;
            yer.Click += delegate { SablonSec(0); };
            m.Items.Add(yer);
            foreach (KitaplikSablonu s in tum)
            {
                // The id is copied per iteration, so each click handler selects its own template.
                long id = s.Id;
                string ozet = Sablon.Ozet(s.Sablon);
                // The template that the content's list refers to has the list-template marker put
                // before its summary.
                if (lst != null && lst.SablonId == id)
                    ozet = ListeSablonuMetni + (ozet.Length > 0 ? " · " + ozet : "");
                ToolStripMenuItem o = MenuOgesi(s.Ad, ozet);
                o.Checked = id == aktif && !bu;
                o.Click += delegate { SablonSec(id); };
                m.Items.Add(o);
                ogeler.Add(o);
            }
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem yeniKaydet = MenuOgesi(YeniSablonOlarakKaydetMetni, null);
            // Saving as a new template needs an editable state, no save in progress and a template
            // engine.
            yeniKaydet.Enabled = DuzenlemeOlur() && !duzKaydediliyor && SablonMotoru != null;
            yeniKaydet.Click += delegate { YeniSablonOlarakKaydet(); };
            ToolStripMenuItem tumu = MenuOgesi(SablonlarMetni, null);
            tumu.Click += delegate { SablonlariAc(); };

            m.Items.Add(yeniKaydet);
            m.Items.Add(tumu);
        }
    }
}
