/*
 * A Windows Forms dialog for opening a support request with a subject, one of four request types,
 * a message, up to the attachment limit of PNG/JPG images and an optional diagnostics flag.
 * FormuKur builds the input view and BasariGoster replaces it with a confirmation view. Images
 * enter through window or full-screen capture, a file dialog, drag and drop or Ctrl+V. All of
 * these paths end in the ekler list, and EkleriCiz redraws that list as thumbnail cards. Gonder
 * validates the input, hands a copy of ekler to Motor.DestekAc and receives the result through a
 * callback. The mesgul and formda flags gate every input path while a send is pending or after it
 * has succeeded.
 */
namespace SeldeTor {
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Windows.Forms;

  /// Destek talebi penceresi: konu, tür, mesaj, en çok 3 görüntü ve
  /// isteğe bağlı tanılama bilgisi.
  public sealed class DestekPenceresi : Form {
    /// <summary>
    /// Width in pixels shared by the wide controls, cards, labels and text boxes, so they line up
    /// in the single column.
    /// </summary>
    private const int W = 384;
    /// <summary>
    /// Edit-control message that sets the grey placeholder (cue banner) text of the subject box.
    /// </summary>
    private const int EM_SETCUEBANNER = 0x1501;
    /// <summary>
    /// PrintWindow flag asking the window to render its full content, not only the client area.
    /// </summary>
    private const uint PW_RENDERFULLCONTENT = 2;
    /// <summary>
    /// DWM attribute that returns the visible frame rectangle, which excludes the invisible resize
    /// borders counted in Form.Bounds.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Prefilled message template for barcode requests. Gonder compares the trimmed message against
    /// it to tell when the user has left it unfilled.
    /// </summary>
    private const string BarkodKalibi = "Barkodun türü ve nereden geldiği: \r\nYazılacak alan(lar): \r\nOkuduktan sonra basılacak tuşlar (ör. 2 kez Tab, sonra Enter): \r\nKullandığınız program: ";

    private readonly Motor motor;
    /// <summary>
    /// Owner window that PencereGoruntusu captures. It may be null, and then window capture does
    /// nothing.
    /// </summary>
    private readonly Form ana;
    /// <summary>
    /// Called with "destek" from the confirmation view's requests button. A null value makes that
    /// button do nothing.
    /// </summary>
    private readonly Action<string> paneliAc;
    /// <summary>
    /// Attachments chosen so far. Each one holds the encoded bytes that are sent. Every redraw of
    /// the cards is derived from this list.
    /// </summary>
    private readonly List<DestekEki> ekler = new List<DestekEki>();
    /// <summary>
    /// Thumbnail bitmaps owned by this form. KucukleriBirak disposes them before each redraw, on
    /// rebuild and on close.
    /// </summary>
    private readonly List<Image> kucukler = new List<Image>();
    private readonly FlowLayoutPanel govde;
    private FlowLayoutPanel ekKutusu;
    private FlowLayoutPanel taniListe;
    private TextBox konu;
    private TextBox mesaj;
    private Label konuHata;
    private Label mesajHata;
    private Label ekBaslik;
    private Label ekHata;
    private Label genelHata;
    private Label barkodNotu;
    private Button bPencere;
    private Button bEkran;
    private Button bDosya;
    private Button gonder;
    /// <summary>
    /// The four type buttons in display order. TurlariCiz matches their Tag against tur.
    /// </summary>
    private readonly Button[] turlar = new Button[4];
    /// <summary>
    /// Current request type code. FormuKur does not reset it, so "Yeni talep" reopens the form with
    /// the last chosen type.
    /// </summary>
    private string tur = "hata";
    private CheckBox tani;
    /// <summary>
    /// True while a send is in flight. Remove buttons, capture buttons, drops and paste check it so
    /// ekler cannot change mid-send.
    /// </summary>
    private bool mesgul;
    /// <summary>
    /// True while the input view is shown, false on the confirmation view, so late drops or pastes
    /// are ignored there.
    /// </summary>
    private bool formda;

    /// <summary>
    /// String overload of SendMessage, used only to pass the cue banner text as lParam.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    /// <summary>
    /// A return of 0 (S_OK) means r holds the extended frame bounds in screen coordinates.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int ad, out RECT r, int boy);

    /// <summary>
    /// Theme colours: each property returns the Tasarim value when Tasarim.Acik is set and a fixed
    /// dark value otherwise. Because they are read when controls are created, a theme change shows
    /// up only on controls built afterwards.
    /// </summary>
    private static Color BG { get { return Tasarim.Acik ? Tasarim.BG : Color.FromArgb(22, 25, 34); } }
    private static Color CARD { get { return Tasarim.Acik ? Tasarim.CARD : Color.FromArgb(30, 34, 45); } }
    private static Color BTN { get { return Tasarim.Acik ? Color.FromArgb(233, 236, 242) : Color.FromArgb(45, 52, 68); } }
    private static Color IN { get { return Tasarim.Acik ? Tasarim.HALKA : Color.FromArgb(38, 43, 57); } }
    private static Color TX { get { return Tasarim.Acik ? Tasarim.TX : Color.FromArgb(244, 245, 248); } }
    private static Color MU { get { return Tasarim.Acik ? Tasarim.MU : Color.FromArgb(164, 176, 190); } }
    private static Color HD { get { return Tasarim.Acik ? Color.FromArgb(91, 75, 214) : Color.FromArgb(162, 155, 254); } }
    private static Color PR { get { return Tasarim.PR; } }
    private static Color OK { get { return Tasarim.OK; } }
    private static Color ER { get { return Tasarim.ER; } }
    private static Color ERZ { get { return Tasarim.Acik ? Color.FromArgb(251, 233, 233) : Color.FromArgb(74, 38, 44); } }

