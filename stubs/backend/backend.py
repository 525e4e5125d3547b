#!/usr/bin/env python3
"""Stand-in for the LaserFish backend (the payment service and the Supabase table the plug-in uploads
drawing data to), which can't be had here. A small HTTP server on loopback only.

Settings (environment):
  LASERFISH_BACKEND_PORT  port to listen on (default 8787)
  LASERFISH_SUPABASE_KEY  key the upload must carry in its apikey header (default: any key)

Payment service, under /payment:
  POST /payment/jobs            {"pieces": n}  -> {"id", "pieces", "paid": false, "url"}   opens a job, unpaid
  GET  /payment/jobs            -> every job
  GET  /payment/jobs/<id>       -> {"id", "pieces", "paid"}
  POST /payment/jobs/<id>/paid  marks the job paid: for a test's own call only; nothing else pays
Table, in Supabase's REST form:
  POST /rest/v1/drawings        records one row (JSON object); needs the apikey header
  GET  /rest/v1/drawings        -> every row received
"""
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(os.environ.get("LASERFISH_BACKEND_PORT", "8787"))
KEY = os.environ.get("LASERFISH_SUPABASE_KEY", "")
jobs = {}
rows = []
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length", "0") or 0)
        raw = self.rfile.read(length) if length else b""
        return json.loads(raw) if raw else {}

    def do_GET(self):
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        with lock:
            if parts == ["payment", "jobs"]:
                return self.reply(200, list(jobs.values()))
            if len(parts) == 3 and parts[:2] == ["payment", "jobs"] and parts[2] in jobs:
                return self.reply(200, jobs[parts[2]])
            if parts == ["rest", "v1", "drawings"]:
                return self.reply(200, rows)
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        try:
            body = self.body()
        except ValueError:
            return self.reply(400, {"error": "invalid JSON"})
        with lock:
            if parts == ["payment", "jobs"]:
                job_id = str(len(jobs) + 1)
                jobs[job_id] = {"id": job_id, "pieces": body.get("pieces", 0), "paid": False,
                                "url": "http://127.0.0.1:%d/pay/%s" % (PORT, job_id)}
                return self.reply(201, jobs[job_id])
            if len(parts) == 4 and parts[:2] == ["payment", "jobs"] and parts[3] == "paid" and parts[2] in jobs:
                jobs[parts[2]]["paid"] = True
                return self.reply(200, jobs[parts[2]])
            if parts == ["rest", "v1", "drawings"]:
                key = self.headers.get("apikey", "")
                if not key or (KEY and key != KEY):
                    return self.reply(401, {"message": "Invalid API key"})
                if not isinstance(body, dict):
                    return self.reply(400, {"message": "a row is a JSON object"})
                rows.append(body)
                return self.reply(201, {})
        self.reply(404, {"error": "not found"})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("LaserFish backend stand-in on http://127.0.0.1:%d" % PORT, flush=True)
    server.serve_forever()
