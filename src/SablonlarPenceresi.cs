/*
 * Shows the template library in a resizable dialog: a searchable list on the left, details, a
 * preview and actions for the selected template on the right, and a status bar at the bottom.
 * Doldur reads the library from HazirListeler, filters it by the search text, keeps or picks a
 * selection and calls Goster. Goster sets what is visible for that selection and for the delete
 * confirmation, then calls SagYerlesim, which places the right column by hand. Actions go to Motor
 * with callbacks, and each result comes back through Don before the status line is set. The form
 * subscribes to HazirListeler.Degisti in its constructor and unsubscribes in OnFormClosed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class SablonlarPenceresi : Form
    {
        public const string AltSatir = "Şablon, belgelerin kağıda nasıl yerleşeceğini saklar. Şablonlar pakette durur; paketteki herkes "
            + "kullanır. Bir şablonu birden çok hazır listeye atayabilirsiniz.";
        public const string BosKitaplik = "Henüz şablon yok. Yeni şablon ile başlayın ya da Taramalar'da bir kaydı "
            + "Yeni şablon olarak kaydet… ile kaydedin.";
        public const string Yukleniyor = "Şablonlar yükleniyor…";
        internal const int AltYukseklik = 52;
        public const string SilSorusu = "Bu şablon silinsin mi?";
        /// <summary>
        /// Goster replaces {n} with the number of using lists that still resolve through
        /// HazirListeler.Bul.
        /// </summary>
        public const string KullanilanSilSorusu = "Bu şablon silinsin mi? {n} liste kendiliğinden yerleşime döner.";
        public const string Silindi = "Şablon silindi.";
        public const string Silinemedi = "Şablon silinemedi.";
        public const string Hazirlanamadi = "Yerleşim hazırlanamadı.";
        public const string AraIpucu = "Şablon ara";
        public const string SablonsuzBaslik = "ŞABLONU OLMAYAN LİSTELER";
        public const string Kendiliginden = "Kendiliğinden yerleşim";
        public const string HazirRozeti = "Hazır";
        public const string HazirNotu = "Hazır şablon: değiştirilemez, silinemez. Çoğaltırsanız kopyası sizin şablonunuz olur.";
        public const string HerkeseAcikNotu = "Hazır şablon: değişiklikleriniz bütün kullanıcılara gider.";
        public const string HazirSilSorusu = "Bu hazır şablon silinsin mi? Bütün kullanıcıların listesinden kalkar; onu kullanan "
            + "listeler kendiliğinden yerleşime döner.";

        private readonly Motor motor;
        private readonly TextBox tAra;
        private readonly SkButon bYeni, bDuzenle, bAdlandir, bAta, bCogalt, bSil, bEvet, bHayir;
        private readonly SablonListesi liste;
        private readonly Label lSablonsuzB, lSablonsuz, lAd, lBos, lOgelerB, lListelerB, lSayfaB, lSayfa, lTarihB, lTarih;
        private readonly Label lSoru, lHazir, lDurum, lSayac;
        private readonly CipKutusu cOgeler, cListeler;
        private readonly SablonOnizleme onizleme;
        private readonly Panel sol, sag, solAlt;
        /// <summary>
        /// True while the inline delete question is shown. Goster then hides every action button
        /// and shows lSoru, bEvet and bHayir. A selection change, Escape, Vazgeç, Sil and a
        /// completed edit all reset it.
        /// </summary>
        private bool silOnayi;
        /// <summary>
        /// Both are recomputed by Goster and read by SagYerlesim. seciliHazir marks a built-in
        /// template. seciliAcik marks a shared one that is not built-in, so the two are never both
        /// true.
        /// </summary>
        private bool seciliHazir, seciliAcik;
        /// <summary>
        /// The same delegate instance is kept so OnFormClosed can remove it from
        /// HazirListeler.Degisti. While it stays subscribed, the event holds a reference to this
        /// form.
        /// </summary>
        private EventHandler degisti;
        /// <summary>
        /// -1 means no selection. Doldur also treats any value below 1 as no selection.
        /// </summary>
        private long seciliId = -1;

        public SablonlarPenceresi(Motor motor, long seciliBaslangic)
        {
            this.motor = motor;
            Text = "Şablonlar";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(860, 560);
            ClientSize = new Size(1000, 660);
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f);

            var ust = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 128), BackColor = Tasarim.BG };
            var baslik = Etiket("Şablonlar", 0, Tasarim.TX, true); baslik.Font = Tasarim.Baslik(16); baslik.AutoSize = true;
            baslik.Location = new Point(24, 14);
            var alt = Etiket(AltSatir, 9.5f, Tasarim.MU); alt.Location = new Point(24, 50);
            alt.Size = new Size(ClientSize.Width - 48, 36); alt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            tAra = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Tasarim.HALKA, ForeColor = Tasarim.TX,
                Font = Tasarim.Metin(9.75f), Location = new Point(24, 92), Width = 320, AccessibleName = AraIpucu };
            // Each keystroke refilters the list through Doldur.
            tAra.TextChanged += delegate { Doldur(); };
            AraIpucuKur(tAra, AraIpucu);
            bYeni = Dugme("Yeni şablon", DugmeBicimi.Birincil);
            bYeni.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The button is measured from the right edge and anchored right, so it follows the
            // window edge on resize.
            bYeni.Location = new Point(ClientSize.Width - 24 - bYeni.Width, 88);
            bYeni.Click += delegate { YeniSablon(); };
            ust.Controls.Add(baslik); ust.Controls.Add(alt); ust.Controls.Add(tAra); ust.Controls.Add(bYeni);

            // Alt çubuk.
            var altCubuk = new Panel { Dock = DockStyle.Bottom, Height = AltYukseklik, BackColor = Tasarim.MENU,
                Padding = new Padding(0, 10, 16, 10) };
            lSayac = Etiket("", 9, Tasarim.MU); lSayac.Dock = DockStyle.Left; lSayac.Width = 220;
            lSayac.TextAlign = ContentAlignment.MiddleLeft; lSayac.Padding = new Padding(16, 0, 0, 0);
            lDurum = Etiket("", 9, Tasarim.TX2); lDurum.Dock = DockStyle.Fill;
            lDurum.TextAlign = ContentAlignment.MiddleLeft;
            var esc = Etiket("Esc kapat", 9, Tasarim.MU); esc.Dock = DockStyle.Right; esc.Width = 100;
            esc.TextAlign = ContentAlignment.MiddleRight; esc.Padding = new Padding(0, 0, 12, 0);
            var bKapat = Dugme("Kapat", DugmeBicimi.Ikincil); bKapat.Width = Math.Max(bKapat.Width, 100);
            bKapat.Dock = DockStyle.Right; bKapat.Click += delegate { Close(); };
            altCubuk.Controls.Add(lDurum); altCubuk.Controls.Add(lSayac); altCubuk.Controls.Add(esc); altCubuk.Controls.Add(bKapat);
            // lDurum is Fill-docked. Keeping it at the front makes it dock last, so it gets only
            // the width left between lSayac and the right-docked controls.
            lDurum.BringToFront();

            // Sol sütun.
            sol = new Panel { Dock = DockStyle.Left, Width = 320, BackColor = Tasarim.BG,
                Padding = new Padding(24, 0, 12, 16) };
            liste = new SablonListesi { Dock = DockStyle.Fill };
            liste.SecimDegisti += delegate
            {
                long id = liste.SeciliId;
                // The handler only acts on a real change. Re-assigning the same id in Doldur
                // therefore neither clears a pending delete question nor rebuilds the details
                // twice.
                if (id != seciliId) { seciliId = id; silOnayi = false; Goster(); }
            };
            solAlt = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Tasarim.BG };
            lSablonsuzB = Etiket(SablonsuzBaslik, 8, Tasarim.MU, true); lSablonsuzB.Bounds = new Rectangle(0, 12, 280, 18);
            lSablonsuz = Etiket("", 9.25f, Tasarim.TX2); lSablonsuz.Bounds = new Rectangle(0, 34, 280, 60);
            lSablonsuz.AutoEllipsis = true;
            lSablonsuzB.Anchor = lSablonsuz.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            solAlt.Controls.Add(lSablonsuzB); solAlt.Controls.Add(lSablonsuz);
            sol.Controls.Add(liste); sol.Controls.Add(solAlt);

            // Sağ sütun.
            sag = new Panel { Dock = DockStyle.Fill, BackColor = Tasarim.BG, Padding = new Padding(12, 0, 24, 16) };
            lAd = Etiket("", 13, Tasarim.TX, true);
            lBos = Etiket(BosKitaplik, 10, Tasarim.MU);
            onizleme = new SablonOnizleme();
            lOgelerB = Etiket("", 8, Tasarim.MU, true); lListelerB = Etiket("", 8, Tasarim.MU, true);
            lSayfaB = Etiket("SAYFA", 8, Tasarim.MU, true); lTarihB = Etiket("SON DEĞİŞİKLİK", 8, Tasarim.MU, true);
            lSayfa = Etiket("", 9.5f, Tasarim.TX2); lTarih = Etiket("", 9.5f, Tasarim.TX2);
            cOgeler = new CipKutusu(); cListeler = new CipKutusu();

            bDuzenle = Dugme("Düzenle", DugmeBicimi.Birincil);
            bAdlandir = Dugme("Yeniden adlandır", DugmeBicimi.Ikincil);
            bAta = Dugme("Listelere ata…", DugmeBicimi.Ikincil);
            bCogalt = Dugme("Çoğalt", DugmeBicimi.Ikincil);
            bSil = Dugme("Sil", DugmeBicimi.Ikincil);
            bSil.ForeColor = Tasarim.ER;
            lSoru = Etiket("", 9.5f, Tasarim.WA); lSoru.TextAlign = ContentAlignment.MiddleLeft;
            lHazir = Etiket(HazirNotu, 9.25f, Tasarim.MU); lHazir.TextAlign = ContentAlignment.MiddleLeft;
            bEvet = Dugme("Sil", DugmeBicimi.Birincil);
            bHayir = Dugme("Vazgeç", DugmeBicimi.Ikincil);
            bDuzenle.Click += delegate { Duzenle(); };
            bAdlandir.Click += delegate { Adlandir(); };
            bAta.Click += delegate { Ata(); };
            bCogalt.Click += delegate { Cogalt(); };
            // This only switches to the confirmation state; the delete itself runs from bEvet.
            bSil.Click += delegate { silOnayi = true; Goster(); };
            bEvet.Click += delegate { Sil(); };
            bHayir.Click += delegate { silOnayi = false; Goster(); };

            sag.Controls.AddRange(new Control[] { lAd, lBos, onizleme, lOgelerB, cOgeler, lListelerB, cListeler,
                lSayfaB, lSayfa, lTarihB, lTarih, bDuzenle, bAdlandir, bAta, bCogalt, bSil, lSoru, lHazir, bEvet, bHayir });
            sag.Resize += delegate { SagYerlesim(); };

            Controls.Add(sag); Controls.Add(sol); Controls.Add(ust); Controls.Add(altCubuk);
            // sag is Fill-docked, so it is brought to the front to dock last and take the area
            // left by ust, altCubuk and sol.
            sag.BringToFront();

            // This is only a wish. Doldur replaces it with the first visible template if the id is
            // below 1 or not in the filtered list.
            seciliId = seciliBaslangic;
            degisti = delegate
            {
                // The refresh is posted through Don, so it runs on the form's thread and is
                // dropped while no handle exists. That is why the constructor calls Doldur
                // directly below.
                Don(delegate { Doldur(); });
            };
            HazirListeler.Degisti += degisti;
            Doldur();
        }

        /// <summary>
        /// A size of 0 keeps the inherited font; the title uses this and sets its own font
        /// afterwards. UseMnemonic is off so an '&amp;' in a template or list name shows as
        /// written.
        /// </summary>
        internal static Label Etiket(string metin, float boy, Color renk, bool kalin = false)
        {
            var etiket = new Label { AutoSize = false, Text = metin, ForeColor = renk, BackColor = Color.Transparent,
                UseMnemonic = false, AutoEllipsis = true };
            if (boy > 0) etiket.Font = Tasarim.Metin(boy, kalin);
            return etiket;
        }

        internal static SkButon Dugme(string metin, DugmeBicimi bicim)
        {
            // SagYerlesim assumes this fixed 34-pixel height when it places the button row and the
            // text beside it.
            var dugme = new SkButon { Text = metin, Bicim = bicim, Height = 34, TabStop = false };
            dugme.Sigdir();
            return dugme;
        }

        /// <summary>
        /// The cue banner needs a native handle, so it is set in HandleCreated. This also repeats
        /// it whenever the handle is recreated. A wParam of 1 keeps the hint visible while the box
        /// has focus. Any failure is ignored, and the hint text is also kept in Tag.
        /// </summary>
        internal static void AraIpucuKur(TextBox t, string ipucu)
        {
            t.Tag = ipucu;
            t.HandleCreated += delegate
            {
                try { SendMessage(t.Handle, EM_SETCUEBANNER, (IntPtr)1, ipucu); }
                catch (Exception) { }
            };
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Known error codes become readable reasons; any other code is shown as it is. For
        /// example, "ag" yields "Şablonlar alınamadı: sunucuya ulaşılamadı; internet bağlantınızı
        /// denetleyin.".
        /// </summary>
        public static string AlinamadiMetni(string kod)
        {
            string neden;
            switch (kod)
            {
                case "totp_gerekli": neden = "paketinizin ana kullanıcısı iki adımlı doğrulamayı zorunlu tutuyor; panelde doğrulama uygulamasını kurun"; break;
                case "modul_yok": neden = "paketinizde Kopya yok"; break;
                case "oturum_yok": neden = "programda oturum açık değil"; break;
                case "ag": neden = "sunucuya ulaşılamadı; internet bağlantınızı denetleyin"; break;
                default: neden = kod; break;
            }
            return "Şablonlar alınamadı: " + neden + ".";
        }

        private void Durum(string metin, Color renk)
        {
            lDurum.ForeColor = renk;
            lDurum.Text = metin;
        }

        /// <summary>
        /// BeginInvoke queues m and returns at once. Before the handle exists or after disposal, m
        /// is dropped. Exceptions from posting are swallowed, for example when the handle goes away
        /// between the check and the call.
        /// </summary>
        private void Don(MethodInvoker m)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); }
            catch (Exception) { }
        }

        /// <summary>
        /// DateTime.MinValue stands for "no date" and shows a dash. Any other value is converted
        /// from UTC to local time and printed day.month.year with invariant digits.
        /// </summary>
        private static string Tarih(DateTime utc)
        {
            return utc == DateTime.MinValue ? "—"
                : utc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        private static string Kullanim(int n)
        {
            // Zero or a negative count gives the "not used" text; 3 gives "3 listede
            // kullanılıyor".
            return n <= 0 ? "Hiçbir listede kullanılmıyor" : n + " listede kullanılıyor";
        }

        private void Doldur()
        {
            var kitaplik = HazirListeler.Kitaplik();
            string hata = HazirListeler.SonHata;
            // If the library has entries, lBos only appears when the filter hides them all, so it
            // keeps the empty-library text. If the library is empty, a load error wins, then
            // "loaded but empty", and otherwise the loading text.
            lBos.Text = kitaplik.Count > 0 ? BosKitaplik : (hata != null ? AlinamadiMetni(hata)
                : (HazirListeler.Yuklendi ? BosKitaplik : Yukleniyor));
            string ara = (tAra.Text ?? "").Trim();
            // A Turkish culture makes the case-insensitive search treat dotted and dotless i
            // correctly, so "iş" also finds "İş".
            var kultur = new CultureInfo("tr-TR");
            var goruntu = new System.Collections.Generic.List<KitaplikSablonu>();
            foreach (var sablon in kitaplik)
            {
                if (ara.Length > 0 && kultur.CompareInfo.IndexOf(sablon.Ad ?? "", ara,
                    System.Globalization.CompareOptions.IgnoreCase) < 0) continue;
                goruntu.Add(sablon);
            }
            liste.Doldur(goruntu, Kullanim, Tarih);
            // The current selection survives only if it is still in the filtered list; otherwise
            // the first visible template is taken. For example, typing text that hides the
            // selected template moves the selection to the first match.
            if (goruntu.Count > 0 && (seciliId < 1 || goruntu.Find(delegate(KitaplikSablonu x) { return x.Id == seciliId; }) == null))
                seciliId = goruntu[0].Id;
            // An empty result clears the selection, so Goster shows lBos instead of details.
            if (goruntu.Count == 0) seciliId = -1;
            liste.SeciliId = seciliId;

            var sablonsuz = new System.Collections.Generic.List<string>();
            var listeler = HazirListeler.SablonListeleri();
            foreach (var hazirListe in listeler)
                if (hazirListe.SablonId < 1) sablonsuz.Add(hazirListe.Ad + " — Kendiliğinden yerleşim");
            lSablonsuz.Text = sablonsuz.Count == 0 ? "Bütün listelerin şablonu var." : string.Join(Environment.NewLine, sablonsuz.ToArray());
            lSayac.Text = kitaplik.Count + " şablon · " + listeler.Count + " hazır liste";
            // Without a Motor nothing can be saved, so creation is disabled here and the
            // per-template actions are disabled in Goster.
            bYeni.Enabled = motor != null;
            Goster();
        }

        private void Goster()
        {
            // The lookup uses the whole library, not the filtered list. Doldur keeps seciliId
            // inside the filtered set, so the two agree.
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            bool seciliVar = s != null;
            lBos.Visible = !seciliVar;
            foreach (Control c in new Control[] { lAd, onizleme, lOgelerB, cOgeler, lListelerB, cListeler, lSayfaB, lSayfa, lTarihB, lTarih })
                c.Visible = seciliVar;
            bool duzenlenebilir = seciliVar && motor != null;
            seciliHazir = seciliVar && s.Hazir;
            seciliAcik = seciliVar && s.HerkeseAcik && !s.Hazir;
            // Built-in templates cannot be edited, renamed or deleted, so those buttons are
            // hidden. Assigning and duplicating stay available. Confirmation mode hides all five
            // buttons.
            bDuzenle.Visible = bAdlandir.Visible = bSil.Visible = seciliVar && !silOnayi && !seciliHazir;
            bAta.Visible = bCogalt.Visible = seciliVar && !silOnayi;
            lHazir.Text = seciliAcik ? HerkeseAcikNotu : HazirNotu;
            lHazir.Visible = (seciliHazir || seciliAcik) && !silOnayi;
            // Buttons can be visible yet disabled: they are only enabled when a template is
            // selected and a Motor exists.
            bDuzenle.Enabled = bAdlandir.Enabled = bAta.Enabled = bCogalt.Enabled = bSil.Enabled = duzenlenebilir;
            lSoru.Visible = bEvet.Visible = bHayir.Visible = seciliVar && silOnayi;
            if (seciliVar)
            {
                lAd.Text = s.Ad;
                // Kur has to run first, because the element chips below are read back from
                // onizleme.Kutular.
                onizleme.Kur(s.Sablon);

                var ogeler = new System.Collections.Generic.List<string>();
                foreach (YerlesimKutusu box in onizleme.Kutular) ogeler.Add(YerlesimDuzenleyici.Etiketi(box));
                lOgelerB.Text = "ÖĞELER (" + ogeler.Count + ")";
                cOgeler.Ayarla(ogeler, true);

                var listeAdlari = new System.Collections.Generic.List<string>();
                // Ids that no longer resolve to a list are skipped. The count shown in the header
                // and used in the delete question covers only existing lists.
                foreach (long id in s.Listeler)
                {
                    HazirListe hl = HazirListeler.Bul(id);
                    if (hl != null) listeAdlari.Add(hl.Ad);
                }
                lListelerB.Text = "KULLANAN LİSTELER (" + listeAdlari.Count + ")";
                cListeler.Ayarla(listeAdlari.Count > 0 ? listeAdlari
                    : new System.Collections.Generic.List<string> { "Hiçbir listede kullanılmıyor" }, false);

                int sayfa = Sablon.SayfaSayisi(s.Sablon);
                lSayfa.Text = sayfa + " sayfa · A4 dikey";
                lTarih.Text = Tarih(s.Guncelleme);
                // A shared template gets the warning that all users lose it. Otherwise the text
                // depends on the count: for example, 2 using lists give "Bu şablon silinsin mi? 2
                // liste kendiliğinden yerleşime döner.".
                lSoru.Text = seciliAcik ? HazirSilSorusu
                    : (listeAdlari.Count > 0 ? KullanilanSilSorusu.Replace("{n}", listeAdlari.Count.ToString(CultureInfo.InvariantCulture))
                    : SilSorusu);
            }
            // Layout must follow, because visibility and text lengths changed above decide
            // positions and heights.
            SagYerlesim();
        }

        private void SagYerlesim()
        {
            int x = sag.Padding.Left;
            // The width never drops below 200 pixels, even in a very narrow column.
            int w = Math.Max(200, sag.ClientSize.Width - sag.Padding.Horizontal);
            int y = 0;
            lBos.Bounds = new Rectangle(x, 8, w, 60);
            lAd.Bounds = new Rectangle(x, y, w, 28); y += 36;

            // The button row is pinned to the bottom padding, with the same 34-pixel height that
            // Dugme gives.
            int dugmeY = sag.ClientSize.Height - sag.Padding.Bottom - 34;
            int bx = x;
            foreach (SkButon b in new[] { bDuzenle, bAdlandir, bAta, bCogalt, bSil })
            {
                // For a built-in template the three hidden buttons are skipped, so bAta and
                // bCogalt close up without gaps.
                if (seciliHazir && (b == bDuzenle || b == bAdlandir || b == bSil)) continue;
                b.Location = new Point(bx, dugmeY);
                bx = b.Right + 8;
            }
            int bilgiGen = Math.Max(40, x + w - bx - 4);
            int bilgiY = dugmeY;
            // The note stays beside the buttons when it fits in one 34-pixel row. Otherwise it
            // moves above the buttons at full width. When it is shown there, bilgiY rises to its
            // top so the preview stops above it.
            if (MetinYuksekligi(lHazir, bilgiGen) > 34)
            {
                int h = Math.Max(20, MetinYuksekligi(lHazir, w));
                lHazir.Bounds = new Rectangle(x, dugmeY - 8 - h, w, h);
                if ((seciliHazir || seciliAcik) && !silOnayi) bilgiY = lHazir.Top;
            }
            else lHazir.Bounds = new Rectangle(bx + 4, dugmeY, bilgiGen, 34);
            // The confirm pair is right-aligned. The question takes the width to their left and is
            // bottom-aligned with the buttons, so extra wrapped lines grow upward.
            bHayir.Location = new Point(x + w - bHayir.Width, dugmeY);
            bEvet.Location = new Point(bHayir.Left - 8 - bEvet.Width, dugmeY);
            int soruG = Math.Max(40, bEvet.Left - 12 - x);
            int soruH = Math.Max(34, MetinYuksekligi(lSoru, soruG));
            lSoru.Bounds = new Rectangle(x, dugmeY + 34 - soruH, soruG, soruH);
            // bilgiY ends as the higher of the note top and the question top, marking how far down
            // the preview may reach.
            if (silOnayi) bilgiY = Math.Min(bilgiY, lSoru.Top);

            // Önizleme + sayfa grubu.
            int onizlemeGen = Math.Min(300, Math.Max(160, (w - 24) / 2));
            // The height follows the page aspect ratio plus 26 pixels for the frame. It is capped
            // by the space above bilgiY minus 12 but never falls below 120.
            int onizlemeYuk = Math.Max(120, Math.Min((int)(onizlemeGen * YerlesimHesap.SayfaY / YerlesimHesap.SayfaG) + 26, bilgiY - y - 12));
            onizleme.Bounds = new Rectangle(x, y, onizlemeGen, onizlemeYuk);

            // The details column starts 24 pixels right of the preview and is at least 120 wide.
            int sx = x + onizlemeGen + 24, sw = Math.Max(120, w - onizlemeGen - 24), sy = y;
            lOgelerB.Bounds = new Rectangle(sx, sy, sw, 18); sy += 22;
            // Each chip box gets its height for the given width from Yukseklik, and the next
            // header is placed below it.
            cOgeler.Width = sw; cOgeler.Location = new Point(sx, sy); cOgeler.Height = cOgeler.Yukseklik(sw);
            sy += cOgeler.Height + 12;
            lListelerB.Bounds = new Rectangle(sx, sy, sw, 18); sy += 22;
            cListeler.Width = sw; cListeler.Location = new Point(sx, sy); cListeler.Height = cListeler.Yukseklik(sw);
            sy += cListeler.Height + 12;
            lSayfaB.Bounds = new Rectangle(sx, sy, sw, 18); sy += 20;
            lSayfa.Bounds = new Rectangle(sx, sy, sw, 22); sy += 30;
            lTarihB.Bounds = new Rectangle(sx, sy, sw, 18); sy += 20;
            lTarih.Bounds = new Rectangle(sx, sy, sw, 22);
        }

        private static int MetinYuksekligi(Label l, int genislik)
        {
            // The height is measured with word wrapping at the given width, at least 1 pixel, with
            // up to 1000 pixels of height allowed.
            return TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(Math.Max(1, genislik), 1000),
                TextFormatFlags.WordBreak).Height;
        }

        private void YeniSablon()
        {
            if (motor == null) return;
            string ad;
            // Only a name is asked for here, and id 0 marks a new template. Nothing is stored
            // until the editor saves.
            using (var form = new SablonAdiPenceresi("Yeni şablon", HazirListeler.BostakiAd("Yeni şablon"), 0, null))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                ad = form.Ad;
            }
            DuzenleyiciAc(0, ad, null);
        }

        private void Duzenle()
        {
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            if (s == null || s.Hazir || motor == null) return;
            DuzenleyiciAc(s.Id, s.Ad, s.Sablon);
        }

        private void DuzenleyiciAc(long id, string ad, Sablon sablon)
        {
            long yeniId = id;
            // yeniId is captured and updated after the first successful save. Later saves in the
            // same editor session therefore update that template instead of creating another. The
            // name is sent only while the id is still 0. For example, a new template is saved
            // first with id 0 and its name; if Motor returns k.Id 42, the next save sends 42 and a
            // null name.
            Action<Sablon, Action<bool, string>> kaydet = delegate(Sablon yaz, Action<bool, string> sonuc)
            {
                motor.SablonKaydet(yeniId, yeniId > 0 ? null : ad, yaz, delegate(bool tamam, string hata, KitaplikSablonu k)
                {
                    if (tamam && k != null) yeniId = k.Id;
                    sonuc(tamam, hata);
                });
            };
            using (var duz = new YerlesimDuzenleyici(ad, sablon, kaydet))
            {
                // Without OK and a recorded save, the method returns without reselecting or
                // refreshing.
                if (duz.ShowDialog(this) != DialogResult.OK || !duz.Kaydedildi) return;
            }
            // Selecting the saved id makes Doldur show the template just created or edited.
            if (yeniId > 0) seciliId = yeniId;
            silOnayi = false;
            Durum("Şablon kaydedildi.", Tasarim.OK);
            Doldur();
        }

        private void Adlandir()
        {
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            if (s == null || s.Hazir || motor == null) return;
            string ad;
            using (var form = new SablonAdiPenceresi("Yeniden adlandır", s.Ad, s.Id, null))
            {
                // An unchanged name makes no call.
                if (form.ShowDialog(this) != DialogResult.OK || form.Ad == s.Ad) return;
                ad = form.Ad;
            }
            // Clearing the status first keeps an older message from standing next to the pending
            // request.
            Durum("", Tasarim.TX2);
            // Only the new name is sent, with null in place of the layout.
            motor.SablonKaydet(s.Id, ad, null, delegate(bool tamam, string hata, KitaplikSablonu k)
            {
                Don(delegate
                {
                    Durum(tamam ? "Şablonun adı değişti: " + ad
                        : (string.IsNullOrEmpty(hata) ? "Şablon kaydedilemedi." : hata), tamam ? Tasarim.OK : Tasarim.ER);
                });
            });
        }

        private void Ata()
        {
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            if (s == null || motor == null) return;
            System.Collections.Generic.List<long> secilen;
            using (var form = new ListeAtaPenceresi(s))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                secilen = form.Secilen;
            }
            Durum("", Tasarim.TX2);
            // The id is copied to a local before the asynchronous call, so the callback refers to
            // the template that was selected when the call was made.
            long sablonId = s.Id;
            motor.SablonAta(sablonId, secilen, delegate(bool tamam, string hata)
            {
                Don(delegate
                {
                    Durum(tamam ? "Listeler güncellendi." : (string.IsNullOrEmpty(hata) ? "Şablon listelere atanamadı." : hata),
                        tamam ? Tasarim.OK : Tasarim.ER);
                });
            });
        }

        private void Cogalt()
        {
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            if (s == null || motor == null) return;
            // The copy is always sent with id 0 and a name derived from the original. Built-in
            // templates can be duplicated too.
            string ad = HazirListeler.BostakiAd(s.Ad + " (kopya)");
            Durum("", Tasarim.TX2);
            motor.SablonKaydet(0, ad, s.Sablon, delegate(bool tamam, string hata, KitaplikSablonu k)
            {
                Don(delegate
                {
                    // On success the copy becomes the selection, and Doldur shows it.
                    if (tamam && k != null) { seciliId = k.Id; Doldur(); }
                    Durum(tamam ? "Şablon çoğaltıldı: " + ad
                        : (string.IsNullOrEmpty(hata) ? "Şablon kaydedilemedi." : hata), tamam ? Tasarim.OK : Tasarim.ER);
                });
            });
        }

        private void Sil()
        {
            // The question closes at once, so the Goster call at the end restores the normal
            // buttons while the delete runs. Doldur refreshes again when the callback arrives.
            silOnayi = false;
            KitaplikSablonu s = HazirListeler.SablonBul(seciliId);
            if (s == null || s.Hazir || motor == null) { Goster(); return; }
            Durum("", Tasarim.TX2);
            motor.SablonSil(s.Id, delegate(bool tamam, string hata)
            {
                Don(delegate
                {
                    Durum(tamam ? Silindi : (string.IsNullOrEmpty(hata) ? Silinemedi : hata), tamam ? Tasarim.OK : Tasarim.ER);
                    Doldur();
                });
            });
            Goster();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // The first Escape cancels a pending delete question; only the next one closes the
                // form.
                if (silOnayi) { silOnayi = false; Goster(); }
                else Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // This runs after base.OnHandleCreated, so the native window exists when
            // Tasarim.KoyuBaslik is called.
            Tasarim.KoyuBaslik(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // degisti is set to null after removal, so a second close does not remove it twice.
            if (degisti != null) { HazirListeler.Degisti -= degisti; degisti = null; }
            base.OnFormClosed(e);
        }
    }
}
