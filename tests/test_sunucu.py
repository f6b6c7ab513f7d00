import os
import subprocess
import time

import fitz
import pytest


def test_ilk_baslangic_sayfayi_sablondan_kopyalar(arsiv):
    durum, _, govde = arsiv.istek("GET", "/")
    with open(os.path.join(arsiv.klasor, "_arac", "sablon.html"), "rb") as f:
        assert durum == 200 and govde == f.read()


def test_durum_kaynaklari_sayar(arsiv):
    arsiv.ikinci_kaynak()
    kaynaklar = arsiv.json("GET", "/api/durum")["kaynaklar"]
    assert [(k["ad"], k["dosya"]) for k in kaynaklar] == [("Belgeler", 3), ("diger", 1)]


def test_dosya_araliklari(arsiv):
    yol = "/api/dosya?k=0&y=a.txt"
    metin = "zeytinyağı faturası 2024".encode()
    assert arsiv.istek("GET", yol)[::2] == (200, metin)
    durum, basliklar, govde = arsiv.istek("GET", yol, Range="bytes=2-5")
    assert (durum, govde, basliklar["Content-Range"]) == (206, metin[2:6], "bytes 2-5/%d" % len(metin))
    assert arsiv.istek("GET", yol, Range="bytes=-4")[::2] == (206, b"2024")
    assert arsiv.istek("GET", yol, Range="bytes=999-")[0] == 416
    durum, basliklar, govde = arsiv.istek("HEAD", yol)
    assert (durum, basliklar["Content-Length"], govde) == (200, str(len(metin)), b"")
    assert arsiv.istek("GET", "/api/dosya?k=0&y=../Arsiv.html")[0] == 404


def test_kucuk_resim(arsiv):
    durum, basliklar, govde = arsiv.istek("GET", "/api/kucuk?k=0&y=resim.png&w=100")
    assert (durum, basliklar["Content-Type"]) == (200, "image/jpeg")
    assert fitz.Pixmap(govde).width <= 100
    assert arsiv.istek("GET", "/api/kucuk?k=0&y=a.txt")[0] == 415


def test_kaydet_kullanici_blogunu_degistirir(arsiv):
    once = arsiv.istek("GET", "/")[2]
    assert arsiv.istek("POST", "/api/kaydet", b'{"veri":"<x>","mac":"m"}')[0] == 200
    assert arsiv.blok("kullanici") == '{"veri":"\\u003cx>","mac":"m"}'
    with open(os.path.join(arsiv.klasor, "_arac", "Arsiv.yedek.html"), "rb") as f:
        assert f.read() == once
    assert arsiv.istek("POST", "/api/kaydet", b'{"veri":"x"}')[0] == 400


def test_klasorde_goster(arsiv):
    assert arsiv.istek("POST", "/api/klasor?k=0&y=a.txt", b"")[0] == 200
    assert arsiv.istek("POST", "/api/klasor?k=0&y=../_arac", b"")[0] == 404


def test_kapat_sureci_bitirir(arsiv):
    assert arsiv.istek("POST", "/api/kapat", b"")[0] == 200
    assert arsiv.surec.wait(10) == 0


def test_yabanci_host_ve_origin_reddedilir(arsiv):
    assert arsiv.istek("GET", "/api/durum", Host="localhost:1")[0] == 403
    assert arsiv.istek("POST", "/api/kapat", b"", Origin="http://example.com")[0] == 403


def test_ikinci_baslangic_calisani_kullanir(arsiv):
    # Many sources with many files make the full status slower than the launch's check.
    cok = os.path.join(arsiv.klasor, "..", "cok")
    for d in range(200):
        os.makedirs(os.path.join(cok, str(d)))
        for f in range(100):
            open(os.path.join(cok, str(d), "%d.txt" % f), "w").close()
    for i in range(100):
        os.symlink(cok, cok + str(i))
    with open(os.path.join(arsiv.klasor, "kaynaklar.txt"), "w") as f:
        f.write("".join("../cok%d\n" % i for i in range(100)))
    ikinci = subprocess.Popen(["mono", arsiv.surec.args[1], "/tarayicisiz"], cwd=arsiv.klasor,
                              stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    port = arsiv.port
    try:
        time.sleep(5)
        for arsiv.port in range(port + 1, 47721):
            with pytest.raises(OSError):
                arsiv.istek("GET", "/api/durum?kisa")
    finally:
        ikinci.kill()
        arsiv.port = port
