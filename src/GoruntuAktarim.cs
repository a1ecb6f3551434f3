/*
 * Reassembles a payload that arrives as a numbered series of frames, each carrying an AES-256-CBC
 * encrypted piece and an HMAC-SHA256 tag, and answers with HMAC-tagged receipt frames. The static
 * class fixes the byte layouts and does the parsing, tag checks, decryption and receipt building.
 * For each incoming frame the assembler calls these in a fixed order: structure, tag, repeat,
 * ordering, decrypt, append. All assembler state sits behind one lock. Finished transfer ids are
 * remembered for an hour so a resent transfer is refused, while stalled open transfers are dropped
 * only when ZamanAsimiDenetle is called.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SeldeTor {
  static class GoruntuAktarim {
    /// <summary>
    /// Pieces are 49152 bytes, so the limit works out to 30 MiB / 49152 = 640 pieces per transfer.
    /// </summary>
    public const int Parca = 49152; public const int ToplamEnCok = 30 * 1024 * 1024 / Parca;
    /// <summary>
    /// Piece frame: magic 0..3, transfer id 4..19, big-endian index 20..23, big-endian total
    /// 24..27, IV 28..43, tag 44..75, ciphertext from 76 on. Receipt frame: magic 0..3, id 4..19,
    /// status 20, value 21..24, code 25, tag 26..57.
    /// </summary>
    public const int Baslik = 4 + 16 + 4 + 4 + 16 + 32; public const int AlindiBoy = 4 + 16 + 1 + 4 + 1 + 32;
    /// <summary>
    /// When this many transfers are already open, a new one is refused with cok_buyuk.
    /// </summary>
    public const int AcikEnCok = 4;
    /// <summary>
    /// Milliseconds: an open transfer lapses 30 s after its last accepted piece, and a finished id
    /// blocks repeats for one hour.
    /// </summary>
    public const long ZamanAsimiMs = 30000, DefterMs = 3600000;
    public const int OnayAraligi = 4;
    /// <summary>
    /// A full 49152-byte piece is block aligned, so PKCS7 adds a whole extra 16-byte block, giving
    /// at most 49168 bytes of ciphertext.
    /// </summary>
    public const int SifreliEnCok = Parca + 16;
    public const byte DurumIlerleme = 0, DurumTamam = 1, DurumHata = 2;
    /// <summary>
    /// The index of a name is its code byte on the wire, so the order matters; the nine entries
    /// give codes 0..8, the range Alindi accepts.
    /// </summary>
    static readonly string[] KodAdlari = { "yok", "bicim", "mac", "sira", "cok_buyuk", "tekrar", "zaman_asimi", "icerik", "modul_yok" };
    internal static readonly byte[] SihirP = { 0x53, 0x4B, 0x50, 0x31 }, SihirA = { 0x53, 0x4B, 0x41, 0x31 };
    internal static readonly byte[] OnekP = { 0x02, 0x74, 0x62 }, OnekA = { 0x03, 0x62, 0x74 };

    public static string KodAdi(byte kod) { return kod < KodAdlari.Length ? KodAdlari[kod] : null; }
    /// <summary>
    /// Reverse lookup that throws on an unknown name, so every code name the assembler passes to
    /// Hata has to be in the table.
    /// </summary>
    public static byte KodSayi(string ad) {
      int i = Array.IndexOf(KodAdlari, ad);
      if (i < 0) throw new ArgumentException("bilinmeyen kod: " + ad, "ad");
      return (byte)i;
    }

    /// <summary>
    /// Big-endian 32-bit read and write at offset o with no bounds check; callers must ensure four
    /// bytes are present.
    /// </summary>
    internal static uint U32Oku(byte[] c, int o) { return ((uint)c[o] << 24) | ((uint)c[o + 1] << 16) | ((uint)c[o + 2] << 8) | c[o + 3]; }
    internal static void U32Yaz(byte[] c, int o, uint d) { c[o] = (byte)(d >> 24); c[o + 1] = (byte)(d >> 16); c[o + 2] = (byte)(d >> 8); c[o + 3] = (byte)d; }
    internal static bool SihirMi(byte[] c, byte[] s) { return c.Length >= 4 && c[0] == s[0] && c[1] == s[1] && c[2] == s[2] && c[3] == s[3]; }
    /// <summary>
    /// Accumulates every byte difference with OR instead of returning at the first mismatch, so the
    /// running time depends only on boy.
    /// </summary>
    internal static bool SabitEsit(byte[] a, int ao, byte[] b, int bo, int boy) {
      int f = 0;
      for (int i = 0; i < boy; i++) f |= a[ao + i] ^ b[bo + i];
      return f == 0;
    }
    /// <summary>
    /// HMAC-SHA256 over the prefix, then c[bas, son), then c[ikinci..end] when ikinci is not
    /// negative. This lets a piece's tag skip the tag bytes that sit in the middle of its own
    /// frame. Pieces and receipts use different prefixes, so the same key tags distinct inputs for
    /// the two kinds.
    /// </summary>
    internal static byte[] Mac(byte[] km, byte[] onek, byte[] c, int bas, int son, int ikinci) {
      using (HMACSHA256 h = new HMACSHA256(km)) {
        h.TransformBlock(onek, 0, onek.Length, null, 0);
        if (ikinci < 0) h.TransformFinalBlock(c, bas, son - bas);
        else { h.TransformBlock(c, bas, son - bas, null, 0); h.TransformFinalBlock(c, ikinci, c.Length - ikinci); }
        return h.Hash;
      }
    }

    /// <summary>Alındı çerçevesi (58 bayt): "SKA1" + gonderi + durum + deger + kod + mac. deger: tamamlanınca toplam parça sayısı,
    /// ilerlemede kabul edilen parça sayısı, hatada 0. kod yalnız durum hata iken anlamlıdır.</summary>
    public static byte[] Alindi(Anahtarlar a, byte[] gonderi, byte durum, uint deger, byte kod) {
      if (a == null) throw new ArgumentNullException("a");
      if (gonderi == null || gonderi.Length != 16) throw new ArgumentException("gonderi 16 bayt olmalı", "gonderi");
      if (durum > DurumHata) throw new ArgumentException("durum 0..2 olmalı", "durum");
      if (kod > 8) throw new ArgumentException("kod 0..8 olmalı", "kod");
      byte[] c = new byte[AlindiBoy];
      Buffer.BlockCopy(SihirA, 0, c, 0, 4);
      Buffer.BlockCopy(gonderi, 0, c, 4, 16);
      c[20] = durum; U32Yaz(c, 21, deger); c[25] = kod;
      // The tag covers id, status, value and code (bytes 4..25) but not the magic; for example, a
      // finished 10-piece transfer is reported with status 1, value 10 and code 0.
      byte[] m = Mac(a.Km, OnekA, c, 4, 26, -1);
      Buffer.BlockCopy(m, 0, c, 26, 32);
      return c;
    }

    /// <summary>Parça çerçevesinin yapısını denetler; sıra ve toplam parça sayısını okur.</summary>
    internal static bool ParcaYapisi(byte[] c, out uint sira, out uint toplam) {
      sira = 0; toplam = 0;
      // n is the ciphertext length; a frame shorter than the header makes it negative and fails
      // the first test.
      int n = c.Length - Baslik;
      // Testing the length first guarantees at least 92 bytes, so the reads at offsets 20..27
      // below stay in range.
      if (n < 16 || n > SifreliEnCok || n % 16 != 0 || !SihirMi(c, SihirP)) return false;
      sira = U32Oku(c, 20); toplam = U32Oku(c, 24);
      return toplam >= 1 && toplam <= ToplamEnCok && sira < toplam;
    }
    /// <summary>
    /// Tags bytes 4..43 (id, index, total, IV) plus all ciphertext, and compares the result with
    /// the 32 bytes stored at offset 44.
    /// </summary>
    internal static bool ParcaMac(Anahtarlar a, byte[] c) { return SabitEsit(Mac(a.Km, OnekP, c, 4, 44, Baslik), 0, c, 44, 32); }
    // Tüm hatalar null döner (ayırt edilmez).
    internal static byte[] ParcaCoz(Anahtarlar a, byte[] c, uint sira, uint toplam) {
      byte[] d;
      try {
        using (Aes e = new AesCryptoServiceProvider()) {
          e.Mode = CipherMode.CBC; e.Padding = PaddingMode.PKCS7; e.KeySize = 256; e.Key = a.Ks;
          byte[] v = new byte[16];
          Buffer.BlockCopy(c, 28, v, 0, 16); e.IV = v;
          using (ICryptoTransform x = e.CreateDecryptor()) d = x.TransformFinalBlock(c, Baslik, c.Length - Baslik);
        }
      } catch (CryptographicException) { return null; }
      // Every piece except the last must be exactly 49152 bytes, and the last may be 1..49152.
      // Example: with a total of 3, pieces 0 and 1 must be full and piece 2 may be any length in
      // that range.
      if (d.Length < 1 || d.Length > Parca || (sira < toplam - 1 && d.Length != Parca)) return null;
      return d;
    }

    /// <summary>
    /// Lowercase hex of boy bytes; the assembler keys its list and dictionary by the 16-byte id in
    /// this form.
    /// </summary>
    internal static string Hex(byte[] b, int o, int boy) {
      const string hexes = "0123456789abcdef"; char[] r = new char[boy * 2];
      for (int i = 0; i < boy; i++) { r[2 * i] = hexes[b[o + i] >> 4]; r[2 * i + 1] = hexes[b[o + i] & 15]; }
      return new string(r);
    }
  }

  // Alıcı tarafı resmi parçalardan birleştirir. Tüm iş kilit altında yapılır; zaman aşımı ayrıca denetlenir.
  sealed class AktarimSonucu {
    /// <summary>
    /// Olay is one of hata, yok_say, tamam, ilerleme or devam. Alindi stays null when no receipt is
    /// to be sent back, and Veri is set only for tamam.
    /// </summary>
    public string Olay; public byte[] Gonderi; public uint Deger; public string Kod; public byte[] Veri; public byte[] Alindi;
    internal AktarimSonucu(string olay, byte[] gonderi) { Olay = olay; Gonderi = gonderi; }
  }

  /// <summary>
  /// Every public member except the constructor takes kilit, and simdiMs is read once per call, so
  /// all checks within one call share one timestamp.
  /// </summary>
  sealed class GoruntuBirlestirici {
    readonly Anahtarlar an;
    readonly Func<long> simdiMs;
    readonly object kilit = new object();
    readonly List<AcikGonderi> acik = new List<AcikGonderi>();
    /// <summary>
    /// Maps a finished hex id to its completion time; defterSira holds the same entries in
    /// completion order so purging can stop early.
    /// </summary>
    readonly Dictionary<string, long> defter = new Dictionary<string, long>();
    readonly Queue<KeyValuePair<string, long>> defterSira = new Queue<KeyValuePair<string, long>>();

    public GoruntuBirlestirici(Anahtarlar a, Func<long> simdiMs) {
      if (a == null) throw new ArgumentNullException("a");
      if (simdiMs == null) throw new ArgumentNullException("simdiMs");
      an = a; this.simdiMs = simdiMs;
    }

    public int AcikSayisi { get { lock (kilit) return acik.Count; } }

    public AktarimSonucu Ekle(byte[] cerceve) {
      if (cerceve == null) throw new ArgumentNullException("cerceve");
      lock (kilit) return EkleKilitli(cerceve);
    }

    // Süresi dolan açık gönderileri düşürür; her biri imzalı "zaman_asimi" alındısıyla bildirilir.
    public List<AktarimSonucu> ZamanAsimiDenetle() {
      // Ekle never expires open transfers, so this must be called periodically for stalled ones to
      // be dropped and reported.
      lock (kilit) {
        long s = simdiMs(); DefterTemizle(s);
        List<AktarimSonucu> r = new List<AktarimSonucu>();
        // Iterates over a copy because matching entries are removed from acik inside the loop.
        // Example: a transfer whose last piece came at 10000 is dropped by a call at 40000 or
        // later.
        foreach (AcikGonderi g in acik.ToArray()) {
          if (s - g.Son >= GoruntuAktarim.ZamanAsimiMs) { acik.Remove(g); r.Add(Hata(g.Gonderi, "zaman_asimi")); }
        }
        return r;
      }
    }

    AktarimSonucu Hata(byte[] gonderi, string kod) {
      AktarimSonucu r = new AktarimSonucu("hata", gonderi); r.Kod = kod;
      // A null id yields a result with no receipt; this happens when a malformed frame's tag could
      // not be verified.
      if (gonderi != null) r.Alindi = GoruntuAktarim.Alindi(an, gonderi, GoruntuAktarim.DurumHata, 0, GoruntuAktarim.KodSayi(kod));
      return r;
    }
    // Kuyruk zamana göre sıralı: en eskiler baştan çıkar.
    void DefterTemizle(long simdi) {
      // Entries are queued with the time of the call in completion order, so purging stops at the
      // first entry younger than an hour.
      while (defterSira.Count > 0) {
        KeyValuePair<string, long> e = defterSira.Peek();
        if (simdi - e.Value < GoruntuAktarim.DefterMs) break;
        defterSira.Dequeue(); defter.Remove(e.Key);
      }
    }
    AcikGonderi AcikBul(string anahtar) {
      for (int i = 0; i < acik.Count; i++) if (acik[i].Anahtar == anahtar) return acik[i];
      return null;
    }
    void AcikDusur(string anahtar) { AcikGonderi g = AcikBul(anahtar); if (g != null) acik.Remove(g); }

    AktarimSonucu EkleKilitli(byte[] c) {
      long s = simdiMs(); DefterTemizle(s);
      uint sira, toplam;
      if (!GoruntuAktarim.ParcaYapisi(c, out sira, out toplam)) {
        byte[] g0 = null;
        // A malformed frame still gets a signed bicim receipt, and its open transfer is dropped,
        // only if it has the piece magic, a full header and a valid tag.
        if (c.Length >= GoruntuAktarim.Baslik && GoruntuAktarim.SihirMi(c, GoruntuAktarim.SihirP) && GoruntuAktarim.ParcaMac(an, c)) {
          g0 = new byte[16]; Buffer.BlockCopy(c, 4, g0, 0, 16);
          AcikDusur(GoruntuAktarim.Hex(g0, 0, 16));
        }
        return Hata(g0, "bicim");
      }
      byte[] g = new byte[16]; Buffer.BlockCopy(c, 4, g, 0, 16);
      // MAC tutmayan parçada göndericiye alındı dönülmez.
      if (!GoruntuAktarim.ParcaMac(an, c)) return new AktarimSonucu("yok_say", g) { Kod = "mac" };
      // Ids are compared as hex strings because byte arrays compare by reference in lists and
      // dictionaries.
      string anahtar = GoruntuAktarim.Hex(g, 0, 16);
      if (defter.ContainsKey(anahtar)) return Hata(g, "tekrar");
      AcikGonderi acg = AcikBul(anahtar);
      if (acg == null) {
        // A transfer can only start with piece 0; an unknown id with a later index is refused
        // without opening anything.
        if (sira != 0) return Hata(g, "sira");
        if (acik.Count >= GoruntuAktarim.AcikEnCok) return Hata(g, "cok_buyuk");
        acg = new AcikGonderi(); acg.Anahtar = anahtar; acg.Gonderi = g; acg.Toplam = toplam; acg.Son = s;
        acik.Add(acg);
      } else {
        // Any mismatch drops the open transfer entirely; a later piece 0 with the same id opens it
        // afresh.
        if (toplam != acg.Toplam) { acik.Remove(acg); return Hata(g, "bicim"); }
        if (sira != acg.Sonraki) { acik.Remove(acg); return Hata(g, "sira"); }
      }
      byte[] parca = GoruntuAktarim.ParcaCoz(an, c, sira, toplam);
      // A decryption or length failure also discards a transfer that piece 0 has just opened.
      if (parca == null) { acik.Remove(acg); return Hata(g, "bicim"); }
      acg.Parcalar.Add(parca); acg.Boy += parca.Length;
      // Son is refreshed only on an accepted piece, so timeouts count from the last good piece.
      acg.Sonraki++; acg.Son = s;

      if (acg.Sonraki == acg.Toplam) {
        acik.Remove(acg);
        // Recording the id here makes any further frame with this id fail with tekrar until it is
        // purged an hour later.
        defter[anahtar] = s; defterSira.Enqueue(new KeyValuePair<string, long>(anahtar, s));
        // Boy never exceeds 640 × 49152 = 31457280 bytes.
        byte[] birlesik = new byte[acg.Boy];
        int o = 0;
        foreach (byte[] p in acg.Parcalar) { Buffer.BlockCopy(p, 0, birlesik, o, p.Length); o += p.Length; }
        acg.Parcalar = null;
        return new AktarimSonucu("tamam", acg.Gonderi) { Deger = acg.Toplam, Veri = birlesik,
          Alindi = GoruntuAktarim.Alindi(an, acg.Gonderi, GoruntuAktarim.DurumTamam, acg.Toplam, 0) };
      }
      // Example: with a total of 10, receipts go out after pieces 4 and 8 with values 4 and 8;
      // piece 10 gets a tamam receipt instead, and the others return devam with no receipt.
      if (acg.Sonraki % GoruntuAktarim.OnayAraligi == 0)
        return new AktarimSonucu("ilerleme", acg.Gonderi) { Deger = acg.Sonraki,
          Alindi = GoruntuAktarim.Alindi(an, acg.Gonderi, GoruntuAktarim.DurumIlerleme, acg.Sonraki, 0) };
      return new AktarimSonucu("devam", acg.Gonderi) { Deger = acg.Sonraki };
    }

    sealed class AcikGonderi {
      public string Anahtar;
      public byte[] Gonderi;
      /// <summary>
      /// Toplam is fixed by piece 0; Sonraki is the next expected index and equals the number of
      /// pieces accepted so far.
      /// </summary>
      public uint Toplam, Sonraki;
      public List<byte[]> Parcalar = new List<byte[]>();
      public long Boy, Son;
    }
  }
}
