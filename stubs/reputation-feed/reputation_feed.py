#!/usr/bin/python3
"""Stand-in for the outside reputation feed server that CupperStorm's ProReputationScanner reads.

The real feed (ReputationDb:ManifestUrl) is not reachable from here; this serves the same two
things on 127.0.0.1 only, built from a domain list you give:

  GET /reputation-manifest.json  -> {"version": N, "url": ".../reputation.db", "sha256": hex, "size": bytes}
  GET /reputation.db             -> SQLite file: table domains(domain, reputation, score), PRAGMA user_version = N

Domain list file: one "domain reputation [score]" per line (reputation: Safe, Suspicious or
Malicious; '#' starts a comment). When the file changes, the DB is rebuilt with version N+1.

  /usr/bin/python3 stubs/reputation-feed/reputation_feed.py --domains list.txt [--port 0] [--version 1] [--truncate]

Prints "MANIFEST_URL=http://127.0.0.1:<port>/reputation-manifest.json" once listening.
--truncate serves only half of the DB (the manifest still describes the whole file), as a broken
download would arrive. Standard library only (Debian's python3 has sqlite3).
"""
import argparse
import hashlib
import http.server
import os
import sqlite3
import sys
import tempfile
import threading


class Feed:
    def __init__(self, domains_path, version, truncate):
        self.domains_path = domains_path
        self.version = version - 1
        self.truncate = truncate
        self.mtime = None
        self.db = b""
        self.lock = threading.Lock()

    def refresh(self):
        with self.lock:
            mtime = os.stat(self.domains_path).st_mtime_ns
            if mtime == self.mtime:
                return
            self.mtime = mtime
            self.version += 1
            fd, tmp = tempfile.mkstemp(suffix=".db")
            os.close(fd)
            try:
                conn = sqlite3.connect(tmp)
                conn.execute("CREATE TABLE domains (domain TEXT PRIMARY KEY, reputation TEXT NOT NULL, score INTEGER NOT NULL DEFAULT 0)")
                with open(self.domains_path, encoding="utf-8") as f:
                    for line in f:
                        parts = line.split("#", 1)[0].split()
                        if len(parts) < 2:
                            continue
                        score = int(parts[2]) if len(parts) > 2 else 0
                        conn.execute("INSERT OR REPLACE INTO domains VALUES (?, ?, ?)",
                                     (parts[0].lower(), parts[1], score))
                conn.execute("PRAGMA user_version = %d" % self.version)
                conn.commit()
                conn.close()
                with open(tmp, "rb") as f:
                    self.db = f.read()
            finally:
                os.remove(tmp)


def main():
    ap = argparse.ArgumentParser(description="Stand-in reputation feed (127.0.0.1 only)")
    ap.add_argument("--domains", required=True)
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--version", type=int, default=1)
    ap.add_argument("--truncate", action="store_true")
    args = ap.parse_args()
    feed = Feed(args.domains, args.version, args.truncate)
    feed.refresh()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            feed.refresh()
            port = self.server.server_address[1]
            if self.path == "/reputation-manifest.json":
                body = ('{"version": %d, "url": "http://127.0.0.1:%d/reputation.db", "sha256": "%s", "size": %d}'
                        % (feed.version, port, hashlib.sha256(feed.db).hexdigest(), len(feed.db))).encode()
                ctype = "application/json"
            elif self.path == "/reputation.db":
                body = feed.db[: len(feed.db) // 2] if feed.truncate else feed.db
                ctype = "application/octet-stream"
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, fmt, *a):
            sys.stderr.write("reputation_feed: " + (fmt % a) + "\n")

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("MANIFEST_URL=http://127.0.0.1:%d/reputation-manifest.json" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