    /// <summary>
    /// Builds the fixed frame and the scrolling column govde once, then fills the column through
    /// FormuKur. FormuKur can later run again to clear and refill govde.
    /// </summary>
    public DestekPenceresi(Motor motor, Form ana, Action<string> paneliAc) {
      this.motor = motor;
      this.ana = ana;
      this.paneliAc = paneliAc;
      Text = "SeldeTor · Destek talebi";
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      MinimizeBox = true;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(428, 640);
      BackColor = BG;
      ForeColor = TX;
      Font = new Font("Segoe UI", 9f);
      // Copying the owner's icon is optional, so any failure is ignored.
      try { if (ana != null) Icon = ana.Icon; } catch { }
      govde = new FlowLayoutPanel();
      govde.Dock = DockStyle.Fill;
      govde.FlowDirection = FlowDirection.TopDown;
      govde.WrapContents = false;
      govde.AutoScroll = true;
      govde.Padding = new Padding(16, 10, 8, 16);
      govde.BackColor = BG;
      Controls.Add(govde);
      // The form and govde get drop handlers here only once. FormuKur wires their children, which
      // are recreated on each rebuild.
      BirakmaBagla(this);
      BirakmaBagla(govde);
      FormuKur();
      // Thumbnails are not children that Windows Forms disposes, so they are released explicitly
      // when the form closes.
      FormClosed += (s, e) => KucukleriBirak();
    }

    /// <summary>
    /// Resets the busy and form flags, drops any previous controls, thumbnails and attachments, and
    /// lays out the whole input view. It runs from the constructor and again from the "Yeni talep"
    /// link.
    /// </summary>
    private void FormuKur() {
      formda = true;
      mesgul = false;
      govde.SuspendLayout();
      govde.Controls.Clear();
      KucukleriBirak();
      ekler.Clear();

      Etiket(govde, "Konu", 9f, MU, true).Margin = new Padding(0, 4, 0, 2);
      konu = Kutu(false);
      konu.MaxLength = Destek.KonuEnCok;
      // The cue banner needs a window handle, so it is applied once the handle exists and again on
      // every type change.
      konu.HandleCreated += (s, e) => KonuIpucu();
      govde.Controls.Add(konu);
      konuHata = HataEtiketi(govde, "Konu gerekli.");

      Etiket(govde, "Tür", 9f, MU, true);
      var turSatiri = Satir();
      var adlar = new string[] { "Soru", "Hata", "Öneri", "Barkod" };
      for (var i = 0; i < adlar.Length; i++) {
        var kod = Destek.TurKodu(adlar[i]);
        var dugme = Dugme(adlar[i], BTN, TX, 90);
        dugme.Margin = new Padding(0, 0, i < adlar.Length - 1 ? 8 : 0, 0);
        dugme.Tag = kod;
        // kod is declared inside the loop body, so each lambda captures its own value and each
        // button selects its own type.
        dugme.Click += (s, e) => TurSec(kod);
        turlar[i] = dugme;
        turSatiri.Controls.Add(dugme);
      }
      govde.Controls.Add(turSatiri);
      TurlariCiz();

      barkodNotu = Etiket(govde, "Okunmasını istediğiniz barkodu tanıtalım. Şunları gönderin:\r\n1. Örnek barkodun net bir fotoğrafı ya da görüntüsü (Dosya seç),\r\n2. bilginin yazılacağı programın veri giriş ekranı (o program açıkken “Tüm ekran”),\r\n3. okuduktan sonra hangi tuşlara basılacağı — aşağıdaki kalıba yazın.\r\nÖrnek barkod size ait ya da deneme amaçlı bir belgeden olsun; başkasının kişisel bilgisini taşımasın.", 8.5f, TX, false);
      barkodNotu.MaximumSize = new Size(W, 0);
      barkodNotu.MinimumSize = new Size(W, 0);
      barkodNotu.BackColor = CARD;
      barkodNotu.Padding = new Padding(10, 8, 10, 8);
      barkodNotu.Margin = new Padding(0, 10, 0, 0);

      Etiket(govde, "Mesaj", 9f, MU, true);
      mesaj = Kutu(true);
      mesaj.MaxLength = Destek.MetinEnCok;
      mesaj.Height = 110;
      govde.Controls.Add(mesaj);
      mesajHata = HataEtiketi(govde, "Mesaj gerekli.");
      // Applies the current type now that mesaj and barkodNotu exist. On the first build ekBaslik
      // is still null, so TurSec skips EkleriCiz, and FormuKur calls EkleriCiz itself at the end.
      TurSec(tur);

      var ekKarti = Kart();
      ekBaslik = Etiket(ekKarti, "", 9f, HD, true);
      var ekSatiri = Satir();
      bPencere = Dugme("SeldeTor penceresi", BTN, TX, 156);
      bPencere.Margin = new Padding(0, 4, 6, 0);
      bEkran = Dugme("Tüm ekran", BTN, TX, 94);
      bEkran.Margin = new Padding(0, 4, 6, 0);
      bDosya = Dugme("Dosya seç", BTN, TX, 94);
      foreach (var b in new Button[] { bPencere, bEkran, bDosya }) b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
      bPencere.Click += (s, e) => PencereGoruntusu();
      bEkran.Click += (s, e) => EkranGoruntusu();
      bDosya.Click += (s, e) => DosyaSec();
      ekSatiri.Controls.Add(bPencere);
      ekSatiri.Controls.Add(bEkran);
      ekSatiri.Controls.Add(bDosya);
      ekKarti.Controls.Add(ekSatiri);
      ekKutusu = new FlowLayoutPanel();
      ekKutusu.FlowDirection = FlowDirection.LeftToRight;
      ekKutusu.WrapContents = true;
      ekKutusu.AutoSize = true;
      ekKutusu.MaximumSize = new Size(360, 0);
      ekKutusu.Margin = new Padding(0, 4, 0, 0);
      ekKarti.Controls.Add(ekKutusu);
      ekHata = HataEtiketi(ekKarti, "");
      Etiket(ekKarti, "PNG/JPG, her biri en çok 5 MB; sürükleyip bırakabilir ya da Ctrl+V ile yapıştırabilirsiniz. “Tüm ekran”da bu pencere bir anlığına gizlenir. Görüntüler yalnız siz ve SeldeTor destek tarafından görülür; talep kapandıktan 30 gün sonra kendiliğinden silinir. Şifre, kimlik numarası gibi bilgileri görüntülemeyin.", 8f, MU, false);
      govde.Controls.Add(ekKarti);

      var taniKarti = Kart();
      tani = new CheckBox();
      tani.Text = "Tanılama bilgisini ekle (önerilir)";
      tani.Checked = true;
      tani.AutoSize = true;
      tani.ForeColor = TX;
      tani.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
      tani.Margin = new Padding(0, 0, 0, 2);
      taniKarti.Controls.Add(tani);
      var neler = new LinkLabel();
      neler.Text = "Neler gönderilir? ▸";
      neler.AutoSize = true;
      neler.LinkColor = HD;
      neler.ActiveLinkColor = HD;
      neler.LinkBehavior = LinkBehavior.HoverUnderline;
      neler.Margin = new Padding(0, 2, 0, 2);
      taniListe = new FlowLayoutPanel();
      taniListe.FlowDirection = FlowDirection.TopDown;
      taniListe.WrapContents = false;
      taniListe.AutoSize = true;
      taniListe.Visible = false;
      taniListe.Margin = new Padding(0, 4, 0, 0);
      neler.LinkClicked += (s, e) => {
        taniListe.Visible = !taniListe.Visible;
        if (taniListe.Visible) TaniListesiniDoldur();
        neler.Text = "Neler gönderilir? " + (taniListe.Visible ? "▾" : "▸");
      };
      taniKarti.Controls.Add(neler);
      taniKarti.Controls.Add(taniListe);
      govde.Controls.Add(taniKarti);

      genelHata = new Label();
      genelHata.AutoSize = true;
      genelHata.MaximumSize = new Size(W, 0);
      genelHata.MinimumSize = new Size(W, 0);
      genelHata.BackColor = ERZ;
      genelHata.ForeColor = Tasarim.Acik ? Color.FromArgb(161, 47, 47) : Color.FromArgb(255, 208, 208);
      genelHata.Padding = new Padding(10, 8, 10, 8);
      genelHata.Margin = new Padding(0, 10, 0, 0);
      genelHata.Visible = false;
      genelHata.Font = new Font("Segoe UI", 8.5f);
      govde.Controls.Add(genelHata);

      var altSatir = Satir();
      altSatir.Margin = new Padding(0, 10, 0, 0);
      var vazgec = Dugme("Vazgeç", BTN, TX, 188);
      vazgec.Click += (s, e) => Close();
      gonder = Dugme("Gönder", PR, Color.White, 188);
      gonder.Margin = new Padding(8, 0, 0, 0);
      gonder.Click += (s, e) => Gonder();
      altSatir.Controls.Add(vazgec);
      altSatir.Controls.Add(gonder);
      govde.Controls.Add(altSatir);

      // Runs after all controls are added so every nested control also accepts file drops. A drop
      // is delivered to the control under the cursor, not to govde.
      AltlaraBirakma(govde);
      govde.ResumeLayout();
      EkleriCiz();
      ActiveControl = konu;
    }

