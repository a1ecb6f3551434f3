/*
 * Runs the side panel that sets print options for the selected scan record, and also handles
 * template choice, context menus, list-number lookups, save-path text and multi-selection of
 * layout boxes. BaskiPaneliKur builds the copies, duplex and watermark controls hidden.
 * BaskiPaneliEsle syncs the panel with the selected record: it resets the panel from the list's
 * print settings only when the record or those settings change, then re-lays out, enables controls
 * and redraws the preview. panelNusha, panelFiligran and panelAnahtari hold the panel state. While
 * paneliKuruyor is set, control events are ignored so syncing does not count as a user edit.
 * EtkinBaski merges the panel state with the list settings; the preview and save name use the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : System.Windows.Forms.Form
    {
      /// <summary>
      /// Does nothing without a selected record or when isVar or kapandi is set. A positive id
      /// picks a library template; zero or less means automatic layout, as the step label and
      /// status text show.
      /// </summary>
      void SablonSec(long id)
      {
        TaramaKaydi k = liste.SeciliKayit;
        if (k == null || isVar || kapandi) return;
        AyarAdimi(id > 0 ? "şablon uygulama" : "sayfalara dağıtma");
        // These per-record maps are read and written under a lock on the map itself, as
        // listeNolari is below.
        lock (kayitSablonu) kayitSablonu[k.Kimlik] = id;
        // Dropping the stored layout and clearing hazirKimlik before HazirlikIste means the record
        // is prepared again under the new choice, not reused from before.
        lock (kayitYerlesimi) kayitYerlesimi.Remove(k.Kimlik);
        DuzenKirli(k.Kimlik);
        DuzModelBirak();
        DuzenlemeDugmeleri();
        hazirKimlik = null;
        HazirlikIste();
        KitaplikSablonu sec = id > 0 ? HazirListeler.SablonBul(id) : null;
        string sAd = sec != null ? sec.Ad : KendiligindenYerlesimMetni;
        Durum(SablonUygulandiMetni + sAd, Tasarim.OK);
        // Son taramanın listesi başka bir şablon kullanıyorsa, seçimi o listeye de atamak önerilir.
        TaramaIcerigi sonIcerik = sonIc;
        HazirListe sonListe = sonIcerik != null && sonIcerik.ListeId > 0 ? HazirListeler.Bul(sonIcerik.ListeId) : null;
        // Offers the action only when the last scan's list differs from the choice and at least
        // one side is a real template. For example, a list on template 5 with automatic chosen (id
        // 0) is offered, and ListeyeAta then removes it from template 5. Two different
        // non-positive ids are not offered.
        if (sonListe != null && sonListe.SablonId != id && SablonMotoru != null && (id > 0 || sonListe.SablonId > 0))
        {
          long bilgiListe = sonListe.Id;
          // Trimming trailing spaces and colons turns the status prefix into a card title.
          Kart().GosterEylem(SablonUygulandiMetni.TrimEnd(' ', ':'), sAd,
            sonListe.Ad + " listesine de ata", delegate { ListeyeAta(bilgiListe, id); });
          KartYeri();
          kart.BringToFront();
        }
        else Bildir(SablonUygulandiMetni + sAd, null, null, false);
      }

      // Şablonu listeye atar; kendiliğinden yerleşim seçildiyse listeyi bağlı olduğu şablondan çıkarır.
      void ListeyeAta(long listeId, long id)
      {
        HazirListe l = HazirListeler.Bul(listeId);
        if (l == null || SablonMotoru == null) return;
        // beklenen is the template whose list set gets rewritten: the chosen one when id > 0,
        // otherwise the list's current template.
        long beklenen = id;
        List<long> yeni;
        if (id > 0)
        {
          KitaplikSablonu s = HazirListeler.SablonBul(id);
          // A new list is built from the template's lists, so the template's own collection is not
          // edited here; a missing template starts from empty.
          yeni = s != null ? new List<long>(s.Listeler) : new List<long>();
          // The Contains check keeps the list id from being added twice.
          if (!yeni.Contains(listeId)) yeni.Add(listeId);
        }
        else
        {
          beklenen = l.SablonId;
          // "Kendiliğinden" seçildiyse liste, bağlı olduğu şablonun listelerinden çıkarılır.
          if (beklenen < 1) return;
          KitaplikSablonu s = HazirListeler.SablonBul(beklenen);
          yeni = s != null ? new List<long>(s.Listeler) : new List<long>();
          yeni.Remove(listeId);
        }
        string listeAdi = l.Ad;
        // The result arrives through a callback; the status text is only written through Don and
        // skipped once the window has closed.
        SablonMotoru.SablonAta(beklenen, yeni, delegate(bool tamam, string hata)
        {
          Don(delegate
          {
            if (kapandi) return;
            if (tamam) Durum(listeAdi + (id > 0 ? " listesi bu şablonu kullanır." : " listesi kendiliğinden yerleşimle gelir."), Tasarim.OK);
            else Durum(string.IsNullOrEmpty(hata) ? "Şablon listelere atanamadı." : hata, Tasarim.ER);
          }, delegate { });
        });
      }

      /// <summary>
      /// Creates the three context menus and the tooltip that UstCubukKapat disposes;
      /// BaskiPaneliKur only sets tooltips when ipucu exists.
      /// </summary>
      void UstCubukKur()
      {
        metinMenusu = new ContextMenuStrip();
        kayitMenusu = new ContextMenuStrip();
        ayarlarMenusu = new ContextMenuStrip();
        ipucu = new System.Windows.Forms.ToolTip();
      }

      /// <summary>
      /// Appends the item when sira is negative or past the end (for example -1, or 5 in a 3-item
      /// menu), otherwise inserts it there. A given enable condition is stored in menuKosullari for
      /// KoyuMenu's Opening handler.
      /// </summary>
      internal System.Windows.Forms.ToolStripMenuItem MenuyeEkle(ContextMenuStrip menu, int sira,
        string metin, string sag, Action tik, Func<bool> etkin)
      {
        System.Windows.Forms.ToolStripMenuItem o = MenuOgesi(metin, sag);
        if (tik != null) o.Click += delegate { tik(); };
        if (etkin != null) menuKosullari[o] = etkin;
        if (sira < 0 || sira >= menu.Items.Count) menu.Items.Add(o);
        else menu.Items.Insert(sira, o);
        return o;
      }

      /// <summary>
      /// Builds a dark-styled menu whose top-level items are re-enabled or disabled from
      /// menuKosullari each time it opens, so enabled states match the moment of opening.
      /// </summary>
      ContextMenuStrip KoyuMenu()
      {
        ContextMenuStrip m = new ContextMenuStrip();
        m.Renderer = new MenuCubuguCizici();
        m.BackColor = Tasarim.CARD;
        m.ForeColor = Tasarim.TX;
        m.Font = Tasarim.Metin(9.75f, false);
        m.ShowImageMargin = false;
        m.ShowItemToolTips = true;
        m.Opening += delegate
        {
          foreach (System.Windows.Forms.ToolStripItem o in m.Items)
          {
            Func<bool> kosul;
            if (menuKosullari.TryGetValue(o, out kosul)) o.Enabled = kosul();
          }
        };
        return m;
      }

      /// <summary>
      /// Each field is nulled after disposal, so a second call finds nulls and does nothing more
      /// for them.
      /// </summary>
      void UstCubukKapat()
      {
        MenuCubuguKapat();
        foreach (ContextMenuStrip m in new ContextMenuStrip[] { metinMenusu, kayitMenusu, ayarlarMenusu })
          if (m != null) m.Dispose();
        metinMenusu = kayitMenusu = ayarlarMenusu = null;
        if (ipucu != null) { ipucu.Dispose(); ipucu = null; }
      }

      // Yazıcı çipi en çok verilen genişliğe sığdırılır; sığmayan yazıcı adı sonuna … konarak kısaltılır.
      void CipSigdir(int enCok)
      {
        // Returns without changes until both the chip button and the printer name exist.
        if (bYazici == null || cipAd == null) return;
        if (cipAd.Length == 0)
        {
          bYazici.Text = "Yazıcı seçilmedi";
          bYazici.Sigdir();
        }
        else
        {
          string ek = cipSessiz ? " · sessiz" : "";
          string ad = cipAd;
          bYazici.Text = "Yazıcı: " + ad + ek;
          bYazici.Sigdir();
          // Drops one character at a time, plus any trailing spaces, and measures again. A name of
          // "Ofis A" goes to "Ofis …" and then "Ofi…". At least one character always stays, which
          // is why the width cap below may still be needed.
          while (bYazici.Width > enCok && ad.Length > 1)
          {
            ad = ad.Substring(0, ad.Length - 1).TrimEnd();
            bYazici.Text = "Yazıcı: " + ad + "…" + ek;
            bYazici.Sigdir();
          }
        }
        // Kısaltma yetmezse genişlik sınırlanır
        if (bYazici.Width > enCok) bYazici.Width = enCok;
      }

      // Sağ panelde kopya sayısı, arkalı önlü anahtarı ve filigran denetimleri kurulur.
      void BaskiPaneliKur()
      {
        lNusha = Etiket(KopyaSayisiMetni, 9f, Tasarim.MU, true);
        bNushaEksi = Dugme("−", DugmeBicimi.Ikincil); bNushaEksi.AccessibleName = "Kopya sayısını azalt";
        bNushaArti = Dugme("+", DugmeBicimi.Ikincil); bNushaArti.AccessibleName = "Kopya sayısını artır";
        lNushaSayi = Etiket("1", 10f, Tasarim.TX, true);
        lNushaSayi.AutoSize = false; lNushaSayi.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        lFiligran = Etiket("Filigran", 9f, Tasarim.MU, true);
        aFiligran = new AnahtarKutusu(false); aFiligran.AccessibleName = "Filigran"; aFiligran.TabStop = false;
        tFiligran = new System.Windows.Forms.TextBox();
        tFiligran.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        tFiligran.BackColor = Tasarim.HALKA; tFiligran.ForeColor = Tasarim.TX;
        tFiligran.Font = Tasarim.Metin(9.75f, false); tFiligran.MaxLength = Baski.FiligranUzunlugu;
        tFiligran.AccessibleName = "Filigran yazısı";
        bYaziFiligran = Dugme("Yazı ve filigran…", DugmeBicimi.Baglanti); bYaziFiligran.Height = 28;
        lArkaliOnlu = Etiket(ArkaliOnluMetni, 9f, Tasarim.MU, true);
        // The duplex switch starts from the saved setting, while the watermark switch starts off
        // and is later matched to panelFiligran.
        aArkaliOnlu = new AnahtarKutusu(ayarlar.ArkaliOnlu);
        aArkaliOnlu.AccessibleName = ArkaliOnluMetni; aArkaliOnlu.TabStop = false;
        if (ipucu != null)
        {
          ipucu.SetToolTip(aArkaliOnlu, ArkaliOnluIpucu);
          ipucu.SetToolTip(lArkaliOnlu, ArkaliOnluIpucu);
        }
        // Switch changes made by BaskiPaneliGoster happen while paneliKuruyor is set, so only user
        // clicks reach ArkaliOnluAnahtari and FiligranAnahtari.
        aArkaliOnlu.Degisti += delegate(bool acik) { if (!paneliKuruyor) ArkaliOnluAnahtari(acik); };
        bNushaEksi.Click += delegate { NushaDegistir(-1); };
        bNushaArti.Click += delegate { NushaDegistir(1); };
        aFiligran.Degisti += delegate(bool acik) { if (!paneliKuruyor) FiligranAnahtari(acik); };
        // Typed text goes straight into panelFiligran.Yazi. The preview overlay is redrawn only
        // when BaskiHazir allows it and is cleared otherwise.
        tFiligran.TextChanged += delegate(object s, EventArgs e)
        {
          if (paneliKuruyor) return;
          panelFiligran.Yazi = tFiligran.Text;
          var sec = liste.SeciliKayit;
          KatmanYenile(BaskiHazir(sec) ? sec : null);
        };
        // Filigran notu çok satırlı değildir; Enter yeni satır yapmaz, odak listeye döner.
        tFiligran.KeyDown += delegate(object s, KeyEventArgs e)
        {
          if (e.KeyCode != Keys.Return) return;
          e.Handled = e.SuppressKeyPress = true;
          liste.Focus();
        };
        bYaziFiligran.Click += delegate { if (YaziFiligranAc != null) YaziFiligranAc(); };
        // All controls are added to sag hidden; NushaYerlesim later shows the copies and duplex
        // rows and positions them, and FiligranYerlesim positions the watermark row.
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { lNusha, bNushaEksi,
          lNushaSayi, bNushaArti, lArkaliOnlu, aArkaliOnlu, lFiligran, aFiligran, tFiligran, bYaziFiligran })
        { c.Visible = false; sag.Controls.Add(c); }
        BaskiPaneliGoster();
      }

      void BaskiPaneliGoster()
      {
        // lNusha is null until BaskiPaneliKur runs, so calls before that are ignored.
        if (lNusha == null) return;
        // The finally block clears paneliKuruyor even if setting a control throws, so later user
        // events are not silenced.
        paneliKuruyor = true;
        try
        {
          lNushaSayi.Text = panelNusha.ToString(System.Globalization.CultureInfo.InvariantCulture);
          // Yalnızca görünür durum eşlenir; anahtar olayları bu sırada işlenmez.
          if (aArkaliOnlu.Acik != ayarlar.ArkaliOnlu) aArkaliOnlu.Degistir();
          if (aFiligran.Acik != panelFiligran.Acik) aFiligran.Degistir();
          string met = panelFiligran.Yazi ?? "";
          if (tFiligran.Text != met) tFiligran.Text = met;
        }
        finally { paneliKuruyor = false; }
      }

      bool BaskiHazir(TaramaKaydi k)
      {
        // A record can be printed only if it exists, has nothing left to mark, passes HazirMi, and
        // baski exists and is not itself waiting to be marked.
        return k != null && !k.IsaretlenecekVar && HazirMi(k) && baski != null && !baski.Isaretlenecek;
      }

      void BaskiDugmeleri(TaramaKaydi k)
      {
        if (lNusha == null) return;
        bool h = BaskiHazir(k);
        // With panelNusha at 1 the minus button is disabled; at Baski.EnCokNusha the plus button
        // is disabled.
        bNushaEksi.Enabled = h && panelNusha > 1;
        bNushaArti.Enabled = h && panelNusha < Baski.EnCokNusha;
        aArkaliOnlu.Enabled = h;
        aFiligran.Enabled = h;
        // The watermark box becomes read-only instead of disabled when printing is not ready.
        tFiligran.ReadOnly = !h;
        bYaziFiligran.Enabled = h;
      }

      void BaskiPaneliEsle(TaramaKaydi k)
      {
        if (lNusha == null || goruntuleyici == null) return;
        // The reset key is the record id plus the signature of its list's print settings.
        // Re-syncing the same record with unchanged list settings keeps the user's panel edits.
        // Records with no list entry recorded yet leave the key as it is.
        if (k != null && ListeNoVar(k))
        {
          string anahtar = k.Kimlik + "|" + BaskiImzasi(ListeBaskisi(k));
          if (anahtar != panelAnahtari) { panelAnahtari = anahtar; PanelSifirla(k); }
        }
        BaskiPaneliGoster();
        bool gorunur = k != null && !k.IsaretlenecekVar;
        // The watermark row is needed when the watermark is on or a YaziFiligranAc handler exists
        // to open from its button.
        bool fSatir = gorunur && (panelFiligran.Acik || YaziFiligranAc != null);
        // SagYerlesim runs only when one of the two visibility flags actually changes.
        if (gorunur != baskiGorunur || fSatir != filigranSatiri)
        {
          baskiGorunur = gorunur; filigranSatiri = fSatir; SagYerlesim();
        }
        BaskiDugmeleri(k);
        KatmanYenile(BaskiHazir(k) ? k : null);
        // The printer is chosen per list number. The chip is rebuilt only when it changes, while
        // the print margin is matched on every sync.
        string yazici = ayarlar.ListeYazicisi(k != null ? ListeNo(k) : null);
        if (yazici != cipYazici) { cipYazici = yazici; YaziciCipi(); }
        YazdirmaKenariEsle(yazici);
      }

      /// <summary>
      /// Returns the y where the next row starts. When hidden, it returns y unchanged, so the rows
      /// take no space.
      /// </summary>
      int NushaYerlesim(int x, int w, int y)
      {
        if (lNusha == null) return y;
        bool g = baskiGorunur;
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { lNusha, bNushaEksi,
          lNushaSayi, bNushaArti, lArkaliOnlu, aArkaliOnlu })
          c.Visible = g;
        if (!g) return y;
        // Lays out from the right edge. With x = 10 and w = 200, plus sits at 178, the count at
        // 138 (40 wide) and minus at 106, each 32 high. The label is vertically centred at x.
        bNushaArti.Bounds = new System.Drawing.Rectangle(x + w - 32, y, 32, 32);
        lNushaSayi.Bounds = new System.Drawing.Rectangle(bNushaArti.Left - 40, y, 40, 32);
        bNushaEksi.Bounds = new System.Drawing.Rectangle(lNushaSayi.Left - 32, y, 32, 32);
        lNusha.Location = new System.Drawing.Point(x, y + (32 - lNusha.Height) / 2);
        y += 40;
        aArkaliOnlu.Location = new System.Drawing.Point(x + w - aArkaliOnlu.Width - 4, y + (28 - aArkaliOnlu.Height) / 2);
        lArkaliOnlu.Location = new System.Drawing.Point(x, y + (28 - lArkaliOnlu.Height) / 2);
        // The duplex row is 28 high with 8 below it, so this row ends 76 below the starting y.
        return y + 28 + 8;
      }

      int FiligranYerlesim(int x, int w, int y)
      {
        if (lYazi == null || aFiligran == null) return y;
        lYazi.Location = new System.Drawing.Point(x, y); y += lYazi.Height + 4;
        lFiligran.Location = new System.Drawing.Point(x, y + (32 - lFiligran.Height) / 2);
        aFiligran.Location = new System.Drawing.Point(x + lFiligran.Width + 8, y + (32 - aFiligran.Height) / 2);
        // The button stays on the watermark row if the space right of the switch is at least its
        // text width plus 28. Otherwise it moves 38 lower onto its own full-width row.
        if (YaziFiligranAc != null)
        {
          int sol = aFiligran.Right + SagKenar;
          int hedef = Tasarim.Olc(bYaziFiligran.Text, bYaziFiligran.Font) + 28;
          if (x + w - sol >= hedef) bYaziFiligran.Bounds = new System.Drawing.Rectangle(sol, y, x + w - sol, 32);
          else { y += 38; bYaziFiligran.Bounds = new System.Drawing.Rectangle(x, y, w, 32); }
        }
        return y + 32 + 8;
      }

      internal void BaskiDegisti()
      {
        // Clamps copies into 1..Baski.EnCokNusha, so 0 becomes 1, and makes sure a watermark
        // object exists before the panel reads it.
        panelNusha = Math.Max(1, Math.Min(Baski.EnCokNusha, panelNusha));
        if (panelFiligran == null) panelFiligran = new BaskiFiligran();
        BaskiPaneliGoster();
        BaskiPaneliEsle(liste.SeciliKayit);
      }

      /// <summary>
      /// Clearing panelAnahtari makes the next sync treat the key as new, so PanelSifirla reloads
      /// from the list settings.
      /// </summary>
      internal void BaskiPaneliSifirla() { panelAnahtari = null; BaskiPaneliEsle(liste.SeciliKayit); }

      void PanelSifirla(TaramaKaydi k)
      {
        BaskiAyari ayar = ListeBaskisi(k);
        panelNusha = Math.Max(1, Math.Min(Baski.EnCokNusha, ayar.Nusha));
        // The panel gets its own copy, so edits to panelFiligran never write into the list's
        // stored watermark.
        panelFiligran = FiligranKopya(ayar.Filigran);
        BaskiPaneliGoster();
      }

      void NushaDegistir(int d)
      {
        // Clamping makes presses past a limit no-ops: at 1, d = -1 gives 1 and returns early.
        int n = Math.Max(1, Math.Min(Baski.EnCokNusha, panelNusha + d));
        if (n == panelNusha) return;
        panelNusha = n; BaskiPaneliGoster();
        var sec = liste.SeciliKayit; BaskiDugmeleri(sec);
        KatmanYenile(BaskiHazir(sec) ? sec : null);
      }

      void ArkaliOnluAnahtari(bool acik)
      {
        // The setting is stored in ayarlar, not in the per-record panel state, and is saved right
        // away; the status shows the new state.
        if (ayarlar.ArkaliOnlu == acik) return;
        ayarlar.ArkaliOnlu = acik;
        try { ayarlar.Kaydet(); } catch (Exception) { }
        DuzBaskiBilgisi();
        Durum(acik ? ArkaliOnluAcikMetni : ArkaliOnluKapaliMetni, Tasarim.TX2);
      }

      void FiligranAnahtari(bool acik)
      {
        // The change is wrapped in AyarAdimi and AyarAdimiBitti around a full panel sync.
        AyarAdimi(acik ? "filigranı açma" : "filigranı kapama");
        panelFiligran.Acik = acik;
        BaskiPaneliEsle(liste.SeciliKayit);
        AyarAdimiBitti();
        // Turning the watermark on with empty text focuses the text box when it is visible;
        // otherwise a warning is shown in the status line.
        if (acik && tFiligran.Visible && tFiligran.Text.Trim().Length == 0) tFiligran.Focus();
        else if (acik && (panelFiligran.Yazi ?? "").Trim().Length == 0)
          Durum(FiligranYazisiYokMetni, Tasarim.WA);
      }

      /// <summary>
      /// A null record clears the overlay. A drawing error or an empty layout also leaves no
      /// overlay, and the viewer is repainted either way.
      /// </summary>
      void KatmanYenile(TaramaKaydi k)
      {
        if (goruntuleyici == null) return;
        BaskiKatmani b = null;
        if (k != null)
        {
          try { b = BaskiCizim.Duzen(EtkinBaski(k), DateTime.Now); }
          catch (Exception) { b = null; } // çizim hatası önizlemeyi kesmesin
        }
        onizlemeKatmani = b != null && !b.Bos ? b : null;
        goruntuleyici.Gecersiz();
      }

      // Panel durumu, kaydın liste baskı ayarıyla birleştirilerek etkin baskı ayarını verir.
      internal BaskiAyari EtkinBaski(TaramaKaydi k)
      {
        BaskiAyari liste = ListeBaskisi(k);
        BaskiAyari ayar = new BaskiAyari();
        // The file name pattern comes from the list, copies from the clamped panel value, and the
        // watermark from a copy of the panel's.
        ayar.DosyaAdi = liste.DosyaAdi;
        ayar.Nusha = Math.Max(1, Math.Min(Baski.EnCokNusha, panelNusha));
        ayar.Filigran = FiligranKopya(panelFiligran);
        List<BaskiYazisi> yaz = null;
        if (k != null) kayitYazilari.TryGetValue(k.Kimlik, out yaz);
        // Oturumdaki yazılar yoksa listenin kayıtlı yazıları kullanılır.
        ayar.Yazilar = new List<BaskiYazisi>(yaz ?? liste.Yazilar ?? new List<BaskiYazisi>());
        return ayar;
      }

      internal BaskiAyari ListeBaskisi(TaramaKaydi k)
      {
        // Falls back to Baski.Varsayilan when there is no record, no list number, no such list, or
        // the list has no print settings.
        long? l = k != null ? ListeNo(k) : null;
        HazirListe h = l.HasValue ? HazirListeler.Bul(l.Value) : null;
        return h != null && h.Baski != null ? h.Baski : Baski.Varsayilan();
      }

      static BaskiFiligran FiligranKopya(BaskiFiligran f)
      {
        BaskiFiligran k = new BaskiFiligran();
        if (f == null) return k;
        k.Acik = f.Acik; k.Yazi = f.Yazi ?? ""; k.Saydam = f.Saydam;
        k.Aci = f.Aci; k.Boyut = f.Boyut;
        return k;
      }

      static string BaskiImzasi(BaskiAyari b)
      {
        System.Text.StringBuilder s = new System.Text.StringBuilder();
        s.Append(b.Nusha).Append('|').Append(b.DosyaAdi);
        BaskiFiligran f = b.Filigran;
        if (f != null) s.Append('|').Append(f.Acik).Append('|').Append(f.Yazi)
          .Append('|').Append(f.Saydam).Append('|').Append(f.Aci).Append('|').Append(f.Boyut);
        if (b.Yazilar != null) foreach (BaskiYazisi y in b.Yazilar)
          if (y != null) s.Append('|').Append(y.Metin).Append(y.Damga ? "*" : "")
            .Append('@').Append(y.X.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(',').Append(y.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return s.ToString();
      }

      internal long? ListeNo(TaramaKaydi k)
      {
        lock (listeNolari)
        {
          long no;
          // Null covers both an unrecorded record and one stored with a list id of zero or less.
          // ListeNoVar tells these two cases apart.
          if (!listeNolari.TryGetValue(k.Kimlik, out no)) return null;
          return no > 0 ? (long?)no : null;
        }
      }

      bool ListeNoVar(TaramaKaydi k)
      {
        lock (listeNolari) return listeNolari.ContainsKey(k.Kimlik);
      }

      void ListeNoKaydet(string kimlik, TaramaIcerigi ic)
      {
        // A null content is stored as 0, so the record counts as recorded but without a list.
        lock (listeNolari) listeNolari[kimlik] = ic != null ? ic.ListeId : 0;
      }

      // Liste adı boşsa tür adı kullanılır.
      internal static string KayitListeAdi(TaramaKaydi k)
      {
        return string.IsNullOrEmpty(k.ListeAdi) ? TurAdi(k.Tur) : k.ListeAdi;
      }

      // Belgeler klasörü altındaki yollar kısaltılarak gösterilir.
      internal static string KisaYol(string yol)
      {
        // The separator check stops partial folder-name matches. With Personal at "C:\Docs",
        // "C:\Docs\a.pdf" becomes "Belgeler\a.pdf", but "C:\DocsX\a.pdf" is left as is.
        if (string.IsNullOrEmpty(yol)) return "";
        string klasor = ""; try { klasor = Environment.GetFolderPath(Environment.SpecialFolder.Personal) ?? ""; } catch (Exception) { }
        klasor = klasor.TrimEnd('\\', '/');
        if (klasor.Length > 0 && yol.Length > klasor.Length && yol.StartsWith(klasor, StringComparison.OrdinalIgnoreCase) &&
            (yol[klasor.Length] == '\\' || yol[klasor.Length] == '/'))
          return "Belgeler" + yol.Substring(klasor.Length);
        return yol;
      }

      static string YazdirildiMetni(TaramaKaydi k, KopyaBaskisi b, int nusha)
      {
        // The given name is used first, then the record name, then the type name.
        string ad = !string.IsNullOrEmpty(k.VerilenAd) ? k.VerilenAd
          : string.IsNullOrEmpty(k.Ad) ? TurAdi(k.Tur) : k.Ad; // ikisi de boşsa "Yazdırıldı:" kalmasın
        string liste = string.IsNullOrEmpty(k.ListeAdi) ? "" : " — " + k.ListeAdi;
        return "Yazdırıldı: " + ad + liste + " · " + b.Yerlesim.Sayfa + " sayfa · " + nusha + " kopya";
      }

      KayitHedefi KayitYolu(TaramaKaydi k, string uzanti)
      {
        string liste = KayitListeAdi(k);
        KayitHedefi h = new KayitHedefi();
        // The folder is derived from the list's folder setting through ayarlar. The name comes
        // from the effective file name pattern, the given or record name, the list name and the
        // record's local time.
        h.Klasor = ayarlar.KayitKlasoru(ayarlar.ListeKlasoru(ListeNo(k), liste));
        h.Ad = Baski.DosyaAdi(EtkinBaski(k).DosyaAdi, string.IsNullOrEmpty(k.VerilenAd) ? (k.Ad ?? "") : k.VerilenAd,
          liste, YerelZaman(k.Zaman));
        h.Uzanti = uzanti;
        return h;
      }

      // Süzgeç yoksa her kayıt, "bugün" kodunda yalnız bugünküler, aksi halde türü eşleşenler geçer.
      internal static bool SuzgecteMi(TaramaKaydi k, string suz)
      {
        if (suz == null) return true;
        if (suz == BugunKodu) { DateTime z = YerelZaman(k.Zaman); return z.Date == DateTime.Now.Date; }
        return k.Tur == suz;
      }

      // Yerel olmayan zaman UTC sayılıp yerel saate çevrilir.
      internal static DateTime YerelZaman(DateTime z)
      {
        return z.Kind == DateTimeKind.Local ? z : DateTime.SpecifyKind(z, DateTimeKind.Utc).ToLocalTime();
      }

      /// <summary>
      /// A group counts as multi-selection only with two or more boxes.
      /// </summary>
      bool DuzCokluVar { get { return duzCoklu.Count > 1; } }

      List<YerlesimKutusu> DuzSecilenler()
      {
        // A copy is returned, so callers such as DuzCokluAsagi can change it freely.
        if (duzCoklu.Count > 1) return new List<YerlesimKutusu>(duzCoklu);
        List<YerlesimKutusu> l = new List<YerlesimKutusu>();
        if (duzSecili != null) l.Add(duzSecili);
        return l;
      }

      // Çoklu seçimden modelde kalmayan ya da başka sayfadaki kutular ayıklanır; ikiden azı kalırsa seçim bırakılır.
      void DuzCokluDenetle()
      {
        if (duzCoklu.Count > 0)
        {
          // If the primary selection is missing or outside the group, the whole group is dropped.
          // Otherwise only boxes on the primary's page that are still in the model remain.
          bool yok = duzKutular == null || duzSecili == null || !duzCoklu.Contains(duzSecili);
          if (!yok)
          {
            int sf = duzSecili.Sayfa;
            duzCoklu.RemoveAll(delegate(YerlesimKutusu k) { return !duzKutular.Contains(k) || k.Sayfa != sf; });
          }
          if (yok || duzCoklu.Count < 2) duzCoklu.Clear();
        }
        DuzHizaSeritYaz();
      }

      /// <summary>
      /// Turns the group into indexes in duzKutuler so DuzCokluSiradan can restore it after the
      /// model is rebuilt; boxes no longer present are skipped.
      /// </summary>
      List<int> DuzCokluSirasi()
      {
        List<int> sira = new List<int>();
        if (duzKutular != null) foreach (YerlesimKutusu k in duzCoklu)
        { int i = duzKutular.IndexOf(k); if (i >= 0) sira.Add(i); }
        return sira;
      }

      void DuzCokluSiradan(List<int> l, int eskiSayi)
      {
        duzCoklu.Clear();
        // Indexes are reused only if the box count is unchanged; otherwise they might point at
        // other boxes, so the selection stays empty.
        if (duzKutular == null || duzKutular.Count != eskiSayi) return;
        foreach (int i in l) if (i >= 0 && i < duzKutular.Count) duzCoklu.Add(duzKutular[i]);
        if (duzCoklu.Count < 2 || duzSecili == null || !duzCoklu.Contains(duzSecili)) duzCoklu.Clear();
      }

      // true: tıklama çoklu seçim, grup taşıma ya da kutu seçimiyle karşılandı. Düz tıklama eski
      // çoklu seçimi bırakır.
      bool DuzCokluAsagi(YerlesimKutusu u, int sayfa, System.Drawing.PointF mm, System.Windows.Forms.MouseEventArgs e)
      {
        // Shift or Ctrl toggles boxes in and out of the selection.
        bool coklu = (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0;
        if (u != null && coklu)
        {
          List<YerlesimKutusu> l = DuzSecilenler();
          // Toggling a box on another page starts a new selection holding only that box.
          if (l.Count > 0 && l[0].Sayfa != u.Sayfa) l.Clear();
          if (l.Contains(u)) l.Remove(u); else l.Add(u);
          duzCoklu.Clear();
          if (l.Count > 1) duzCoklu.AddRange(l);
          // The last box in the list becomes the primary selection, or none if the toggle emptied
          // it.
          duzSecili = l.Count > 0 ? l[l.Count - 1] : null;
          duzYazi = -1; duzSayfa = sayfa; DuzYenile();
          return true;
        }
        // Pressing a box already in the group starts a group move. The grab offset and each box's
        // start position are saved, so all boxes move by the same amount.
        if (u != null && DuzCokluVar && duzCoklu.Contains(u))
        {
          duzSecili = u; duzYazi = -1; duzSayfa = sayfa;
          duzOfX = mm.X - u.X; duzOfY = mm.Y - u.Y;
          duzIs = DuzIs.Tasi; DuzBasKaydet(u);
          duzGrupBas.Clear();
          foreach (YerlesimKutusu k in duzCoklu) duzGrupBas[k] = new double[] { k.X, k.Y };
          DuzYenile();
          return true;
        }
        // Boş alanda kutu seçimi başlar
        if (u == null)
        {
          // With a modifier held, the box selection adds to the current one; without it, the
          // earlier selection is cleared first.
          duzKutuSecimi = true; duzKutuEk = coklu; duzKutuSayfa = sayfa;
          duzKutuBas = duzKutuSon = mm; duzKutuBasNokta = e.Location;
          if (!coklu) { duzCoklu.Clear(); duzSecili = null; }
          duzYazi = -1; duzSayfa = sayfa; DuzYenile();
          return true;
        }
        // A plain click on a box breaks up the group, and returning false lets the caller handle
        // it as a single-box click.
        duzCoklu.Clear();
        return false;
      }

      void DuzKutuOynat(int sayfa, System.Drawing.PointF mm, System.Drawing.Point p)
      {
        System.Drawing.PointF sn;
        // The end corner moves only when DuzSayfadaMm can place the point on the page where the
        // selection started; the viewer is repainted either way.
        if (DuzSayfadaMm(duzKutuSayfa, sayfa, mm, p, out sn)) duzKutuSon = sn;
        goruntuleyici.Invalidate();
      }
    }
}
