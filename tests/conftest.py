import http.client
import json
import os
import shutil
import subprocess
import time

import fitz
import pytest

PROJE = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


class Arsiv:
    def __init__(self, klasor):
        self.klasor = klasor
        self.gunluk = open(os.path.join(klasor, "..", "mono.log"), "w")
        yol = os.path.join(PROJE, "stubs") + os.pathsep + os.environ["PATH"]
        self.surec = subprocess.Popen(["mono", os.path.join(klasor, "Arşiv Başlat.exe"), "/tarayicisiz"],
                                      cwd=klasor, env=dict(os.environ, PATH=yol),
                                      stdout=self.gunluk, stderr=subprocess.STDOUT)
        self.port = self.port_bul()

    def port_bul(self):
        son = time.time() + 30
        while time.time() < son:
            for port in range(47715, 47721):
                self.port = port
                try:
                    if self.json("GET", "/api/durum?kisa")["kok"] == self.klasor:
                        return port
                except (OSError, ValueError, KeyError):
                    pass
            time.sleep(0.3)
        raise RuntimeError("the program did not answer")

    def istek(self, yontem, yol, govde=None, **basliklar):
        baglanti = http.client.HTTPConnection("localhost", self.port, timeout=120)
        baglanti.request(yontem, yol, govde, basliklar)
        cevap = baglanti.getresponse()
        return cevap.status, cevap.headers, cevap.read()

    def json(self, yontem, yol, govde=None):
        return json.loads(self.istek(yontem, yol, govde)[2])

    def blok(self, ad):
        with open(os.path.join(self.klasor, "Arsiv.html"), encoding="utf-8") as f:
            sayfa = f.read()
        bas = sayfa.index('id="%s">' % ad) + len(ad) + 6
        return sayfa[bas:sayfa.index("</script>", bas)]

    def ikinci_kaynak(self):
        # A second source beside the program folder, listed with a BOM, a comment and twice.
        os.makedirs(os.path.join(self.klasor, "..", "diger", "alt"))
        with open(os.path.join(self.klasor, "..", "diger", "alt", "b.md"), "w") as f:
            f.write("ikinci kaynak")
        with open(os.path.join(self.klasor, "kaynaklar.txt"), "w", encoding="utf-8-sig") as f:
            f.write("# yorum\n../diger\n ../DIGER/ \n")


@pytest.fixture
def arsiv(tmp_path):
    klasor = str(tmp_path.resolve() / "Belge_Arsivi")
    shutil.copytree(os.path.join(PROJE, "Belge_Arsivi"), klasor)
    belgeler = os.path.join(klasor, "Belgeler")
    os.mkdir(belgeler)
    with open(os.path.join(belgeler, "a.txt"), "w", encoding="utf-8") as f:
        f.write("zeytinyağı faturası 2024")
    resim = fitz.Pixmap(fitz.csRGB, fitz.IRect(0, 0, 640, 480), False)
    resim.clear_with(180)
    resim.save(os.path.join(belgeler, "resim.png"))
    pdf = fitz.open()
    for i in (1, 2):
        pdf.new_page().insert_text((72, 72), "kira sozlesmesi sayfa %d" % i)
    pdf.save(os.path.join(belgeler, "belge.pdf"))
    a = Arsiv(klasor)
    yield a
    if a.surec.poll() is None:
        try:
            a.istek("POST", "/api/kapat", b"")
            a.surec.wait(10)
        except Exception:
            a.surec.kill()
    a.gunluk.close()
