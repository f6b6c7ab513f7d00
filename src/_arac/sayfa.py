# Draws one page of a PDF into a PNG for /api/sayfa: sayfa.py <pdf> <p> <out.png> <w>
# (page 1 is the first, w is the width in pixels). A page outside the document writes nothing.
import sys

import fitz

pdf, p, cikti, w = sys.argv[1], int(sys.argv[2]), sys.argv[3], int(sys.argv[4])
with fitz.open(pdf) as belge:
    if not 1 <= p <= belge.page_count:
        sys.exit(1)
    sayfa = belge[p - 1]
    olcek = w / sayfa.rect.width
    sayfa.get_pixmap(matrix=fitz.Matrix(olcek, olcek)).save(cikti)