    /// <summary>
    /// Switching to "barkod" fills the template only into an empty message. Switching away clears
    /// the message only if it is still the untouched template, so text the user typed is never lost
    /// either way.
    /// </summary>
    private void TurSec(string kod) {
      tur = kod;
      var barkod = kod == "barkod";
      if (barkod && mesaj.Text.Trim().Length == 0) mesaj.Text = BarkodKalibi;
      else if (!barkod && mesaj.Text == BarkodKalibi) mesaj.Text = "";
      barkodNotu.Visible = barkod;
      KonuIpucu();
      TurlariCiz();
      if (ekBaslik != null) EkleriCiz();
    }

    /// <summary>
    /// Returns quietly when the subject box is missing or has no handle yet. The HandleCreated hook
    /// calls it again later.
    /// </summary>
    private void KonuIpucu() {
      if (konu == null || !konu.IsHandleCreated) return;
      try {
        // wParam 1 keeps the placeholder visible even while the box has focus. The hint text
        // depends on whether the type is "barkod".
        SendMessage(konu.Handle, EM_SETCUEBANNER, (IntPtr)1, tur == "barkod" ? "Örn. Fatura karekodunu tanıtmak istiyorum" : "Örn. Kod Not Defteri’ne yazılmıyor");
      } catch { }
    }

    /// <summary>
    /// Highlights the button whose Tag equals tur and mutes the others. Null slots are skipped.
    /// </summary>
    private void TurlariCiz() {
      foreach (var dugme in turlar) {
        if (dugme == null) continue;
        var secili = (string)dugme.Tag == tur;
        dugme.BackColor = secili ? PR : BTN;
        dugme.ForeColor = secili ? Color.White : MU;
      }
    }

