#!/usr/bin/env python3
# Stand-in for the Wallhaven, Pexels and Pixabay APIs: answers the calls Workshop.cs makes (point it
# here with DESKTOPSTYLER_WORKSHOP_URL=http://127.0.0.1:8765) from a small built-in catalog, and
# serves generated media for the results under /media/ on the same host.
# Usage: python3 stubs/workshop_server.py [--port N]   (default 8765, binds 127.0.0.1 only)
# API keys: every key is accepted except an empty one or one starting with "invalid" (any case);
# Pexels then answers 401 with a JSON body, Pixabay 400 "[ERROR 400] Invalid or missing API key ...".
# A search matches when every query word starts a word of the entry's title or tags (any case);
# an empty query gives each service's feed. Pages past the end are empty lists.
import argparse, json, math, random, re, struct, zlib
from functools import lru_cache
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# Wallhaven: id, tags, width, height, category, favorites (toplist order)
WALLHAVEN = [
    ("k7q2xm", "anime girl, cherry blossom, spring", 2560, 1440, "anime", 940),
    ("p3v9zd", "anime, night city, neon lights", 3840, 2160, "anime", 1210),
    ("d8e1wo", "anime, sky, clouds, summer", 1920, 1080, "anime", 530),
    ("x1y6kq", "anime, samurai, sunset", 1920, 1200, "anime", 770),
    ("m5r8lj", "anime girl, ocean, beach", 2560, 1600, "anime", 410),
    ("g2n4ct", "anime, forest, spirit, rain", 3840, 2160, "anime", 860),
    ("z9h3ba", "anime, space, stars, mecha", 2560, 1080, "anime", 300),   # 21:9, outside the ratios
    ("r4t7vu", "anime, winter, snow, village", 1280, 720, "anime", 650),  # below atleast
    ("q6w0ep", "mountains, lake, landscape", 3840, 2160, "general", 1500),
    ("b7c1fs", "city, skyline, night", 2560, 1440, "general", 880),
]
# Pexels: id, slug (the title), author, seconds, width, height, views (popular order)
PEXELS = [
    (3163534, "ocean-waves-crashing-on-rocks", "Ann Lee", 18, 3840, 2160, 9100),
    (1851190, "neon-city-lights-at-night", "Kai Moreno", 24, 1920, 1080, 12000),
    (2098989, "anime-style-night-sky", "Mio Sato", 15, 2560, 1440, 4300),
    (4763824, "snow-falling-in-the-forest", "Lars Berg", 30, 3840, 2160, 7700),
    (857195, "rain-on-window-glass", "Priya Nair", 12, 1280, 720, 6100),
    (6394054, "aerial-view-of-mountains", "Tom Field", 21, 3840, 2160, 8800),
    (5532771, "woman-dancing-in-the-city", "Rosa Vidal", 14, 1080, 1920, 5000),
    (2611250, "campfire-at-night", "Ben Ode", 40, 1920, 1080, 3900),
    (3194277, "northern-lights-over-a-lake", "Eva Holm", 26, 2560, 1440, 10400),
    (7565438, "cherry-blossom-petals-falling", "Yuki Mori", 19, 3840, 2160, 6600),
]
# Pixabay: id, tags, user, seconds, width of the largest rendition, downloads (popular order)
PIXABAY = [
    (28745, "anime, sky, clouds", "Bo", 20, 1920, 5200),
    (31377, "waterfall, nature, river", "Greta", 33, 3840, 8700),
    (19627, "city, traffic, night, lights", "Omar", 25, 3840, 6400),
    (45012, "fireworks, celebration, night", "Lena", 17, 1920, 3100),
    (12890, "anime, cherry blossom, petals", "Hiro", 22, 3840, 4800),
    (52210, "ocean, underwater, fish", "Marco", 41, 1920, 2500),
    (40113, "snow, winter, trees", "Ingrid", 28, 3840, 7300),
    (23456, "abstract, particles, background, loop", "Zoe", 10, 1920, 9900),
    (36789, "sunset, beach, palm trees", "Luis", 30, 3840, 4100),
    (11223, "rain, drops, window", "Nora", 16, 1920, 3600),
]


def matches(q, text):
    words = re.findall(r"\w+", text.lower())
    return all(any(w.startswith(t) for w in words) for t in re.findall(r"\w+", q.lower()))


def rejected(key):
    return not key or key.lower().startswith("invalid")


def page_of(items, page, per_page):
    return items[(page - 1) * per_page: page * per_page]


@lru_cache(maxsize=64)
def png(w, h, seed):
    """A w x h PNG, a vertical gradient between two colours picked from seed."""
    rnd = random.Random(seed)
    a, b = [rnd.randrange(256) for _ in range(3)], [rnd.randrange(256) for _ in range(3)]
    rows = b"".join(b"\0" + bytes(round(a[c] + (b[c] - a[c]) * y / h) for c in range(3)) * w for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 6)) + chunk(b"IEND", b""))


