#!/usr/bin/env python3
# Development stand-in for the FL511 DataTables camera list and the WSDOT Highway Cameras API.
# It serves the rows in feed_rows.json (next to this file) on 127.0.0.1 so the app can be tried
# offline. It is NOT the real FL511 or WSDOT service, and its stills are generated test images.
#
#   python3 stubs/feeds/feed_server.py --port 8511 --access-code SOMECODE
import argparse
import json
import re
import struct
import sys
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

FL_PATH = "/List/GetData/Cameras"
WA_PATH = "/Traffic/api/HighwayCameras/HighwayCamerasREST.svc/GetCamerasAsJson"
IMG_RE = re.compile(r"^/images/wsdot/(\d+)\.png$")
WIDTH, HEIGHT = 320, 180


def fl_row(item):
    """One FL511 DataTables row, shaped as Fl511Client.ParseCamera reads it."""
    return {
        "id": item["id"], "roadway": item["roadway"], "direction": item["direction"],
        "location": item["location"], "county": item["county"], "city": item["city"],
        "region": item["region"], "state": "Florida", "areaId": item["region"].replace(" ", ""),
        "dotDistrict": item["dot_district"],
        # WKT puts longitude first.
        "latLng": {"geography": {"wellKnownText": f"POINT ({item['lon']} {item['lat']})"}},
        "images": [{"videoUrl": f"https://stand-in.invalid/fl511/{item['id']}.m3u8",
                    "videoDisabled": not item["live"], "disabled": False, "blocked": False}],
    }


def wa_row(item, host):
    """One WSDOT camera, shaped as WsdotClient.Parse reads it."""
    return {
        "CameraID": item["id"], "Title": item["title"], "Description": item["description"],
        "CameraLocation": {"RoadName": item["road"], "Direction": item["direction"],
                           "Latitude": item["lat"], "Longitude": item["lon"],
                           "Description": item["description"], "MilePost": item["milepost"]},
        "DisplayLatitude": item["lat"], "DisplayLongitude": item["lon"], "Region": item["region"],
        "ImageURL": f"http://{host}/images/wsdot/{item['id']}.png", "OwnerURL": "",
        "IsActive": item["active"], "ImageWidth": WIDTH, "ImageHeight": HEIGHT,
    }


def png_chunk(kind, data):
    return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))


def still_png(camera_id, now):
    """A 320x180 RGB still: a colour from the id, a shade from top to bottom, and a bright
    vertical bar whose x position moves with the current second."""
    base = ((camera_id * 67) % 200 + 30, (camera_id * 131) % 200 + 30, (camera_id * 29) % 200 + 30)
    bar_x = (int(now) * 17) % (WIDTH - 12)
    raw = bytearray()
    for y in range(HEIGHT):
        shade = 0.55 + 0.45 * (1 - y / HEIGHT)
        px = bytes(int(c * shade) for c in base)
        raw += b"\x00" + px * bar_x + b"\xff\xff\xf0" * 12 + px * (WIDTH - bar_x - 12)
    ihdr = struct.pack(">IIBBBBB", WIDTH, HEIGHT, 8, 2, 0, 0, 0)  # 8-bit truecolour RGB
    return (b"\x89PNG\r\n\x1a\n" + png_chunk(b"IHDR", ihdr)
            + png_chunk(b"IDAT", zlib.compress(bytes(raw), 6)) + png_chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    server_version = "FeedStandIn/1.0"
    rows = {}          # filled in main()
    access_code = ""
    port = 8511

    def send(self, status, body, ctype="application/json; charset=utf-8", no_store=False):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        if no_store:
            self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        # Quiet log on stderr, with any AccessCode value blanked out.
        sys.stderr.write(re.sub(r"(?i)(AccessCode=)[^&\s'\"]*", r"\1***", fmt % args) + "\n")

    def do_POST(self):
        if urlsplit(self.path).path != FL_PATH:
            return self.send(404, {"error": "not found"})
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8", "replace"))
        try:
            draw, start, count = (int(form.get(k, [d])[0]) for k, d in
                                  (("draw", "1"), ("start", "0"), ("length", "100")))
        except ValueError:
            return self.send(400, {"error": "draw, start and length must be integers"})
        if start < 0:
            return self.send(400, {"error": "start must not be negative"})
        rows = [fl_row(item) for item in self.rows["fl511"]]
        page = rows[start:] if count < 0 else rows[start:start + count]  # DataTables: -1 = all
        self.send(200, {"draw": draw, "recordsTotal": len(rows), "recordsFiltered": len(rows), "data": page})

    def do_GET(self):
        parts = urlsplit(self.path)
        if parts.path == WA_PATH:
            code = parse_qs(parts.query).get("AccessCode", [""])[0]
            if code != self.access_code:
                return self.send(401, {"error": "missing or invalid AccessCode"})
            host = self.headers.get("Host") or f"127.0.0.1:{self.port}"
            return self.send(200, [wa_row(item, host) for item in self.rows["wsdot"]])
        match = IMG_RE.match(parts.path)
        if match and int(match.group(1)) in {item["id"] for item in self.rows["wsdot"]}:
            return self.send(200, still_png(int(match.group(1)), time.time()), "image/png", no_store=True)
        self.send(404, {"error": "not found"})


def main():
    parser = argparse.ArgumentParser(description="Local stand-in for the FL511 and WSDOT camera feeds.")
    parser.add_argument("--port", type=int, default=8511)
    parser.add_argument("--access-code", required=True, help="AccessCode the WSDOT endpoint accepts")
    args = parser.parse_args()
    with open(Path(__file__).with_name("feed_rows.json"), encoding="utf-8") as f:
        Handler.rows = json.load(f)
    Handler.access_code, Handler.port = args.access_code, args.port
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"feed stand-in listening on http://127.0.0.1:{args.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