    /// <summary>
    /// Rebuilt from a fresh Motor.TanilamaBilgisiAl call each time the list is expanded, so it
    /// shows the current state, not the state when the form opened.
    /// </summary>
    private void TaniListesiniDoldur() {
      taniListe.SuspendLayout();
      taniListe.Controls.Clear();
      var bilgi = motor.TanilamaBilgisiAl();
      TaniSatiri("Program", "SeldeTor " + bilgi.Surum);
      TaniSatiri("Windows", bilgi.Isletim);
      // Internal status codes are mapped to display text. Any value other than the matched ones
      // falls to the last branch, for example every Sunucu value other than "bagli" reads as not
      // reachable.
      TaniSatiri("Sunucu", bilgi.Sunucu == "bagli" ? "bağlı" : "bağlanılamıyor");
      TaniSatiri("Telefon okuyucu", bilgi.Telefon == "bagli" ? "bağlı" : bilgi.Telefon == "eslesmemis" ? "eşleşmemiş" : "kapalı");
      TaniSatiri("Yazma", bilgi.Yazma == "acik" ? "açık" : "durduruldu");
      TaniSatiri("Abonelik", bilgi.Abonelik == "ucretli" ? "ücretli" : bilgi.Abonelik);
      Etiket(taniListe, "Son 20 olay kodu (" + bilgi.Olaylar.Count + ")", 8f, MU, false).Margin = new Padding(0, 6, 0, 2);
      var sb = new StringBuilder();
      foreach (OlayKaydi olay in bilgi.Olaylar) {
        // Joins the events as "code HH:mm" pairs in local time, with a separator before every
        // entry except the first. An empty list displays "-".
        sb.Append(sb.Length > 0 ? "  ·  " : "").Append(olay.Kod).Append(' ').Append(olay.Zaman.ToLocalTime().ToString("HH:mm"));
      }
      Etiket(taniListe, sb.Length > 0 ? sb.ToString() : "-", 8f, TX, false);
      Etiket(taniListe, "İçerik gönderilmez: okunan kodlar, yazılan metin ve pencere adları tanılamaya girmez.", 8f, MU, false);
      taniListe.ResumeLayout();
    }

    /// <summary>
    /// One name/value row: a fixed 120-pixel name column followed by a bold value wrapped at 236
    /// pixels.
    /// </summary>
    private void TaniSatiri(string ad, string deger) {
      var satir = Satir();
      satir.Margin = new Padding(0, 1, 0, 1);
      var adEtiketi = Etiket(satir, ad, 8.5f, MU, false);
      adEtiketi.AutoSize = false;
      adEtiketi.Size = new Size(120, 18);
      Etiket(satir, deger, 8.5f, TX, true).MaximumSize = new Size(236, 0);
      taniListe.Controls.Add(satir);
    }

    /// <summary>
    /// Rebuilds the thumbnail cards from ekler, updates the header count and enables the capture
    /// buttons only while there is room and no send is running. Old cards are copied to a list
    /// before Clear so they can be disposed after they leave the collection.
    /// </summary>
    private void EkleriCiz() {
      var eskiler = new List<Control>();
      foreach (Control c in ekKutusu.Controls) eskiler.Add(c);
      ekKutusu.Controls.Clear();
      foreach (var c in eskiler) c.Dispose();
      // Thumbnails are recreated for every card on each redraw, so the previous set is disposed
      // first.
      KucukleriBirak();

      for (var i = 0; i < ekler.Count; i++) {
        var ek = ekler[i];
        var kart = new Panel();
        kart.Size = new Size(112, 94);
        kart.Margin = new Padding(0, 6, 8, 0);
        kart.BackColor = CARD;

        var sil = new Button();
        sil.Text = "×";
        sil.Size = new Size(22, 22);
        sil.Location = new Point(88, 2);
        sil.FlatStyle = FlatStyle.Flat;
        sil.FlatAppearance.BorderSize = 0;
        sil.BackColor = BG;
        sil.ForeColor = TX;
        sil.Cursor = Cursors.Hand;
        sil.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        sil.Padding = new Padding(0);
        sil.TabStop = false;
        // The lambda captures this card's ek, so Remove deletes that exact attachment even after
        // the list has shifted.
        sil.Click += (s, e) => {
          if (mesgul) return;
          ekler.Remove(ek);
          ekHata.Visible = false;
          EkleriCiz();
        };

        var resim = new PictureBox();
        resim.Location = new Point(0, 0);
        resim.Size = new Size(112, 70);
        resim.SizeMode = PictureBoxSizeMode.Zoom;
        resim.BackColor = IN;
        resim.Cursor = Cursors.Hand;
        // Undecodable bytes give null, and the card then shows only its background colour with the
        // name.
        var kucuk = Ac(ek.Veri);
        if (kucuk != null) {
          kucukler.Add(kucuk);
          resim.Image = kucuk;
        }
        resim.Click += (s, e) => Buyut(ek);

        var ad = new Label();
        ad.AutoSize = false;
        ad.Location = new Point(0, 72);
        ad.Size = new Size(112, 20);
        ad.AutoEllipsis = true;
        ad.Text = ek.Ad + " · " + Destek.BoyMetni(ek.Veri.Length);
        ad.ForeColor = MU;
        ad.Font = new Font("Segoe UI", 7.5f);

        kart.Controls.Add(sil);
        kart.Controls.Add(resim);
        kart.Controls.Add(ad);
        BirakmaBagla(kart);
        AltlaraBirakma(kart);
        ekKutusu.Controls.Add(kart);
      }
      // The header number is the live count. Barcode requests state that at least one image is
      // required, which Gonder enforces.
      ekKutusu.Visible = ekler.Count > 0;
      ekBaslik.Text = (tur == "barkod" ? "Örnek barkod ve veri giriş ekranı · en az 1, " : "Ekran görüntüsü · isteğe bağlı, ") + ekler.Count + "/3";
      var acik = ekler.Count < Destek.EkEnCok && !mesgul;
      bPencere.Enabled = acik;
      bEkran.Enabled = acik;
      bDosya.Enabled = acik;
    }

