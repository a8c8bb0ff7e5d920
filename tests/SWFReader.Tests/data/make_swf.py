#!/usr/bin/env python3
# Writes the small test SWFs next to this script: shapes.swf (uncompressed FWS) and
# shapes_cws.swf (the same movie, zlib CWS). Two frames; a curved shape, a shape with a
# hole, a bitmap-filled shape, a DefineFont/DefineText text and one DoAction tag.
import os, struct, zlib

class Bits:
    def __init__(self): self.out = bytearray(); self.acc = 0; self.n = 0
    def u(self, v, nb):
        for i in range(nb - 1, -1, -1):
            self.acc = (self.acc << 1) | ((v >> i) & 1); self.n += 1
            if self.n == 8: self.out.append(self.acc); self.acc = 0; self.n = 0
    def s(self, v, nb): self.u(v & ((1 << nb) - 1), nb)
    def align(self):
        if self.n: self.u(0, 8 - self.n)
    def raw(self, b): self.align(); self.out += b
    def bytes(self): self.align(); return bytes(self.out)

def sbits(*vals):
    n = 1
    for v in vals:
        while not (-(1 << (n - 1)) <= v < (1 << (n - 1))): n += 1
    return n

def rect(b, x0, x1, y0, y1):
    nb = sbits(x0, x1, y0, y1); b.u(nb, 5)
    for v in (x0, x1, y0, y1): b.s(v, nb)
    b.align()

def matrix(b, tx, ty, scale=None):
    b.u(1 if scale else 0, 1)
    if scale:
        f = int(scale * 65536); nb = sbits(f); b.u(nb, 5); b.s(f, nb); b.s(f, nb)
    b.u(0, 1)
    nb = sbits(tx, ty) if (tx or ty) else 0
    b.u(nb, 5)
    if nb: b.s(tx, nb); b.s(ty, nb)
    b.align()

def tag(code, body):
    if len(body) < 63: return struct.pack('<H', (code << 6) | len(body)) + body
    return struct.pack('<HI', (code << 6) | 0x3f, len(body)) + body

# Shape records on a Bits writer, with NumFillBits=nf and NumLineBits=0.
def style(b, nf, move=None, f0=None, f1=None):
    b.u(0, 1); b.u(0, 1); b.u(0, 1); b.u(f1 is not None, 1); b.u(f0 is not None, 1); b.u(move is not None, 1)
    if move is not None:
        nb = sbits(*move); b.u(nb, 5); b.s(move[0], nb); b.s(move[1], nb)
    if f0 is not None: b.u(f0, nf)
    if f1 is not None: b.u(f1, nf)

def line(b, dx, dy):
    nb = max(sbits(dx, dy), 2); b.u(1, 1); b.u(1, 1); b.u(nb - 2, 4); b.u(1, 1); b.s(dx, nb); b.s(dy, nb)

def curve(b, cx, cy, ax, ay):
    nb = max(sbits(cx, cy, ax, ay), 2); b.u(1, 1); b.u(0, 1); b.u(nb - 2, 4)
    for v in (cx, cy, ax, ay): b.s(v, nb)

def end(b): b.u(0, 6); b.align()

def square(b, x, y, w, h):
    # clockwise on screen (y down)
    line(b, w, 0); line(b, 0, h); line(b, -w, 0); line(b, 0, -h)

def define_shape(code, sid, bounds, fills, records):
    b = Bits(); b.raw(struct.pack('<H', sid)); rect(b, *bounds)
    b.raw(bytes([len(fills)]))
    for f in fills: b.raw(f(b) if callable(f) else f)
    b.raw(bytes([0]))                      # no line styles
    b.u(2, 4); b.u(0, 4)                   # NumFillBits, NumLineBits
    records(b); end(b)
    return tag(code, b.bytes())

def circle(b):
    r = 1200; k = 497                      # eight quadratic arcs round the centre
    style(b, 2, move=(r, 0), f1=1)
    pts = [(r, 0), (849, 849), (0, r), (-849, 849), (-r, 0), (-849, -849), (0, -r), (849, -849), (r, 0)]
    ctl = [(r, k), (k, r), (-k, r), (-r, k), (-r, -k), (-k, -r), (k, -r), (r, -k)]
    for i in range(8):
        x, y = pts[i]; cx, cy = ctl[i]; nx, ny = pts[i + 1]
        curve(b, cx - x, cy - y, nx - cx, ny - cy)