@lru_cache(maxsize=64)
def mp4(w, seed):
    """MP4 boxes (ftyp + mdat of random bytes), w * 250 bytes long; not playable video."""
    body = random.Random(seed).randbytes(w * 250)
    return (struct.pack(">I", 24) + b"ftypisom" + struct.pack(">I", 512) + b"isomiso2"
            + struct.pack(">I", len(body) + 8) + b"mdat" + body)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        u = urlsplit(self.path)
        a = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
        self.base = f"http://{self.headers.get('Host', self.server.host)}"
        self.media = lambda name: f"{self.base}/media/{name}"
        routes = {"/api/v1/search": self.wallhaven, "/videos/popular": self.pexels,
                  "/videos/search": self.pexels, "/api/videos/": self.pixabay, "/api/videos": self.pixabay}
        if u.path in routes:
            return routes[u.path](u.path, a)
        m = re.fullmatch(r"/media/(\w+)-(\d+)x(\d+)\.png|/media/(\w+)-(\d+)\.mp4", u.path)
        if not m:
            return self.send(404, "application/json", {"error": "Not found"})
        data = png(int(m[2]), int(m[3]), m[1]) if m[1] else mp4(int(m[5]), m[4])
        self.send(200, "image/png" if m[1] else "video/mp4", data)

    def send(self, status, ctype, body):
        if not isinstance(body, bytes):
            body = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def wallhaven(self, path, a):
        cats = a.get("categories", "111").ljust(3, "0")
        least = [int(n) for n in (a.get("atleast") or "0x0").split("x")]
        ratios = [int(x) / int(y) for x, y in re.findall(r"(\d+)x(\d+)", a.get("ratios", ""))]
        hits = [e for e in WALLHAVEN
                if cats[["general", "anime", "people"].index(e[4])] == "1" and e[2] >= least[0] and e[3] >= least[1]
                and (not ratios or any(abs(e[2] / e[3] - r) < 0.01 for r in ratios)) and matches(a.get("q", ""), e[1])]
        if a.get("sorting") == "toplist":
            hits.sort(key=lambda e: -e[5])
        page, per = int(a.get("page") or 1), 24
        data = [{"id": i, "url": f"https://wallhaven.cc/w/{i}", "path": self.media(f"wallhaven{i}-{w}x{h}.png"),
                 "dimension_x": w, "dimension_y": h, "resolution": f"{w}x{h}", "category": cat, "purity": "sfw",
                 "favorites": fav, "file_type": "image/png",
                 "thumbs": {"large": self.media(f"wallhaven{i}-300x200.png"),
                            "original": self.media(f"wallhaven{i}-300x{300 * h // w}.png"),
                            "small": self.media(f"wallhaven{i}-150x100.png")}}
                for i, tags, w, h, cat, fav in page_of(hits, page, per)]
        self.send(200, "application/json", {"data": data, "meta": {
            "current_page": page, "last_page": max(1, math.ceil(len(hits) / per)), "per_page": per,
            "total": len(hits), "query": a.get("q") or None, "seed": None}})

    def pexels(self, path, a):
        if rejected(self.headers.get("Authorization", "")):
            return self.send(401, "application/json", {"error": "Invalid or missing API key"})
        q = a.get("query", "") if path == "/videos/search" else ""
        o = a.get("orientation", "")
        hits = [e for e in PEXELS if e[4] >= int(a.get("min_width") or 0) and matches(q, e[1].replace("-", " "))
                and (o != "landscape" or e[4] > e[5]) and (o != "portrait" or e[5] > e[4])]
        if path == "/videos/popular":
            hits.sort(key=lambda e: -e[6])
        page, per = int(a.get("page") or 1), min(80, int(a.get("per_page") or 15))
        videos = [{"id": i, "width": w, "height": h, "url": f"https://www.pexels.com/video/{slug}-{i}/",
                   "image": self.media(f"pexels{i}-640x{640 * h // w}.png"), "duration": d,
                   "user": {"name": name, "url": "https://www.pexels.com/@" + name.lower().replace(" ", "-")},
                   "video_files": [{"id": i * 10 + k, "quality": "uhd" if w * k // 4 > 1920 else "hd" if w * k // 4 >= 1280 else "sd",
                                    "file_type": "video/mp4", "width": w * k // 4, "height": h * k // 4, "fps": 25,
                                    "link": self.media(f"pexels{i}-{w * k // 4}.mp4")} for k in (1, 2, 4)]}
                  for i, slug, name, d, w, h, views in page_of(hits, page, per)]
        out = {"page": page, "per_page": per, "total_results": len(hits), "videos": videos}
        if page * per < len(hits):
            out["next_page"] = f"https://api.pexels.com{path}?page={page + 1}&per_page={per}"
        self.send(200, "application/json", out)

    def pixabay(self, path, a):
        if rejected(a.get("key", "")):
            return self.send(400, "text/plain", "[ERROR 400] Invalid or missing API key (https://pixabay.com/api/docs/).")
        hits = [e for e in PIXABAY if matches(a.get("q", ""), e[1])]
        hits.sort(key=lambda e: -e[5] if a.get("order", "popular") == "popular" else -e[0])
        page, per = int(a.get("page") or 1), max(3, min(200, int(a.get("per_page") or 20)))

        def size(i, w, full):  # Pixabay lists "large" with an empty url when there is no 4K file
            if w > full:
                return {"url": "", "width": 0, "height": 0, "size": 0, "thumbnail": ""}
            return {"url": self.media(f"pixabay{i}-{w}.mp4"), "width": w, "height": w * 9 // 16,
                    "size": len(mp4(w, f"pixabay{i}")), "thumbnail": self.media(f"pixabay{i}-{w // 2}x{w * 9 // 32}.png")}
        out = [{"id": i, "pageURL": "https://pixabay.com/videos/" + re.sub(r"\W+", "-", tags) + f"-{i}/",
                "type": "film", "tags": tags, "duration": d, "downloads": dl, "user": user,
                "videos": {n: size(i, w, full) for n, w in (("large", 3840), ("medium", 1920), ("small", 1280), ("tiny", 960))}}
               for i, tags, user, d, full, dl in page_of(hits, page, per)]
        self.send(200, "application/json", {"total": len(hits), "totalHits": len(hits), "hits": out})


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8765)
    srv = ThreadingHTTPServer(("127.0.0.1", p.parse_args().port), Handler)
    srv.host = "127.0.0.1:%d" % srv.server_address[1]
    print(f"workshop stand-in ready on http://{srv.host}", flush=True)
    srv.serve_forever()
