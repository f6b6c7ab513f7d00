import base64
import hashlib
import json
import os
import time

import pytest
from cryptography.exceptions import InvalidTag
from cryptography.hazmat.primitives.ciphers.aead import AESGCM


def ac(kasa, parola):
    b = {k: base64.b64decode(kasa[k]) for k in ("tuz", "iv", "veri", "mac")}
    anahtar = hashlib.pbkdf2_hmac("sha256", parola.encode(), b["tuz"], 200000, 32)
    return json.loads(AESGCM(anahtar).decrypt(b["iv"], b["veri"] + b["mac"], None))


def dizinle(arsiv, parola):
    assert arsiv.istek("POST", "/api/dizinle", parola.encode())[0] == 200
    while True:
        durum = arsiv.json("GET", "/api/durum?kisa")
        if not durum["dizinleniyor"]:
            return durum
        time.sleep(0.3)


def test_dizinle_ve_kontrol(arsiv):
    arsiv.ikinci_kaynak()
    with open(os.path.join(arsiv.klasor, "Belgeler", "bozuk.pdf"), "w") as f:
        f.write("PDF değil")
    assert arsiv.istek("POST", "/api/dizinle", b"abc")[0] == 400
    durum = dizinle(arsiv, "gizli parola")
    assert durum["kod"] == 0 and "bozuk.pdf" in durum["gunluk"]
    kasa = json.loads(arsiv.blok("dizin"))
    with pytest.raises(InvalidTag):
        ac(kasa, "yanlış")
    veri = ac(kasa, "gizli parola")
    dosyalar = {(d["k"], d["y"]): d for d in veri["dosyalar"]}
    assert veri["kaynaklar"] == ["Belgeler", "diger"]
    assert "faturası" in dosyalar[0, "a.txt"]["metin"]
    assert dosyalar[0, "belge.pdf"]["sayfa"] == 2 and "sayfa 2" in dosyalar[0, "belge.pdf"]["metin"]
    assert dosyalar[1, "alt/b.md"]["metin"] == "ikinci kaynak"
    assert arsiv.json("POST", "/api/kontrol", b"") == {"degisti": False}
    open(os.path.join(arsiv.klasor, "Belgeler", "yeni.txt"), "w").close()
    assert arsiv.json("POST", "/api/kontrol", b"") == {"degisti": True}
