#!/usr/bin/env python3
"""Stand-in for the maker's DEM checker program, which cannot be had.

The agent's PythonBridgeService runs `python3 checker.py --timeout SECONDS` and writes the due monitor
schedules to stdin as a JSON list (global_schedule_id, service_textkey, fqdn, ip_address, metadata, ...).
The checks run for real, in parallel; the answer on stdout is a JSON list of
{schedule_id, start_time (local, "YYYY-MM-DD HH:MM:SS"), result (1 up, 0 down), duration (s), metadata ("" or the error)}.
Checks: http.get / https.get (GET metadata "url", else <scheme>://<fqdn>[:port][path]; up below status 400),
tcp.connect (connect to ip_address or fqdn on metadata "port"). `--version` prints the version.
"""
import argparse
import json
import socket
import sys
import time
import urllib.request
from concurrent.futures import ThreadPoolExecutor
from datetime import datetime

VERSION = "1.0.0"


def http_get(schedule, timeout):
    meta = schedule.get("metadata") or {}
    scheme = schedule["service_textkey"].split(".")[0]
    port = ":%s" % meta["port"] if meta.get("port") else ""
    url = meta.get("url") or "%s://%s%s%s" % (scheme, schedule["fqdn"], port, meta.get("path", "/"))
    with urllib.request.urlopen(url, timeout=timeout) as response:
        response.read()


def tcp_connect(schedule, timeout):
    meta = schedule.get("metadata") or {}
    host = schedule.get("ip_address") or schedule["fqdn"]
    socket.create_connection((host, int(meta["port"])), timeout=timeout).close()


CHECKS = {"http.get": http_get, "https.get": http_get, "tcp.connect": tcp_connect}


def run(schedule, timeout):
    start = datetime.now()
    began = time.monotonic()
    try:
        check = CHECKS.get(schedule.get("service_textkey"))
        if check is None:
            raise ValueError("unsupported check %s" % schedule.get("service_textkey"))
        check(schedule, timeout)
        result, metadata = 1, ""
    except Exception as e:
        result, metadata = 0, str(e) or type(e).__name__
    return {"schedule_id": schedule["global_schedule_id"], "start_time": start.strftime("%Y-%m-%d %H:%M:%S"),
            "result": result, "duration": round(time.monotonic() - began, 6), "metadata": metadata}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--version", action="store_true")
    parser.add_argument("--timeout", type=float, default=15.0)
    args = parser.parse_args()
    if args.version:
        print(VERSION)
        return
    schedules = json.load(sys.stdin)
    with ThreadPoolExecutor(max_workers=max(1, min(16, len(schedules)))) as pool:
        answers = list(pool.map(lambda each: run(each, args.timeout), schedules))
    json.dump(answers, sys.stdout)


if __name__ == "__main__":
    main()
