import struct


def test_pdf_sayfasi(arsiv):
    durum, basliklar, govde = arsiv.istek("GET", "/api/sayfa?k=0&y=belge.pdf&p=2&w=400")
    assert (durum, basliklar["Content-Type"]) == (200, "image/png")
    assert struct.unpack(">I", govde[16:20])[0] == 400
    assert arsiv.istek("GET", "/api/sayfa?k=0&y=belge.pdf&p=3")[0] == 500
    assert arsiv.istek("GET", "/api/sayfa?k=0&y=a.txt&p=1")[0] == 404