    private void KucukleriBirak() {
      foreach (var img in kucukler) {
        try { img.Dispose(); } catch { }
      }
      kucukler.Clear();
    }

    /// <summary>
    /// Decodes the bytes and returns an independent Bitmap copy, so the image no longer depends on
    /// the stream that is disposed here. Any decoding failure returns null.
    /// </summary>
    private static Image Ac(byte[] veri) {
      try {
        using (var ms = new MemoryStream(veri))
        using (var img = Image.FromStream(ms)) {
          return new Bitmap(img);
        }
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Shows the attachment full-size in a modal window. It decodes a separate copy, so the
    /// thumbnail's lifetime is unaffected.
    /// </summary>
    private void Buyut(DestekEki ek) {
      var img = Ac(ek.Veri);
      if (img == null) return;
      var alan = Screen.FromControl(this).WorkingArea;
      using (var f = new Form()) {
        f.Text = ek.Ad + " · " + Destek.BoyMetni(ek.Veri.Length) + " — kapatmak için tıklayın ya da Esc";
        f.StartPosition = FormStartPosition.CenterScreen;
        f.BackColor = Color.Black;
        f.ShowInTaskbar = false;
        f.MinimizeBox = false;
        f.KeyPreview = true;
        // Scale is capped at 1 and fits 85% of the working area. For example, a 4000×2000 image on
        // a 1920×1040 area gives min(1632/4000, 884/2000) = 0.408, so the client area becomes
        // 1632×(816+52).
        var oran = Math.Min(1d, Math.Min(alan.Width * 0.85 / img.Width, alan.Height * 0.85 / img.Height));
        // The extra 52 pixels are for the bottom bar, and the minimums keep tiny images at a
        // usable window size of at least 320×200 plus the bar.
        f.ClientSize = new Size(Math.Max(320, (int)(img.Width * oran)), Math.Max(200, (int)(img.Height * oran)) + 52);

        var resim = new PictureBox();
        resim.Dock = DockStyle.Fill;
        resim.SizeMode = PictureBoxSizeMode.Zoom;
        resim.Image = img;
        resim.Cursor = Cursors.Hand;
        resim.Click += (s, e) => f.Close();
        f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
        f.Controls.Add(resim);

        var alt = new Panel();
        alt.Dock = DockStyle.Bottom;
        alt.Height = 52;
        alt.BackColor = BG;
        var kapat = Dugme("Kapat", BTN, TX, 110);
        kapat.Click += (s, e) => f.Close();
        alt.Controls.Add(kapat);
        // Keeps the Close button 16 pixels from the right edge and vertically centred, (52 − 32) /
        // 2 = 10 pixels from the top.
        alt.Resize += (s, e) => {
          kapat.Location = new Point(alt.ClientSize.Width - 16 - kapat.Width, (alt.ClientSize.Height - kapat.Height) / 2);
        };
        // alt is added after resim, so docking reserves its bottom strip before the fill picture
        // takes the remaining space.
        f.Controls.Add(alt);
        f.ShowDialog(this);
        // The image is detached from the picture box before the form is disposed and is then
        // disposed once, after the using block.
        resim.Image = null;
      }
      img.Dispose();
    }

    private void EkHatasi(string t) {
      ekHata.Text = t;
      ekHata.Visible = true;
    }

    /// <summary>
    /// Returns true while the count is below Destek.EkEnCok. Otherwise it shows the limit message
    /// and returns false.
    /// </summary>
    private bool YerVar() {
      if (ekler.Count < Destek.EkEnCok) return true;
      EkHatasi("En çok 3 görüntü eklenebilir.");
      return false;
    }

    /// <summary>
    /// Encodes the image through Destek.GoruntuKodla. When the chosen type is JPEG the file name's
    /// extension is switched, for example "pano-14-05.png" becomes "pano-14-05.jpg". The caller
    /// keeps ownership of img.
    /// </summary>
    private void GoruntuEkle(Image img, string ad) {
      if (!YerVar()) return;
      string turu;
      byte[] veri;
      try {
        veri = Destek.GoruntuKodla(img, out turu);
      } catch (Exception) {
        EkHatasi("Görüntü hazırlanamadı.");
        return;
      }
      ekler.Add(new DestekEki { Ad = turu == "image/jpeg" ? Path.ChangeExtension(ad, ".jpg") : ad, Tur = turu, Veri = veri });
      ekHata.Visible = false;
      EkleriCiz();
    }

    /// <summary>
    /// Captures the owner window. A hidden or minimized owner is restored first and given 350 ms to
    /// paint before capture, instead of 30 ms.
    /// </summary>
    private void PencereGoruntusu() {
      if (!YerVar() || ana == null) return;
      var gizliydi = !ana.Visible || ana.WindowState == FormWindowState.Minimized;
      if (gizliydi) {
        ana.Show();
        ana.WindowState = FormWindowState.Normal;
      }
      Gecikmeli(gizliydi ? 350 : 30, () => {
        Bitmap bmp = null;
        try { bmp = PencereYakala(ana); } catch (Exception) { }
        // This dialog is brought back to the front whether the capture worked or not.
        Activate();
        if (bmp == null) {
          EkHatasi("SeldeTor penceresi görüntülenemedi.");
          return;
        }
        // The captured bitmap is used only for encoding and is disposed right after GoruntuEkle.
        using (bmp) {
          GoruntuEkle(bmp, "seldetor-pencere-" + DateTime.Now.ToString("HH-mm") + ".png");
        }
      });
    }

    /// <summary>
    /// Captures every monitor. The dialog is made fully transparent and given 350 ms to disappear
    /// so it does not show in the image, and opacity is restored afterwards even if capture fails.
    /// </summary>
    private void EkranGoruntusu() {
      if (!YerVar()) return;
      Opacity = 0d;
      Gecikmeli(350, () => {
        Bitmap bmp = null;
        try {
          // VirtualScreen spans all monitors and its Left or Top can be negative, so the copy
          // starts from that origin and lands at 0,0 in the bitmap.
          var ekran = SystemInformation.VirtualScreen;
          bmp = new Bitmap(ekran.Width, ekran.Height, PixelFormat.Format24bppRgb);
          using (var g = Graphics.FromImage(bmp)) {
            g.CopyFromScreen(ekran.Left, ekran.Top, 0, 0, ekran.Size);
          }
        } catch (Exception) {
          if (bmp != null) {
            bmp.Dispose();
            bmp = null;
          }
        }
        Opacity = 1d;
        Activate();
        if (bmp == null) {
          EkHatasi("Ekran görüntülenemedi.");
          return;
        }
        using (bmp) {
          GoruntuEkle(bmp, "tum-ekran-" + DateTime.Now.ToString("HH-mm") + ".png");
        }
      });
    }

    /// <summary>
    /// Renders a window into a bitmap the size of Form.Bounds. If PrintWindow fails, it copies
    /// those screen pixels instead. It returns null for a window with no area.
    /// </summary>
    private static Bitmap PencereYakala(Form f) {
      var sinir = f.Bounds;
      if (sinir.Width <= 0 || sinir.Height <= 0) return null;
      var bmp = new Bitmap(sinir.Width, sinir.Height, PixelFormat.Format24bppRgb);
      bool basildi;
      using (var g = Graphics.FromImage(bmp)) {
        var hdc = g.GetHdc();
        try {
          basildi = PrintWindow(f.Handle, hdc, PW_RENDERFULLCONTENT);
        } finally {
          // The device context must be released before the Graphics object is used again for
          // CopyFromScreen.
          g.ReleaseHdc(hdc);
        }
        if (!basildi) g.CopyFromScreen(sinir.Location, Point.Empty, sinir.Size);
      }
      try {
        RECT r;
        // The extended frame rectangle is converted to bitmap coordinates and intersected with the
        // bitmap. For example, bounds at (100,100) sized 800×600 and a frame from (107,100) to
        // (893,693) give a crop of (7,0,786,593).
        if (DwmGetWindowAttribute(f.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0) {
          var kesit = Rectangle.Intersect(new Rectangle(r.L - sinir.Left, r.T - sinir.Top, r.R - r.L, r.B - r.T), new Rectangle(Point.Empty, sinir.Size));
          // Crops only when the frame is non-empty and actually smaller than the bitmap. Any DWM
          // failure keeps the uncropped bitmap.
          if (kesit.Width > 0 && kesit.Height > 0 && kesit.Size != sinir.Size) {
            var kirpik = bmp.Clone(kesit, PixelFormat.Format24bppRgb);
            bmp.Dispose();
            return kirpik;
          }
        }
      } catch (Exception) { }
      return bmp;
    }

    /// <summary>
    /// Runs islem once after ms milliseconds on the UI thread through a Windows Forms timer. The
    /// timer stops and disposes itself on the first tick, and the action is skipped if the form has
    /// been disposed meanwhile.
    /// </summary>
    private void Gecikmeli(int ms, Action islem) {
      var t = new Timer();
      // A timer interval must be positive, so 0 or negative delays become 1 ms.
      t.Interval = Math.Max(1, ms);
      t.Tick += (s, e) => {
        t.Stop();
        t.Dispose();
        if (!IsDisposed) islem();
      };
      t.Start();
    }

    private void DosyaSec() {
      if (!YerVar()) return;
      using (var dlg = new OpenFileDialog()) {
        dlg.Filter = "PNG ya da JPG|*.png;*.jpg;*.jpeg";
        dlg.Multiselect = true;
        dlg.Title = "Ekran görüntüsü seç";
        // Every selected file goes through DosyalariEkle, which applies the same checks as drag
        // and drop and paste.
        if (dlg.ShowDialog(this) == DialogResult.OK) DosyalariEkle(dlg.FileNames);
      }
    }

    /// <summary>
    /// Adds files one by one, checking the running count and size limit before reading. Valid files
    /// are kept even when others fail. Messages are deduplicated, so with 2 attachments and 3
    /// dropped images the first is added and the two rejects show one "limit" message.
    /// </summary>
    private void DosyalariEkle(IEnumerable<string> yollar) {
      if (!formda || mesgul) return;
      var hatalar = new List<string>();
      foreach (var yol in yollar) {
        string hata = null;
        DestekEki ek = null;
        try {
          var fi = new FileInfo(yol);
          // Destek.DosyaEki receives the current count and may return null with a message in hata,
          // so it decides per file whether the bytes are accepted.
          if (ekler.Count >= Destek.EkEnCok) hata = "En çok 3 görüntü eklenebilir.";
          else if (fi.Length > Destek.EkEnCokBayt) hata = fi.Name + " " + Destek.BoyMetni(fi.Length) + "; her görüntü en çok 5 MB.";
          else ek = Destek.DosyaEki(fi.Name, File.ReadAllBytes(yol), ekler.Count, out hata);
        } catch (Exception) {
          hata = Destek.KisaAd(yol) + ": okunamadı.";
        }
        if (ek != null) ekler.Add(ek);
        if (hata != null && !hatalar.Contains(hata)) hatalar.Add(hata);
      }
      EkleriCiz();
      // The error label is cleared only when the whole batch succeeded.
      if (hatalar.Count > 0) {
        EkHatasi(string.Join(" ", hatalar.ToArray()));
        return;
      }
      ekHata.Visible = false;
    }

    /// <summary>
    /// Ctrl+V is intercepted form-wide, but it is consumed only when PanodanEkle took something.
    /// Otherwise the key passes on, so normal text paste into the subject and message boxes still
    /// works.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == (Keys.Control | Keys.V) && formda && !mesgul && PanodanEkle()) return true;
      return base.ProcessCmdKey(ref msg, keyData);
    }

    private bool PanodanEkle() {
      try {
        // An image on the clipboard takes precedence over a file list.
        if (Clipboard.ContainsImage()) {
          using (var img = Clipboard.GetImage()) {
            if (img == null) return false;
            GoruntuEkle(img, "pano-" + DateTime.Now.ToString("HH-mm") + ".png");
          }
          return true;
        }
        if (Clipboard.ContainsFileDropList()) {
          var yollar = new List<string>();
          foreach (string yol in Clipboard.GetFileDropList()) yollar.Add(yol);
          DosyalariEkle(yollar);
          // Returns true once files were found, even if all of them were rejected, because
          // DosyalariEkle has already shown the errors.
          return true;
        }
      } catch (Exception) { }
      return false;
    }

    private void BirakmaBagla(Control c) {
      c.AllowDrop = true;
      c.DragEnter += (s, e) => {
        // Only file drops are accepted, and only in the input view while no send is running.
        e.Effect = !formda || mesgul || !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None : DragDropEffects.Copy;
      };
      c.DragDrop += (s, e) => {
        var dosyalar = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (dosyalar != null) DosyalariEkle(dosyalar);
      };
    }

    /// <summary>
    /// Recursively wires every descendant. EkleriCiz calls it for each new card, because cards are
    /// created after FormuKur's pass.
    /// </summary>
    private void AltlaraBirakma(Control kok) {
      foreach (Control c in kok.Controls) {
        BirakmaBagla(c);
        AltlaraBirakma(c);
      }
    }

    /// <summary>
    /// Validates in order: subject, then message, then at least one attachment for barcode
    /// requests. It focuses the first failing field, then locks the form and starts the
    /// asynchronous send.
    /// </summary>
    private void Gonder() {
      if (mesgul) return;
      var konuMetni = konu.Text.Trim();
      var mesajMetni = mesaj.Text.Trim();
      var barkod = tur == "barkod";
      // Compared against the trimmed template because mesajMetni is trimmed and the template ends
      // with a space.
      var kalipBos = barkod && mesajMetni == BarkodKalibi.Trim();
      konuHata.Visible = konuMetni.Length == 0;
      mesajHata.Text = kalipBos ? "Kalıptaki boşlukları doldurun." : "Mesaj gerekli.";
      mesajHata.Visible = mesajMetni.Length == 0 || kalipBos;
      genelHata.Visible = false;
      if (konuMetni.Length == 0) {
        konu.Focus();
        return;
      }
      if (mesajMetni.Length == 0 || kalipBos) {
        mesaj.Focus();
        return;
      }
      if (barkod && ekler.Count == 0) {
        EkHatasi("Örnek barkodun görüntüsünü ekleyin.");
        govde.ScrollControlIntoView(ekHata);
        return;
      }
      // Setting mesgul before EkleriCiz makes that redraw disable the capture buttons. The remove
      // buttons check the same flag.
      mesgul = true;
      gonder.Text = "Gönderiliyor…";
      gonder.Enabled = false;
      EkleriCiz();
      // A copy of ekler is passed, so clearing or editing the list later does not change what is
      // being sent.
      motor.DestekAc(konuMetni, tur, mesajMetni, tani.Checked, new List<DestekEki>(ekler), new Action<DestekSonucu>(s => {
        if (IsDisposed) return;
        // The callback may arrive on a worker thread, so the result is marshalled to the UI
        // thread. A BeginInvoke failure, for example after the handle is gone, is swallowed.
        if (InvokeRequired) {
          try { BeginInvoke(new Action(() => Sonuc(s))); } catch (Exception) { }
        } else {
          Sonuc(s);
        }
      }));
    }

    /// <summary>
    /// Handles the send result on the UI thread. Success switches to the confirmation view. Failure
    /// or null re-enables sending, keeps the input and attachments, and shows the error text or
    /// Destek.HataMetni's default message.
    /// </summary>
    private void Sonuc(DestekSonucu s) {
      if (IsDisposed) return;
      mesgul = false;
      if (s != null && s.Tamam) {
        BasariGoster(s.No);
        return;
      }
      gonder.Text = "Gönder";
      gonder.Enabled = true;
      EkleriCiz();
      genelHata.Text = "Gönderilemedi\r\n" + (s != null && s.Hata != null ? s.Hata : Destek.HataMetni(0, null, null));
      genelHata.Visible = true;
      govde.ScrollControlIntoView(gonder);
    }

    /// <summary>
    /// Replaces the input view with the confirmation. Clearing formda and ekler here makes late
    /// drops and pastes inert, and the "Yeni talep" link rebuilds the input view with FormuKur.
    /// </summary>
    private void BasariGoster(string no) {
      formda = false;
      govde.SuspendLayout();
      var eskiler = new List<Control>();
      foreach (Control c in govde.Controls) eskiler.Add(c);
      govde.Controls.Clear();
      foreach (var c in eskiler) c.Dispose();
      KucukleriBirak();
      ekler.Clear();

      var isaret = new Label();
      isaret.Text = "✓";
      isaret.AutoSize = false;
      isaret.Size = new Size(W, 64);
      isaret.TextAlign = ContentAlignment.MiddleCenter;
      isaret.ForeColor = OK;
      isaret.Font = new Font("Segoe UI", 30f, FontStyle.Bold);
      isaret.Margin = new Padding(0, 60, 0, 4);
      govde.Controls.Add(isaret);
      Ortali("Talebiniz alındı" + (no != null ? " (" + no + ")" : ""), 12f, TX, true);
      Ortali("Yanıt panelde ve e-postanızda.", 9f, MU, false);

      var satir = Satir();
      satir.Margin = new Padding(0, 14, 0, 0);
      var talepler = Dugme("Talepleriniz", BTN, TX, 188);
      talepler.Click += (s, e) => { if (paneliAc != null) paneliAc("destek"); };
      var kapat = Dugme("Kapat", PR, Color.White, 188);
      kapat.Margin = new Padding(8, 0, 0, 0);
      kapat.Click += (s, e) => Close();
      satir.Controls.Add(talepler);
      satir.Controls.Add(kapat);
      govde.Controls.Add(satir);

      var yeni = new LinkLabel();
      yeni.Text = "Yeni talep";
      yeni.AutoSize = false;
      yeni.Size = new Size(W, 24);
      yeni.TextAlign = ContentAlignment.MiddleCenter;
      yeni.LinkColor = MU;
      yeni.ActiveLinkColor = HD;
      yeni.Margin = new Padding(0, 10, 0, 0);
      yeni.LinkBehavior = LinkBehavior.HoverUnderline;
      yeni.LinkClicked += (s, e) => FormuKur();
      govde.Controls.Add(yeni);
      govde.ResumeLayout();
      ActiveControl = kapat;
    }

    /// <summary>
    /// Creates a wrapping label (360-pixel limit), adds it to ust and returns it so callers can
    /// adjust margins or size.
    /// </summary>
    private Label Etiket(Control ust, string t, float boy, Color renk, bool kalin) {
      var l = new Label();
      l.AutoSize = true;
      l.MaximumSize = new Size(360, 0);
      l.Text = t;
      l.ForeColor = renk;
      l.BackColor = Color.Transparent;
      l.Font = new Font("Segoe UI", boy, kalin ? FontStyle.Bold : FontStyle.Regular);
      l.Margin = new Padding(0, 8, 0, 2);
      ust.Controls.Add(l);
      return l;
    }

    private void Ortali(string t, float boy, Color renk, bool kalin) {
      var l = Etiket(govde, t, boy, renk, kalin);
      l.AutoSize = false;
      // Height scales with font size, for example 12f gives 31 pixels and 9f gives 23 pixels.
      l.Size = new Size(W, (int)(boy * 2.6f));
      l.TextAlign = ContentAlignment.MiddleCenter;
      l.Margin = new Padding(0, 2, 0, 0);
    }

    /// <summary>
    /// Error labels start hidden and are shown by validation or EkHatasi.
    /// </summary>
    private Label HataEtiketi(Control ust, string t) {
      var l = Etiket(ust, t, 8.5f, ER, false);
      l.Margin = new Padding(0, 2, 0, 0);
      l.Visible = false;
      return l;
    }

    /// <summary>
    /// The multiline variant accepts Enter as a newline and scrolls vertically, used for the
    /// message body.
    /// </summary>
    private TextBox Kutu(bool cokSatir) {
      var k = new TextBox();
      k.Width = W;
      k.BorderStyle = BorderStyle.FixedSingle;
      k.BackColor = IN;
      k.ForeColor = TX;
      k.Font = new Font("Segoe UI", 10f);
      k.Margin = new Padding(0, 0, 0, 0);
      if (cokSatir) {
        k.Multiline = true;
        k.AcceptsReturn = true;
        k.ScrollBars = ScrollBars.Vertical;
        k.WordWrap = true;
      }
      return k;
    }

    private Button Dugme(string t, Color bg, Color fg, int w) {
      return new Button {
        Text = t,
        AutoSize = false,
        Size = new Size(w, 32),
        FlatStyle = FlatStyle.Flat,
        FlatAppearance = { BorderSize = 0 },
        BackColor = bg,
        ForeColor = fg,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 4, 0, 0)
      };
    }

    /// <summary>
    /// Shaded card that grows and shrinks with its contents but is never narrower than W.
    /// </summary>
    private FlowLayoutPanel Kart() {
      return new FlowLayoutPanel {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(W, 0),
        BackColor = CARD,
        Padding = new Padding(12, 6, 12, 12),
        Margin = new Padding(0, 12, 0, 0)
      };
    }

    /// <summary>
    /// Horizontal row with no wrapping and no margin, used for the button rows and the diagnostics
    /// name/value lines.
    /// </summary>
    private static FlowLayoutPanel Satir() {
      return new FlowLayoutPanel {
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        AutoSize = true,
        Margin = new Padding(0)
      };
    }

    /// <summary>
    /// Field order matches the Win32 RECT layout (left, top, right, bottom), which
    /// DwmGetWindowAttribute fills by position.
    /// </summary>
    private struct RECT {
      public int L;
      public int T;
      public int R;
      public int B;
    }
  }
}
