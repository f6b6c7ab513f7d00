import pytest
from selenium import webdriver
from selenium.webdriver.chrome.service import Service
from selenium.webdriver.common.by import By
from selenium.webdriver.support.ui import WebDriverWait


@pytest.fixture
def tarayici():
    secenek = webdriver.ChromeOptions()
    secenek.binary_location = "/usr/bin/chromium"
    for a in ("--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
              "--disable-background-networking", "--disable-component-update", "--disable-sync"):
        secenek.add_argument(a)
    b = webdriver.Chrome(service=Service("/usr/bin/chromedriver"), options=secenek)
    yield b
    b.quit()


def test_arsiv_olustur_ac_ara_not(arsiv, tarayici):
    bekle = WebDriverWait(tarayici, 60)
    bul = tarayici.find_element

    def gir(parola):
        bul(By.ID, "parola").send_keys(parola)
        bul(By.ID, "girisDugme").click()

    tarayici.get("http://localhost:%d/" % arsiv.port)
    gir("gizli1")
    bekle.until(lambda b: b.execute_script("return document.getElementById('dizin').textContent.trim() !== ''"))
    gir("yanlis")
    bekle.until(lambda b: bul(By.ID, "hata").text)
    bul(By.ID, "parola").clear()
    gir("gizli1")
    bekle.until(lambda b: bul(By.ID, "ara").is_displayed())
    bul(By.ID, "ara").send_keys("Zeytinyağı FATURA")
    satirlar = bekle.until(lambda b: b.find_elements(By.CLASS_NAME, "satir"))
    assert [s.find_element(By.TAG_NAME, "b").text for s in satirlar] == ["a.txt"]
    satirlar[0].click()
    assert bul(By.CSS_SELECTOR, "#ayrinti pre").text == "zeytinyağı faturası 2024"
    bul(By.ID, "not").send_keys("ödendi")
    bul(By.ID, "notKaydet").click()
    bekle.until(lambda b: arsiv.blok("kullanici"))
    tarayici.refresh()
    gir("gizli1")
    bekle.until(lambda b: bul(By.ID, "ara").is_displayed())
    bul(By.ID, "ara").send_keys("fatura")
    bekle.until(lambda b: b.find_elements(By.CLASS_NAME, "satir"))[0].click()
    assert bul(By.ID, "not").get_attribute("value") == "ödendi"


def test_kilavuz_baglantisi(arsiv):
    assert b'href="Kullanim_Kilavuzu.html"' in arsiv.istek("GET", "/")[2]
    assert arsiv.istek("GET", "/Kullanim_Kilavuzu.html")[0] == 200
