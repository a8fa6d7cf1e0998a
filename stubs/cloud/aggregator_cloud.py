#!/usr/bin/env python3
"""Stand-in for the Aggregator cloud API (the vendor's server that hands out keys, configuration and schedules to the
agents and receives their syncs; not reachable here). Answers every endpoint both agent cloud clients call from a JSON
file named at start, checks the X-Server-Key header, writes each request it receives into a folder, and serves plain
files. It holds no agent logic.

    python3 aggregator_cloud.py --responses example.json --requests /tmp/cloud-requests [--port 8750] [--files DIR]
"""
import argparse
import json
import os
import re
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
state = {"seq": 0, "sync": 0}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request()

    def do_POST(self):
        self.handle_request()

    def handle_request(self):
        with lock:
            state["seq"] += 1
            seq = state["seq"]
        self.extra_headers = {}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        endpoint = self.path.split("?", 1)[0].lstrip("/")
        self.record(seq, endpoint, body)
        status, payload = self.answer(endpoint)
        print("%d %s /%s -> %d" % (seq, self.command, endpoint, status), flush=True)
        if isinstance(payload, bytes):
            self.send(status, payload, "application/octet-stream")
        elif payload is not None:
            self.send(status, json.dumps(payload).encode(), "application/json")

    def answer(self, endpoint):
        cfg, method = self.server.responses, self.command
        if method == "GET" and endpoint.startswith("files/"):
            return self.serve_file(endpoint[len("files/"):])
        if method == "POST" and endpoint == "handshake":
            if cfg.get("handshake_error"):
                return 400, {"error": cfg["handshake_error"]}
            return 200, {"server_key": cfg["server_key"]}
        if self.headers.get("X-Server-Key") != cfg["server_key"]:
            return 401, {"error": "invalid server key"}
        if method == "GET" and endpoint == "windows_base_config":
            return 200, cfg["base_config"]
        if method == "GET" and endpoint == "schedules":
            return 200, cfg["schedules"]
        if method == "POST" and endpoint == "sync":
            with lock:
                answers, i = cfg.get("sync", []), state["sync"]
                state["sync"] += 1
            return 200, answers[i] if i < len(answers) else {}
        if method == "GET" and re.fullmatch(r"agent_update_info/windows/[^/]+", endpoint):
            return 200, cfg["agent_update_info"]
        if method == "GET" and endpoint == "dem_checker_info/windows":
            return 200, cfg["dem_checker_info"]
        if method == "POST" and endpoint in ("agent_logs", "countermeasure"):
            return 200, {}
        return 404, {"error": "unknown endpoint %s %s" % (method, endpoint)}

    def serve_file(self, name):
        path = os.path.join(self.server.files, os.path.basename(name))
        if not os.path.isfile(path):
            return 404, {"error": "no file %s" % name}
        with open(path, "rb") as f:
            data = f.read()
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
        if not match:
            return 200, data
        start = int(match.group(1))
        end = min(int(match.group(2) or len(data) - 1), len(data) - 1)
        self.extra_headers = {"Content-Range": "bytes %d-%d/%d" % (start, end, len(data))}
        return 206, data[start:end + 1]

    def send(self, status, data, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for key, value in self.extra_headers.items():
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def record(self, seq, endpoint, body):
        prefix = os.path.join(self.server.requests, "%04d-%s-%s" % (seq, self.command, re.sub(r"\W+", "_", endpoint)))
        entry = {"seq": seq, "method": self.command, "path": self.path, "headers": dict(self.headers.items())}
        if body:
            try:
                entry["body"] = json.loads(body)
            except ValueError:
                entry["body"] = body.decode("utf-8", "replace")
        with open(prefix + ".json", "w") as f:
            json.dump(entry, f, indent=2)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Aggregator cloud API")
    parser.add_argument("--port", type=int, default=8750)
    parser.add_argument("--responses", required=True, help="JSON file with the answers")
    parser.add_argument("--requests", required=True, help="folder that receives one JSON file per request")
    parser.add_argument("--files", help="folder served under GET files/<name> (default: 'files' beside --responses)")
    args = parser.parse_args()
    with open(args.responses) as f:
        responses = json.load(f)
    os.makedirs(args.requests, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.responses = responses
    server.requests = args.requests
    server.files = args.files or os.path.join(os.path.dirname(os.path.abspath(args.responses)), "files")
    print("Aggregator cloud stand-in on http://127.0.0.1:%d/ (files from %s, requests to %s)"
          % (args.port, server.files, args.requests), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