def holed(b):
    style(b, 2, move=(0, 0), f0=0, f1=1); square(b, 0, 0, 2400, 2400)
    style(b, 2, move=(600, 600), f0=1, f1=0); square(b, 600, 600, 1200, 1200)

def bitmapped(b):
    style(b, 2, move=(0, 0), f1=1); square(b, 0, 0, 1600, 1600)

def bitmap_fill(b):
    m = Bits(); m.raw(bytes([0x41]) + struct.pack('<H', 3)); matrix(m, 0, 0, scale=200.0)
    return m.bytes()

def place(depth, cid, x, y, move=False):
    b = Bits(); flags = 0x04 | (0x02 if cid else 0) | (0x01 if move else 0)
    b.raw(bytes([flags]) + struct.pack('<H', depth))
    if cid: b.raw(struct.pack('<H', cid))
    matrix(b, x * 20, y * 20)
    return tag(26, b.bytes())

def glyph(records):
    b = Bits(); b.u(1, 4); b.u(0, 4); records(b); end(b); return b.bytes()

def glyph_bar(b):
    style(b, 1, move=(100, -1000), f1=1); square(b, 0, 0, 300, 1000)

def glyph_tri(b):
    style(b, 1, move=(0, 0), f1=1); line(b, 400, -1000); line(b, 400, 1000); line(b, -800, 0)

def font():
    g = [glyph(glyph_bar), glyph(glyph_tri)]
    offs = [4, 4 + len(g[0])]
    return tag(10, struct.pack('<H', 5) + struct.pack('<HH', *offs) + g[0] + g[1])

def text():
    b = Bits(); b.raw(struct.pack('<H', 6)); rect(b, 0, 2400, -800, 0); matrix(b, 0, 0)
    b.raw(bytes([1, 12]))                  # GlyphBits, AdvanceBits
    b.u(1, 1); b.u(0, 3); b.u(1, 1); b.u(1, 1); b.u(0, 1); b.u(0, 1)   # font, colour
    b.raw(struct.pack('<H', 5) + bytes([0, 160, 0]) + struct.pack('<H', 800) + bytes([3]))
    for gi in (0, 1, 0): b.u(gi, 1); b.s(700, 12)
    b.raw(bytes([0]))
    return tag(11, b.bytes())

def lossless2():
    px = bytearray()
    for y in range(8):
        for x in range(8):
            px += bytes([255, 255, 200, 0]) if (x + y) % 2 else bytes([255, 40, 40, 40])
    return tag(36, struct.pack('<HBHH', 3, 5, 8, 8) + zlib.compress(bytes(px)))

def movie():
    t = tag(69, struct.pack('<I', 0))
    t += tag(9, bytes([255, 255, 255]))
    t += define_shape(2, 1, (-1200, 1200, -1200, 1200), [bytes([0, 220, 30, 30])], circle)
    t += define_shape(32, 2, (0, 2400, 0, 2400), [bytes([0, 30, 60, 220, 255])], holed)
    t += lossless2()
    t += define_shape(2, 4, (0, 1600, 0, 1600), [bitmap_fill], bitmapped)
    t += font() + text()
    t += place(1, 1, 100, 100) + place(2, 2, 220, 40) + place(3, 4, 30, 190) + place(4, 6, 220, 250)
    t += tag(12, bytes([0x07, 0]))         # DoAction: stop
    t += tag(1, b'')
    t += place(1, 0, 100, 180, move=True)
    t += tag(1, b'') + tag(0, b'')
    b = Bits(); rect(b, 0, 8000, 0, 6000)
    return b.bytes() + struct.pack('<HH', 24 << 8, 2) + t

here = os.path.dirname(os.path.abspath(__file__))
body = movie()
size = 8 + len(body)
with open(os.path.join(here, 'shapes.swf'), 'wb') as f:
    f.write(b'FWS' + bytes([8]) + struct.pack('<I', size) + body)
with open(os.path.join(here, 'shapes_cws.swf'), 'wb') as f:
    f.write(b'CWS' + bytes([8]) + struct.pack('<I', size) + zlib.compress(body))
