/*
 * A window for placing template slots on A4 pages. It lays each slot out as boxes you can move,
 * resize and rotate on screen. The constructor copies the given template's slots, builds one item
 * per slot and computes the first layout into Kutular. The nested Tuval control draws the pages
 * and turns mouse drags into changes to the selected box through the YerlesimHesap helpers. The
 * side and bottom panels act on the same Kutular, secili, ogeler and yuvalar state. Every change
 * goes through Degisti or sets SonraDegisti directly, and saving rebuilds a Sablon from the boxes
 * and hands it to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using WF = System.Windows.Forms;


namespace SeldeTor
{
	// Şablon yuvalarını A4 sayfalar üzerinde taşıma, boyutlandırma ve döndürme düzenleyicisi.
	internal sealed class YerlesimDuzenleyici : Form
	{
		public const string KaydedildiMetni = "Şablon kaydedildi.";
		public const string KaydedilemediMetni = "Şablon kaydedilemedi.";
		public const string BosMetni = "Bir kutuya tıklayın.";
		public const string YuvaYokMetni = "Önce bir yuva ekleyin: Kimlik, Kart ya da Belge.";
		public const string YuvaEkleBasligi = "YUVA EKLE";
		public const string YuvaKaldirMetni = "Yuvayı kaldır";
		/// <summary>
		/// Hint line shown in the bottom bar; the keys it lists are handled by ProcessCmdKey,
		/// WndProc and Tuval's mouse handlers.
		/// </summary>
		public const string Kisayollar = "Sürükleyip taşıyın · köşeden büyütün · üstteki tutamaçla döndürün · R: 90° · Alt: yapışma yok · çift tık: gerçek boyut · Esc kapat";
		/// <summary>
		/// Screen-pixel gap between a box's top edge and its rotate handle; it is not scaled by
		/// zoom, and SecimCiz and TutamacAra both use it, so the drawn handle and its hit area stay
		/// together.
		/// </summary>
		internal const float TutamacUzakligi = 22f;

		/// <summary>
		/// One item per slot, where item i belongs to slot i (SablonOge == i); boxes hold
		/// references to these objects, so they are updated in place rather than replaced.
		/// </summary>
		private readonly List<SigdirOge> ogeler;
		/// <summary>
		/// Working copy of the template's slots; the caller's Sablon is not edited, and changes
		/// leave the window only through the save callback.
		/// </summary>
		private readonly List<SablonYuvasi> yuvalar;
		private readonly SigdirDuzen duzen;
		private readonly YerlesimGorseli gorsel;
		/// <summary>
		/// Save callback; it receives the built template and a completion delegate (success, error
		/// text) whose result is passed back to the UI thread through Don.
		/// </summary>
		private readonly Action<Sablon, Action<bool, string>> kaydet;
		/// <summary>
		/// Every placed box with its page, position, size, angle and scale; Tuval paints them in
		/// list order, so later entries lie on top.
		/// </summary>
		public List<YerlesimKutusu> Kutular;
		/// <summary>
		/// Kaydedildi becomes true after a save succeeds; SonraDegisti is true while there are
		/// edits made after the last successful save.
		/// </summary>
		public bool Kaydedildi;
		public bool SonraDegisti;

		private readonly Tuval tuval;
		/// <summary>
		/// Selected box; it is drawn last with its handles, and when it is null the side panel
		/// shows the add-slot buttons instead of its details.
		/// </summary>
		private YerlesimKutusu secili;
		private readonly Label lAd;
		private readonly Label lBoyut;
		private readonly Label lAci;
		private readonly Label lBos;
		private readonly Label lDurum;
		private readonly Label lKisayol;
		private readonly Label lYuvaEkle;
		private readonly SkButon bGercek;
		private readonly SkButon bDondur;
		private readonly SkButon bSigdir;
		private readonly SkButon bKaydet;
		private readonly SkButon bTamam;
		private readonly SkButon bVazgec;
		private readonly SkButon bYuvaKaldir;
		private readonly SkButon[] bYuvaEkle = new SkButon[3];
		/// <summary>
		/// With the OK button shown, Save becomes secondary and a successful save leaves the window
		/// open.
		/// </summary>
		private readonly bool tamamVar;
		private readonly Panel sag;
		private readonly Panel alt;

		/// <summary>
		/// Without an image source, boxes are drawn as labelled placeholders; without an OK button,
		/// a successful save closes the window with DialogResult.OK.
		/// </summary>
		public YerlesimDuzenleyici(string sablonAdi, Sablon sablon, Action<Sablon, Action<bool, string>> kaydet)
			: this(sablonAdi, sablon, null, false, kaydet)
		{
		}

		private YerlesimDuzenleyici(string sablonAdi, Sablon sablon, YerlesimGorseli gorsel, bool tamamVar, Action<Sablon, Action<bool, string>> kaydet)
		{
			yuvalar = new List<SablonYuvasi>();
			// A null template or slot list gives an empty slot list; each slot is copied so that
			// edits never reach the caller's objects.
			if (sablon != null && sablon.Yuvalar != null)
				foreach (var y in sablon.Yuvalar)
					yuvalar.Add(YuvaKopya(y));
			ogeler = YerlesimHesap.YuvaOgeleri(yuvalar);
			duzen = sablon != null ? sablon.Duzen : SigdirDuzen.Alt;
			this.gorsel = gorsel;
			this.kaydet = kaydet;

			SigdirSonuc sonuc;
			// If there are no items or the layout calculation throws, the window still opens with
			// an empty layout.
			try { sonuc = ogeler.Count > 0 ? YerlesimHesap.SablonYerlesimi(sablon, ogeler) : new SigdirSonuc(); }
			catch (Exception) { sonuc = new SigdirSonuc(); }
			Kutular = YerlesimHesap.Kutular(sonuc);

			Text = "Yerleşim — " + sablonAdi;
			FormBorderStyle = FormBorderStyle.Sizable;
			MaximizeBox = true;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			MinimumSize = new Size(820, 560);
			ClientSize = new Size(1040, 700);
			BackColor = Tasarim.BG;
			ForeColor = Tasarim.TX;
			Font = Tasarim.Metin(9.75f);

			// Çubuk.
			sag = new Panel();
			sag.Dock = DockStyle.Right;
			sag.Width = 260;
			sag.BackColor = Tasarim.CARD;

			lAd = Etiket(11f, Tasarim.TX, true);
			lBoyut = Etiket(9.75f, Tasarim.TX2);
			lAci = Etiket(9.75f, Tasarim.TX2);
			lBos = Etiket(9.75f, Tasarim.MU);
			lBos.Text = BosMetni;
			bGercek = Dugme("Gerçek boyut", DugmeBicimi.Ikincil);
			bDondur = Dugme("90° döndür", DugmeBicimi.Ikincil);
			bGercek.Click += delegate { if (secili != null) { YerlesimHesap.GercekBoyut(secili); Degisti(); } };
			bDondur.Click += delegate { Dondur(); };

			lYuvaEkle = Etiket(8f, Tasarim.MU, true);
			lYuvaEkle.Text = YuvaEkleBasligi;
			var baslik = new[] { "Kimlik", "Kart", "Belge" };
			var turAd = new[] { "kimlik", "kart", "belge" };
			// tur is declared inside the loop body, so each click handler captures its own type;
			// capturing k would give every handler the final value 3.
			for (int k = 0; k < 3; k++)
			{
				string tur = turAd[k];
				bYuvaEkle[k] = Dugme(baslik[k], DugmeBicimi.Ikincil);
				bYuvaEkle[k].Click += delegate { YuvaEkle(tur); };
			}
			bYuvaKaldir = Dugme(YuvaKaldirMetni, DugmeBicimi.Ikincil);
			bYuvaKaldir.Click += delegate { YuvaKaldir(); };

			// Both the detail controls and the add-slot controls live in the same panel; Panelle
			// shows one group at a time.
			sag.Controls.AddRange(new Control[] { lAd, lBoyut, lAci, lBos, bGercek, bDondur, lYuvaEkle, bYuvaKaldir });
			sag.Controls.AddRange(bYuvaEkle);
			sag.Resize += delegate { SagYerlesim(); };

			// Alt çubuk.
			alt = new Panel();
			alt.Dock = DockStyle.Bottom;
			alt.Height = 92;
			alt.BackColor = Tasarim.MENU;

			bSigdir = Dugme("Yeniden sığdır", DugmeBicimi.Ikincil);
			bKaydet = Dugme("Kaydet", tamamVar ? DugmeBicimi.Ikincil : DugmeBicimi.Birincil);
			bTamam = Dugme("Tamam", DugmeBicimi.Birincil);
			bTamam.Visible = tamamVar;
			this.tamamVar = tamamVar;
			bVazgec = Dugme("Vazgeç", DugmeBicimi.Ikincil);
			// Save stays disabled when no callback was given.
			bKaydet.Enabled = (kaydet != null);
			lDurum = Etiket(9.5f, Tasarim.TX2);
			lDurum.TextAlign = ContentAlignment.MiddleLeft;
			lKisayol = Etiket(9f, Tasarim.MU);
			lKisayol.Text = Kisayollar;
			lKisayol.TextAlign = ContentAlignment.MiddleLeft;

			bSigdir.Click += delegate { YenidenSigdir(); };
			bKaydet.Click += delegate { Kaydet(); };
			bTamam.Click += delegate { DialogResult = DialogResult.OK; Close(); };
			bVazgec.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
			alt.Controls.AddRange(new Control[] { bSigdir, bKaydet, bTamam, bVazgec, lDurum, lKisayol });
			alt.Resize += delegate { AltYerlesim(); };

			// Tuval.
			tuval = new Tuval(this);
			tuval.Dock = DockStyle.Fill;

			Controls.Add(tuval);
			Controls.Add(sag);
			Controls.Add(alt);

			// Bringing the canvas to the front makes it the last control to dock, so its Fill
			// takes whatever space the right and bottom panels leave.
			tuval.BringToFront();
			// The layout and panel state are set once here, because the resize handlers may not
			// run before the window is first shown.
			SagYerlesim();
			AltYerlesim();
			Panelle();
		}

		internal static string Mm(double v)
		{
			// Rounds to one decimal and formats with the Turkish culture, so 85.6 gives "85,6" and
			// 54.0 gives "54".
			return Math.Round(v, 1).ToString("0.#", Tr);
		}

		internal static string Yuzde(YerlesimKutusu k)
		{
			// A scale of 1.25 shows as "125".
			return Math.Round(k.Olcek * 100).ToString("0", Tr);
		}

		internal static string Derece(double a)
		{
			// The modulo turns a value that rounds up to 360 back into "0".
			return (Math.Round(YerlesimHesap.Normal(a)) % 360d).ToString("0", Tr);
		}

		internal static string Etiketi(YerlesimKutusu k)
		{
			// Falls back to "Belge" when there is no item or its name is empty; the faces "on" and
			// "arka" add a suffix.
			string ad = k.Oge != null && !string.IsNullOrEmpty(k.Oge.Ad) ? k.Oge.Ad : "Belge";
			if (k.Yuz == "on") return ad + " · ön";
			if (k.Yuz == "arka") return ad + " · arka";
			return ad;
		}

		private static Label Etiket(float boy, Color renk, bool kalin = false)
		{
			// AutoSize is off because the layout methods set the bounds; UseMnemonic off shows '&'
			// literally, and AutoEllipsis cuts text that is too long.
			return new Label
			{
				AutoSize = false,
				ForeColor = renk,
				BackColor = Color.Transparent,
				Font = Tasarim.Metin(boy, kalin),
				UseMnemonic = false,
				AutoEllipsis = true,
			};
		}

		private static SkButon Dugme(string metin, DugmeBicimi bicim)
		{
			var b = new SkButon();
			b.Text = metin;
			b.Bicim = bicim;
			b.Height = 34;
			b.TabStop = false;
			b.Sigdir();
			return b;
		}

		private static readonly System.Globalization.CultureInfo Tr =
			System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

		/// <summary>
		/// Two overlapping stacks share the panel. The details stack starts at y=20 (name 20, size
		/// 68, angle 94, buttons 130, 172, 214). The empty-state stack is the hint at 20, the
		/// header at 76 and buttons at 100, 142 and 184. Widths never drop below 60.
		/// </summary>
		private void SagYerlesim()
		{
			int x = 16;
			int w = Math.Max(60, sag.ClientSize.Width - 32);
			int y = 20;
			lAd.Bounds = new Rectangle(x, y, w, 44); y += 48;
			lBoyut.Bounds = new Rectangle(x, y, w, 22); y += 26;
			lAci.Bounds = new Rectangle(x, y, w, 22); y += 36;
			bGercek.Bounds = new Rectangle(x, y, w, 34); y += 42;
			bDondur.Bounds = new Rectangle(x, y, w, 34); y += 42;
			bYuvaKaldir.Bounds = new Rectangle(x, y, w, 34);
			lBos.Bounds = new Rectangle(x, 20, w, 44);
			int yy = 76;
			lYuvaEkle.Bounds = new Rectangle(x, yy, w, 18); yy += 24;
			foreach (var b in bYuvaEkle) { b.Bounds = new Rectangle(x, yy, w, 34); yy += 42; }
		}

		private static SablonYuvasi YuvaKopya(SablonYuvasi y)
		{
			return new SablonYuvasi
			{
				Tur = y.Tur,
				Arka = y.Arka,
				BelgeBoyut = y.BelgeBoyut,
				KartBoyut = y.KartBoyut != null ? (double[])y.KartBoyut.Clone() : null,
			};
		}

		/// <summary>
		/// Adds a slot of the given type, then places only its new boxes. The search for free space
		/// starts on the last page in use and moves forward. If no page up to the limit has room,
		/// the boxes go to that last page: at a free spot if one exists, otherwise at the position
		/// the fit gave them.
		/// </summary>
		private void YuvaEkle(string tur)
		{
			if (yuvalar.Count >= Sablon.EnCokYuva)
			{
				Durum("Bir şablonda en çok " + Sablon.EnCokYuva + " yuva olur.", Tasarim.WA);
				return;
			}
			var y = new SablonYuvasi { Tur = tur };
			// Defaults per type: kimlik gets a back face, kart gets the KirpmaVeri ID dimensions,
			// and any other type gets the "tam" document size.
			if (tur == "kimlik")
				y.Arka = true;
			else if (tur == "kart")
				y.KartBoyut = new double[] { KirpmaVeri.KimlikG, KirpmaVeri.KimlikY };
			else
			{
				y.BelgeBoyut = "tam";
			}
			yuvalar.Add(y);
			YerTutuculariYenile();

			// YerTutuculariYenile has just appended the item for the new slot at the end.
			var taslak = ogeler[ogeler.Count - 1];
			List<YerlesimKutusu> eklenen;
			try { eklenen = YerlesimHesap.Kutular(Sigdir.Yerlestir(new List<SigdirOge> { taslak }, duzen)); }
			catch (Exception) { yuvalar.RemoveAt(yuvalar.Count - 1); YerTutuculariYenile(); return; }

			double yeniX, yeniY;
			int enSon = 0;
			// For example, with boxes on pages 0 and 1 the search starts at page 1, so earlier
			// gaps are not filled.
			foreach (var k in Kutular) enSon = Math.Max(enSon, k.Sayfa);
			foreach (var k in eklenen)
			{
				int sayfa = enSon;
				while (sayfa < Sablon.EnCokSayfa && !YerlesimHesap.BosYerBul(Kutular, k, sayfa, out yeniX, out yeniY))
					sayfa++;
				if (sayfa >= Sablon.EnCokSayfa) sayfa = enSon;
				if (YerlesimHesap.BosYerBul(Kutular, k, sayfa, out yeniX, out yeniY))
					YerlesimHesap.SayfayaTasi(k, sayfa, yeniX, yeniY);
				else
					k.Sayfa = sayfa;
				Kutular.Add(k);
			}
			// Selecting the first new box switches the side panel to its details.
			secili = eklenen.Count > 0 ? eklenen[0] : null;
			Durum("", Tasarim.TX2);
			Degisti();
		}

		private void YuvaKaldir()
		{
			// The selected box's item index is also its slot index; every box of that item is
			// removed, including both faces.
			if (secili == null || secili.Oge == null) return;
			int i = secili.Oge.SablonOge;
			if (i < 0 || i >= yuvalar.Count) return;
			Kutular.RemoveAll(k => k.Oge != null && k.Oge.SablonOge == i);
			yuvalar.RemoveAt(i);
			ogeler.RemoveAt(i);
			// Items above the removed one move down by one, so SablonOge keeps matching the
			// position in ogeler and yuvalar.
			foreach (var o in ogeler) if (o.SablonOge > i) o.SablonOge--;
			YerTutuculariYenile();
			secili = null;
			Degisti();
		}

		/// <summary>
		/// Regenerates the items from yuvalar but keeps the existing SigdirOge objects, copying
		/// only name and index. Boxes point at these objects, and Sira looks them up with IndexOf,
		/// which would return -1 for replaced objects. New items are appended and surplus ones are
		/// trimmed from the end.
		/// </summary>
		private void YerTutuculariYenile()
		{
			var yeniOgeler = YerlesimHesap.YuvaOgeleri(yuvalar);
			for (int i = 0; i < yeniOgeler.Count; i++)
			{
				if (i < ogeler.Count)
				{
					ogeler[i].Ad = yeniOgeler[i].Ad;
					ogeler[i].SablonOge = i;
				}
				else
					ogeler.Add(yeniOgeler[i]);
			}
			while (ogeler.Count > yeniOgeler.Count) ogeler.RemoveAt(ogeler.Count - 1);
		}

		/// <summary>
		/// Right-aligned from the panel edge. With OK shown, the order from the right is Tamam,
		/// Vazgeç, Kaydet; without it, Kaydet is rightmost with Vazgeç to its left. The status text
		/// fills the gap after Yeniden sığdır, and the shortcut line sits on a second row 42 px
		/// lower.
		/// </summary>
		private void AltYerlesim()
		{
			int y = 12, pad = 16;
			int x = alt.ClientSize.Width - pad;
			bSigdir.Location = new Point(pad, y);
			if (tamamVar)
			{
				bTamam.Location = new Point(x - bTamam.Width, y);
				x = bTamam.Left - 8;
				bVazgec.Location = new Point(x - bVazgec.Width, y);
				x = bVazgec.Left - 8;
			}
			bKaydet.Location = new Point(x - bKaydet.Width, y);
			if (!tamamVar) bVazgec.Location = new Point(bKaydet.Left - 8 - bVazgec.Width, y);
			// The leftmost right-hand button is Kaydet when OK is shown and Vazgeç otherwise; the
			// width never drops below 10.
			lDurum.Bounds = new Rectangle(bSigdir.Right + 16, y, Math.Max(10, (tamamVar ? bKaydet.Left : bVazgec.Left) - bSigdir.Right - 32), 34);
			lKisayol.Bounds = new Rectangle(pad, y + 42, Math.Max(10, alt.ClientSize.Width - 2 * pad), 28);
		}

		private void Panelle()
		{
			bool s = secili != null;
			lAd.Visible = lBoyut.Visible = lAci.Visible = bGercek.Visible = bDondur.Visible = bYuvaKaldir.Visible = s;
			lBos.Visible = !s;
			lYuvaEkle.Visible = !s;
			foreach (var b in bYuvaEkle) b.Visible = !s;
			if (s)
			{
				lAd.Text = Etiketi(secili);
				lBoyut.Text = "Boyut: " + Mm(secili.G) + " × " + Mm(secili.H) + " mm (%" + Yuzde(secili) + ")";
				lAci.Text = "Açı: " + Derece(secili.Aci) + "°";
				// A scale within 0.0005 of 1, such as 0.9996, already counts as real size, so the
				// button is disabled.
				bGercek.Enabled = Math.Abs(secili.Olcek - 1d) > 5e-4;
			}
		}

		/// <summary>
		/// The shared change path: it marks unsaved edits, refreshes the side panel and repaints
		/// the canvas.
		/// </summary>
		private void Degisti()
		{
			SonraDegisti = true;
			Panelle();
			tuval.Invalidate();
		}

		private void Dondur()
		{
			if (secili == null) return;
			YerlesimHesap.Dondur90(secili);
			Degisti();
		}

		private void YenidenSigdir()
		{
			// Fits every item again and replaces all boxes, so manual placements are lost; if
			// fitting throws, the current boxes stay.
			try { Kutular = YerlesimHesap.Kutular(Sigdir.Yerlestir(ogeler, duzen)); }
			catch (Exception) { return; }
			secili = null;
			Degisti();
		}

		private int Sira(YerlesimKutusu k)
		{
			// Sort key for saving; boxes with no item, or an item not in ogeler, go last. OrderBy
			// is stable, so the faces of one item keep their relative order.
			int s = k.Oge != null ? ogeler.IndexOf(k.Oge) : -1;
			return s >= 0 ? s : int.MaxValue;
		}

		private void Kaydet()
		{
			if (kaydet == null) return;
			var sirali = Kutular.OrderBy(Sira).ToList();
			// Boxes are handed over in slot order, and the layout is written as "ayri" for the
			// separate layout and "alt" otherwise.
			var sablon = YerlesimHesap.SablonaCevir(sirali, duzen == SigdirDuzen.Ayri ? "ayri" : "alt", yuvalar);
			if (yuvalar.Count == 0)
			{
				Durum(YuvaYokMetni, Tasarim.WA);
				return;
			}
			string sorun = Sablon.Dogrula(sablon);
			// An empty face list counts as a failure even when validation reports no problem.
			if (sablon.Yuzler.Count == 0 || sorun != null)
			{
				Durum(KaydedilemediMetni + (sorun != null ? " " + sorun : ""), Tasarim.ER);
				return;
			}
			// Save stays disabled until the callback reports back, so a second save cannot start
			// in the meantime.
			bKaydet.Enabled = false;
			Durum("", Tasarim.TX2);
			kaydet(sablon, (tamam, hata) => Don(() =>
			{
				bKaydet.Enabled = true;
				if (!tamam)
				{
					Durum(string.IsNullOrEmpty(hata) ? KaydedilemediMetni : hata, Tasarim.ER);
					return;
				}
				Kaydedildi = true;
				SonraDegisti = false;
				Durum(KaydedildiMetni, Tasarim.OK);
				// Without an OK button, a successful save closes the window; with one, the user
				// confirms separately.
				if (!tamamVar) { DialogResult = DialogResult.OK; Close(); }
			}));
		}

		private void Don(MethodInvoker m)
		{
			// The result is queued only while the window handle exists; if the window closes
			// between the check and the call, the exception is dropped and so is the result.
			try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); } catch (Exception) { }
		}

		private void Durum(string metin, Color renk)
		{
			lDurum.ForeColor = renk;
			lDurum.Text = metin;
		}

		/// <summary>
		/// Handled at form level, so these keys work whichever control has focus; only an
		/// unmodified R matches, so Shift+R or Ctrl+R falls through.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Escape:
					DialogResult = DialogResult.Cancel;
					Close();
					return true;
				case Keys.R:
					Dondur();
					return true;
				default:
					return base.ProcessCmdKey(ref msg, keyData);
			}
		}

		// Alt ya da F10 ile pencere menüsüne geçilmez.
		protected override void WndProc(ref Message m)
		{
			const int WmSyscommand = 0x0112;
			const int ScKeymenu = 0xF100;
			// WM_SYSCOMMAND with SC_KEYMENU and a zero lParam comes from pressing Alt or F10 alone
			// (the low four bits are masked off as Windows requires); dropping it keeps Alt usable
			// as the no-snap modifier while dragging.
			if (m.Msg == WmSyscommand && (((int)m.WParam) & 0xFFF0) == ScKeymenu && m.LParam == IntPtr.Zero)
				return;
			base.WndProc(ref m);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Runs once the window handle exists.
			Tasarim.KoyuBaslik(this);
		}

		/// <summary>
		/// Moves the origin to the box centre in screen pixels (page offset + mm × s) and rotates
		/// by Aci degrees. An image is fitted whole and centred: a 200×100 px box with a 400×400
		/// image gives oran 0.25, a 100×100 image and 50 px margins left and right. Without an
		/// image it draws a dashed placeholder, labelled only when the box is at least 30×14 px.
		/// The graphics state is restored in finally.
		/// </summary>
		internal static void KutuCiz(Graphics g, YerlesimKutusu k, float s, float ox, float oy, Image img, Font f)
		{
			var eski = g.Save();
			try
			{
				g.TranslateTransform(ox + (float)k.OrtaX * s, oy + (float)k.OrtaY * s);
				g.RotateTransform((float)k.Aci);
				float w = (float)k.G * s, h = (float)k.H * s;
				var r = new RectangleF(-w / 2, -h / 2, w, h);
				if (img != null && img.Width > 0 && img.Height > 0)
				{
					float oran = Math.Min(w / img.Width, h / img.Height);
					float iw = img.Width * oran, ih = img.Height * oran;
					g.DrawImage(img, new RectangleF(r.X + (w - iw) / 2, r.Y + (h - ih) / 2, iw, ih));
				}
				else
				{
					using (var doldurma = new SolidBrush(Color.FromArgb(232, 235, 244)))
						g.FillRectangle(doldurma, r);
					using (var kalem = new Pen(Color.FromArgb(150, 156, 172), 1f))
					{
						kalem.DashStyle = DashStyle.Dash;
						g.DrawRectangle(kalem, r.X, r.Y, r.Width, r.Height);
					}
					if (f != null && w >= 30f && h >= 14f)
					{
						using (var bicim = new StringFormat())
						using (var fircaci = new SolidBrush(Color.FromArgb(60, 66, 82)))
						{
							bicim.Alignment = StringAlignment.Center;
							bicim.LineAlignment = StringAlignment.Center;
							bicim.Trimming = StringTrimming.EllipsisCharacter;
							g.DrawString(Etiketi(k), f, fircaci, r, bicim);
						}
					}
				}
			}
			finally { g.Restore(eski); }
		}

		/// <summary>
		/// Corners around the centre in the order top-left, top-right, bottom-right, bottom-left;
		/// the index doubles as the handle number in TutamacAra and ImlecSec.
		/// </summary>
		internal static PointF[] Koseler(float w, float h)
		{
			return new PointF[]
			{
				new PointF(-w / 2f, -h / 2f),
				new PointF(w / 2f, -h / 2f),
				new PointF(w / 2f, h / 2f),
				new PointF(-w / 2f, h / 2f),
			};
		}

		/// <summary>
		/// Gives a screen point's offset from the box centre in pixels, rotated with the values
		/// YerlesimHesap.Donus returns for k.Aci; KutuIcinde and TutamacAra compare it with half
		/// the scaled width and height.
		/// </summary>
		internal static PointF KutuYereli(YerlesimKutusu k, PointF p, float s, float ox, float oy)
		{
			double dx = p.X - (ox + k.OrtaX * s), dy = p.Y - (oy + k.OrtaY * s);
			double c, sn;
			YerlesimHesap.Donus(k.Aci, out c, out sn);
			return new PointF((float)(dx * c + dy * sn), (float)(-dx * sn + dy * c));
		}

		internal static bool KutuIcinde(YerlesimKutusu k, PointF p, float s, float ox, float oy)
		{
			if (k == null) return false;
			var y = KutuYereli(k, p, s, ox, oy);
			// Edges count as inside.
			return Math.Abs(y.X) <= k.G * s / 2 && Math.Abs(y.Y) <= k.H * s / 2;
		}

		private static bool Yakin(PointF p, float x, float y, float r)
		{
			// The tolerance is a square, not a circle.
			return Math.Abs(p.X - x) <= r && Math.Abs(p.Y - y) <= r;
		}

		/// <summary>
		/// Returns -1 for the rotate handle (9 px tolerance), 0–3 for a corner (8 px) and -2 for
		/// none; the rotate handle is tested first, so it wins where the two overlap on small
		/// boxes.
		/// </summary>
		internal static int TutamacAra(YerlesimKutusu k, PointF p, float s, float ox, float oy)
		{
			if (k == null) return -2;
			var y = KutuYereli(k, p, s, ox, oy);
			float w = (float)k.G * s, h = (float)k.H * s;
			if (Yakin(y, 0, -h / 2 - TutamacUzakligi, 9f)) return -1;
			var kose = Koseler(w, h);
			for (int i = 0; i < 4; i++) if (Yakin(y, kose[i].X, kose[i].Y, 8f)) return i;
			return -2;
		}

		/// <summary>
		/// A NaN guide coordinate means no snap line. Guides run across the whole 210×297 mm page;
		/// the selection is then outlined in the box's rotated frame with 10 px corner squares and
		/// a 12 px rotate circle.
		/// </summary>
		internal static void SecimCiz(Graphics g, YerlesimKutusu sk, float s, float ox, float oy, double kilX, double kilY)
		{
			using (var kalem = new Pen(Tasarim.AC, 1f))
			{
				kalem.DashStyle = DashStyle.Dash;
				if (!double.IsNaN(kilX))
				{
					float f = ox + (float)kilX * s;
					g.DrawLine(kalem, f, oy, f, oy + 297f * s);
				}
				if (!double.IsNaN(kilY))
				{
					float f = oy + (float)kilY * s;
					g.DrawLine(kalem, ox, f, ox + 210f * s, f);
				}
			}
			var eski = g.Save();
			try
			{
				g.TranslateTransform(ox + (float)sk.OrtaX * s, oy + (float)sk.OrtaY * s);
				g.RotateTransform((float)sk.Aci);
				float w = (float)sk.G * s, h = (float)sk.H * s;
				using (var mav = new Pen(Tasarim.PR, 2f))
				{
					g.DrawRectangle(mav, -w / 2, -h / 2, w, h);
					g.DrawLine(mav, 0, -h / 2, 0, -h / 2 - TutamacUzakligi);
					var kose = Koseler(w, h);
					foreach (var v in kose)
					{
						g.FillRectangle(Brushes.White, v.X - 5, v.Y - 5, 10, 10);
						g.DrawRectangle(mav, v.X - 5, v.Y - 5, 10, 10);
					}
					g.FillEllipse(Brushes.White, -6, -h / 2 - TutamacUzakligi - 6, 12, 12);
					g.DrawEllipse(mav, -6, -h / 2 - TutamacUzakligi - 6, 12, 12);
				}
			}
			finally { g.Restore(eski); }
		}

		// Fareyi izleyen bilgi etiketi; sınırdan taşarsa imlecin öbür yanına geçer.
		internal static void EtiketCiz(Graphics g, string etiket, Point fare, Rectangle sinir)
		{
			if (string.IsNullOrEmpty(etiket)) return;
			var font = Tasarim.Metin(9f, true);
			var olcu = WF.TextRenderer.MeasureText(etiket, font);
			var kutu = new Rectangle(fare.X + 14, fare.Y + 14, olcu.Width + 12, olcu.Height + 6);
			// The label sits 14 px below and to the right of the pointer; whichever side would
			// pass the bounds is mirrored to the other side of the pointer.
			if (kutu.Right > sinir.Right) kutu.X = fare.X - 14 - kutu.Width;
			if (kutu.Bottom > sinir.Bottom) kutu.Y = fare.Y - 14 - kutu.Height;
			Tasarim.YuvarlakDoldur(g, kutu, 6f, Tasarim.MENU);
			WF.TextRenderer.DrawText(g, etiket, font, kutu, Tasarim.TX,
				WF.TextFormatFlags.HorizontalCenter | WF.TextFormatFlags.NoPrefix | WF.TextFormatFlags.SingleLine | WF.TextFormatFlags.VerticalCenter | WF.TextFormatFlags.NoPadding);
		}

		internal static Cursor ImlecSec(int tutamac, bool kutuUstunde)
		{
			if (tutamac == -1) return Cursors.Hand;
			// Corners 0 and 2 share a diagonal, as do 1 and 3; the cursor shape does not follow
			// the box rotation.
			if (tutamac == 0 || tutamac == 2) return Cursors.SizeNWSE;
			if (tutamac == 1 || tutamac == 3) return Cursors.SizeNESW;
			return kutuUstunde ? Cursors.SizeAll : Cursors.Default;
		}

		internal static string BoyutEtiketi(YerlesimKutusu k)
		{
			return Mm(k.G) + " × " + Mm(k.H) + " mm · %" + Yuzde(k);
		}

		/// <summary>
		/// Drag mode set on mouse down and cleared on mouse up.
		/// </summary>
		private enum Kip { Yok, Tasi, Boyut, Dondur }

		/// <summary>
		/// Drawing and mouse surface for the pages; it recomputes its geometry with Olc before
		/// painting and before every mouse calculation, because Kutular and the window size can
		/// change at any time.
		/// </summary>
		private sealed class Tuval : Control
		{
			private readonly YerlesimDuzenleyici d;
			private Kip kip = Kip.Yok;
			/// <summary>
			/// kose is the corner being dragged; ofX and ofY are the mm offset between the grab
			/// point and the box's X/Y, so a moved box does not jump to the pointer.
			/// </summary>
			private int kose;
			private double ofX, ofY;
			private Point fare;
			private string etiket;
			/// <summary>
			/// Scaled-down copies keyed by the source image; only these copies are owned and
			/// disposed here.
			/// </summary>
			private readonly Dictionary<Image, Bitmap> kucukler = new Dictionary<Image, Bitmap>();

			/// <summary>
			/// Ara is the pixel gap between pages, Ust the top margin that holds the page captions,
			/// ox the left edge of each page and s the pixels per millimetre.
			/// </summary>
			private const float Ara = 28f;
			private const float Ust = 34f;
			private int sayfaSayisi = 1;
			private float[] ox = new float[] { 0f };
			private float oy;
			private float s = 1f;
			private double kilX = double.NaN, kilY = double.NaN;

			public Tuval(YerlesimDuzenleyici d)
			{
				this.d = d;
				SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
					ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
				BackColor = Tasarim.BG;
			}

			/// <summary>
			/// The page count is the highest used page plus one, at least 2 for the separate
			/// layout, capped at EnCokSayfa. For example, a 1000×600 client with 2 pages gives
			/// uygun 916 and yukseklik 546, so s = min(2.18, 1.84) ≈ 1.84. Total width is ≈ 800.8,
			/// so ox ≈ {99.6, 514} and oy = 34.
			/// </summary>
			private void Olc()
			{
				int sayfa = 1;
				foreach (var k in d.Kutular) sayfa = Math.Max(sayfa, k.Sayfa + 1);
				if (d.duzen == SigdirDuzen.Ayri) sayfa = Math.Max(sayfa, 2);
				// Boxes on pages beyond the cap are neither drawn nor hit-tested.
				sayfa = Math.Min(sayfa, Sablon.EnCokSayfa);
				sayfaSayisi = sayfa;
				float uygun = Math.Max(50f, ClientSize.Width - Ara * (sayfa + 1));
				float yukseklik = Math.Max(50f, ClientSize.Height - Ust - 20f);
				s = Math.Max(0.2f, Math.Min(uygun / (210f * sayfa), yukseklik / 297f));
				float toplam = sayfa * 210f * s + (sayfa - 1) * Ara;
				float soldan = (ClientSize.Width - toplam) / 2f;
				ox = new float[sayfa];
				for (int i = 0; i < sayfa; i++) ox[i] = soldan + i * (210f * s + Ara);
				oy = Ust + Math.Max(0f, (yukseklik - 297f * s) / 2f);
			}

			// Büyük görseller en uzun kenarı 900 piksel olacak biçimde küçültülüp önbelleğe alınır.
			private Image Gorsel(YerlesimKutusu k)
			{
				// Returns null when there is no image source, the source throws or it returns
				// null.
				if (d.gorsel == null) return null;
				var yer = new SigdirYerlesim { Oge = k.Oge, Yuz = k.Yuz };
				Image img;
				try { img = d.gorsel(yer); }
				catch (Exception) { return null; }
				if (img == null) return null;
				Bitmap b;
				if (kucukler.TryGetValue(img, out b)) return b;
				int en = Math.Max(img.Width, img.Height);
				// Images up to 900 px are used as they are and not cached; a 3000×2000 image
				// becomes a 900×600 copy.
				if (en <= 900) return img;
				float oran = 900f / en;
				b = new Bitmap(Math.Max(1, (int)(img.Width * oran)), Math.Max(1, (int)(img.Height * oran)));
				using (var g = Graphics.FromImage(b))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(img, 0, 0, b.Width, b.Height);
				}
				kucukler[img] = b;
				return b;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				var g = e.Graphics;
				g.Clear(Tasarim.BG);
				Olc();
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.InterpolationMode = InterpolationMode.HighQualityBilinear;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				var font = Tasarim.Metin(9f);

				// The loop variable s shadows the scale field, so the scale is read as this.s
				// here.
				for (int s = 0; s < sayfaSayisi; s++)
				{
					var r = new RectangleF(ox[s], oy, 210f * this.s, 297f * this.s);
					WF.TextRenderer.DrawText(g, (s + 1) + ". sayfa", font,
						new Rectangle((int)r.X, (int)r.Y - 24, (int)r.Width, 20), Tasarim.MU,
						WF.TextFormatFlags.HorizontalCenter | WF.TextFormatFlags.NoPrefix);
					g.FillRectangle(Brushes.White, r);
					// The dashed inner margin is 8 mm from each page edge.
					float ic = 8f * this.s;
					using (var kalem = new Pen(Color.FromArgb(214, 219, 228), 1f))
					{
						kalem.DashStyle = DashStyle.Dash;
						g.DrawRectangle(kalem, r.X + ic, r.Y + ic, r.Width - 2 * ic, r.Height - 2 * ic);
					}
				}

				foreach (var k in d.Kutular)
				{
					// The selected box is skipped here and drawn last, so it is never covered.
					if (ReferenceEquals(k, d.secili) || k.Sayfa >= sayfaSayisi) continue;
					KutuCiz(g, k, this.s, ox[k.Sayfa], oy, Gorsel(k), font);
				}
				var sk = d.secili;
				if (sk == null || sk.Sayfa >= sayfaSayisi) return;
				KutuCiz(g, sk, this.s, ox[sk.Sayfa], oy, Gorsel(sk), font);
				SecimCiz(g, sk, this.s, ox[sk.Sayfa], oy, kilX, kilY);

				EtiketCiz(g, etiket, fare, ClientRectangle);
			}

			/// <summary>
			/// Each page's hit range reaches half a gap beyond both sides, so the space between
			/// pages belongs to the nearest page; outside all pages the result is -1.
			/// </summary>
			private int SayfaBul(Point p)
			{
				for (int i = 0; i < sayfaSayisi; i++)
					if (p.X >= ox[i] - Ara / 2f && p.X <= ox[i] + 210f * s + Ara / 2f) return i;
				return -1;
			}

			// Ekran noktasını verilen sayfadaki mm konumuna çevirir.
			private void Noktadan(Point p, int sayfa, out double x, out double y)
			{
				// The page index is clamped to the last page shown.
				x = (p.X - ox[Math.Min(sayfa, sayfaSayisi - 1)]) / s;
				y = (p.Y - oy) / s;
			}

			private PointF Yerel(YerlesimKutusu k, Point p) { return KutuYereli(k, p, s, ox[k.Sayfa], oy); }

			private bool Icinde(YerlesimKutusu k, Point p)
			{
				if (k == null || k.Sayfa >= sayfaSayisi) return false;
				var y = Yerel(k, p);
				return Math.Abs(y.X) <= k.G * s / 2 && Math.Abs(y.Y) <= k.H * s / 2;
			}

			/// <summary>
			/// The selected box wins even when it is covered; after that the topmost box in paint
			/// order wins.
			/// </summary>
			private YerlesimKutusu Ustteki(Point p)
			{
				if (Icinde(d.secili, p)) return d.secili;
				for (int i = d.Kutular.Count - 1; i >= 0; i--) if (Icinde(d.Kutular[i], p)) return d.Kutular[i];
				return null;
			}

			private int TutamacBul(Point p)
			{
				var k = d.secili;
				if (k == null || k.Sayfa >= sayfaSayisi) return -2;
				return TutamacAra(k, p, s, ox[k.Sayfa], oy);
			}

			/// <summary>
			/// Handles of the current selection are checked before any hit test, so grabbing a
			/// handle never changes the selection. A plain click selects the box under the pointer,
			/// or clears the selection, and starts a move; Capture keeps the drag going outside the
			/// control.
			/// </summary>
			protected override void OnMouseDown(MouseEventArgs e)
			{
				base.OnMouseDown(e);
				Focus();
				if (e.Button != MouseButtons.Left) return;
				Olc();
				fare = e.Location;
				int h = TutamacBul(e.Location);
				if (h == -1) { kip = Kip.Dondur; Capture = true; return; }
				if (h >= 0) { kip = Kip.Boyut; kose = h; Capture = true; return; }
				var k = Ustteki(e.Location);
				d.secili = k;
				if (k != null)
				{
					double x, y;
					Noktadan(e.Location, k.Sayfa, out x, out y);
					ofX = x - k.X;
					ofY = y - k.Y;
					kip = Kip.Tasi;
					Capture = true;
				}
				d.Panelle();
				Invalidate();
			}

			/// <summary>
			/// Without a drag only the cursor is updated. A move follows the pointer across pages
			/// and then clamps, snaps (Alt turns snapping off and kilX/kilY receive the guide
			/// lines) and clamps again. A resize passes the pointer's mm position to Boyutla. A
			/// rotation rounds the pointer angle to whole degrees before snapping, then reapplies
			/// the current scale and clamps.
			/// </summary>
			protected override void OnMouseMove(MouseEventArgs e)
			{
				base.OnMouseMove(e);
				fare = e.Location;
				var k = d.secili;
				if (kip == Kip.Yok || k == null) { Imlec(e.Location); return; }
				Olc();
				bool altBasili = (ModifierKeys & Keys.Alt) != 0;
				if (kip == Kip.Tasi)
				{
					int sayfa = SayfaBul(e.Location);
					if (sayfa >= 0) k.Sayfa = sayfa;
					double x, y;
					Noktadan(e.Location, k.Sayfa, out x, out y);
					k.X = x - ofX;
					k.Y = y - ofY;
					YerlesimHesap.Kistir(k);
					YerlesimHesap.Yapistir(k, d.Kutular, altBasili, out kilX, out kilY);
					YerlesimHesap.Kistir(k);
					etiket = null;
				}
				else if (kip == Kip.Boyut)
				{
					double x, y;
					Noktadan(e.Location, k.Sayfa, out x, out y);
					YerlesimHesap.Boyutla(k, kose, x, y);
					YerlesimHesap.Kistir(k);
					etiket = BoyutEtiketi(k);
				}
				else // Kip.Dondur
				{
					double x, y;
					Noktadan(e.Location, k.Sayfa, out x, out y);
					k.Aci = YerlesimHesap.AciYapistir(Math.Round(YerlesimHesap.FareAcisi(k.OrtaX, k.OrtaY, x, y)), altBasili);
					YerlesimHesap.OlcekAyarla(k, k.Olcek);
					YerlesimHesap.Kistir(k);
					etiket = Derece(k.Aci) + "°";
				}
				// Sets the unsaved flag directly instead of calling Degisti, because the repaint
				// follows just below.
				d.SonraDegisti = true;
				d.Panelle();
				Invalidate();
			}

			protected override void OnMouseUp(MouseEventArgs e)
			{
				base.OnMouseUp(e);
				if (kip == Kip.Yok) return;
				kip = Kip.Yok;
				Capture = false;
				// Snap guides and the floating label last only for the length of a drag.
				kilX = kilY = double.NaN;
				etiket = null;
				d.Panelle();
				Invalidate();
			}

			/// <summary>
			/// A double-click selects the box under the pointer and resets it to real size in a
			/// single step.
			/// </summary>
			protected override void OnMouseDoubleClick(MouseEventArgs e)
			{
				base.OnMouseDoubleClick(e);
				Olc();
				var k = Ustteki(e.Location);
				if (k == null) return;
				d.secili = k;
				YerlesimHesap.GercekBoyut(k);
				d.Degisti();
			}

			private void Imlec(Point p)
			{
				Olc();
				int h = TutamacBul(p);
				// -2 means no handle is under the pointer; only then does hovering over a box show
				// the move cursor.
				var c = ImlecSec(h, h == -2 && Ustteki(p) != null);
				if (Cursor != c) Cursor = c;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					// Only the scaled copies made by Gorsel are disposed; the source images belong
					// to the image provider.
					foreach (var b in kucukler.Values) b.Dispose();
					kucukler.Clear();
				}
				base.Dispose(disposing);
			}
		}
	}
}
