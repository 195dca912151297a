#!/usr/bin/env python3
# Stand-in for the shard's patch server, which this machine can't reach.
# Usage: python3 stubs/patch-server.py DIR [PORT]
# Writes DIR/manifest.json ({"files":[{"path","size","sha256"}]}) for every other file under DIR,
# then serves DIR over HTTP on 127.0.0.1:PORT (default 8080; 0 takes a free port) and prints its
# address as its first line.
import functools, hashlib, http.server, json, os, sys

root = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
files = []
for folder, _, names in os.walk(root):
    for name in names:
        path = os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/")
        if path != "manifest.json":
            data = open(os.path.join(root, path), "rb").read()
            files.append({"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
with open(os.path.join(root, "manifest.json"), "w") as out:
    json.dump({"files": files}, out)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
