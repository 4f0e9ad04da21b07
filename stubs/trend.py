"""Stand-in for the trend service and the widget's update server, on 127.0.0.1.

Serves POST /api/v1/sessions, GET /api/v1/realtime-keywords (ranked from keywords.tsv at each
request) and the files in update/ (version.txt, SelroDex.exe). Usage: python3 trend.py PORT
"""
import datetime, json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "keywords.tsv")
tokens = set()


def ranks(rows, col):
    """Rank (1-based) of each keyword id by the count in column col, highest first; ids without a count get none."""
    counted = sorted((r for r in rows if r[col]), key=lambda r: -int(r[col]))
    return {r[0]: i + 1 for i, r in enumerate(counted)}


def keywords():
    """Reads keywords.tsv (id, keyword, count now, count an hour before) and ranks it now."""
    with open(DATA, encoding="utf-8") as f:
        rows = [line.rstrip("\n").split("\t") for line in f if line.strip() and not line.startswith("#")]
    now, before = ranks(rows, 2), ranks(rows, 3)
    out = []
    for r in rows:
        if r[0] not in now:
            continue
        b = before.get(r[0])
        state = "NEW" if b is None else "UP" if now[r[0]] < b else "DOWN" if now[r[0]] > b else "STEADY"
        out.append({"keywordId": r[0], "keyword": r[1], "rank": now[r[0]], "state": state})
    at = datetime.datetime.fromtimestamp(os.path.getmtime(DATA), datetime.timezone.utc)
    return {"collectedAt": at.strftime("%Y-%m-%dT%H:%M:%SZ"), "keywords": sorted(out, key=lambda k: k["rank"])}


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, code, obj):
        self.send(code, json.dumps(obj, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def do_POST(self):
        if self.path.split("?")[0] != "/api/v1/sessions":
            return self.json(404, {"success": False})
        token = secrets.token_urlsafe(24)
        tokens.add(token)
        self.json(200, {"success": True, "data": {"authToken": token}})

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/api/v1/realtime-keywords":
            auth = self.headers.get("Authorization", "")
            if not auth.startswith("Bearer ") or auth[7:] not in tokens:
                return self.json(401, {"success": False})
            return self.json(200, {"success": True, "data": keywords()})
        if path in ("/version.txt", "/SelroDex.exe"):
            try:
                with open(os.path.join(HERE, "update", path[1:]), "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
            except OSError:
                pass
        self.json(404, {"success": False})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
