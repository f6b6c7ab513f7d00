# Indexes the archive's sources into the dizin block of Arsiv.html (/api/dizinle), or with
# --kontrol tells whether the folders have changed since the last index (/api/kontrol).
# Runs in the program folder; the password arrives as the first line of stdin.
import base64
import hashlib
import json
import os
import sys
import time

import fitz
from cryptography.hazmat.primitives.ciphers.aead import AESGCM

HTML = "Arsiv.html"
AC = '<script type="application/json" id="dizin">'
METIN = (".txt", ".md", ".csv")
sys.stdout.reconfigure(encoding="utf-8")


def kaynaklar():
    # The same list in the same order as Kaynaklar() in Arsiv.cs.
    liste = ["Belgeler"]
    if os.path.isfile("kaynaklar.txt"):
        with open("kaynaklar.txt", encoding="utf-8-sig", errors="replace") as f:
            liste += [t for t in (s.strip() for s in f) if t and not t.startswith("#")]
    r, gorulen = [], set()
    for c in liste:
        yol = os.path.abspath(c).rstrip(os.sep)
        if yol.lower() not in gorulen:
            gorulen.add(yol.lower())
            r.append(yol)
    return r


def dosyalar(kaynak_listesi):
    r = []
    for k, kaynak in enumerate(kaynak_listesi):
        for kok, klasorler, adlar in os.walk(kaynak):
            klasorler.sort()
            for ad in sorted(adlar):
                tam = os.path.join(kok, ad)
                st = os.stat(tam)
                y = os.path.relpath(tam, kaynak).replace(os.sep, "/")
                r.append({"k": k, "y": y, "boyut": st.st_size, "tarih": int(st.st_mtime), "tam": tam})
    return r


def imza(liste):
    h = hashlib.sha256()
    for d in sorted(liste, key=lambda d: (d["k"], d["y"])):
        h.update(("%d\t%s\t%d\t%d\n" % (d["k"], d["y"], d["boyut"], d["tarih"])).encode("utf-8"))
    return h.hexdigest()


def muhurle(parola, veri):
    tuz, iv = os.urandom(16), os.urandom(12)
    anahtar = hashlib.pbkdf2_hmac("sha256", parola.encode("utf-8"), tuz, 200000, 32)
    sifreli = AESGCM(anahtar).encrypt(iv, json.dumps(veri, ensure_ascii=False).encode("utf-8"), None)
    b64 = lambda b: base64.b64encode(b).decode("ascii")
    return {"tuz": b64(tuz), "iv": b64(iv), "veri": b64(sifreli[:-16]), "mac": b64(sifreli[-16:])}


def oku(d):
    uzanti = os.path.splitext(d["y"])[1].lower()
    try:
        if uzanti in METIN:
            with open(d["tam"], encoding="utf-8", errors="replace") as f:
                d["metin"] = f.read()
        elif uzanti == ".pdf":
            with fitz.open(d["tam"]) as belge:
                d["sayfa"] = belge.page_count
                d["metin"] = "\n".join(s.get_text() for s in belge)
    except Exception as e:
        print("Okunamadı: %s (%s)" % (d["y"], e), flush=True)


def sayfa_oku():
    with open(HTML, encoding="utf-8", newline="") as f:
        sayfa = f.read()
    bas = sayfa.find(AC)
    return sayfa, bas, sayfa.find("</script>", bas) if bas >= 0 else -1


def main():
    sayfa, bas, son = sayfa_oku()
    kaynak_listesi = kaynaklar()
    liste = dosyalar(kaynak_listesi)
    if "--kontrol" in sys.argv:
        eski = sayfa[bas + len(AC):son].strip()
        degisti = son < 0 or not eski or json.loads(eski).get("imza") != imza(liste)
        print(json.dumps({"degisti": degisti}))
        return 0
    if son < 0:
        print("HATA: %s içinde dizin bloğu yok." % HTML, flush=True)
        return 1
    parola = sys.stdin.buffer.readline().decode("utf-8").rstrip("\r\n")
    print("%d dosya bulundu." % len(liste), flush=True)
    for i, d in enumerate(liste, 1):
        oku(d)
        if i % 50 == 0:
            print("%d / %d dosya okundu." % (i, len(liste)), flush=True)
    kasa = muhurle(parola, {
        "tarih": time.strftime("%Y-%m-%d %H:%M"),
        "kaynaklar": [os.path.basename(k) for k in kaynak_listesi],
        "dosyalar": [{a: v for a, v in d.items() if a != "tam"} for d in liste],
    })
    kasa["imza"] = imza(liste)
    # The page is read again so that a note saved while indexing ran is kept.
    sayfa, bas, son = sayfa_oku()
    gecici = HTML + ".dizin.tmp"
    with open(gecici, "w", encoding="utf-8", newline="") as f:
        f.write(sayfa[:bas + len(AC)] + json.dumps(kasa) + sayfa[son:])
    os.replace(gecici, HTML)
    print("Tamam: %d dosya dizinlendi." % len(liste), flush=True)
    return 0


sys.exit(main())
