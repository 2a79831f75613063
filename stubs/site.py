#!/usr/bin/env python3
"""Stand-in for the server's web site (not the real site), for trying and testing the launcher.

python3 stubs/site.py ROOT PORT [--no-ranges]   -- listens on 127.0.0.1:PORT
  GET/HEAD /PATH            the file ROOT/PATH; one "Range: bytes=A-B" or "bytes=A-" answers 206
                            (--no-ranges: every answer is 200 with the whole file)
  GET /yaksa/api/status.php 200
  POST /api/report.php      the report relay: gunzips the JSON report, stores it in ROOT/reports/
                            and answers {"code":"<issue>-<diag>-<6 hex of the body's SHA-1>"};
                            413 over LIMIT bytes, 400 on bad input, each as {"error":"..."}
"""
import gzip
import hashlib
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

ROOT = os.path.realpath(sys.argv[1])
PORT = int(sys.argv[2])
NO_RANGES = "--no-ranges" in sys.argv[3:]
LIMIT = 512 * 1024


class Site(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        path = unquote(self.path.split("?", 1)[0])
        if path == "/yaksa/api/status.php":
            return self.answer(200, {"status": "ok"})
        file = os.path.realpath(os.path.join(ROOT, path.lstrip("/")))
        if not file.startswith(ROOT + os.sep) or not os.path.isfile(file):
            return self.answer(404, {"error": "not found"})
        size = os.path.getsize(file)
        start, end = 0, size - 1
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if m and not NO_RANGES:
            start = int(m.group(1))
            end = min(int(m.group(2)) if m.group(2) else size - 1, size - 1)
            if start > end:
                return self.answer(416, {"error": "range"})
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        else:
            self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(file, "rb") as f:
            f.seek(start)
            left = end - start + 1
            try:
                while left > 0:
                    chunk = f.read(min(left, 65536))
                    self.wfile.write(chunk)
                    left -= len(chunk)
            except (BrokenPipeError, ConnectionResetError):
                pass

    do_HEAD = do_GET

    def do_POST(self):
        if self.path.split("?", 1)[0] != "/api/report.php":
            return self.answer(404, {"error": "not found"})
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if len(body) > LIMIT:
            return self.answer(413, {"error": "รายงานใหญ่เกินไป"})
        try:
            report = json.loads(gzip.decompress(body).decode("utf-8"))
            issue, diag = report["issue"], report["diag"]
        except Exception:
            return self.answer(400, {"error": "รายงานไม่ถูกต้อง"})
        if issue not in ("L", "W", "D", "C", "O") or not re.fullmatch(r"[A-Z][0-9]{2}", str(diag)):
            return self.answer(400, {"error": "รายงานไม่ถูกต้อง"})
        code = "%s-%s-%s" % (issue, diag, hashlib.sha1(body).hexdigest()[:6].upper())
        os.makedirs(os.path.join(ROOT, "reports"), exist_ok=True)
        with open(os.path.join(ROOT, "reports", code + ".json"), "w", encoding="utf-8") as f:
            json.dump(report, f, ensure_ascii=False)
        self.answer(200, {"code": code})


ThreadingHTTPServer(("127.0.0.1", PORT), Site).serve_forever()
